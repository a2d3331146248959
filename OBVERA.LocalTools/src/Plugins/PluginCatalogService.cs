using OBVERA.LocalTools.Ignition;

namespace OBVERA.LocalTools.Plugins;

/// <summary>The outcome of reading the plugin catalog.</summary>
/// <param name="Catalog">The catalog, or null when it couldn't be read.</param>
/// <param name="SignInNeeded">True when Ignition refused the request for want of a sign-in.</param>
/// <param name="Problem">What went wrong, as a sentence for the user; null when the catalog came back.</param>
public sealed record PluginCatalogFetch(PluginCatalog? Catalog, bool SignInNeeded, string? Problem);

/// <summary>
/// Reads the plugin catalog from Ignition and works out, per catalog plugin, which release this app
/// can take and where it stands against the plugins folder.
/// </summary>
public class PluginCatalogService
{
    private readonly IgnitionApiClient _api;

    public PluginCatalogService(IgnitionApiClient api)
    {
        _api = api;
    }

    public async Task<PluginCatalogFetch> FetchCatalogAsync(CancellationToken ct = default)
    {
        var (catalog, status) = await _api.GetPluginCatalogAsync(ct);
        if (catalog is not null)
            return new PluginCatalogFetch(catalog, false, null);

        return status switch
        {
            401 or 403 => new PluginCatalogFetch(null, true, "The plugin list needs an Ignition sign-in."),
            0 => new PluginCatalogFetch(null, false, "Couldn't reach Ignition."),
            >= 200 and < 300 => new PluginCatalogFetch(null, false, "Ignition sent an empty plugin list."),
            _ => new PluginCatalogFetch(null, false, $"Ignition answered {status}."),
        };
    }

    /// <summary>
    /// One item per catalog plugin, in catalog order. The offered release is the newest one within
    /// the host's plugin API range and app version that the catalog doesn't block.
    /// </summary>
    public IReadOnlyList<PluginCatalogItem> Resolve(PluginCatalog catalog, PluginResolveContext context)
    {
        var items = new List<PluginCatalogItem>();
        foreach (PluginCatalogEntry entry in catalog.Plugins)
        {
            string id = entry.Id;
            string? installed = context.Installed.GetValueOrDefault(id);
            string? refused = context.Refused.GetValueOrDefault(id);

            List<PluginRelease> releases = entry.AllReleases().ToList();
            List<PluginRelease> fitting = releases.Where(r => FitsApi(r, context) && FitsApp(r, context)).ToList();
            PluginRelease? best = Newest(fitting.Where(r => PluginBlocklist.Find(catalog.Blocked, id, r.Version) is null));
            PluginRelease? tooNew = Newest(releases.Where(r => NeedsNewerApp(r, context)));
            PluginBlock? block = installed is not null
                ? PluginBlocklist.Find(catalog.Blocked, id, installed)
                // Not installed and nothing offered: a block may be what took the offer away.
                : best is null && Newest(fitting) is { } blocked ? PluginBlocklist.Find(catalog.Blocked, id, blocked.Version)
                : null;

            PluginAvailability availability;
            if (context.Pending.ContainsKey(id))
                availability = PluginAvailability.PendingRestart;
            else if (context.BuiltIn.Contains(id))
                // It ships with the app; a copy in the plugins folder would never load.
                availability = PluginAvailability.Installed;
            else if (installed is not null)
                // A copy refused for its signature is replaced even by the same version.
                availability = best is not null && (IsNewer(best.Version, installed)
                                                    || refused is not null && block is null && !IsNewer(installed, best.Version))
                    ? PluginAvailability.UpdateAvailable
                    : block is not null ? PluginAvailability.Blocked
                    : tooNew is not null && IsNewer(tooNew.Version, installed) ? PluginAvailability.RequiresNewerApp
                    : PluginAvailability.Installed;
            else
                availability = best is not null ? PluginAvailability.Available
                    : tooNew is not null ? PluginAvailability.RequiresNewerApp
                    : block is not null ? PluginAvailability.Blocked
                    : PluginAvailability.NotInstalled;

            PluginRelease? offered = availability == PluginAvailability.RequiresNewerApp ? tooNew : best;
            items.Add(new PluginCatalogItem
            {
                Entry = entry,
                Availability = availability,
                Release = offered,
                InstalledVersion = installed,
                InstalledIsIncompatible = installed is not null && context.Incompatible.Contains(id),
                RefusedReason = refused ?? (block is not null ? PluginTrust.BlockedText(block) : null),
                NewReleases = installed is null
                    ? Array.Empty<PluginRelease>()
                    : releases.Where(r => IsNewer(r.Version, installed)
                                          && (offered is null || IgnitionCollectionComparer.CompareVersions(r.Version, offered.Version) <= 0))
                        .OrderByDescending(r => r.Version, VersionOrder)
                        .ToList(),
                DownloadUrl = (string.IsNullOrWhiteSpace(offered?.DownloadUrl) ? offered?.File : offered.DownloadUrl) ?? "",
            });
        }
        return items;
    }

    private static readonly Comparer<string> VersionOrder =
        Comparer<string>.Create(IgnitionCollectionComparer.CompareVersions);

    private static bool IsNewer(string candidate, string than) =>
        IgnitionCollectionComparer.CompareVersions(candidate, than) > 0;

    /// <summary>The newest release; the first listed wins a tie.</summary>
    private static PluginRelease? Newest(IEnumerable<PluginRelease> releases) =>
        releases.Aggregate((PluginRelease?)null, (best, r) => best is null || IsNewer(r.Version, best.Version) ? r : best);

    /// <summary>A release without an API version is taken to fit.</summary>
    private static bool FitsApi(PluginRelease r, PluginResolveContext context) =>
        r.ApiVersion is null || (r.ApiVersion >= context.ApiMin && r.ApiVersion <= context.ApiMax);

    private static bool FitsApp(PluginRelease r, PluginResolveContext context) =>
        string.IsNullOrWhiteSpace(r.MinAppVersion)
        || IgnitionCollectionComparer.CompareVersions(context.AppVersion, r.MinAppVersion) >= 0;

    /// <summary>A release built for a newer plugin API, or asking for a newer app; one for an older API never fits.</summary>
    private static bool NeedsNewerApp(PluginRelease r, PluginResolveContext context) =>
        !(r.ApiVersion < context.ApiMin) && (r.ApiVersion > context.ApiMax || !FitsApp(r, context));
}
