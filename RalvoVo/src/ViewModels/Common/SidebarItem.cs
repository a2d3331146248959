using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using RalvoVo.ViewModels.Common;

using OBVERA.UserInterface;

namespace RalvoVo.ViewModels.Common;

/// <summary>
/// One tab in the sidebar.
/// </summary>
internal sealed partial class SidebarItem : ObservableObject
{
    /// <summary>
    /// The constructor takes a non-nullable plugin, yet Plugin is declared nullable, so bindings
    /// must handle null.
    /// </summary>
    public SidebarItem ( IPlugin plugin )
    {
        Plugin = plugin;
    }

    /// <summary>The plugin this tab launches.</summary>
    public IPlugin? Plugin { get; }

    /// <summary>
    /// The toolkit generates IsActive with change notification; nothing here keeps only one item
    /// active.
    /// </summary>
    [ObservableProperty] private bool isActive;

    /// <summary>Notification count shown as a badge on the item. Zero ⇒ no badge.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor ( nameof ( HasBadge ) )]
    private int badgeCount;

    /// <summary>
    /// A negative count shows no badge, same as zero.
    /// </summary>
    public bool HasBadge => BadgeCount > 0;

    /// <summary>The plugin's icon; IPlugin.Icon is a default interface member, which bindings can't reach.</summary>
    public Avalonia.Media.StreamGeometry? Icon => Plugin?.Icon;
}
