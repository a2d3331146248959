namespace OBVERA.LocalTools.Plugins;

/// <summary>Why an installed plugin may not load.</summary>
public enum PluginRefusal
{
    /// <summary>Nothing: it may load.</summary>
    None,

    /// <summary>Its signature is missing, broken, or not CalbeTor's.</summary>
    NotSigned,

    /// <summary>CalbeTor turned off this version.</summary>
    Blocked,

    /// <summary>It targets a plugin API this app doesn't support.</summary>
    IncompatibleApi
}

/// <summary>The verdict on one installed plugin.</summary>
/// <param name="Allowed">True when it may load.</param>
/// <param name="Version">The signed version when the signature was checked and holds, else what the folder says.</param>
/// <param name="Reason">Why it may not load, phrased to follow "not loaded: "; empty when allowed.</param>
/// <param name="Refusal">The kind of refusal.</param>
public sealed record PluginCheck(bool Allowed, string? Version, string Reason, PluginRefusal Refusal);

/// <summary>
/// Decides whether an installed plugin may load: it must carry CalbeTor's signature over its
/// folder, its version must not be blocked, and it must target a supported plugin API.
/// </summary>
public static class PluginTrust
{
    /// <summary>Every drop-in plugin must be signed by CalbeTor.</summary>
    public static bool RequireSignature { get; } = true;

    /// <param name="keys">The keys a signature counts against; null means the app's own.</param>
    public static PluginCheck Check(InstalledPlugin plugin, IReadOnlyList<PluginBlock> blocks, bool requireSignature,
        IReadOnlyList<string>? keys)
    {
        string? version = plugin.Version;
        if (requireSignature)
        {
            PluginSignatureResult signed = PluginSignature.VerifyFolder(plugin.Folder, plugin.Id, keys);
            if (!signed.Valid)
                return new PluginCheck(false, version, signed.Problem ?? "it isn't signed", PluginRefusal.NotSigned);
            // The blocklist is checked against the version that was signed, not the manifest's.
            version = signed.Version;
        }

        if (PluginBlocklist.Find(blocks, plugin.Id, version) is { } block)
            return new PluginCheck(false, version, BlockedText(block), PluginRefusal.Blocked);

        if (!plugin.ApiSupported)
            return new PluginCheck(false, version, "it was built for another version of OBVERA", PluginRefusal.IncompatibleApi);

        return new PluginCheck(true, version, "", PluginRefusal.None);
    }

    /// <summary>The block in words, to follow "not loaded: " or "Not installed: ".</summary>
    public static string BlockedText(PluginBlock block) =>
        string.IsNullOrWhiteSpace(block.Reason)
            ? "turned off by CalbeTor"
            : $"turned off by CalbeTor ({block.Reason.Trim()})";
}
