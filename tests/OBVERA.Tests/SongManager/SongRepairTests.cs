using System.Diagnostics;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using NAudio.Wave;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.LocalTools.Audio;
using OBVERA.LocalTools.PsarcTools;
using OBVERA.Plugins.SongManager;
using OBVERA.Tests.Core;
using OBVERA.Tests.LocalTools.Tools;
using OBVERA.UserInterface.ViewModels;
using Rocksmith2014.Essentials;
using static OBVERA.Tests.SongManager.SongManagerHost;

namespace OBVERA.Tests.SongManager;

/// <summary>
/// Repairs and the other tools that rewrite song packages, run from the Song Manager page. They
/// share the work folder's backup, scroll speed and audio cache files, so they run on their own.
/// </summary>
[Collection("Work folder files")]
public class SongRepairTests
{
    private readonly (IDialogService Service, Dialogs Answers) _dialogs = Dialogs.Create();
    private List<string> Notices => _dialogs.Answers.Messages;

    /// <summary>The page over a library of one package, written into its dlc folder and parsed.</summary>
    private async Task<(SongManagerHost Host, Song Song)> Library(TestSong package, bool selected = true)
    {
        string root = TestWorkFolder.NewFolder();
        Directory.CreateDirectory(Path.Combine(root, "dlc"));
        string path = await package.WriteAsync(Path.Combine(root, "dlc", package.DlcKey.ToLowerInvariant() + "_p.psarc"));
        var song = (await new ToolServices().Explorer.ParseFile(path))!.Single();
        song.Selected = selected;
        return (new SongManagerHost(root, [song], services: s => s.AddSingleton(_dialogs.Service)), song);
    }

    private static Song Row(SongManagerViewModel vm) => vm.SongCollection.Single();

    private static async Task<string> AppId(string path) =>
        Encoding.UTF8.GetString(await PsarcEditor.ExtractEntry(path, "appid.appid"));

    [AvaloniaFact]
    public async Task ARepairRunFixesTheConfirmedBassTuningRepacksAndShowsTheResults()
    {
        var (host, song) = await Library(new TestSong
        {
            DlcKey = "RepairSong", AppId = "221680",
            Arrangements = [new("Lead", [-2, -2, -2, -2, -2, -2]), new("Bass", [-2, -2, -2, -2, 0, 0])],
        });
        var vm = host.ViewModel;
        host.Settings.RepairOptions.FixBassTuning = true;
        host.Settings.RepairOptions.FixAppId = true;

        var run = vm.RunSelectedRepairsCommand.ExecuteAsync(null);
        await WaitUntil(() => vm.DialogContent is TuningIssuePreviewDialogViewModel);
        ((TuningIssuePreviewDialogViewModel)vm.DialogContent).ConfirmCommand.Execute(null);
        await run;

        var results = Assert.IsType<RepairResultsDialogViewModel>(vm.DialogContent);
        Assert.True(vm.IsDialogOpen);
        Assert.True(Assert.Single(results.Rows).Succeeded);
        Assert.Equal("248750", await AppId(song.FilePath));
        Assert.Equal([-2, -2, -2, -2, -2, -2], Row(vm).Arrangements.Single(a => a.ArrangementName == "Bass").TuningOffsets);
        Assert.DoesNotContain(SongIssueType.WrongAppId, Row(vm).QualityIssues);
    }

    [AvaloniaFact]
    public async Task RepairsWaitWhileTheGameRuns()
    {
        Assert.SkipUnless(OperatingSystem.IsLinux(), "The game is stood in for by a renamed sleep.");
        var (host, song) = await Library(new TestSong { DlcKey = "GameRunning", AppId = "221680" });
        host.Settings.RepairOptions.FixAppId = true;
        string game = Path.Combine(TestWorkFolder.NewFolder(), "Rocksmith2014");
        File.Copy("/bin/sleep", game);
        using var running = Process.Start(game, "30");
        try
        {
            await host.ViewModel.RunSelectedRepairsCommand.ExecuteAsync(null);
        }
        finally
        {
            running.Kill();
        }

        Assert.Equal("Rocksmith is running. Close it, then run the repairs again.", Assert.Single(Notices));
        Assert.Equal("221680", await AppId(song.FilePath));
    }

