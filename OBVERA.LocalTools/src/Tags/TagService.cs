using System.IO;
using System.Text.Json;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace OBVERA.LocalTools.Tags;

/// <summary>
/// Service para gestionar tags del sistema y el usuario.
/// </summary>
public class TagService
{
    /// <summary>
    /// The store lives in the shared work folder, so every instance of this service reads and
    /// writes the same file.
    /// </summary>
    private static readonly string TagStorePath = Path.Combine(Constants.WorkFolder, "tagStore.json");
    
    private readonly ILoggingService _logger;
    /// <summary>
    /// Replaced wholesale on a successful load, so references to the old store's lists go stale
    /// after LoadAsync.
    /// </summary>
    private TagStore _store;

    public TagService(ILoggingService logger)
    {
        _logger = logger;
        _store = new TagStore();
    }

    /// <summary>
    /// Carga los tags desde disco.
    /// </summary>
    public async Task LoadAsync()
    {
        // A missing, unreadable or malformed file leaves the current store as it is; failures are
        // only logged, never thrown.
        try
        {
            if (File.Exists(TagStorePath))
            {
                await using var stream = File.OpenRead(TagStorePath);
                var loaded = await JsonSerializer.DeserializeAsync<TagStore>(stream);
                // A file holding just "null" deserializes to null, and the empty store is kept
                // instead.
                if (loaded != null)
                {
                    _store = loaded;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Warning, $"Failed to load tag store: {ex.Message}");
        }
    }

    /// <summary>
    /// Guarda los tags a disco.
    /// </summary>
    public async Task SaveAsync()
    {
        try
        {
            // The folder is created first because File.Create fails when the directory is missing.
            Directory.CreateDirectory(Path.GetDirectoryName(TagStorePath)!);
            
            // File.Create truncates the existing file, so a failure part way through serialization
            // can leave it partly written.
            await using var stream = File.Create(TagStorePath);
            await JsonSerializer.SerializeAsync(stream, _store, new JsonSerializerOptions
            {
                WriteIndented = true
            });
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Warning, $"Failed to save tag store: {ex.Message}");
        }
    }

    /// <summary>
    /// Genera los tags del sistema para una canción.
    /// </summary>
    public List<Tag> GetSystemTags(Song song)
    {
        // System tags are rebuilt on every call and never stored, so only user tags and
        // assignments persist.
        var tags = new List<Tag>();

        // Plataforma - detecta por nombre de archivo (_p.psarc, _m.psarc)
        if (song.FileName.EndsWith("_p.psarc", StringComparison.OrdinalIgnoreCase) ||
            song.FileName.Contains("_p.disabled.", StringComparison.OrdinalIgnoreCase))
        {
            tags.Add(new Tag
            {
                Id = "sys:platform:pc",
                Name = "PC",
                Category = TagCategory.System,
                Group = "platform",
                Color = "#FF2196F3"
            });
        }
        else if (song.FileName.EndsWith("_m.psarc", StringComparison.OrdinalIgnoreCase) ||
                 song.FileName.Contains("_m.disabled.", StringComparison.OrdinalIgnoreCase))
        {
            tags.Add(new Tag
            {
                Id = "sys:platform:mac",
                Name = "Mac",
                Category = TagCategory.System,
                Group = "platform",
                Color = "#FF9C27B0"
            });
        }

        // DLC vs ODLC
        if (song.IsOfficialDlc)
        {
            tags.Add(new Tag
            {
                Id = "sys:type:odlc",
                Name = "ODLC",
                Category = TagCategory.System,
                Group = "type",
                Color = "#FFF44336"
            });
        }
        else
        {
            tags.Add(new Tag
            {
                Id = "sys:type:cdlc",
                Name = "CDLC",
                Category = TagCategory.System,
                Group = "type",
                Color = "#FF4CAF50"
            });
        }

        // A pack song also gets its ODLC or CDLC tag, so it carries two tags in the "type" group.
        if (song.IsPartOfPack)
        {
            tags.Add(new Tag
            {
                Id = "sys:type:pack",
                Name = "Pack",
                Category = TagCategory.System,
                Group = "type",
                Color = "#FFFF9800"
            });
        }

        // Estado
        if (song.Enabled == "Yes")
        {
            tags.Add(new Tag
            {
                Id = "sys:status:enabled",
                Name = "Enabled",
                Category = TagCategory.System,
                Group = "status",
                Color = "#FF4CAF50"
            });
        }
        else if (song.Enabled == "No")
        {
            tags.Add(new Tag
            {
                Id = "sys:status:disabled",
                Name = "Disabled",
                Category = TagCategory.System,
                Group = "status",
                Color = "#FF9E9E9E"
            });
        }

        // Issues
        foreach (var issue in song.QualityIssues.Where(SongIssueCatalog.IsKnown))
        {
            tags.Add(new Tag
            {
                Id = SystemTags.IssueTag(issue),
                Name = issue.ToString(),
                Category = TagCategory.System,
                Group = "issue",
                Color = "#FFE8A040"
            });
        }

        // Tuning
        var tuning = song.Tunings1D.Trim();
        // A blank or whitespace-only tuning adds no tuning tag at all rather than a custom one.
        if (!string.IsNullOrEmpty(tuning))
        {
            var (tuningId, tuningName) = ClassifyTuning(tuning);
            tags.Add(new Tag
            {
                Id = tuningId,
                Name = tuningName,
                Category = TagCategory.System,
                Group = "tuning",
                Color = "#FF00BCD4"
            });
        }

        // DD
        if (song.Arrangements.Count > 0)
        {
            // Only songs with at least one arrangement get a DD tag, so a song without
            // arrangements shows neither Has DD nor No DD.
            var hasDd = song.Dd > 0;
            tags.Add(new Tag
            {
                Id = hasDd ? "sys:dd:has-dd" : "sys:dd:no-dd",
                Name = hasDd ? "Has DD" : "No DD",
                Category = TagCategory.System,
                Group = "dd",
                Color = hasDd ? "#FF66BB6A" : "#FFEF5350"
            });
        }

        return tags;
    }

