using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using OBVERA.Core.Utils;
using OBVERA.LocalTools.Ignition;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;


namespace OBVERA.UserInterface.ViewModels;


public partial class BrowseCdlcDialogViewModel : ViewModelBase
{
    [ObservableProperty]
    private string dialogTitle = "Browse CDLCs on Ignition";

    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private string statusText = string.Empty;

    [ObservableProperty]
    private ObservableCollection<IgnitionCDLC> results = new();

    [ObservableProperty]
    private IgnitionCDLC? selectedResult;

    [ObservableProperty]
    private bool hasResults;

    /// <summary>
    /// The last non-null selected result.
    /// </summary>
    private IgnitionCDLC? _lastSelectedResult;

    /// <summary>
    /// Raised by Close; with no handler attached, Close does nothing.
    /// </summary>
    public System.Action? OnClose { get; set; }

    /// <summary>
    /// Sets the dialog title.
    /// </summary>
    public void SetTitle(string title) => DialogTitle = title;

    /// <summary>
    /// Sets the loading state with a descriptive message about what is being searched.
    /// </summary>
    public void SetLoading(string searchDescription)
    {
        // HasResults is forced false so results from an earlier search are hidden while the new
        // one runs.
        IsLoading = true;
        HasResults = false;
        StatusText = $"Searching for {searchDescription}...";
    }

    /// <summary>
    /// Sets the results list and transitions to display mode.
    /// </summary>
    public void SetResults(List<IgnitionCDLC> cdlcs)
    {
        // Replaces the whole collection rather than mutating it, so the view rebinds once; the
        // caller's list is copied, not kept.
        Results = new ObservableCollection<IgnitionCDLC>(cdlcs);
        HasResults = Results.Count > 0;
        StatusText = Results.Count > 0
            ? $"{Results.Count} CDLCs found"
            : "No CDLCs found on Ignition.";
        // Loading is cleared last, after results and status are set, so the view never shows the
        // idle state with stale text.
        IsLoading = false;
    }

    /// <summary>
    /// Sets an error state with the given message.
    /// </summary>
    public void SetError(string message)
    {
        IsLoading = false;
        HasResults = false;
        StatusText = message;
    }

    /// <summary>
    /// Opens the selected (or last-selected) CDLC in Ignition.
    /// </summary>
    [RelayCommand]
    public void ViewOnIgnition()
    {
        // Falls back to the last non-null pick, so the command still opens a listing after the
        // grid clears its selection (for example when focus moves to the button).
        var cdlc = SelectedResult ?? _lastSelectedResult;
        if (cdlc is null)
            return;

        var url = IgnitionLibraryService.CdlcUrl(cdlc.Id);
        // Failures from launching the browser are swallowed; the dialog shows no error and stays
        // open.
        try
        {
            ProcessHelper.OpenUrl(url);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Requests that this dialog be closed.
    /// </summary>
    [RelayCommand]
    public void Close() => OnClose?.Invoke();

    /// <summary>
    /// Remembers the last non-null <see cref="SelectedResult"/>.
    /// </summary>
    partial void OnSelectedResultChanged(IgnitionCDLC? value)
    {
        // Null selections are ignored, so the remembered result survives deselection until another
        // row is picked.
        if (value is not null)
            _lastSelectedResult = value;
    }
}
