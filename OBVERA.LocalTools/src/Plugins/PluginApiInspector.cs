using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using OBVERA.Core.Plugins;

namespace OBVERA.LocalTools.Plugins;

/// <summary>
/// Metadata-only probe (never executes plugin code) for
/// [ObveraPluginApi(versionNumber)] — the plugin's public surface version.
/// </summary>
public static class PluginApiInspector
{
    /// <summary>
    /// Returns the assembly's ObveraPluginApiAttribute.Version, or null when the
    /// attribute is absent or the file is not a readable CLR assembly.
    /// Never throws for malformed/non-assembly files.
    /// </summary>
    public static int? ReadApiVersion(string dllPath)
    {
        try
        {
            // Read through PEReader only, so the plugin is never loaded and none of its code runs.
            using var stream = File.OpenRead(dllPath);
            using var pe = new PEReader(stream);
            if (!pe.HasMetadata)
                return null;

            var reader = pe.GetMetadataReader();
            var assembly = reader.GetAssemblyDefinition();
            foreach (var handle in assembly.GetCustomAttributes())
            {
                var attribute = reader.GetCustomAttribute(handle);
                if (!IsApiAttribute(reader, attribute))
                    continue;

                var value = reader.GetBlobReader(attribute.Value);
                // A custom attribute blob starts with the 0x0001 prolog, followed here by the
                // single int32 argument; under 6 bytes cannot hold both.
                if (value.Length < 6 || value.ReadUInt16() != 1)
                    return null;

                // The first matching attribute decides; any later duplicates are ignored.
                return value.ReadInt32();
            }

            return null;
        }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException or BadImageFormatException
                  or InvalidOperationException)
        {
            return null;
        }
    }

    private static bool IsApiAttribute(MetadataReader reader, CustomAttribute attribute)
    {
        // ObveraPluginApiAttribute is always on the assembly, so the consumer
        // references it: the constructor row is a MemberReference whose parent
        // TypeReference names the type. No TypeReference means not our attribute.
        if (attribute.Constructor.Kind != HandleKind.MemberReference)
            return false;

        var member = reader.GetMemberReference((MemberReferenceHandle)attribute.Constructor);
        if (member.Parent.Kind != HandleKind.TypeReference)
            return false;

        var type = reader.GetTypeReference((TypeReferenceHandle)member.Parent);

        // The match uses name and namespace only, so any assembly defining a type with that full
        // name also matches.
        return reader.StringComparer.Equals(type.Name, nameof(ObveraPluginApiAttribute))
               && reader.StringComparer.Equals(type.Namespace, typeof(ObveraPluginApiAttribute).Namespace);
    }
}
