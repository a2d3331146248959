using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using OBVERA.LocalTools.Audio;
using OBVERA.LocalTools.Ignition;
using OBVERA.LocalTools.Tags;
using OBVERA.Tests.Core;
using OBVERA.Tests.LocalTools.Tools;
using OBVERA.UserInterface.Controls;
using OBVERA.UserInterface.ViewModels;

namespace OBVERA.Tests.UserInterface;

public class SongDetailPanelTests
{
    [AvaloniaFact]
    public async Task PanelShowsArrangementsRatingAndTagsAndSetsARating()
    {
        var services = new ToolServices();
        var song = TestWindow.NewSong();
        var userData = new SongUserDataStore(services.Logger, Path.Combine(TestWorkFolder.NewFolder(), "userData.json"));
        userData.SetRating(song, 2);
        var tags = new TagService(services.Logger);
        tags.AssignTag(song, tags.CreateUserTag("Rock", "#FFFF0000").Id);
        var vm = new SongDetailPanelViewModel(new AudioFacade(services.Extractor),
            new AudioPlayerViewModel(services.Logger, new WaveformService()), services.Logger,
            new IgnitionApiClient(new HttpClient(), () => "", services.Logger), userData, tags, services.Messenger,
            ignition: null!);
        var panel = new SongDetailPanelView { DataContext = vm };
        var host = TestWindow.Open("Panel");
        host.Content = panel;

        await vm.UpdateSelectedSong(song);
        var texts = TestWindow.Texts(panel);

        Assert.Contains("Test Title", texts);
        Assert.Contains("Test Artist · Test Album · 2001", texts);
        Assert.Contains("Lead", texts);
        Assert.Contains("Bass", texts);
        Assert.Contains("Drop D", texts);
        Assert.Contains("Rock", texts);
        var stars = panel.FindControl<StackPanel>("RatingStars")!.Children.OfType<Button>()
            .Select(b => ((PathIcon)b.Content!).Foreground).ToList();
        Assert.Equal(2, stars.Count(s => s == stars[0]));

        var fourth = panel.FindControl<StackPanel>("RatingStars")!.Children.OfType<Button>().ElementAt(3);
        fourth.Command!.Execute(fourth.CommandParameter);
        TestWindow.Settle(panel);

        Assert.Equal(4, vm.Rating);
        Assert.Equal(4, userData.GetRating(song));
        Assert.Equal(4, panel.FindControl<StackPanel>("RatingStars")!.Children.OfType<Button>()
            .Count(b => ((PathIcon)b.Content!).Foreground == stars[0]));
        // A tag chip's remove button reaches the panel's command through the chip list's name.
        var remove = panel.FindControl<ItemsControl>("TagChips")!.GetVisualDescendants().OfType<Button>().Single();
        Assert.Same(vm.RemoveTagCommand, remove.Command);
        TestWindow.Close(host);
    }
}
