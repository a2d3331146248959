/*
 * Lets the user edit a tag theme as raw XML, load an existing one and save it under a chosen name.
 * An existing theme is a folder under the templates folder that holds a Default.tagtheme file.
 * Picking one from ExistingThemes reads that file into ThemeXml and sets ThemeName. SaveTheme
 * writes ThemeXml to ThemeName's folder, creating the folder when needed. LoadExistingThemes has
 * to run before the list shows anything, and closing only calls the host's OnClose.
 */
namespace OBVERA.UserInterface.ViewModels;

using OBVERA.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.IO;

public partial class ThemeDesignerDialogViewModel : ViewModelBase
{
    // Starting point for a new theme: one DD badge and one NDD badge.
    private const string DefaultThemeXml = """
        <?xml version="1.0"?>
        <OBVERATaggerTheme xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xmlns:xsd="http://www.w3.org/2001/XMLSchema">
          <DD pos="2,25">
            <Drawing size="-1,-1">
              <Instructions>
                <Draw xsi:type="rect" color="Green" color2="Lime" gradientMode="Vertical" rect="1,1,17,17" type="fill" />
                <Draw xsi:type="rect" color="Blue" rect="0,0,18,18" type="outline" pensize="2" />
                <Draw xsi:type="text" color="Blue" rect="0,4" fontsize="7" bold="true">
                  <Text>DD</Text>
                </Draw>
              </Instructions>
            </Drawing>
          </DD>
          <NDD pos="2,25">
            <Drawing size="-1,-1">
              <Instructions>
                <Draw xsi:type="rect" color="Red" rect="0,0,21,18" type="fill" />
                <Draw xsi:type="rect" color="Blue" rect="0,0,21,18" type="outline" pensize="2" />
                <Draw xsi:type="text" color="Blue" rect="0,4" fontsize="6" bold="true">
                  <Text>NDD</Text>
                </Draw>
              </Instructions>
            </Drawing>
          </NDD>
        </OBVERATaggerTheme>
        """;

    [ObservableProperty]
    private string _themeName = "my_custom_theme";

    [ObservableProperty]
    private string _themeXml = DefaultThemeXml;

    /// <summary>
    /// Folder names only, not paths; SaveTheme appends a name after a successful write.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _existingThemes = new();

    /// <summary>
    /// Setting this loads the theme through OnSelectedExistingThemeChanged, which only runs when
    /// the value actually changes.
    /// </summary>
    [ObservableProperty]
    private string? _selectedExistingTheme;

    [ObservableProperty]
    private string _statusText = "Create or edit a tag theme";

    [ObservableProperty]
    private string _error = string.Empty;

    public Action? OnClose { get; set; }

    // --- Load existing themes ---

    public void LoadExistingThemes()
    {
        // The list is cleared before the folder check, so a missing templates folder leaves it
        // empty rather than showing stale names.
        ExistingThemes.Clear();
        var templatesFolder = Constants.TaggerTemplatesFolder;
        if (!Directory.Exists(templatesFolder))
            return;

        foreach (var dir in Directory.GetDirectories(templatesFolder))
        {
            // Folders without a Default.tagtheme are skipped, so they never appear in the list.
            var themePath = Path.Combine(dir, "Default.tagtheme");
            if (File.Exists(themePath))
                ExistingThemes.Add(Path.GetFileName(dir));
        }
    }

    partial void OnSelectedExistingThemeChanged(string? value)
    {
        // A cleared selection leaves the editor's current text and name untouched.
        if (string.IsNullOrEmpty(value))
            return;

        var themePath = Path.Combine(Constants.TaggerTemplatesFolder, value, "Default.tagtheme");
        // If the file has gone since the list was built, nothing changes and no error is shown.
        if (File.Exists(themePath))
        {
            ThemeXml = File.ReadAllText(themePath);
            ThemeName = value;
            StatusText = $"Loaded theme: {value}";
        }
    }

    // --- Commands ---

    [RelayCommand]
    public void NewTheme()
    {
        ThemeXml = DefaultThemeXml;
        // The name is reset as well, so saving straight after this writes to the default folder
        // and replaces a theme already saved there.
        ThemeName = "my_custom_theme";
        StatusText = "New theme created from template";
    }

    [RelayCommand]
    public void SaveTheme()
    {
        // Cleared first, so an earlier failure doesn't linger after a save that succeeds.
        Error = string.Empty;

        if (string.IsNullOrWhiteSpace(ThemeName))
        {
            Error = "Theme name is required";
            return;
        }

        // The name becomes a folder under TaggerTemplatesFolder. A name like "." or ".." or
        // containing a path separator would make Path.Combine step outside the templates folder,
        // and CreateDirectory/File.WriteAllText would write anywhere the user's login can reach.
        // Keep it to a single folder name.
        if (!IsValidThemeName(ThemeName))
        {
            Error = "Theme name can't contain a path or characters that aren't allowed in a folder name";
            return;
        }

        try
        {
            var themeFolder = Path.Combine(Constants.TaggerTemplatesFolder, ThemeName);
            if (!Directory.Exists(themeFolder))
                Directory.CreateDirectory(themeFolder);

            var themePath = Path.Combine(themeFolder, "Default.tagtheme");
            // An existing Default.tagtheme is overwritten without asking, and the XML is written
            // as it is, without being parsed.
            File.WriteAllText(themePath, ThemeXml);

            StatusText = $"Theme saved to: {themeFolder}";

            // Add to existing themes if not already there
            if (!ExistingThemes.Contains(ThemeName))
                ExistingThemes.Add(ThemeName);
        }
        catch (Exception ex)
        {
            // Any failure from creating the folder or writing the file ends up here, and
            // StatusText keeps whatever it said before.
            Error = $"Failed to save: {ex.Message}";
        }
    }

    /// <summary>
    /// A theme name is a single safe file-system component: no directory
    /// separators, no "." or "..", no NUL or other invalid chars.
    /// </summary>
    public static bool IsValidThemeName(string name)
    {
        // Leading or trailing spaces are rejected, e.g. " blue" fails because Trim changes it.
        if (string.IsNullOrWhiteSpace(name) || name != name.Trim())
            return false;
        if (name == "." || name == "..")
            return false;
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return false;
        // The set of invalid file-name characters differs between platforms, so both separators
        // and the colon are checked here on every platform.
        if (name.Contains('/') || name.Contains('\\') || name.Contains(':'))
            return false;
        // Also reject anything that would root elsewhere on its own.
        return Path.GetFileName(name) == name;
    }

    [RelayCommand]
    public void Close()
    {
        OnClose?.Invoke();
    }
}