    /// <summary>
    /// Obtiene los tags del usuario asignados a una canción.
    /// </summary>
    public List<Tag> GetUserTags(Song song)
    {
        // Assignments are keyed by DlcKey, so songs that share a key also share user tags.
        if (!_store.SongTagAssignments.TryGetValue(song.DlcKey, out var tagIds))
        {
            return [];
        }

        // Ids with no matching user tag are skipped, and the result follows UserTags order, not
        // assignment order.
        return _store.UserTags.Where(t => tagIds.Contains(t.Id)).ToList();
    }

    /// <summary>
    /// Obtiene todos los tags de una canción (sistema + usuario).
    /// </summary>
    public List<Tag> GetAllTags(Song song)
    {
        var tags = GetSystemTags(song);
        tags.AddRange(GetUserTags(song));
        return tags;
    }

    /// <summary>
    /// Asigna un tag del usuario a una canción.
    /// </summary>
    public void AssignTag(Song song, string tagId)
    {
        // The same per-song list used by the bulk overload; both never add a duplicate id.
        if (!_store.SongTagAssignments.TryGetValue(song.DlcKey, out var tagIds))
        {
            tagIds = [];
            _store.SongTagAssignments[song.DlcKey] = tagIds;
        }

        if (!tagIds.Contains(tagId))
        {
            tagIds.Add(tagId);
        }
    }

    /// <summary>
    /// Remueve un tag del usuario de una canción.
    /// </summary>
    public void RemoveTag(Song song, string tagId)
    {
        if (_store.SongTagAssignments.TryGetValue(song.DlcKey, out var tagIds))
        {
            // Unlike the bulk RemoveTag, an emptied list is left in the dictionary here.
            tagIds.Remove(tagId);
        }
    }

    /// <summary>
    /// Crea un tag del usuario.
    /// </summary>
    public Tag CreateUserTag(string name, string color, string? icon = null)
    {
        // A new random id each time, so the same name can be created twice; FindUserTagByName
        // returns only the first match.
        var tag = new Tag
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = name,
            Category = TagCategory.User,
            Color = color,
            Icon = icon,
            Group = "user"
        };

