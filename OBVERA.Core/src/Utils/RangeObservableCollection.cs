using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using Avalonia.Threading;

namespace OBVERA.Core.Utils;

/// <summary>
/// An ObservableCollection that supports batch updates via AddRange, RemoveRange, and ApplyRange.
/// Fires a single Reset notification for any bulk operation so WPF/Avalonia repaints in one pass.
/// Plain Add/Remove/Clear calls behave exactly as before via the base class.
/// </summary>
public class RangeObservableCollection<T> : ObservableCollection<T>
{
    /// <summary>
    /// While true, every CollectionChanged from the base class is swallowed; the bulk methods set
    /// it, mutate Items directly, then clear it before raising one Reset.
    /// </summary>
    private bool _suppressNotification;

    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        if (!_suppressNotification)
            base.OnCollectionChanged(e);
    }

    /// <summary>Replaces all items with <paramref name="items"/> in a single Reset notification.</summary>
    public void ReplaceAll(IEnumerable<T> items)
    {
        // Base-class Add/Remove do no such check, so only these bulk methods reject calls from
        // other threads.
        if (!Dispatcher.UIThread.CheckAccess())
            throw new InvalidOperationException("ReplaceAll must be called on the UI thread. Use Dispatcher.UIThread.Post() or InvokeAsync().");
        _suppressNotification = true;
        Items.Clear();
        foreach (T item in items)
            Items.Add(item);
        // If enumerating items throws, this flag stays true and later notifications are lost until
        // another bulk call resets it.
        _suppressNotification = false;
        // Reset is raised even when both old and new contents are empty, unlike AddRange and
        // ApplyRange.
        RaiseReset();
    }

    /// <summary>Appends all items without firing per-item events. Fires one Reset at the end.</summary>
    public void AddRange(IEnumerable<T> items)
    {
        if (!Dispatcher.UIThread.CheckAccess())
            throw new InvalidOperationException("AddRange must be called on the UI thread. Use Dispatcher.UIThread.Post() or InvokeAsync().");
        bool anyAdded = false;
        _suppressNotification = true;
        foreach (T item in items)
        {
            Items.Add(item);
            anyAdded = true;
        }
        _suppressNotification = false;
        // Empty input raises nothing, so listeners see no event for a no-op.
        if (anyAdded) RaiseReset();
    }

    /// <summary>Removes all items in the collection that are contained by <paramref name="items"/>. Fires one Reset.</summary>
    public void RemoveRange(IEnumerable<T> items) => ApplyRange(items, null);

    /// <summary>
    /// Removes all items contained by <paramref name="remove"/> and appends all items in <paramref name="add"/>.
    /// Fires one Reset notification at the end.
    /// </summary>
    public void ApplyRange(IEnumerable<T>? remove, IEnumerable<T>? add)
    {
        if (!Dispatcher.UIThread.CheckAccess())
            throw new InvalidOperationException("ApplyRange must be called on the UI thread. Use Dispatcher.UIThread.Post() or InvokeAsync().");
        // A HashSet argument is used as given, keeping its own comparer; other sequences are
        // copied with the default comparer, so duplicates collapse.
        HashSet<T>? toRemove = remove is HashSet<T> hs ? hs : remove != null ? [.. remove] : null;
        IReadOnlyList<T>? toAdd = add is IReadOnlyList<T> list ? list : add != null ? [.. add] : null;

        bool doRemove = toRemove is { Count: > 0 };
        bool doAdd = toAdd is { Count: > 0 };
        if (!doRemove && !doAdd) return;

        _suppressNotification = true;

        if (doRemove)
        {
            // Every occurrence of a matching item is dropped, e.g. [a, b, a] minus {a} leaves [b].
            List<T> kept = Items.Where(i => !toRemove!.Contains(i)).ToList();
            if (kept.Count != Items.Count)
            {
                Items.Clear();
                foreach (T item in kept)
                    Items.Add(item);
            }
            else
            {
                // Nothing matched, so this step is treated as no change; if nothing is added
                // either, no Reset is raised.
                doRemove = false;
            }
        }

        if (doAdd)
        {
            foreach (T item in toAdd!)
                Items.Add(item);
        }

        _suppressNotification = false;
        if (doRemove || doAdd)
            RaiseReset();
    }

    private void RaiseReset()
    {
        // Count and the indexer are raised by hand because the base-class notifications were
        // suppressed during the update.
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
