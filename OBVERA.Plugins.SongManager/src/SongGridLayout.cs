using System.Collections.Generic;
using System.Linq;
using OBVERA.Core.DataGrid;

namespace OBVERA.Plugins.SongManager
{
    /// <summary>
    /// Layout rules for the master song grid: which columns exist, where they sit by
    /// default, which are hidden by default, and how saved configurations are
    /// migrated and tidied. Held here, static and dependency-free, so the rules
    /// can be read, tested and changed without building the view.
    /// </summary>
    /// <remarks>
    /// Starting layouts are resolved against the collection's columns by header:
    /// <list type="bullet">
    ///   <item>The defaults: every column, with <see cref="DefaultOrder"/> and
    ///   <see cref="HiddenLead"/> first, shown only when in <see cref="VisibleByDefault"/>.</item>
    ///   <item>A preset: the lead block (<see cref="PresetLead"/>), then the named
    ///   preset's columns, shown; every other column hidden.</item>
    /// </list>
    /// </remarks>
    internal static class SongGridLayout
    {
        /// <summary>
        /// The header of the combined title and artist column.
        /// </summary>
        public const string TitleColumn = "Title / Artist";

        /// <summary>
        /// Headers renamed since they were saved, mapped to their current names.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> RenamedHeaders =
            new Dictionary<string, string>(System.StringComparer.Ordinal)
            {
                ["Song"] = TitleColumn,
            };

        /// <summary>
        /// The header whose absence marks a configuration saved before this
        /// release's column set.
        /// </summary>
        public const string V2Marker = TitleColumn;

        /// <summary>
        /// Maps a header found in a configuration to its current name, or returns
        /// <paramref name="header" /> itself when it is not a renamed one.
        /// </summary>
        public static string CurrentHeader(string header)
            => RenamedHeaders.TryGetValue(header, out var renamed) ? renamed : header;

        /// <summary>
        /// Migrates headers in <paramref name="configs" /> renamed since they were
        /// written onto their current names, keeping each column's saved order,
        /// visibility and width. Where a column of the current name already exists,
        /// that one is removed, so the renamed column keeps the user's settings.
        /// </summary>
        /// <returns>Whether a configuration changed.</returns>
        public static bool MigrateRenamedHeaders(IList<DataGridColumnConfig> configs)
        {
            bool changed = false;
            // Iterates over a snapshot because matching entries of the current name are removed
            // from configs inside the loop.
            foreach (var config in configs.ToList())
                if (RenamedHeaders.TryGetValue(config.Header, out var renamed))
                {
                    // Drops any entry already carrying the new name, so after the rename one entry
                    // per header remains and it holds the user's saved order, visibility and
                    // width.
                    var duplicate = configs.FirstOrDefault(c => c.Header == renamed);
                    if (duplicate != null) configs.Remove(duplicate);
                    config.Header = renamed;
                    changed = true;
                }
            return changed;
        }

        /// <summary>
        /// Order the default set places these columns in, first. Everything else
        /// keeps the collection's own order and sits after these.
        /// </summary>
        public static readonly IReadOnlyList<string> DefaultOrder = new[]
        {
            "Selected",
            TitleColumn,
            "Year",
            "Arrangements",
            "Tuning", "Author", "Mastery", "Last Played", "Rating", "Status"
        };

        /// <summary>
        /// Columns placed right after <see cref="DefaultOrder"/> in the default set,
        /// hidden by default.
        /// </summary>
        private static readonly string[] HiddenLead = new[] { "Tags" };

        /// <summary>
        /// Columns the default set shows. All others are hidden.
        /// </summary>
        public static readonly IReadOnlySet<string> VisibleByDefault =
            new HashSet<string>(DefaultOrder, System.StringComparer.Ordinal);

        /// <summary>
        /// Presets, in menu order. Each shows the lead block then its own columns and
        /// hides the rest.
        /// </summary>
        public static readonly IReadOnlyList<(string Name, string[] Columns)> Presets = new[]
        {
            ("Play", new[] { "Year", "Length", "Mastery", "Last Played", "Play count", "Rating" }),
            ("Organize", new[] { "Year", "Album", "Genre", "Folder", "Size", "Date Added", "Author" }),
            ("Repair", new[] { "Status", "DD level", "Difficulty", "DLCB Version", "Tones", "Showlights", "AppID" }),
        };

        /// <summary>Kept first whatever a preset shows.</summary>
        private static readonly string[] PresetLead = new[] { "Selected", TitleColumn };

        /// <summary>Older columns hidden when an older layout is migrated.</summary>
        private static readonly string[] ReplacedByV2 = new[] { "Artist", "Title", "Issues" };
        /// <summary>Columns shown when an older layout is migrated.</summary>
        private static readonly string[] ReworkedInV2 = new[] { "Tuning", "Tags" };
        /// <summary>Columns moved together after Arrangements, in this order, when an older layout is migrated.</summary>
        private static readonly string[] V2Block = new[] { "Tuning", "Mastery", "Last Played", "Rating", "Tags", "Status" };

