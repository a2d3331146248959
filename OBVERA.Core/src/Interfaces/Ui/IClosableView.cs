namespace OBVERA.Core.Interfaces.Ui;

/// <summary>
/// Implemented by views that load reactive collections via ReactiveLoader.SubscribeReadOnly()
/// with DynamicData observables. Call OnClose() on navigate-away to dispose subscriptions,
/// preventing memory leaks in views with cyclic references (Song→SaveData) or many nested
/// objects (38K songs in Organizer, Ignition, Overview).
/// </summary>
public interface IClosableView
{
    /// <summary>Called by the navigation host when leaving this view (dispose subscriptions, clear state).</summary>
    void OnClose();
}
