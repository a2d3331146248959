/*
 * Holds the state of a song list view model: injected services in readonly fields, string keys,
 * flags, caches, scan cancellation and debouncing handles, and one generated observable property.
 * Because it implements IRecipient for SongsChanged, SongsRescanRequested, SelectSongsRequested
 * and SongUserDataChanged, it can be registered with an IMessenger to receive those four message
 * types.
 */
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Interfaces.Ui;
using OBVERA.Core.Messages;
using OBVERA.Core.Utils;
using OBVERA.LocalTools;
using OBVERA.LocalTools.Audio;
using OBVERA.LocalTools.DataGridExport;
using OBVERA.LocalTools.FileOperations;
using OBVERA.LocalTools.Ignition;
using OBVERA.LocalTools.Tags;
using OBVERA.UserInterface;
using OBVERA.UserInterface.Palette;
using OBVERA.UserInterface.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

namespace OBVERA.Plugins.SongManager;

/// <summary>
/// ViewModel for the SongManager UserControl that handles:
/// - Filtering and searching songs
/// - Sorting and grouping functionality
/// - Multi-selection and batch operations
/// </summary>
internal partial class SongManagerViewModel : ViewModelBase, IExportableGrid, ILeavable, IActivatable, IRecipient<SongsChanged>, IRecipient<SongsRescanRequested>,
        IRecipient<SelectSongsRequested>, IRecipient<SongUserDataChanged>, IPaletteCommandSource
{
    #region Fields

    private readonly AudioSyncCheck _audioSyncCheck;

    private const string DismissedUpdateCountKey = "SongManager.DismissedUpdateCount";
    /// <summary>
    /// Nullable, so a null value can be told apart from a cached count of zero.
    /// </summary>
    private int? _dismissedUpdateCountCache;
    private bool _syncingTagChecks;
    private bool _syncingFolderChecks;

    private const string GridKey = "dgSongsMaster";

    private readonly ILoggingService _logger;
    private readonly AppSettings _appSettings;
    private readonly IDialogService _dialogService;
    private readonly ProgressAggregatorService _progressService;
    private readonly FileArchivingService _fileArchivingService;
    private readonly SharedData _sharedData;
    private readonly FileScanner _fileScanner;
    /// <summary>
    /// Declared nullable, unlike most other services here, so any code using these fields must
    /// allow for null.
    /// </summary>
    private readonly FileTools? _fileTools;
    private readonly AudioFacade? _audio;
    private readonly AudioPlayerViewModel _audioPlayerViewModel;
    private readonly DataGridTools? _dataGridTools;
    private readonly IServiceProvider _serviceProvider;
    private readonly IgnitionCollectionComparer _ignitionCollectionComparer;
    private readonly IMessenger _messenger;
    private readonly TagService _tagService;
    private readonly DataGridExport _dataGridExport;
    private readonly SongUserDataStore _userData;
    private readonly ProfileService _profileService;
    /// <summary>
    /// Volatile, so a write from one thread is seen by reads on other threads without a lock.
    /// </summary>
    private volatile bool _needsReload;
    private int _totalSongCount;

    #endregion Fields

    #region Properties

    private bool _suppressStatusText;

    private System.Func<Task>? _noticeAction;

    private System.Func<Task>? _noticeAction2;

    private int _noticeToken;

    private bool _noticeIsScanProblem;

    private SongManagerViewModel.EmptyKind _emptyKind;

    private const string DetailPanelVisibleKey = "SongManager.DetailPanelVisible";

    /// <summary>
    /// Internal rather than private, so other types in the assembly can use the same key string.
    /// </summary>
    internal const string DetailPanelWidthKey = "SongManager.DetailPanelWidth";

    private bool _loadingUiState;

    private int _detectSeq;

    #endregion Properties

    #region Scan Engine Fields

    /// <summary>
    /// Null until a CancellationTokenSource is assigned; code that cancels through it must check
    /// for null first.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    /// <summary>
    /// Volatile for the same reason as the reload flag: another thread can set it while a scan
    /// runs.
    /// </summary>
    private volatile bool _scanCancelled;
    private Debouncer? _rescanRequests;

    #endregion Scan Engine Fields

    #region Column Visibility Fields

    private bool _suppressFilterRefresh;

    #endregion Column Visibility Fields

    #region Setlist Manager Fields

    internal const string SetlistManagerLabel = "Setlist Manager";

    internal const int AddToSetlistApi = 5;

    private IReadOnlyDictionary<string, ProfileSongStats>? _profileStats;
    private string? _statsPath;
    private DateTime _statsWriteTimeUtc;

    #endregion Setlist Manager Fields

    #region Views

    public const string AllSongsViewName = "All songs";

    #endregion Views

    #region Audio Sync

    /// <summary>
    /// The CommunityToolkit source generator supplies this partial property's body, which raises
    /// property change notifications when the value changes.
    /// </summary>
    [ObservableProperty]
    public partial bool IsCheckingAudioSync { get; set; }

    #endregion Audio Sync
}
