namespace OBVERA.Core.Plugins;

/// <summary>
/// Declares the plugin API version a OBVERA module targets.
/// Put one on the module assembly.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class ObveraPluginApiAttribute : Attribute
{
    /// <summary>
    /// The version is stored as given; range checks happen only in PluginApi.IsSupported.
    /// </summary>
    public ObveraPluginApiAttribute(int version) => Version = version;

    public int Version { get; }
}
