using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using OBVERA.Core;

namespace OBVERA.LocalTools.Plugins;

/// <summary>What's in a plugin's plugin.sig.json.</summary>
public sealed class PluginSignatureFile
{
    /// <summary>Format version; only 1 is accepted.</summary>
    public int Format { get; set; } = 1;

    /// <summary>The plugin id.</summary>
    public string Id { get; set; } = "";

    /// <summary>The version that was signed.</summary>
    public string Version { get; set; } = "";

    /// <summary>Each file's SHA-256, keyed by file name. Every file in the plugin is covered except the signature, the manifest and the removal marker.</summary>
    public Dictionary<string, string> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Base64 ECDSA signature over the payload.</summary>
    public string Signature { get; set; } = "";
}

/// <summary>The result of checking a plugin's signature.</summary>
/// <param name="Valid">True when the plugin is genuine.</param>
/// <param name="Version">The verified version, or null when it isn't valid.</param>
/// <param name="Problem">What was wrong, phrased to show to the user, or null when it's valid.</param>
public sealed record PluginSignatureResult(bool Valid, string? Version, string? Problem)
{
    /// <summary>A failed result.</summary>
    public static PluginSignatureResult Fail(string problem) => new(false, null, problem);
}

/// <summary>
/// Makes sure a downloaded plugin is really the plugin, not a copy that's been changed or built by someone else.
///
/// A signature covers the files in the plugin's folder, apart from the signature itself, the manifest and the removal marker, together with the plugin's id and version. Every covered file is sealed by the signed hash list, so changing any one of them fails the whole check. The signature is made with CalbeTor's key; the public half ships in the app (PublicKeys).
/// </summary>
public static class PluginSignature
{
    /// <summary>File name of the signature inside a plugin folder.</summary>
    public const string FileName = "plugin.sig.json";

    /// <summary>The public keys a signature can count against, as base64 SPKI.</summary>
    public static readonly IReadOnlyList<string> PublicKeys =
    [
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEbo/3ZjUn9Lqb24Brsie/2MzoxWOgYJHc9rBC5ChWXOvrcH3BCcyFGcktMhfhMgz1uX39nsE3Nq94Las53UaJaw=="
    ];

    /// <summary>
    /// Case-insensitive property names let a signature file written with either camelCase or
    /// PascalCase keys be read.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>The bytes that get signed and checked. The name is part of it, so a file can't be matched under another name.</summary>
    public static byte[] Payload(string id, string version, IReadOnlyDictionary<string, string> files)
    {
        var sb = new StringBuilder();
        // The fixed header line ties the signature to this format, so bytes signed for another
        // purpose don't verify as a plugin signature.
        sb.Append("obvera-plugin-signature-v1\n");
        sb.Append("id:").Append(id).Append('\n');
        sb.Append("version:").Append(version).Append('\n');

        // Ordinal and sorted, so the same set of files always produces the same text.
        foreach (string line in files.Select(f => $"{f.Key.ToLowerInvariant()}:{f.Value.ToLowerInvariant()}").ToArray()
                     .OrderBy(s => s, StringComparer.Ordinal))
            sb.Append(line).Append('\n');

        return Encoding.UTF8.GetBytes(sb.ToString());
    }
    /// <summary>Which files the signature covers: everything but the signature itself, the manifest and the removal marker.</summary>
    public static bool IsCovered(string fileName) =>
    !fileName.Equals(FileName, StringComparison.OrdinalIgnoreCase)
    && !fileName.Equals(Constants.PluginManifestFile, StringComparison.OrdinalIgnoreCase)
    && !fileName.Equals(PluginStore.UninstallMarker, StringComparison.OrdinalIgnoreCase);

    /// <summary>True when the folder on disk still matches its signature. A subfolder fails this, as does any covered file the signature doesn't list.</summary>
    public static PluginSignatureResult VerifyFolder(string folder, string expectedId, IReadOnlyList<string>? keys = null)
    {
        // Verify matches files by name only, so a subfolder could hide a second file with a
        // covered name; refusing any subfolder closes that off.
        if (Directory.EnumerateDirectories(folder).Any())
            return PluginSignatureResult.Fail("it has files the signature doesn't cover");
        return Verify(expectedId, Directory.GetFiles(folder), keys);
    }

    /// <summary>Checks a plugin's signature against each of the given keys.</summary>
    /// <param name="keys">The keys to check against; the app's keys by default.</param>
    public static PluginSignatureResult Verify(string expectedId, IEnumerable<string> files, IReadOnlyList<string>? keys = null)
    {
        var all = files.ToList();
        string? sigPath = all.FirstOrDefault(p => Path.GetFileName(p).Equals(FileName, StringComparison.OrdinalIgnoreCase));
        if (sigPath == null)
            return PluginSignatureResult.Fail("it isn't signed");

        PluginSignatureFile? sig;
        try
        {
            sig = JsonSerializer.Deserialize<PluginSignatureFile>(File.ReadAllText(sigPath), JsonOptions);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return PluginSignatureResult.Fail("its signature can't be read");
        }

        if (sig == null || sig.Format != 1 || string.IsNullOrEmpty(sig.Signature))
            return PluginSignatureResult.Fail("its signature can't be read");
        // Checking the id here stops a validly signed plugin from being installed under another
        // plugin's id and folder.
        if (!sig.Id.Equals(expectedId, StringComparison.OrdinalIgnoreCase))
            return PluginSignatureResult.Fail($"its signature is for {sig.Id}");

        Dictionary<string, string> signed;
        try
        {
            // Copying into a case-insensitive dictionary throws when two entries differ only by
            // case, which would otherwise make the lookups below ambiguous.
            signed = new Dictionary<string, string>(sig.Files, StringComparer.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            return PluginSignatureResult.Fail("its signature lists a file twice");
        }

        // Every covered file has to be in the signed list and unchanged, and every file the list names has to be there.
        List<string> onDisk = all.Where(p => IsCovered(Path.GetFileName(p))).ToList();
        foreach (string file in onDisk)
        {
            string name = Path.GetFileName(file);
            if (!signed.TryGetValue(name, out var expected))
                return PluginSignatureResult.Fail($"{name} isn't part of the signed plugin");
            if (!Sha256(file).Equals(expected, StringComparison.OrdinalIgnoreCase))
                return PluginSignatureResult.Fail($"{name} was changed after it was signed");
        }
        var present = onDisk.Select(Path.GetFileName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A file listed in the signature but absent on disk fails too, so a signed plugin can't be
        // installed with parts removed.
        string? missing = signed.Keys.FirstOrDefault(name => !present.Contains(name));
        if (missing != null)
            return PluginSignatureResult.Fail($"{missing} is missing");

        byte[] signature;
        try { signature = Convert.FromBase64String(sig.Signature); }
        catch (FormatException) { return PluginSignatureResult.Fail("its signature can't be read"); }

        // The payload is built from the id and version in the signature file itself, so editing
        // either one in that file breaks the ECDSA check.
        byte[] payload = Payload(sig.Id, sig.Version, sig.Files);
        // Any one matching key is enough; an empty key list means nothing verifies and the plugin
        // is rejected.
        foreach (string key in keys ?? PublicKeys)
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
            if (ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256))
                return new PluginSignatureResult(true, sig.Version, null);
        }

        return PluginSignatureResult.Fail("it isn't signed by CalbeTor");
    }

    private static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