        /// <summary>
        /// The default set: every column, the lead columns first, then the rest in
        /// the collection's order, shown when in <see cref="VisibleByDefault"/>.
        /// </summary>
        public static List<DataGridColumnConfig> Defaults(IReadOnlyList<ColumnSpec> columns)
        {
            // Headers the collection lacks are dropped here, so a DefaultOrder entry with no
            // column never takes a display index.
            var lead = DefaultOrder.Concat(HiddenLead)
                .Where(h => columns.Any(c => c.Header == h)).ToList();
            // Display indices are the final list position, so they run 0..n-1 with no gaps; with
            // 12 columns and 9 lead headers present, the other 3 get 9, 10 and 11.
            return lead.Select(h => columns.First(c => c.Header == h))
                .Concat(columns.Where(c => !lead.Contains(c.Header)))
                .Select((c, i) => new DataGridColumnConfig
                {
                    Header = c.Header, PropertyName = c.PropertyName, Width = c.Width,
                    DisplayIndex = i, IsVisible = VisibleByDefault.Contains(c.Header),
                }).ToList();
        }

        /// <summary>
        /// The lead block, then <paramref name="name" />'s columns (or, for Default,
        /// the defaults), shown, then every other column, hidden. Headers the
        /// columns lack are skipped.
        /// </summary>
        public static List<DataGridColumnConfig> Preset(
            string name, IReadOnlyList<ColumnSpec> columns)
        {
            if (name == "Default")
                return Defaults(columns);
            // First throws when the name is neither "Default" nor a preset, so callers must pass a
            // name from Presets.
            var headers = Presets.First(p => p.Name == name).Columns;
            // A preset header already in the lead block appears twice in shown; only the first
            // match is placed, and the column is still listed once.
            var shown = PresetLead
                .Concat(headers).Where(h => columns.Any(c => c.Header == h)).ToList();
            return shown.Select(h => columns.First(c => c.Header == h))
                .Concat(columns.Where(c => !shown.Contains(c.Header)))
                .Select((c, i) => new DataGridColumnConfig
                {
                    Header = c.Header, PropertyName = c.PropertyName, Width = c.Width,
                    DisplayIndex = i, IsVisible = shown.Contains(c.Header),
                }).ToList();
        }

