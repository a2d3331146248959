using System.Reflection;

namespace OBVERA.Core.Utils;

/// <summary>
/// Extra helper functions
/// </summary>
public static class GenExtensions
{
    /// <summary>
    /// Converts string to enumeration value (case insensitive).
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="value"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentException"></exception>
    /// <exception cref="OverflowException"></exception>
    public static T ToEnum<T>(this string value)
    {
        // Matching ignores case, and numeric strings are accepted too, including values no member
        // defines.
        return (T)Enum.Parse(typeof(T), value, true);
    }

    public static string GetValidFileName(this string source)
    {
        string outSource = source;
        // The invalid set depends on the OS, so the same name can come out differently on Windows
        // and Unix.
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            outSource = outSource.Replace(c, '_');
        }

        return outSource;
    }

    /// <summary>
    /// A package version as digits joined by dots: "v1_5" gives "1.5", "2,0" gives "2.0", and text
    /// with no digits gives "1".
    /// </summary>
    public static string GetValidVersion(this string source)
    {
        var version = string.Concat(source.Select(c => c is '_' or ',' or '-' ? '.' : c).Where(c => char.IsAsciiDigit(c) || c == '.'));
        version = string.Join('.', version.Split('.', StringSplitOptions.RemoveEmptyEntries));
        return version.Length == 0 ? "1" : version;
    }

    /// <summary>
    /// A tempo as digits with at most one decimal point, e.g. "120,5 bpm" gives "120.5"; empty
    /// when there are no digits.
    /// </summary>
    public static string GetValidTempo(this string source)
    {
        var tempo = new System.Text.StringBuilder();
        var point = false;
        foreach (char c in source)
        {
            if (char.IsAsciiDigit(c))
                tempo.Append(c);
            else if (c is '.' or ',' && !point && tempo.Length > 0)
            {
                tempo.Append('.');
                point = true;
            }
        }

        return tempo.ToString().TrimEnd('.');
    }

    /// <summary>
    /// The year when the text's digits make one from 1900 to next year, e.g. "(1999)" gives "1999";
    /// otherwise empty.
    /// </summary>
    public static string GetValidYear(this string source)
    {
        var digits = string.Concat(source.Where(char.IsAsciiDigit));
        return int.TryParse(digits, out int year) && year >= 1900 && year <= DateTime.Now.Year + 1 ? digits : string.Empty;
    }

    /// <summary>
    /// Text reduced for comparing names: lower case letters and digits only, e.g. "AC/DC" gives
    /// "acdc" and "The Beatles" gives "thebeatles".
    /// </summary>
    public static string CleanString(this string source) =>
        string.Concat(source.Where(char.IsLetterOrDigit)).ToLowerInvariant();

    /// <summary>
    /// Extracts embedded resources (non code files only) from a .NET Assembly and saves them to a local folder.
    /// </summary>
    /// <param name="outputDirectory">Folder where embedded resources should be extracted. Subfolders will be created based on the embedded resource's namespace.</param>
    /// <param name="assemblyWithResources">Assembly with embedded resources. You can specify calling assembly here.</param>
    /// <param name="resourceNamespacePrefix">Namespace of embedded resources. Resources with another namespaces will be skipped.</param>
    /// <param name="overwrite">Overwrite existing files</param>
    public static void ExtractEmbeddedResources(string outputDirectory, Assembly assemblyWithResources, string resourceNamespacePrefix, bool overwrite = true)
    {
        foreach (string? resourceName in assemblyWithResources.GetManifestResourceNames().Where(resourceName => resourceName.StartsWith(resourceNamespacePrefix, StringComparison.OrdinalIgnoreCase)))
        {
            // The last two dot parts become the file name and extension; the rest become folders.
            // Example: prefix "App.Res" with resource "App.Res.Img.logo.png" gives Img/logo.png.
            string[] parts = resourceName.Replace(resourceNamespacePrefix + ".", "").Split('.');
            List<string> path = parts.ToList();
            string? fileName = path[^2] + "." + path[^1];

            path.RemoveRange(path.Count - 2, 2);
            // With no folder parts this yields an empty string, and the file lands directly in
            // outputDirectory.
            string relativePath = path.Aggregate(string.Empty, Path.Combine);
            string fullPath = Path.Combine(outputDirectory, relativePath, fileName);

            if (!overwrite && File.Exists(fullPath))
                continue;

            string? dir = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            using Stream? s = assemblyWithResources.GetManifestResourceStream(resourceName);
            using FileStream fs = new(fullPath, FileMode.Create);
            s?.CopyTo(fs);
        }
    }
}
