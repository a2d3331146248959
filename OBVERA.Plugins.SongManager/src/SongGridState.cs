using System.Linq;
using Avalonia.Controls;
using OBVERA.Core;

namespace OBVERA.Plugins.SongManager
{
    /// <summary>
    /// Saves and restores the song grid's layout with Avalonia's
    /// <see cref="DataGridStatePersistence"/>: one JSON round trip for the whole
    /// thing. Columns are keyed by header name, with renamed headers mapped to
    /// their current names on restore.
    /// </summary>
    internal static class SongGridState
    {
        const DataGridStateSections Sections = DataGridStateSections.Layout;

        static readonly DataGridStatePersistenceOptions Persistence =
            new() { UnsupportedBehavior = DataGridStatePersistenceUnsupportedBehavior.Report };

        public static string DefaultStatePath =>
            System.IO.Path.Combine(Constants.GridSettingsFolder, "dgSongsMaster.state.json");

        /// <summary>
        /// Columns are keyed by their header text, so a saved state matches columns by name and not
        /// by position.
        /// </summary>
        private static DataGridStateOptions Options(DataGrid grid) => new()
        {
            ColumnKeySelector = (DataGridColumn column) => column.Header?.ToString(),
            ColumnKeyResolver = key => grid.Columns.FirstOrDefault(
                c => Equals(c.Header?.ToString(), key is string header
                    ? SongGridLayout.CurrentHeader(header) : key)),
        };

        public static void Save(DataGrid grid, string? statePath = null)
        {
            string path = statePath ?? DefaultStatePath;
            try
            {
                var state = DataGridStatePersistence.SerializeStateToString(
                    grid, Sections, Options(grid), persistenceOptions: Persistence);
                // GetDirectoryName returns null for a root path or a bare file name with no
                // folder; such a path ends in the catch and nothing is saved.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                System.IO.File.WriteAllText(path, state);
            }
            catch
            {
                // A failure to write the layout must not break the application.
            }
        }

        public static void Restore(DataGrid grid, string? statePath = null)
        {
            string path = statePath ?? DefaultStatePath;
            try
            {
                // With no saved file the grid keeps whatever layout it already has.
                if (!System.IO.File.Exists(path)) return;
                DataGridStatePersistence.RestoreStateFromString(
                    grid, System.IO.File.ReadAllText(path), Sections, Options(grid),
                    persistenceOptions: Persistence);
            }
            catch
            {
            }
        }

        // The filters are saved apart from the layout, as a string the caller
        // keeps, using only the Filtering section.

        /// <summary>A filter's state, or <c>null</c> where there is none to save.</summary>
        public static string? SaveFilters(DataGrid grid)
        {
            // With no filters nothing is serialized, and null tells the caller there is no state
            // to keep.
            if (grid.FilteringModel?.Descriptors is not { Count: > 0 })
                return null;
            try
            {
                return DataGridStatePersistence.SerializeStateToString(
                    grid, DataGridStateSections.Filtering, Options(grid),
                    persistenceOptions: Persistence);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Clears the grid's filters, then restores those in <paramref name="state"/>, if any.</summary>
        public static void RestoreFilters(DataGrid grid, string? state)
        {
            // Filters are cleared before restoring, so a null, empty or unreadable state leaves
            // the grid unfiltered and never keeps stale filters.
            grid.FilteringModel?.Clear();
            if (string.IsNullOrEmpty(state))
                return;
            try
            {
                DataGridStatePersistence.RestoreStateFromString(
                    grid, state, DataGridStateSections.Filtering,
                    Options(grid), persistenceOptions: Persistence);
            }
            catch
            {
            }
        }
    }
}
