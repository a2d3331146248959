using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Metadata;

namespace OBVERA.Plugins.Settings;

/// <summary>
/// A single shared settings row: left title + help stack,
/// free action slot on the right, optional full-width detail under it. Every toggle, toolbar and
/// inline-editing area on the page is one of these.
/// </summary>
/// <remarks>
/// This is a **SettingRow**, not a "plugin row" — its sole consumer is the Settings page today,
/// but nothing in it knows that. Keep it that way: no settings-page specifics belong in here.
/// </remarks>
public class SettingRow : TemplatedControl
{
    /// <summary>
    /// Null title or help is skipped by search, so an unlabeled row matches only by keywords or an
    /// empty query.
    /// </summary>
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<SettingRow, string?>(nameof(Title));

    public static readonly StyledProperty<string?> HelpProperty =
        AvaloniaProperty.Register<SettingRow, string?>(nameof(Help));

    /// <summary>
    /// Keywords never render; they are passed to search alongside title and help.
    /// </summary>
    public static readonly StyledProperty<string?> KeywordsProperty =
        AvaloniaProperty.Register<SettingRow, string?>(nameof(Keywords));

    /// <summary>
    /// Registered as object so any control or data value can fill the slot; a null value leaves the
    /// slot empty.
    /// </summary>
    public static readonly StyledProperty<object?> ActionProperty =
        AvaloniaProperty.Register<SettingRow, object?>(nameof(Action));

    /// <summary>
    /// Left null by default so the detail area stays hidden until content is assigned.
    /// </summary>
    public static readonly StyledProperty<object?> DetailProperty =
        AvaloniaProperty.Register<SettingRow, object?>(nameof(Detail));

    /// <summary>Primary label (left column, medium weight).</summary>
    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    /// <summary>Secondary help text (left column, muted, wraps). Also matched by settings search.</summary>
    public string? Help
    {
        get => GetValue(HelpProperty);
        set => SetValue(HelpProperty, value);
    }

    /// <summary>
    /// One line of invisible search synonyms: title/help wording can miss what people type
    /// ("path" for "Install location", "cookies" for "ignition"). Matched by settings search.
    /// </summary>
    public string? Keywords
    {
        get => GetValue(KeywordsProperty);
        set => SetValue(KeywordsProperty, value);
    }

    /// <summary>
    /// Right slot: switch, button, combo … Declared as the control's default content, so child
    /// elements written inside the row are assigned here.
    /// </summary>
    [Content]
    public object? Action
    {
        get => GetValue(ActionProperty);
        set => SetValue(ActionProperty, value);
    }

    /// <summary>
    /// Full-width area below both columns: inline editing, validation, effective paths,
    /// results, progress, inspect tree (shown only when non-null — control theme :empty rule).
    /// </summary>
    public object? Detail
    {
        get => GetValue(DetailProperty);
        set => SetValue(DetailProperty, value);
    }

    /// <summary>Whether this row matches a query (settings search). Empty query matches all.</summary>
    public bool Matches(string? query) => SettingsSearch.Matches(query, Title, Help, Keywords);
}
