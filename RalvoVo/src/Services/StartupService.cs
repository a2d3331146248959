using System;
using System.Threading.Tasks;
using OBVERA.Core.Interfaces;
using OBVERA.LocalTools;
using Microsoft.Extensions.Logging;

namespace RalvoVo.Services;

/// <summary>
/// The checks that run once the main window is up: the settings validator's initial
/// validations (the Rocksmith folder, asked for when it is missing).
/// </summary>
internal sealed class StartupService
{
    private readonly SettingsValidator _validator;
    private readonly ILoggingService _logger;

    public StartupService(SettingsValidator validator, ILoggingService logger)
    {
        _validator = validator;
        _logger = logger;
    }

    public async Task RunAsync()
    {
        try
        {
            await _validator.PerformInitialValidations();
        }
        catch (Exception ex)
        {
            // A failed check leaves the app running; Settings can fix what it was after.
            _logger.Log(LogLevel.Warning, $"Startup: initial validation failed: {ex.Message}");
        }
    }
}
