/*
 * Checks at startup that a Rocksmith 2014 folder is configured and still exists, and otherwise
 * gets one from the user. ValidateRsDir first offers auto-detected installs that contain a dlc
 * subfolder. It then falls back to a folder picker that repeats until a folder with a dlc
 * subfolder is chosen or the picker is cancelled. A chosen folder is stored in AppSettings and
 * saved; confirming several detected installs also adds all but the first as additional DLC
 * directories.
 */
using Microsoft.Extensions.Logging;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Utils;
using OBVERA.Core;

namespace OBVERA.LocalTools;

/// <summary>
/// Contains methods to validate settings and environment before starting scans.
/// </summary>
public class SettingsValidator
{
    private readonly ILoggingService _logger;
    private readonly IDialogService _dialogService;
    private readonly AppSettings _appSettings;

    public SettingsValidator(ILoggingService logger, IDialogService dialogService, AppSettings appSettings)
    {
        _logger = logger;
        _dialogService = dialogService;
        _appSettings = appSettings;
    }

    /// <summary>
    /// Run initial validations that are required for the app to function.
    /// </summary>
    public async Task PerformInitialValidations()
    {
        await ValidateRsDir();
    }

    /// <summary>
    /// Validate the Rocksmith installation directory. If the saved directory is
    /// gone (moved or reinstalled), auto-detected installs are offered before the
    /// user is asked to browse for one.
    /// </summary>
    public async Task ValidateRsDir()
    {
        if (!string.IsNullOrEmpty(_appSettings.RsInstalledDir) && Directory.Exists(_appSettings.RsInstalledDir))
        {
            _logger.Log(LogLevel.Information, "Validated RS2014 Installation Directory: " + _appSettings.RsInstalledDir);
            return;
        }

        // This is true only when a folder was saved but is now missing, and its note goes at the
        // front of the first dialog so the user knows why they are asked.
        bool savedGone = !string.IsNullOrEmpty(_appSettings.RsInstalledDir);
        string goneNote = savedGone
            ? $"Your saved Rocksmith folder couldn't be found ({_appSettings.RsInstalledDir})." + Environment.NewLine + Environment.NewLine
            : string.Empty;

        // All auto-detected installs (Steam library, roots folder, registry, protocols).
        var detected = SteamExtensions.EnumerateRocksmithDirectories()
            .Where(d => Directory.Exists(Path.Combine(d, "dlc")))
            .ToList();

        // Give the window a moment to appear before the dialog.
        await Task.Delay(300);

        string? primary = null;

        // With one install, the detail shows its path. With several, each line is tagged main or
        // extra by position, and the first in detection order becomes the main folder.
        if (detected.Count > 0)
        {
            string title, message, primaryButton, detail;
            if (detected.Count == 1)
            {
                title = "Rocksmith 2014 folder found";
                message = goneNote + "Use this as your main Rocksmith folder?";
                primaryButton = "Use this folder";
                detail = detected[0];
            }
            else
            {
                title = $"{detected.Count} Rocksmith 2014 folders found";
                message = goneNote +
                    "The first is used as your main folder; the others are scanned for extra CDLC. Use these, or pick your main folder yourself?";
                primaryButton = "Use these";
                detail = string.Join(Environment.NewLine,
                    detected.Select((d, i) => (i == 0 ? "main   " : "extra  ") + d));
            }

            if (await _dialogService.ShowConfirmDialogAsync(message, primaryButton, "Choose another...", detail, title))
            {
                primary = detected[0];
                foreach (var extra in detected.Skip(1))
                {
                    // The case-insensitive check keeps an already listed folder from being added
                    // twice.
                    if (!_appSettings.AdditionalDlcDirectories.Any(d => string.Equals(d, extra, StringComparison.OrdinalIgnoreCase)))
                        _appSettings.AdditionalDlcDirectories.Add(extra);
                }
            }
        }
        else if (savedGone)
        {
            await _dialogService.ShowSimpleDialogAsync(goneNote.TrimEnd() + " Choose where Rocksmith is installed.");
        }

        // The picker is reached when detection found nothing or the user chose another folder. It
        // starts in the first detected folder, or else in the Steam directory.
        while (primary == null)
        {
            string chosen = await _dialogService.ShowOpenFolderDialogAsync(
                "Select Rocksmith 2014 Installation Directory",
                detected.FirstOrDefault() ?? SteamExtensions.GetSteamDirectory());

            if (string.IsNullOrEmpty(chosen))
            {
                // Without this the app silently runs with no library, so be explicit.
                _logger.Log(LogLevel.Warning, "No Rocksmith directory selected. Set it in Settings before scanning.");
                // Returning here leaves RsInstalledDir unchanged and saves nothing.
                return;
            }

            if (Directory.Exists(Path.Combine(chosen, "dlc")))
            {
                primary = chosen;
            }
            else
            {
                await _dialogService.ShowSimpleDialogAsync("Please select a directory that contains a 'dlc' subdirectory.");
            }
        }

        _appSettings.RsInstalledDir = primary;
        // Settings, including any extra folders added above, are saved together with the current
        // data grid value.
        _appSettings.SaveSettingsToFile(_appSettings.CurrentDataGrid);

        // The multi-folder message appears whenever more than one install was detected and the
        // main folder equals the first of them.
        _logger.Log(LogLevel.Information, detected.Count > 1 && primary == detected[0]
            ? $"Using '{primary}' as the main Rocksmith directory and scanning {detected.Count - 1} more."
            : "Validated RS2014 Installation Directory: " + _appSettings.RsInstalledDir);
    }
}
