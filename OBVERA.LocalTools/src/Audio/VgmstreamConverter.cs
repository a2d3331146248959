using System.Diagnostics;
using OBVERA.Core.Interfaces;

namespace OBVERA.LocalTools.Audio;

/// <summary>
/// Decodes a WEM to WAV with the vgmstream command line tool (vgmstream-cli), found next to the
/// program or on the PATH. Where the tool isn't installed nothing is converted.
/// </summary>
public class VgmstreamConverter
{
    private static readonly string ToolName = OperatingSystem.IsWindows() ? "vgmstream-cli.exe" : "vgmstream-cli";

    private readonly ILoggingService _logger;

    public VgmstreamConverter(ILoggingService logger)
    {
        _logger = logger;
    }

    public bool IsAvailable() => FindTool() is not null;

    /// <summary>
    /// Writes the WAV next to the WEM under the same name, so a WEM in the audio cache lands as the
    /// song's cached audio. Null when the tool is missing, fails or runs past its time.
    /// </summary>
    public async Task<string?> ConvertWemToWavAsync(string wemPath)
    {
        var tool = FindTool();
        if (tool is null)
            return null;

        var wavPath = Path.ChangeExtension(wemPath, ".wav");
        // Written under a temporary name first, so a half-written file never looks like cached audio.
        var partialPath = wavPath + ".tmp";
        var start = new ProcessStartInfo(tool)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add("-o");
        start.ArgumentList.Add(partialPath);
        start.ArgumentList.Add(wemPath);

        using var timeout = new CancellationTokenSource(ConversionTimeout.For(wemPath));
        try
        {
            using var process = Process.Start(start)!;
            var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
            var error = process.StandardError.ReadToEndAsync(timeout.Token);
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                process.Kill(entireProcessTree: true);
                _logger.LogWarning($"vgmstream took too long on {Path.GetFileName(wemPath)} and was stopped.");
                return null;
            }

            if (process.ExitCode != 0 || !File.Exists(partialPath))
            {
                _logger.LogWarning($"vgmstream couldn't convert {Path.GetFileName(wemPath)}: {(await error).Trim()}");
                return null;
            }

            await output;
            File.Move(partialPath, wavPath, overwrite: true);
            return wavPath;
        }
        catch (Exception ex)
        {
            _logger.LogError($"vgmstream conversion failed: {ex.Message}");
            return null;
        }
        finally
        {
            try { File.Delete(partialPath); } catch { }
        }
    }

    private static string? FindTool()
    {
        var folders = new[] { AppContext.BaseDirectory }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        return folders.Select(folder => Path.Combine(folder, ToolName)).FirstOrDefault(File.Exists);
    }
}
