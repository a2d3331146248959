namespace OBVERA.LocalTools.Plugins;

/// <summary>
/// Everything the resolver needs to turn catalog facts into availability.
/// </summary>
public sealed class PluginResolveContext
{
    /// <summary>Installed plugins: id → version.</summary>
    public IReadOnlyDictionary<string, string> Installed { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Installed but targeting another host API.</summary>
    public IReadOnlySet<string> Incompatible { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Refusal cause per plugin.</summary>
    public IReadOnlyDictionary<string, string> Refused { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Staged payloads pending a restart.</summary>
    public IReadOnlyDictionary<string, string> Pending { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Assemblies compiled into the app.</summary>
    public IReadOnlySet<string> BuiltIn { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The "0.0.0" default compares lower than any real version.
    /// </summary>
    public string AppVersion { get; init; } = "0.0.0";

    /// <summary>Supported plugin API range of this host.</summary>
    public int ApiMin { get; init; } = 1;

    /// <summary>
    /// Inclusive range: plugins reporting an API version from ApiMin to ApiMax are accepted by this
    /// host.
    /// </summary>
    public int ApiMax { get; init; } = 7;
}
