using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RalvoVo.ViewModels.Common;

/// <summary>
/// A sidebar section: an h1 label with a vertical list of nav items beneath it.
/// </summary>
internal partial class SidebarSection : ObservableObject
{
    /// <summary>
    /// Sections start visible until something sets this to false.
    /// </summary>
    [ObservableProperty]
    private bool _isVisible = true;

    public SidebarSection(string title, ObservableCollection<SidebarItem> items)
    {
        Title = title;
        // The caller's collection is stored as given, so items it adds or removes later appear in
        // this section.
        Items = items;
    }

    public string Title { get; }

    public ObservableCollection<SidebarItem> Items { get; }
}
