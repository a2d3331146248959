using RalvoVo.Services;

namespace OBVERA.Tests.App;

public class LegacyExeRedirectTests
{
    private sealed class Shortcuts(Dictionary<string, string> targets) : IShortcutStore
    {
        public Dictionary<string, string> Targets { get; } = targets;
        public IEnumerable<string> FindShortcuts() => Targets.Keys.ToList();
        public string? GetTarget(string shortcutPath) => Targets[shortcutPath];
        public void SetTarget(string shortcutPath, string target, string workingDirectory) => Targets[shortcutPath] = target;
    }

    [Fact]
    public void StartedAsTheOldExeItRepointsShortcutsAndRestartsTheNewOne()
    {
        string install = Core.TestWorkFolder.NewFolder();
        string oldExe = Path.Combine(install, LegacyExeRedirect.LegacyExeName);
        string newExe = Path.Combine(install, LegacyExeRedirect.NewExeName);
        File.WriteAllText(newExe, "");
        var shortcuts = new Shortcuts(new()
        {
            ["desktop.lnk"] = oldExe,
            ["other.lnk"] = Path.Combine(install, "other.exe"),
        });
        (string Exe, string Args)? started = null;
        var redirect = new LegacyExeRedirect(shortcuts) { StartProcess = (exe, args) => started = (exe, args) };

        Assert.True(redirect.TryRedirect(oldExe, ["--obvera-restart", "my song.psarc", "--scan"]));

        Assert.Equal((newExe, "--obvera-restart \"my song.psarc\" --scan"), started);
        Assert.Equal(newExe, shortcuts.Targets["desktop.lnk"]);
        Assert.Equal(Path.Combine(install, "other.exe"), shortcuts.Targets["other.lnk"]);
        // Started under the new name, nothing is redirected.
        Assert.False(redirect.TryRedirect(newExe, []));
    }
}
