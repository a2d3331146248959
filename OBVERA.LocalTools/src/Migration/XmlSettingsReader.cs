/*
 * Reads a flat legacy settings XML file, where each child of the root is one setting, and applies
 * the values to an AppSettings instance. ReadSettings renames old element names through
 * PropertyNameMap, keeps only names in ImportableProperties and returns their text values.
 * ApplySettings then matches each key to a public writable AppSettings property by reflection,
 * converts the text to the property's type and sets it. Path settings follow their own rule: they
 * are taken only when the current value is unusable and the old path still exists.
 */
using System.Xml;
using System.Xml.Linq;
using Avalonia.Media;
using OBVERA.Core;
using OBVERA.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace OBVERA.LocalTools.Migration;

/// <summary>
/// Reads settings from old OBVERA XML file (appSettings.xml format).
/// Each setting is a child element of the root element.
/// </summary>
public class XmlSettingsReader
{
    private readonly ILoggingService _logger;

    // Old XML property names → current AppSettings property names.
    private static readonly Dictionary<string, string> PropertyNameMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["RSInstalledDir"] = "RsInstalledDir",
        ["RSProfileDir"] = "RsProfileDir",
    };

    // We only import properties that exist in both old and new settings.
    private static readonly HashSet<string> ImportableProperties = new(StringComparer.OrdinalIgnoreCase)
    {
        "RsInstalledDir",
        "RsProfileDir",
        "RsProfilePath",
        "DownloadsDir",
        "IncludeCustomPacks",
        "IncludeArrangementData",
        "EnableAutoUpdate",
        "EnableNotifications",
        "EnableQuarantine",
        "ValidateD3D",
        "MacMode",
        "CheckForUpdateOnScan",
        "IncludeVocals",
        "CharterName",
        "RenameTemplate",
        "BpmThreshold",
    };

    // Settings that hold directory paths.
    private static readonly HashSet<string> DirectoryPathProperties = new(StringComparer.OrdinalIgnoreCase)
    {
        "RsInstalledDir",
        "RsProfileDir",
        "DownloadsDir",
    };

    public XmlSettingsReader(ILoggingService logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Reads settings from the old OBVERA XML file into a dictionary.
    /// Returns null if the file cannot be read.
    /// </summary>
    public Dictionary<string, string>? ReadSettings(string xmlPath)
    {
        // Returns null when the file is missing, has no root element, or fails to parse. Returns
        // an empty dictionary when it parses but holds no allow-listed non-empty values.
        if (!File.Exists(xmlPath))
        {
            _logger.Log(LogLevel.Warning, $"Old settings file not found: {xmlPath}");
            return null;
        }

        try
        {
            // DTD processing is prohibited, so a file containing a DOCTYPE throws during load and
            // reaches the catch below, which returns null.
            var xmlSettings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
            };
            using var reader = XmlReader.Create(xmlPath, xmlSettings);

            var doc = XDocument.Load(reader);
            var root = doc.Root;
            if (root == null)
            {
                _logger.Log(LogLevel.Warning, "Old settings XML has no root element.");
                return null;
            }

            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var element in root.Elements())
            {
                // The rename happens before the allow-list check, so an old name such as
                // RSInstalledDir is matched as RsInstalledDir. Both lookups ignore case.
                var propName = MapPropertyName(element.Name.LocalName);

                if (!ImportableProperties.Contains(propName))
                    continue;

                // element.Value joins all text inside the element, including text in nested
                // elements. Empty values are skipped, and when an element name repeats, the last
                // non-empty value wins.
                var value = element.Value;
                if (!string.IsNullOrEmpty(value))
                    result[propName] = value;
            }

            _logger.Log(LogLevel.Information, $"Read {result.Count} settings from old OBVERA appSettings.xml");
            return result;
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, $"Failed to read old settings XML: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Applies old settings values to a target AppSettings instance.
    /// Only applies properties explicitly provided in the settings map.
    /// Returns the number of properties successfully applied.
    /// </summary>
    public int ApplySettings(Dictionary<string, string> settingsMap, AppSettings target)
    {
        int applied = 0;
        // Property lookup ignores case, matching the dictionary keys. A key with no public
        // writable instance property is skipped without counting.
        var properties = typeof(AppSettings).GetProperties(
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

        foreach (var kvp in settingsMap)
        {
            var prop = properties.FirstOrDefault(p =>
                p.Name.Equals(kvp.Key, StringComparison.OrdinalIgnoreCase));

            if (prop == null || !prop.CanWrite)
                continue;

            try
            {
                // A path is only taken over when the current one is unset or missing
                // and the old one still exists.
                if (IsPathProperty(prop.Name, out var isFile))
                {
                    // Example: RsInstalledDir is empty now and the old value D:\Games\RS exists,
                    // so the old path is set and counted. If the current value already points at
                    // an existing folder, the old one is ignored and nothing is counted.
                    var current = prop.GetValue(target) as string;
                    if (!string.IsNullOrEmpty(current) && PathExists(current, isFile))
                        continue;

                    // GetFullPath resolves a relative old value against the current working
                    // directory. An invalid path throws, and the catch below logs it.
                    var oldPath = Path.GetFullPath(kvp.Value);
                    if (!PathExists(oldPath, isFile))
                    {
                        _logger.Log(LogLevel.Warning,
                            $"Skipped old setting '{kvp.Key}': path '{kvp.Value}' no longer exists.");
                        continue;
                    }

                    prop.SetValue(target, oldPath);
                    applied++;
                    continue;
                }

                // Non-path values go through ConvertValue. A null result means the text did not
                // parse, and the setting is skipped without a warning.
                var converted = ConvertValue(kvp.Value, prop.PropertyType);
                if (converted != null)
                {
                    prop.SetValue(target, converted);
                    applied++;
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Warning, $"Could not apply old setting '{kvp.Key}' = '{kvp.Value}': {ex.Message}");
            }
        }

        _logger.Log(LogLevel.Information, $"Applied {applied} settings from old OBVERA installation");
        return applied;
    }

    private static string MapPropertyName(string oldName)
    {
        return PropertyNameMap.TryGetValue(oldName, out var mapped) ? mapped : oldName;
    }

    /// <summary>
    /// RsProfilePath is the only setting treated as a file; the three directory settings are
    /// checked with Directory.Exists.
    /// </summary>
    private static bool IsPathProperty(string propertyName, out bool isFile)
    {
        isFile = propertyName.Equals("RsProfilePath", StringComparison.OrdinalIgnoreCase);
        return isFile || DirectoryPathProperties.Contains(propertyName);
    }

    private static bool PathExists(string path, bool isFile)
    {
        return isFile ? File.Exists(path) : Directory.Exists(path);
    }

    /// <summary>
    /// Returns the parsed value boxed, or null when parsing fails. bool.TryParse accepts True or
    /// False in any letter case. The number and date parsers use the current culture, so a value
    /// like 1.5 may fail or read differently under a culture with a comma decimal separator. Other
    /// types fall back to Convert.ChangeType, and any exception there also gives null.
    /// </summary>
    private static object? ConvertValue(string value, Type targetType)
    {
        if (targetType == typeof(string))
            return value;

        if (targetType == typeof(bool))
        {
            return bool.TryParse(value, out var b) ? b : null;
        }

        if (targetType == typeof(int))
        {
            return int.TryParse(value, out var i) ? i : null;
        }

        if (targetType == typeof(double))
        {
            return double.TryParse(value, out var d) ? d : null;
        }

        if (targetType == typeof(float))
        {
            return float.TryParse(value, out var f) ? f : null;
        }

        if (targetType == typeof(DateTime))
        {
            return DateTime.TryParse(value, out var dt) ? dt : null;
        }

        try
        {
            return Convert.ChangeType(value, targetType);
        }
        catch
        {
            return null;
        }
    }
}
