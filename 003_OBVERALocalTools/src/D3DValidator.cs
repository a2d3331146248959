using Microsoft.Extensions.Logging;
using OBVERA.Core;
using OBVERA.Core.Interfaces;
using OBVERA.LocalTools.FileOperations;

namespace OBVERA.LocalTools;

/// <summary>
/// Checks the Rocksmith folder's D3DX9_42.dll, the CDLC Enabler that lets the game load custom
/// songs, against the copy the program ships beside itself, and puts that copy in place.
/// </summary>
public class D3DValidator
{
    public enum D3DState
    {
        /// <summary>The game's file is the shipped CDLC Enabler.</summary>
        Valid,
        /// <summary>Nothing to check: no Rocksmith folder, or no shipped copy to compare with.</summary>
        NotChecked,
        /// <summary>The game has a D3DX9_42.dll, but not the shipped one.</summary>
        Invalid,
        /// <summary>The game folder has no D3DX9_42.dll.</summary>
        Missing
    }

    internal const string FileName = "D3DX9_42.dll";

    private readonly ILoggingService _logger;
    private readonly AppSettings _appSettings;

    public D3DValidator(ILoggingService logger, AppSettings appSettings)
    {
        _logger = logger;
        _appSettings = appSettings;
    }

    /// <summary>The CDLC Enabler copy that ships in the program's folder.</summary>
    internal static string ShippedPath => Path.Combine(AppContext.BaseDirectory, FileName);

    private string GamePath => Path.Combine(_appSettings.RsInstalledDir, FileName);

    public D3DState Validate()
    {
        if (string.IsNullOrEmpty(_appSettings.RsInstalledDir) || !Directory.Exists(_appSettings.RsInstalledDir))
        {
            _logger.Log(LogLevel.Warning, "D3D check skipped: the Rocksmith folder isn't set or doesn't exist.");
            return D3DState.NotChecked;
        }
        if (!File.Exists(ShippedPath))
        {
            _logger.Log(LogLevel.Warning, $"D3D check skipped: no {FileName} ships with this build ({ShippedPath}).");
            return D3DState.NotChecked;
        }
        if (!File.Exists(GamePath)) return D3DState.Missing;
        return FileExtensions.ContentEquals(GamePath, ShippedPath) ? D3DState.Valid : D3DState.Invalid;
    }

    /// <summary>Replaces the game's other D3DX9_42.dll with the shipped one. The caller backs it up first.</summary>
    public void HandleExistingInvalidD3DFile() => Install("Replaced");

    /// <summary>Puts the shipped D3DX9_42.dll into the game folder.</summary>
    public void HandleNonExistentD3DFile() => Install("Installed");

    private void Install(string verb)
    {
        if (FileExtensions.CopyFile(ShippedPath, GamePath, true, false))
            _logger.Log(LogLevel.Information, $"{verb} '{FileName}' in {_appSettings.RsInstalledDir}.");
        else
            _logger.Log(LogLevel.Error, $"Couldn't copy '{FileName}' to {_appSettings.RsInstalledDir}.");
    }
}