        _store.UserTags.Add(tag);
        return tag;
    }

    /// <summary>
    /// Elimina un tag del usuario.
    /// </summary>
    public void DeleteUserTag(string tagId)
    {
        // Assignments are stripped too, so the deleted id does not linger in the saved file.
        _store.UserTags.RemoveAll(t => t.Id == tagId);
        
        // Remover de todas las canciones
        foreach (var tagIds in _store.SongTagAssignments.Values)
        {
            tagIds.Remove(tagId);
        }
    }

    /// <summary>
    /// Actualiza el campo TagsDisplay y TagNames de una Song.
    /// </summary>
    public void ApplyTagsDisplayToSong(Song song)
    {
        var allTags = GetAllTags(song);
        // System tags come first and user tags after, in GetAllTags order.
        song.TagsDisplay = string.Join(", ", allTags.Select(t => t.Name));
        song.TagNames = GetUserTagNames(song);
    }

    /// <summary>
    /// Nombres de tags del usuario asignados a una canción.
    /// </summary>
    public IReadOnlyList<string> GetUserTagNames(Song song)
    {
        return GetUserTags(song)
            .Select(t => t.Name)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Tags del usuario con el número de canciones a las que están asignados.
    /// </summary>
    public IReadOnlyList<TagUsage> GetUserTagsWithCounts()
    {
        var counts = new Dictionary<string, int>();
        foreach (var tagIds in _store.SongTagAssignments.Values)
        {
            // Distinct counts a song once even if its list holds the same id twice.
            foreach (var id in tagIds.Distinct())
            {
                counts[id] = counts.GetValueOrDefault(id) + 1;
            }
        }

        // Tags assigned to no song still appear, with a count of 0.
        return _store.UserTags
            .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .Select(t => new TagUsage(t, counts.GetValueOrDefault(t.Id)))
            .ToList();
    }

    /// <summary>
    /// Busca un tag del usuario por nombre (insensible a mayúsculas).
    /// </summary>
    public Tag? FindUserTagByName(string name)
    {
        // Only the search name is trimmed; stored names are compared as they are.
        return _store.UserTags.FirstOrDefault(t =>
            string.Equals(t.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Renombra un tag del usuario. Devuelve false si no existe o el nombre ya lo usa
    /// otro tag.
    /// </summary>
    public bool RenameUserTag(string tagId, string newName)
    {
        newName = newName.Trim();
        if (newName.Length == 0)
        {
            return false;
        }

        var tag = _store.UserTags.FirstOrDefault(t => t.Id == tagId);
        if (tag is null)
        {
            return false;
        }

        // The clash check skips the tag itself, so a change of case only, such as "rock" to
        // "Rock", goes through.
        var clash = FindUserTagByName(newName);
        if (clash is not null && clash.Id != tagId)
        {
            return false;
        }

        tag.Name = newName;
        return true;
    }

    /// <summary>
    /// Asigna un tag del usuario a varias canciones. Devuelve cuántas canciones se
    /// le asignaron (las que ya lo tenían no cuentan).
    /// </summary>
    public int AssignTag(IEnumerable<Song> songs, string tagId)
    {
        var count = 0;
        foreach (var song in songs)
        {
            if (!_store.SongTagAssignments.TryGetValue(song.DlcKey, out var tagIds))
            {
                tagIds = [];
                _store.SongTagAssignments[song.DlcKey] = tagIds;
            }

            if (!tagIds.Contains(tagId))
            {
                tagIds.Add(tagId);
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Quita un tag del usuario a varias canciones.
    /// </summary>
    public int RemoveTag(IEnumerable<Song> songs, string tagId)
    {
        var count = 0;
        foreach (var song in songs)
        {
            // Remove returning false means the song did not hold the tag, so it is not counted.
            if (_store.SongTagAssignments.TryGetValue(song.DlcKey, out var tagIds) &&
                tagIds.Remove(tagId))
            {
                // Emptied lists are dropped so the store does not keep keys with no tags.
                if (tagIds.Count == 0)
                {
                    _store.SongTagAssignments.Remove(song.DlcKey);
                }

                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Checks run in order and the first match wins; a name matching none of them is classed as
    /// custom.
    /// </summary>
    private static (string Id, string Name) ClassifyTuning(string tuning)
    {
        // Normaliza para clasificar tunings comunes
        var normalized = tuning.ToLowerInvariant();

        // Only "E Standard", a bare "e" or a bare "standard" count as E Standard, so "C Standard"
        // is not classed as E Standard.
        if (normalized.Contains("e standard") || normalized == "e" || normalized == "standard")
        {
            return ("sys:tuning:standard", "E Standard");
        }

        if (normalized.Contains("eb standard") || normalized.Contains("eb std") ||
            normalized.Contains("e♭"))
        {
            return ("sys:tuning:eb-standard", "Eb Standard");
        }

        if (normalized.Contains("drop d"))
        {
            return ("sys:tuning:drop-d", "Drop D");
        }

        if (normalized.Contains("drop c"))
        {
            return ("sys:tuning:drop-c", "Drop C");
        }

        if (normalized.Contains("drop b"))
        {
            return ("sys:tuning:drop-b", "Drop B");
        }

        // Todo lo demás es custom
        return ("sys:tuning:custom", "Custom Tuning");
    }
}
