using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DialogHostAvalonia;
using OBVERA.Core.Entities;

namespace OBVERA.Tests.UserInterface;

/// <summary>A window holding a dialog host, as the program's main window does, and what a view shows.</summary>
internal static class TestWindow
{
    public static DialogHost Open(string identifier)
    {
        var host = new DialogHost { Identifier = identifier };
        var window = new Window { Width = 1280, Height = 1000, Content = host };
        // The grid's own theme, which the program's theme brings along.
        window.Styles.Add(new StyleInclude(new Uri("avares://OBVERA.Tests/"))
        {
            Source = new Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml")
        });
        window.Show();
        return host;
    }

    public static void Close(Control control) => (TopLevel.GetTopLevel(control) as Window)?.Close();

    /// <summary>Every text the control shows on screen: text blocks (with their runs) and text boxes.</summary>
    public static List<string> Texts(Control root)
    {
        Settle(root);
        return root.GetVisualDescendants().Prepend(root).Where(v => v.IsEffectivelyVisible).SelectMany(v => v switch
        {
            TextBox box => [box.Text ?? string.Empty],
            TextBlock block => [block.Text ?? string.Empty, string.Concat(block.Inlines?.OfType<Run>().Select(r => r.Text) ?? [])],
            _ => Array.Empty<string>(),
        }).Where(t => t.Length > 0).ToList();
    }

    public static void Settle(Control root)
    {
        Dispatcher.UIThread.RunJobs();
        (TopLevel.GetTopLevel(root) ?? root).UpdateLayout();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>A song with a lead and a bass arrangement.</summary>
    public static Song NewSong() => new()
    {
        DlcKey = "PanelSong",
        FileName = "panelsong_p.psarc",
        FilePath = "/nowhere/panelsong_p.psarc",
        ArtistName = new("Test Artist", "Test Artist"),
        Title = new("Test Title", "Test Title"),
        AlbumName = new("Test Album", "Test Album"),
        Year = 2001,
        Arrangements =
        [
            new Arrangement { ArrangementName = "Lead", Tuning = "Drop D", TuningOffsets = [-2, 0, 0, 0, 0, 0], Mastery = 0.5, DdMax = 10 },
            new Arrangement { ArrangementName = "Bass", Tuning = "E Standard", TuningOffsets = [0, 0, 0, 0, 0, 0] },
        ],
    };
}
