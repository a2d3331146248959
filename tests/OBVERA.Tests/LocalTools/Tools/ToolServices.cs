using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging.Abstractions;
using OBVERA.Core;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Utils;
using OBVERA.LocalTools;
using OBVERA.LocalTools.Audio;
using OBVERA.LocalTools.FileOperations;
using OBVERA.LocalTools.PsarcTools;

namespace OBVERA.Tests.LocalTools.Tools;

/// <summary>The tools wired together the way the program's service registration joins them.</summary>
internal sealed class ToolServices
{
    public ILoggingService Logger { get; } = new LoggingService(NullLoggerFactory.Instance);
    public AppSettings Settings { get; } = new();
    public SharedData SharedData { get; } = new();
    public IMessenger Messenger { get; } = new WeakReferenceMessenger();

    public PsarcExplorer Explorer => new(Logger, Settings);
    public FileArchivingService Archiving => new(Logger, new ObveraFolderValidator(Logger), Settings, SharedData);
    public MusicExtractor Extractor => new(Logger, new VgmstreamConverter(Logger), new WemRewrap());
    public BuildBasedRepair BuildRepair => new(Logger, Archiving);

    /// <summary>Repairs, with the game taken as not running.</summary>
    public RepairTools Repair => new(Logger, SharedData, new FileTools(Logger, Settings, new ZipUtilities()), Explorer,
        Archiving, Extractor, Messenger, BuildRepair) { IsGameRunning = () => false };
}