    [AvaloniaFact]
    public async Task APresetSavedFromTheRepairsMenuTicksItsRepairsAgain()
    {
        var (host, _) = await Library(new TestSong { DlcKey = "PresetSong" });
        var options = host.Settings.RepairOptions;
        var button = host.ShowView().RepairsButton;
        options.FixVolume = true;
        host.ViewModel.RepairScrollSpeed = 2.5m;

        MenuItem Item(string header)
        {
            button.Flyout!.Hide();
            button.Flyout.ShowAt(button);
            Dispatcher.UIThread.RunJobs();
            var presets = ((MenuFlyout)button.Flyout).Items.OfType<MenuItem>().Single(m => Equals(m.Header, "Presets"));
            return presets.Items.OfType<MenuItem>().Single(m => Equals(m.Header, header));
        }
        var save = Item("Save ticked repairs as preset...");
        _dialogs.Answers.Names.Enqueue("Mine");
        await ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)save.Command!).ExecuteAsync(save.CommandParameter);
        options.FixVolume = false;
        options.AdjustScrollSpeed = false;
        options.ScrollSpeed = 1.3m;

        var mine = Item("Mine");
        mine.Command!.Execute(mine.CommandParameter);

        Assert.Equal((true, true, 2.5m), (options.FixVolume, options.AdjustScrollSpeed, options.ScrollSpeed));
        Assert.Equal(2.5m, host.ViewModel.RepairScrollSpeed);
    }

    [AvaloniaFact]
    public async Task NormalizeBacksUpThePackageAndWritesItsVolume()
    {
        var (host, song) = await Library(new TestSong { DlcKey = "LoudSong", AudioSeconds = 3 });
        byte[] original = File.ReadAllBytes(song.FilePath);

        await host.ViewModel.NormalizeAudioVolumeCommand.ExecuteAsync(null);

        Assert.Contains("Succeeded: 1", Assert.Single(Notices));
        Assert.Equal(original, File.ReadAllBytes(Path.Combine(Constants.BackupsFolder, "loudsong_p.bak.psarc")));
        await using var psarc = PsarcFile.OpenRead(song.FilePath);
        var attributes = (await new ToolServices().Explorer.GetFileAttributesListAsync(psarc)).Single().Item2;
        Assert.NotEqual(-7f, attributes.SongVolume);
    }

    [AvaloniaFact]
    public async Task NormalizeLeavesASongWhoseBackupFailed()
    {
        var (host, song) = await Library(new TestSong { DlcKey = "NoBackup", AudioSeconds = 3 });
        byte[] original = File.ReadAllBytes(song.FilePath);
        // A folder where the backup copy goes makes the copy fail.
        string blocked = Path.Combine(Constants.BackupsFolder, "nobackup_p.bak.psarc");
        Directory.CreateDirectory(blocked);
        try
        {
            await host.ViewModel.NormalizeAudioVolumeCommand.ExecuteAsync(null);
        }
        finally
        {
            Directory.Delete(blocked);
        }

        Assert.Contains("Not changed (backup failed): 1", Assert.Single(Notices));
        Assert.Equal(original, File.ReadAllBytes(song.FilePath));
    }

    [AvaloniaFact]
    public async Task NormalizeStopsWhileTheGameRuns()
    {
        var (host, song) = await Library(new TestSong { DlcKey = "GameOn", AudioSeconds = 3 });
        host.Services.GetRequiredService<AudioNormalizerService>().IsGameRunning = () => true;
        byte[] original = File.ReadAllBytes(song.FilePath);

        await host.ViewModel.NormalizeAudioVolumeCommand.ExecuteAsync(null);

        Assert.Equal("Rocksmith is running. Close the game before normalizing volume.", Assert.Single(Notices));
        Assert.Equal(original, File.ReadAllBytes(song.FilePath));
    }

    [AvaloniaFact]
    public async Task FixAppIdAsksForASelectionFirst()
    {
        var (host, song) = await Library(new TestSong { DlcKey = "Unticked", AppId = "221680" }, selected: false);

        await host.ViewModel.FixAppIdCommand.ExecuteAsync(null);

        Assert.Equal("Nothing selected. Tick the songs you want to fix the AppID of, or click a row.", Assert.Single(Notices));
        Assert.Equal("221680", await AppId(song.FilePath));
    }

    [AvaloniaFact]
    public async Task FixAppIdWritesTheDefaultAppIdAndRefreshesTheRow()
    {
        var (host, song) = await Library(new TestSong { DlcKey = "AppIdSong", AppId = "221680" });
        Assert.Contains(SongIssueType.WrongAppId, song.QualityIssues);

        await host.ViewModel.FixAppIdCommand.ExecuteAsync(null);

        Assert.Contains("Fixed: 1", Assert.Single(Notices));
        Assert.Equal("248750", await AppId(song.FilePath));
        Assert.DoesNotContain(SongIssueType.WrongAppId, Row(host.ViewModel).QualityIssues);
    }

    [AvaloniaFact]
    public async Task ScrollSpeedIsAppliedThenRestored()
    {
        var (host, _) = await Library(new TestSong { DlcKey = "ScrollSong" });
        var vm = host.ViewModel;
        float? Speed() => Row(vm).Arrangements[0].ScrollSpeed;

        vm.OpenScrollSpeedCommand.Execute(null);
        var dialog = Assert.IsType<ScrollSpeedDialogViewModel>(vm.DialogContent);
        dialog.TargetSpeed = 2.0m;
        dialog.ApplyCommand.Execute(null);
        await WaitUntil(() => Speed() == 2.0f);

        vm.OpenScrollSpeedCommand.Execute(null);
        dialog = Assert.IsType<ScrollSpeedDialogViewModel>(vm.DialogContent);
        Assert.True(dialog.CanRevert);
        dialog.RevertCommand.Execute(null);
        await WaitUntil(() => vm.SongCollection.Count == 1 && Speed() == 4.5f);

        Assert.False(host.Services.GetRequiredService<OBVERA.LocalTools.ScrollSpeedBackupService>().BackupExists);
    }

    [AvaloniaFact]
    public async Task TheAudioSyncCheckMarksASongWhoseNotesComeBeforeItsAudio()
    {
        var (host, song) = await Library(new TestSong { DlcKey = "LateAudio", AudioSeconds = 1 });
        // Three seconds of silence before the tone, while the first note is at one second.
        var wav = new MemoryStream();
        using (var writer = new WaveFileWriter(wav, new WaveFormat(8000, 16, 1)))
            for (int i = 0; i < 8000 * 4; i++)
                writer.WriteSample(i < 8000 * 3 ? 0f : 0.5f * MathF.Sin(2 * MathF.PI * 440 * i / 8000));
        await PsarcEditor.ReplaceEntry(song.FilePath, "audio/windows/song_lateaudio.wav", wav.ToArray());

        await host.ViewModel.CheckAudioSyncCommand.ExecuteAsync(null);

        Assert.Contains(SongIssueType.AudioOutOfSync, song.QualityIssues);
        Assert.Equal(SongStatusKind.OutOfSync, SongRowFormat.Status(song).Kind);
    }
}
