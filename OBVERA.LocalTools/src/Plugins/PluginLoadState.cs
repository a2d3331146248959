namespace OBVERA.LocalTools.Plugins;

/// <summary>A plugin folder under the plugins root, as the store found it on disk.</summary>
public sealed class InstalledPlugin
{
    /// <summary>The plugin id, which is also its folder's name.</summary>
    public required string Id { get; init; }

    /// <summary>Full path of the plugin's folder.</summary>
    public required string Folder { get; init; }

    /// <summary>Full path of the dll to load.</summary>
    public required string EntryDll { get; init; }

    /// <summary>The manifest's version, else the entry dll's assembly version; null when neither says.</summary>
    public string? Version { get; init; }

    /// <summary>True when the entry dll declares a plugin API version this app supports.</summary>
    public bool ApiSupported { get; init; }
}

/// <summary>
/// What this run loaded: the plugins that ship with the app, and the drop-ins that were refused at
/// startup. Filled once while the services are registered.
/// </summary>
public sealed class PluginLoadState
{
    /// <summary>Names (file name without extension) of the plugin dlls beside the app.</summary>
    public HashSet<string> BuiltIn { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Installed plugins that failed the trust check and were not loaded.</summary>
    public List<InstalledPlugin> Refused { get; } = new();
}
