using OBVERA.Core;
using CommunityToolkit.Mvvm.ComponentModel;

namespace OBVERA.Plugins.Settings;

/// <summary>
/// One notification kind and its two independent surface toggles. The toggles are observable:
/// each change persists a per-kind key then notifies the owning section, so the two booleans
/// stay editable in one place without a three-state value.
/// </summary>
internal sealed partial class NotificationKindRow : ObservableObject
{
    private readonly NotificationPreferences.Kind _kind;
    private readonly AppSettings _settings;
    private readonly Action _changed;

    [ObservableProperty]
    private bool _toast;

    [ObservableProperty]
    private bool _badge;

    public NotificationKindRow(NotificationPreferences.Kind kind, AppSettings settings, Action changed)
    {
        _kind = kind;
        _settings = settings;
        _changed = changed;
        // Assigns the backing fields directly so loading stored values does not fire the change
        // hooks, which would write the keys back and notify the section during construction.
        _toast = NotificationPreferences.Get(settings, NotificationPreferences.ToastKey(kind.Id), kind.ToastDefault);
        _badge = NotificationPreferences.Get(settings, NotificationPreferences.BadgeKey(kind.Id), kind.BadgeDefault);
    }

    public string Kind => _kind.Id;

    public string Title => _kind.Title;

    public string Help => _kind.Help;

    partial void OnToastChanged(bool value)
    {
        // Uses the kind's id as the key suffix, so toast and badge are stored separately and
        // changing one never touches the other.
        NotificationPreferences.Set(_settings, NotificationPreferences.ToastKey(Kind), value);
        // Runs only after the setting is saved, so the section reads the new value when notified.
        _changed();
    }

    partial void OnBadgeChanged(bool value)
    {
        NotificationPreferences.Set(_settings, NotificationPreferences.BadgeKey(Kind), value);
        _changed();
    }
}