        /// <summary>
        /// Adds each of the collection's columns missing from the configuration,
        /// hidden, after the highest display index of the matched columns.
        /// </summary>
        /// <returns>Whether a column was added.</returns>
        public static bool AddMissingHidden(
            IList<DataGridColumnConfig> configs, IReadOnlyList<ColumnSpec> columns)
        {
            // Only entries that match a current column set the starting index, so a stale entry
            // with a high index does not push new columns further out.
            var matched = configs.Where(
                c => columns.Any(s => s.Header == c.Header)).ToList();
            // With saved indices 0, 3 and 7, new columns get 8, 9 and so on, each hidden.
            int next = matched.Count == 0
                ? 0 : matched.Max(c => c.DisplayIndex) + 1;

            bool changed = false;
            foreach (var column in columns.Where(
                s => configs.All(c => c.Header != s.Header)))
            {
                configs.Add(new DataGridColumnConfig
                {
                    Header = column.Header,
                    PropertyName = column.PropertyName,
                    Width = column.Width,
                    DisplayIndex = next++,
                    IsVisible = false,
                });
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Whether a configuration was saved before this release's column set:
        /// it is not empty and has no <see cref="TitleColumn"/>.
        /// </summary>
        public static bool IsV1Layout(
            IEnumerable<DataGridColumnConfig> configs)
        {
            var saved = configs.ToList();
            return saved.Count > 0
                && saved.All(c => c.Header != TitleColumn);
        }

        /// <summary>
        /// Moves an older layout onto this release's set: missing columns are added
        /// with the default visibility, the replaced Artist, Title and Issues columns
        /// are hidden, the title column takes the place of the old Artist or Title
        /// column, and the new block of columns follows Arrangements.
        /// </summary>
        /// <returns>Whether <paramref name="configs" /> was changed.</returns>
        /// <remarks>
        /// Only for configurations where <see cref="IsV1Layout"/> holds.
        /// </remarks>
        public static bool MigrateV1(IList<DataGridColumnConfig> configs,
            IReadOnlyList<ColumnSpec> columns)
        {
            // A layout already holding the title column, or an empty one, is left untouched and
            // reports no change.
            if (!IsV1Layout(configs))
                return false;

            var known = columns.Select(c => c.Header).ToHashSet(System.StringComparer.Ordinal);

            // New columns take int.MaxValue as a marker: they sort last, are skipped as a title
            // anchor, and hidden ones are moved to the end below.
            foreach (var column in columns.Where(
                s => configs.All(c => c.Header != s.Header)))
                configs.Add(new DataGridColumnConfig
                {
                    Header = column.Header,
                    PropertyName = column.PropertyName,
                    Width = column.Width,
                    DisplayIndex = int.MaxValue,
                    IsVisible = VisibleByDefault.Contains(column.Header),
                });

            foreach (var config in configs)
            {
                if (ReplacedByV2.Contains(config.Header))
                    config.IsVisible = false;
                if (ReworkedInV2.Contains(config.Header))
                {
                    config.IsVisible = true;
                    // A saved width under 10 is treated as collapsed and replaced with the
                    // column's own width where the collection has one.
                    if (config.Width < 10)
                        config.Width = columns.FirstOrDefault(
                            s => s.Header == config.Header)?.Width ?? config.Width;
                }
            }

            // Equal display indices, such as the int.MaxValue of added columns, fall back to the
            // collection's order so the result is stable.
            var ordered = configs.Where(c => known.Contains(c.Header))
                .OrderBy(c => c.DisplayIndex)
                .ThenBy(c => IndexOf(columns, c.Header)).ToList();

            // Safe only because IsV1Layout held and the title column is added above when the
            // collection has it; without it First throws.
            var title = ordered.First(c => c.Header == TitleColumn);
            var block = V2Block
                .Select(h => ordered.FirstOrDefault(c => c.Header == h))
                .OfType<DataGridColumnConfig>().ToList();

            ordered.Remove(title);
            // Title and block are lifted out first so their later insert points are computed from
            // the remaining columns only.
            ordered.RemoveAll(block.Contains);

            // Only a saved Artist or Title column anchors the title; one added just now carries
            // int.MaxValue and is skipped.
            int titleAt = ordered.FindIndex(c => c.Header is "Artist" or "Title"
                && c.DisplayIndex != int.MaxValue);
            // With no Selected column FindIndex gives -1, so the title goes to position 0.
            if (titleAt < 0)
                titleAt = ordered.FindIndex(c => c.Header == "Selected") + 1;
            ordered.Insert(System.Math.Clamp(titleAt, 0, ordered.Count), title);

            int blockAt = ordered.FindIndex(c => c.Header == "Arrangements");
            // Without Arrangements the block follows the title column.
            int blockWanted = blockAt >= 0 ? blockAt + 1 : ordered.IndexOf(title) + 1;
            ordered.InsertRange(System.Math.Clamp(blockWanted, 0, ordered.Count), block);

            // Added columns that are shown stay where they were placed; only hidden additions are
            // pushed to the end.
            var appended = ordered.Where(
                c => c.DisplayIndex == int.MaxValue && !c.IsVisible).ToList();
            ordered.RemoveAll(appended.Contains);
            ordered.AddRange(appended);

            for (int i = 0; i < ordered.Count; i++)
                ordered[i].DisplayIndex = i;

            // Entries for headers the collection no longer has keep their relative order after
            // every known column.
            int next = ordered.Count;
            foreach (var config in configs.Where(c => !known.Contains(c.Header)))
                config.DisplayIndex = next++;
            return true;
        }

        /// <summary>
        /// Tidies a configuration: keeps one entry per known header, gives the known
        /// columns contiguous display indices in their saved order, and moves entries
        /// for headers the columns no longer have to the end.
        /// </summary>
        /// <returns>Whether a configuration was changed.</returns>
        public static bool Normalize(IList<DataGridColumnConfig> configs,
            IReadOnlyList<ColumnSpec> columns)
        {
            // One row per column, first seen. A saved file can list a header twice,
            // and left in, both would present the same column twice.
            var known = configs
                .Where(c => columns.Any(s => s.Header == c.Header))
                .GroupBy(c => c.Header)
                .Select(g => g.First())
                .OrderBy(c => c.DisplayIndex)
                .ThenBy(c => IndexOf(columns, c.Header))
                .ToList();

            bool changed = false;
            // Removes later duplicates of a known header by reference, keeping the first one that
            // known holds; entries for unknown headers are left for the pass below.
            foreach (var config in configs.ToList().Where(
                c => known.All(k => !ReferenceEquals(k, c))
                    && columns.Any(s => s.Header == c.Header)))
            {
                configs.Remove(config);
                changed = true;
            }

            // Known columns end up with indices 0..n-1 in saved order, ties broken by collection
            // order.
            for (int i = 0; i < known.Count; i++)
                if (known[i].DisplayIndex != i)
                {
                    known[i].DisplayIndex = i;
                    changed = true;
                }

            int next = known.Count;
            foreach (var config in configs
                .Where(c => columns.All(s => s.Header != c.Header))
                .OrderBy(c => c.DisplayIndex))
            {
                // Changed is reported only when an index actually moves, so an already tidy
                // configuration returns false.
                if (config.DisplayIndex != next)
                    changed = true;
                config.DisplayIndex = next++;
            }
            return changed;
        }

        private static int IndexOf(IReadOnlyList<ColumnSpec> columns, string header)
        {
            for (int i = 0; i < columns.Count; i++)
                if (columns[i].Header == header)
                    return i;
            // Unknown headers sort after every known one when used as a tie-breaker.
            return int.MaxValue;
        }
    }
}
