using System.Text.Json;
using System.Text.Json.Serialization;
using OBVERA.Core.Plugins;

namespace OBVERA.LocalTools.Plugins;

/// <summary>
/// Plugin metadata stored alongside its DLLs (Constants.PluginManifestFile).
/// Authors write one of these into their zip package. Install uses Id, EntryDll and Version and writes the manifest back for the installed plugin.
/// </summary>
public class PluginManifest
{
	/// <summary>Plugin id; also the installable folder name under the plugins directory.</summary>
	public string Id { get; set; } = "";

	/// <summary>Display name shown in marketplaces and plugin lists.</summary>
	public string Name { get; set; } = "";

	/// <summary>Plugin version, usually semver (e.g. 1.2.0).</summary>
	public string Version { get; set; } = "";

	/// <summary>Short description shown before installing.</summary>
	public string Description { get; set; } = "";

	/// <summary>Author credit shown with the listing.</summary>
	public string Author { get; set; } = "";

	/// <summary>DLL file to load; empty means guess from what's in the folder.</summary>
	public string EntryDll { get; set; } = "";

	/// <summary>Minimum OBVERA app version the plugin needs, or null for any version.</summary>
	public string? MinAppVersion { get; set; }
}
