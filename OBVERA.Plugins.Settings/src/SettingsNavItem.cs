using CommunityToolkit.Mvvm.ComponentModel;

namespace OBVERA.Plugins.Settings;

/// <summary>One row in the settings left list: a section header or a selectable section.</summary>
/// <remarks>
/// Id strings and plugin prefix live in <see cref="SettingsSections"/>.
/// </remarks>
internal sealed partial class SettingsNavItem : ObservableObject
{
    /// <summary>
    /// The toolkit source generator supplies the partial property body that raises PropertyChanged.
    /// </summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    /// <summary>
    /// Id and title are fixed after construction; only IsSelected changes and raises change
    /// notification.
    /// </summary>
    public SettingsNavItem(string id, string title, bool isHeader = false)
    {
        Id = id;
        Title = title;
        IsHeader = isHeader;
    }

    /// <summary>Navigation target, e.g. "folders" or "plugin:{Id}"; headers carry their own "h-…" id.</summary>
    public string Id { get; }

    public string Title { get; }

    /// <summary>Group-label row ("App", "Library", …): not selectable, not navigable.</summary>
    public bool IsHeader { get; }

    /// <summary>Selectable section (any row that is not a header).</summary>
    public bool IsSection => !IsHeader;
}
