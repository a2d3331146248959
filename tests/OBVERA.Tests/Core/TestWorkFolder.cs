using System.Runtime.CompilerServices;
using OBVERA.Core;

namespace OBVERA.Tests.Core;

/// <summary>
/// Points the program's work folder at a temp folder before anything reads Constants, so no
/// test can write into the user's real work folder; each test also makes its own folder.
/// </summary>
internal static class TestWorkFolder
{
    [ModuleInitializer]
    internal static void Redirect() =>
        Environment.SetEnvironmentVariable(Constants.WorkFolderVariable,
            Path.Combine(Path.GetTempPath(), "obvera-tests-" + Environment.ProcessId));

    /// <summary>A new empty folder under the temp folder.</summary>
    public static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "obvera-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
