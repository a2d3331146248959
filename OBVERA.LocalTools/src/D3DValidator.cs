using Microsoft.Extensions.Logging;
using OBVERA.Core;
using OBVERA.Core.Interfaces;

namespace OBVERA.LocalTools;

/// <summary>
/// Checks the game folder's D3DX9_42.dll, the file name the CDLC Enabler loads under, against the
/// enabler copy shipped beside the program, and puts that copy in place when asked.
/// </summary>
public sealed class D3DValidator
{
    public enum D3DState
    {
        Valid,
        /// <summary>A D3DX9_42.dll is there but is not the enabler's (often another mod's proxy).</summary>
        Invalid,
        Missing,
    }

    internal const string FileName = "D3DX9_42.dll";

    private readonly AppSettings _settings;
    private readonly ILoggingService _logger;

    public D3DValidator(AppSettings settings, ILoggingService logger)
    {
        _settings = settings;
        _logger = logger;
    }

    /// <summary>The enabler copy the game's file is compared with and replaced by.</summary>
    internal string EnablerPath { get; init; } = Path.Combine(AppContext.BaseDirectory, FileName);

    private string GamePath => Path.Combine(_settings.RsInstalledDir, FileName);

    public D3DState Validate()
    {
        if (string.IsNullOrEmpty(_settings.RsInstalledDir) || !File.Exists(GamePath))
            return D3DState.Missing;
        // Without an enabler copy to compare with, the game's file is taken as it is.
        if (!File.Exists(EnablerPath))
            return D3DState.Valid;
        return File.ReadAllBytes(GamePath).AsSpan().SequenceEqual(File.ReadAllBytes(EnablerPath))
            ? D3DState.Valid
            : D3DState.Invalid;
    }

    /// <summary>Replaces the game's other D3DX9_42.dll (the caller has backed it up).</summary>
    public void HandleExistingInvalidD3DFile() => InstallEnabler();

    public void HandleNonExistentD3DFile() => InstallEnabler();

    private void InstallEnabler()
    {
        if (string.IsNullOrEmpty(_settings.RsInstalledDir) || !File.Exists(EnablerPath))
        {
            _logger.Log(LogLevel.Warning, "D3DX9_42.dll not installed: no Rocksmith folder is set or this build ships no CDLC Enabler copy.");
            return;
        }
        File.Copy(EnablerPath, GamePath, overwrite: true);
        _logger.Log(LogLevel.Information, "Installed the CDLC Enabler D3DX9_42.dll into " + _settings.RsInstalledDir);
    }
}
