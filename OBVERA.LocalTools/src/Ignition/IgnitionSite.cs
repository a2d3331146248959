namespace OBVERA.LocalTools.Ignition;

/// <summary>
/// Where the Ignition site is. The environment variable <see cref="UrlVariable"/>, read once at start,
/// gives the site root (for example http://127.0.0.1:5080/); every Ignition address the program builds
/// is then moved onto that root, keeping its own path and query. Without it the addresses stay as written.
/// </summary>
public static class IgnitionSite
{
    public const string UrlVariable = "OBVERA_IGNITION_URL";

    private static readonly Uri? Root =
        Uri.TryCreate(Environment.GetEnvironmentVariable(UrlVariable), UriKind.Absolute, out var root) ? root : null;

    /// <summary>The address as written, or on the configured site root.</summary>
    public static string At(string address) =>
        Root is null ? address : Root.GetLeftPart(UriPartial.Authority) + Root.AbsolutePath.TrimEnd('/') + new Uri(address).PathAndQuery;
}
