using System.Text.Json;

namespace OBVERA.Plugins.SongManager;

/// <summary>
/// The user's saved filter presets, one JSON map from name to find-bar state, stored
/// under an injectable path.
/// </summary>
internal sealed class SavedViewFilters
{
	private string? filePath;
	private Dictionary<string, string>? _byName;

	public SavedViewFilters(string? path = null) => filePath = path;

	private string FilePath => filePath
			?? Path.Combine(Core.Constants.GridSettingsFolder, "dgSongsMaster.views.json");

	/// <summary>The saved state under this name, or null when there is none.</summary>
	public string? Get(string name) => Load().GetValueOrDefault(name.Trim());

	/// <summary>Saves (or, when <paramref name="state"/> is empty, deletes) a preset.</summary>
	public void Set(string name, string state)
	{
		Dictionary<string, string> views = Load();
		if (string.IsNullOrEmpty(state))
		{
			// Deleting a name that is not there skips the write entirely.
			if (!views.Remove(name.Trim()))
			{
				return;
			}
		}
		else
		{
			views[name.Trim()] = state;
		}

		Save();
	}

	/// <summary>
	/// Renames a preset; a missing source changes nothing.
	/// </summary>
	public void Rename(string oldName, string newName)
	{
		Dictionary<string, string> views = Load();
		if (!views.Remove(oldName.Trim(), out string? state))
		{
			return;
		}

		// Renaming onto an existing name replaces that preset's state.
		views[newName.Trim()] = state;
		Save();
	}

	/// <summary>Deletes a preset by name; an unknown name changes nothing.</summary>
	public void Delete(string name)
	{
		if (Load().Remove(name.Trim()))
		{
			Save();
		}
	}

	private Dictionary<string, string> Load()
	{
		// The file is read once per instance; later changes to it on disk are not seen.
		if (_byName != null)
		{
			return _byName;
		}

		// Names compare case-insensitively, so "Rock" and "rock" are one preset; every public
		// method also trims the name first.
		_byName = new(StringComparer.OrdinalIgnoreCase);
		try
		{
			// An unreadable or malformed file silently yields an empty map. The next Save then
			// overwrites it with only what is in memory.
			if (File.Exists(FilePath)
				&& JsonSerializer.Deserialize<Dictionary<string, string>>(
					File.ReadAllText(FilePath)) is { } saved)
			{
				foreach ((string view, string state) in saved)
				{
					_byName[view] = state;
				}
			}
		}
		catch
		{
		}

		return _byName;
	}

	private void Save()
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
			// Write failures are swallowed, so the in-memory map may stay ahead of the file.
			File.WriteAllText(FilePath, JsonSerializer.Serialize(_byName));
		}
		catch
		{
		}
	}
}
