using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text.Json;
using OBVERA.Core.Plugins;
using OBVERA.LocalTools.Plugins;
using OBVERA.Tests.Core;
using Xunit;

namespace OBVERA.Tests.LocalTools.Services;

public class PluginStoreTests : IDisposable
{
    private const string Demo = "OBVERA.Plugins.Demo";
    private readonly string _root = TestWorkFolder.NewFolder();

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void StartupMovesStagedUpdatesInAndScanFindsThem()
    {
        string demo = WritePlugin(PluginStore.FolderFor(_root, Demo), "1.0.0");
        WritePlugin(PluginStore.PendingFolderFor(_root, Demo), "1.1.0");
        string gone = WritePlugin(PluginStore.FolderFor(_root, "OBVERA.Plugins.Gone"), "2.0.0");
        File.WriteAllText(Path.Combine(gone, ".uninstall"), "");
        WritePlugin(PluginStore.PendingFolderFor(_root, "OBVERA.Plugins.Gone"), "2.1.0");
        Directory.CreateDirectory(Path.Combine(_root, ".installing-" + Demo));
        var problems = new List<string>();

        PluginStore.PrepareAtStartup(_root, problems.Add);
        var installed = PluginStore.Scan(_root);

        Assert.Empty(problems);
        var plugin = Assert.Single(installed);
        Assert.Equal(Demo, plugin.Id);
        Assert.Equal("1.1.0", plugin.Version);
        Assert.Equal(Path.Combine(demo, Demo + ".dll"), plugin.EntryDll);
        Assert.True(plugin.ApiSupported);
        Assert.Empty(PluginStore.Pending(_root));
        Assert.Equal([Demo], Directory.GetDirectories(_root).Select(Path.GetFileName));
    }

    [Fact]
    public void UnsignedDropInIsRefused()
    {
        WritePlugin(PluginStore.FolderFor(_root, Demo), "1.0.0");
        var plugin = Assert.Single(PluginStore.Scan(_root));

        var check = PluginTrust.Check(plugin, [], PluginTrust.RequireSignature, null);

        Assert.False(check.Allowed);
        Assert.Equal(PluginRefusal.NotSigned, check.Refusal);
        Assert.Equal("it isn't signed", check.Reason);
    }

    [Fact]
    public void SignatureCountsOnlyAgainstItsOwnKeyAndABlockedSignedVersionStaysOut()
    {
        string folder = WritePlugin(PluginStore.FolderFor(_root, Demo), "1.0.0");
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Sign(folder, Demo, "1.0.0", key);
        var plugin = Assert.Single(PluginStore.Scan(_root));
        string[] ownKey = [Convert.ToBase64String(key.ExportSubjectPublicKeyInfo())];
        PluginBlock[] blocks = [new PluginBlock { Id = "obvera.plugins.demo", Versions = ["1.0"], Reason = "crashes at start" }];

        var appKeys = PluginTrust.Check(plugin, [], requireSignature: true, null);
        var signed = PluginTrust.Check(plugin, [], requireSignature: true, ownKey);
        var blocked = PluginTrust.Check(plugin, blocks, requireSignature: true, ownKey);

        Assert.Equal(PluginRefusal.NotSigned, appKeys.Refusal);
        Assert.Equal("it isn't signed by CalbeTor", appKeys.Reason);
        Assert.True(signed.Allowed);
        Assert.Equal("1.0.0", signed.Version);
        Assert.False(blocked.Allowed);
        Assert.Equal(PluginRefusal.Blocked, blocked.Refusal);
        Assert.Equal("turned off by CalbeTor (crashes at start)", blocked.Reason);
    }

    /// <summary>
    /// Writes a plugin folder named by its id: a small real assembly declaring the current plugin
    /// API, and a manifest with the version.
    /// </summary>
    private static string WritePlugin(string folder, string version)
    {
        string id = Path.GetFileName(folder);
        Directory.CreateDirectory(folder);

        var assembly = new PersistedAssemblyBuilder(new AssemblyName(id) { Version = new Version(version) }, typeof(object).Assembly);
        assembly.SetCustomAttribute(new CustomAttributeBuilder(
            typeof(ObveraPluginApiAttribute).GetConstructor([typeof(int)])!, [PluginApi.Current]));
        assembly.DefineDynamicModule(id).DefineType(id + ".Plugin", TypeAttributes.Public).CreateType();
        assembly.Save(Path.Combine(folder, id + ".dll"));

        PluginStore.WriteManifest(folder, new PluginManifest { Id = id, Version = version });
        return folder;
    }

    /// <summary>Signs every covered file in the folder with the given key, as CalbeTor signs a release.</summary>
    private static void Sign(string folder, string id, string version, ECDsa key)
    {
        var files = Directory.GetFiles(folder)
            .Where(f => PluginSignature.IsCovered(Path.GetFileName(f)))
            .ToDictionary(f => Path.GetFileName(f), f => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f))).ToLowerInvariant());
        var signature = new PluginSignatureFile
        {
            Id = id,
            Version = version,
            Files = files,
            Signature = Convert.ToBase64String(key.SignData(PluginSignature.Payload(id, version, files), HashAlgorithmName.SHA256)),
        };
        File.WriteAllText(Path.Combine(folder, PluginSignature.FileName), JsonSerializer.Serialize(signature));
    }
}
