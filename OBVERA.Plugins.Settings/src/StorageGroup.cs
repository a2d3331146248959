/*
 * Holds one category heading with its storage locations, kept in an observable collection that
 * raises change notifications when items are added or removed.
 */
using System.Collections.ObjectModel;
using OBVERA.LocalTools.Storage;

namespace OBVERA.Plugins.Settings;

/// <summary>Storage locations for one category heading.</summary>
public sealed class StorageGroup
{
    public StorageGroup(string category, IEnumerable<StorageLocation> locations)
    {
        Category = category;
        // The sequence is copied once here, so later changes to the caller's source are not seen.
        Locations = new ObservableCollection<StorageLocation>(locations);
    }

    public string Category { get; }

    public ObservableCollection<StorageLocation> Locations { get; }
}
