using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using DialogHostAvalonia;
using OBVERA.Core;
using OBVERA.Core.DataGrid;
using OBVERA.LocalTools;
using OBVERA.LocalTools.Ignition;
using OBVERA.LocalTools.PsarcTools;
using OBVERA.LocalTools.Tags;
using OBVERA.Tests.Core;
using OBVERA.Tests.LocalTools.Tools;
using OBVERA.UserInterface.Controls;
using OBVERA.UserInterface.ViewModels;

namespace OBVERA.Tests.UserInterface;

public class DialogViewTests
{
    public static TheoryData<string> Dialogs =>
    [
        "EditSong", "ArrangementEditor", "LyricsViewer", "ScrollSpeed", "TagEditor", "ThemeDesigner",
        "BrowseCdlc", "TuningIssuePreview", "TableOptions", "RepairResults", "SmartList",
    ];

    [AvaloniaTheory]
    [MemberData(nameof(Dialogs))]
    public async Task DialogViewShowsItsViewModelsData(string dialog)
    {
        var (view, expected) = await Build(dialog);
        var host = TestWindow.Open("Views" + dialog);

        _ = DialogHost.Show(view, host.Identifier);
        var texts = TestWindow.Texts(view);

        Assert.Same(view, host.DialogContent);
        foreach (string text in expected)
            Assert.Contains(texts, t => t.Contains(text));
        TestWindow.Close(host);
    }

    private static async Task<(Control View, string[] Expected)> Build(string dialog)
    {
        var song = TestWindow.NewSong();
        var services = new ToolServices();
        switch (dialog)
        {
            case "EditSong":
            {
                var vm = new EditSongDialogViewModel();
                vm.LoadSong(song);
                return (new EditSongDialogView { DataContext = vm }, ["Test Artist", "Test Title", "Test Album", "PanelSong"]);
            }
            case "ArrangementEditor":
            {
                var vm = new ArrangementEditorDialogViewModel();
                vm.LoadSong(song);
                return (new ArrangementEditorDialogView { DataContext = vm }, ["Test Artist", "Lead", "Drop D", "-2,0,0,0,0,0", "440"]);
            }
            case "LyricsViewer":
            {
                string xml = Path.Combine(TestWorkFolder.NewFolder(), "vocals.xml");
                File.WriteAllText(xml, "<vocals count=\"2\"><vocal time=\"1.0\" note=\"60\" length=\"0.5\" lyric=\"Hello\"/>" +
                                       "<vocal time=\"1.5\" note=\"60\" length=\"0.5\" lyric=\"world+\"/></vocals>");
                var vm = new LyricsViewerDialogViewModel();
                vm.ShowResult(new LyricsService(services.Explorer, services.Logger).LoadFromXmlFile(xml));
                return (new LyricsViewerDialogView { DataContext = vm }, [vm.Lines[0].Text, vm.Lines[0].TimeText, vm.Summary]);
            }
            case "ScrollSpeed":
            {
                var vm = new ScrollSpeedDialogViewModel { EligibleCount = 12, CurrentSpeedLabel = "Currently set to: 1.5" };
                return (new ScrollSpeedDialogView { DataContext = vm }, ["12 ", "CDLC songs will be updated", "Currently set to: 1.5"]);
            }
            case "TagEditor":
            {
                var tags = new TagService(services.Logger);
                tags.AssignTag(song, tags.CreateUserTag("Rock", "#FFFF0000").Id);
                var vm = new TagEditorDialogViewModel(tags);
                vm.Load([song]);
                return (new TagEditorDialogView { DataContext = vm }, ["Rock", "1 song", "Tick the tags for Test Artist - Test Title."]);
            }
            case "ThemeDesigner":
            {
                var vm = new ThemeDesignerDialogViewModel { ThemeName = "stage_theme" };
                return (new ThemeDesignerDialogView { DataContext = vm }, ["stage_theme", "OBVERATaggerTheme", "Create or edit a tag theme"]);
            }
            case "BrowseCdlc":
            {
                var vm = new BrowseCdlcDialogViewModel();
                vm.SetTitle("More by Test Artist");
                vm.SetResults([new IgnitionCDLC { Id = 7, Title = "Found Song", Artist = new(1, "Found Artist"), Downloads = 42 }]);
                return (new BrowseCdlcDialogView { DataContext = vm }, ["More by Test Artist", "1 CDLCs found", "Found Song", "Found Artist", "42"]);
            }
            case "TuningIssuePreview":
            {
                var vm = new TuningIssuePreviewDialogViewModel();
                vm.Initialize([new TuningIssue
                {
                    Song = song, ArrangementName = "Bass", IssueType = TuningIssueType.BrokenStandardBassTuning,
                    CurrentTuning = [0, 0, 0, 0, -2, -2], SuggestedTuning = [0, 0, 0, 0, 0, 0],
                }]);
                return (new TuningIssuePreviewDialogView { DataContext = vm },
                    ["Found 1 tuning issue(s) across 1 song(s)", "Test Artist", "Bass", "Bass strings 5-6 don't match Standard pattern", "0,0,0,0,-2,-2"]);
            }
            case "TableOptions":
            {
                var vm = new TableOptionsDialogViewModel();
                vm.LoadColumns(new ObservableCollection<DataGridColumnConfig>
                {
                    new() { Header = "Title", DisplayIndex = 1 },
                    new() { Header = "Artist", DisplayIndex = 0, Width = 120 },
                }, "SongManager");
                return (new TableOptionsDialogView { DataContext = vm }, ["SongManager", "Artist", "Title"]);
            }
            case "RepairResults":
            {
                var result = new SongRepairResult { Song = song, FilePath = song.FilePath, Success = true };
                result.AddStep("Add DD", RepairStepStatus.Applied);
                var vm = new RepairResultsDialogViewModel();
                vm.Initialize([result]);
                return (new RepairResultsDialogView { DataContext = vm },
                    ["Repair complete", "1 of 1 song(s) repaired", "Test Artist - Test Title", "panelsong_p.psarc", "Add DD"]);
            }
            case "SmartList":
            {
                services.SharedData.ReplaceCollection([song]);
                var profiles = new ProfileService(services.Logger);
                var vm = new SmartListDialogViewModel(services.SharedData, services.Settings, profiles,
                    new ProfileSongListWriter(profiles, services.Logger),
                    new SongUserDataStore(services.Logger, Path.Combine(TestWorkFolder.NewFolder(), "userData.json")),
                    new TagService(services.Logger), services.Logger)
                {
                    EnumerateProfiles = () => [],
                };
                await vm.InitializeAsync();
                return (new SmartListDialogView { DataContext = vm }, ["1 song matches", "Test Title", "Test Artist", "50%", "Write 1 song to"]);
            }
        }
        throw new ArgumentOutOfRangeException(nameof(dialog));
    }
}
