// Stand-in for the DialogHost.Avalonia package: a content control that shows dialogs over its
// content, found by its Identifier. Dialogs stack: one opened while another is open shows on top,
// and closing it brings the one below back.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace DialogHostAvalonia;

/// <summary>
/// Shows its Content, and over it a dimmed overlay with the topmost open dialog in a centred card.
/// </summary>
public class DialogHost : ContentControl
{
    // Hosts in a visual tree, the ones Show and Close can find.
    private static readonly List<DialogHost> LoadedHosts = [];

    // Open dialogs, the last one on top.
    private readonly List<(object Content, TaskCompletionSource<object?> Result)> _dialogs = [];

    private Border? _overlay;

    // The content bound to DialogContent, shown while IsOpen is set from a binding, and its entry.
    private object? _boundContent;
    private TaskCompletionSource<object?>? _boundResult;

    public static readonly StyledProperty<string?> IdentifierProperty =
        AvaloniaProperty.Register<DialogHost, string?>(nameof(Identifier));

    public static readonly StyledProperty<bool> CloseOnClickAwayProperty =
        AvaloniaProperty.Register<DialogHost, bool>(nameof(CloseOnClickAway));

    public static readonly DirectProperty<DialogHost, bool> IsOpenProperty =
        AvaloniaProperty.RegisterDirect<DialogHost, bool>(nameof(IsOpen), o => o.IsOpen, (o, v) => o.IsOpen = v,
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly DirectProperty<DialogHost, object?> DialogContentProperty =
        AvaloniaProperty.RegisterDirect<DialogHost, object?>(nameof(DialogContent), o => o.DialogContent, (o, v) => o.DialogContent = v);

    static DialogHost()
    {
        TemplateProperty.OverrideDefaultValue<DialogHost>(new FuncControlTemplate<DialogHost>(BuildTemplate));
    }

    /// <summary>The name Show and Close use to find this host.</summary>
    public string? Identifier
    {
        get => GetValue(IdentifierProperty);
        set => SetValue(IdentifierProperty, value);
    }

    /// <summary>A press on the overlay outside the dialog closes the topmost dialog with no result.</summary>
    public bool CloseOnClickAway
    {
        get => GetValue(CloseOnClickAwayProperty);
        set => SetValue(CloseOnClickAwayProperty, value);
    }

    /// <summary>
    /// True while any dialog is open. Setting it opens DialogContent as a dialog, or closes that
    /// dialog again.
    /// </summary>
    public bool IsOpen
    {
        get => _dialogs.Count > 0;
        set
        {
            if (value && _boundResult is null && _boundContent is not null)
                _boundResult = OpenEntry(_boundContent);
            else if (!value && _boundResult is { } bound)
                CloseEntry(_dialogs.FindIndex(d => d.Result == bound), null);
        }
    }

    /// <summary>
    /// The topmost open dialog's content; null when none is open. Setting it gives the content
    /// IsOpen shows, replacing it in place while it is open.
    /// </summary>
    public object? DialogContent
    {
        get => _dialogs.Count > 0 ? _dialogs[^1].Content : null;
        set
        {
            _boundContent = value;
            int index = _dialogs.FindIndex(d => d.Result == _boundResult);
            if (_boundResult is null || index < 0 || value is null) return;
            object? oldContent = DialogContent;
            _dialogs[index] = (value, _boundResult);
            RaisePropertyChanged(DialogContentProperty, oldContent, DialogContent);
        }
    }

    /// <summary>
    /// Shows <paramref name="content"/> on the host named <paramref name="dialogIdentifier"/> (with
    /// null, on the only host there is). The task ends with the result the dialog is closed with.
    /// </summary>
    public static Task<object?> Show(object content, string? dialogIdentifier)
    {
        ArgumentNullException.ThrowIfNull(content);
        return FindHost(dialogIdentifier).Open(content);
    }

    /// <summary>Closes the topmost dialog of the named host, ending its Show with <paramref name="parameter"/>.</summary>
    public static void Close(string? dialogIdentifier, object? parameter = null) =>
        FindHost(dialogIdentifier).CloseTop(parameter);

    private static DialogHost FindHost(string? dialogIdentifier)
    {
        var hosts = dialogIdentifier is null
            ? LoadedHosts
            : LoadedHosts.Where(h => h.Identifier == dialogIdentifier).ToList();
        return hosts.Count switch
        {
            1 => hosts[0],
            0 => throw new InvalidOperationException($"No loaded DialogHost has the identifier \"{dialogIdentifier}\"."),
            _ => throw new InvalidOperationException($"More than one loaded DialogHost has the identifier \"{dialogIdentifier}\".")
        };
    }

    private Task<object?> Open(object content) => OpenEntry(content).Task;

    private TaskCompletionSource<object?> OpenEntry(object content)
    {
        var result = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        bool wasOpen = IsOpen;
        object? oldContent = DialogContent;
        _dialogs.Add((content, result));
        RaisePropertyChanged(DialogContentProperty, oldContent, DialogContent);
        if (!wasOpen)
            RaisePropertyChanged(IsOpenProperty, false, true);
        return result;
    }

    private void CloseTop(object? parameter)
    {
        if (_dialogs.Count == 0)
            throw new InvalidOperationException("The DialogHost has no open dialog to close.");
        CloseEntry(_dialogs.Count - 1, parameter);
    }

    private void CloseEntry(int index, object? parameter)
    {
        if (index < 0) return;
        object? oldContent = DialogContent;
        var (_, result) = _dialogs[index];
        _dialogs.RemoveAt(index);
        if (result == _boundResult)
            _boundResult = null;
        RaisePropertyChanged(DialogContentProperty, oldContent, DialogContent);
        if (!IsOpen)
            RaisePropertyChanged(IsOpenProperty, true, false);
        result.TrySetResult(parameter);
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        LoadedHosts.Add(this);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        LoadedHosts.Remove(this);
        base.OnDetachedFromVisualTree(e);
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        if (_overlay is not null)
            _overlay.PointerPressed -= OverlayPressed;
        _overlay = e.NameScope.Find<Border>("PART_Overlay");
        if (_overlay is not null)
            _overlay.PointerPressed += OverlayPressed;
    }

    private void OverlayPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!CloseOnClickAway || !IsOpen)
            return;
        e.Handled = true;
        CloseTop(null);
    }

    // The content, then (while a dialog is open) the dimmed overlay and the dialog card over it.
    private static Control BuildTemplate(DialogHost host, INameScope scope)
    {
        var content = new ContentPresenter
        {
            Name = "PART_ContentPresenter",
            [~ContentPresenter.ContentProperty] = host[~ContentProperty],
            [~ContentPresenter.ContentTemplateProperty] = host[~ContentTemplateProperty],
        }.RegisterInNameScope(scope);

        var overlay = new Border
        {
            Name = "PART_Overlay",
            Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)),
        }.RegisterInNameScope(scope);

        var card = new Border
        {
            Name = "PART_DialogCard",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(32),
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(6),
            BoxShadow = BoxShadows.Parse("0 4 16 0 #60000000"),
            Child = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = new ContentPresenter
                {
                    Name = "PART_DialogPresenter",
                    [~ContentPresenter.ContentProperty] = host[~DialogContentProperty],
                    // Text content (a plain string) is shown selectable, so it can be copied out.
                    // Only the dialog content itself: text inside a dialog (a button's label) keeps
                    // its own template, or the selectable text would take the button's clicks.
                    ContentTemplate = new FuncDataTemplate<object>(content => content is string or Control,
                        (content, _) => content as Control ?? new SelectableTextBlock { Text = (string)content, TextWrapping = TextWrapping.NoWrap }),
                },
            },
        }.RegisterInNameScope(scope);
        card.Resources.ThemeDictionaries[ThemeVariant.Light] = new ResourceDictionary
        {
            ["DialogHostCardBackground"] = new SolidColorBrush(Colors.White),
        };
        card.Resources.ThemeDictionaries[ThemeVariant.Dark] = new ResourceDictionary
        {
            ["DialogHostCardBackground"] = new SolidColorBrush(Color.FromRgb(0x2B, 0x2D, 0x31)),
        };
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("DialogHostCardBackground"));

        var dialogLayer = new Panel
        {
            Name = "PART_DialogLayer",
            [~IsVisibleProperty] = host[~IsOpenProperty],
            Children = { overlay, card },
        }.RegisterInNameScope(scope);

        return new Panel { Children = { content, dialogLayer } };
    }
}
