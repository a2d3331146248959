/*
 * Holds the song manager view model's fixed data: guitar tuning presets, a rescan debounce
 * interval, a palette for new tags, a record for moved files, and a helper that keeps an unchanged
 * name pair as the same instance.
 */
using CommunityToolkit.Mvvm.Messaging;
using OBVERA.Core.Entities;
using OBVERA.Core.Messages;
using OBVERA.Core.Interfaces.Ui;
using OBVERA.UserInterface;
using OBVERA.UserInterface.Palette;

namespace OBVERA.Plugins.SongManager
{
    internal partial class SongManagerViewModel : ViewModelBase, IExportableGrid, ILeavable, IActivatable,
        IRecipient<SongsChanged>, IRecipient<SongsRescanRequested>, IRecipient<SelectSongsRequested>,
        IRecipient<SongUserDataChanged>, IPaletteCommandSource
    {
        /// <summary>
        /// Returns the same instance when the value is unchanged or blank, so callers can compare
        /// references to detect no-op edits; otherwise the sort key is reset to the display value.
        /// </summary>
        internal static NameSortPair EditedOrCurrent(NameSortPair old, string value) =>
            string.IsNullOrWhiteSpace(value) || old.Value == value ? old : new(value, value);

        /// <summary>
        /// Pairs a file's source and destination paths with the Song rows tied to that file.
        /// </summary>
        private sealed record MovedFile(string From, string To, List<Song> Rows);

        /// <summary>
        /// Each array holds six per-string semitone offsets from E Standard; "Off" uses null rather
        /// than an array, unlike E Standard's six zeros. For example, Drop D differs from E
        /// Standard only in its first entry, -2.
        /// </summary>
        public static IReadOnlyList<TuningOption> PlayableTuningOptions { get; } =
        [
            new TuningOption("Off", null),
            new TuningOption("E Standard", new short[6]),
            new TuningOption("Eb Standard", [-1, -1, -1, -1, -1, -1]),
            new TuningOption("D Standard", [-2, -2, -2, -2, -2, -2]),
            new TuningOption("C# Standard", [-3, -3, -3, -3, -3, -3]),
            new TuningOption("C Standard", [-4, -4, -4, -4, -4, -4]),
            new TuningOption("Drop D", [-2, 0, 0, 0, 0, 0]),
            new TuningOption("Drop C#", [-3, -1, -1, -1, -1, -1]),
            new TuningOption("Drop C", [-4, -2, -2, -2, -2, -2]),
            new TuningOption("Drop B", [-5, -3, -3, -3, -3, -3]),
            new TuningOption("Open G", [-2, -2, 0, 0, 0, -2]),
            new TuningOption("DADGAD", [-2, 0, 0, 0, -2, -2]),
        ];

        /// <summary>
        /// Two seconds, used to debounce rescan requests.
        /// </summary>
        private static readonly TimeSpan RescanRequestDebounce = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Eight colors in #AARRGGBB form, all with alpha FF, so fully opaque.
        /// </summary>
        private static readonly string[] NewTagColors =
        [
            "#FF1E8BC3", "#FF38C172", "#FFF0C05A", "#FFF08A8A",
            "#FF5FD0BD", "#FFD78BD4", "#FFF2A27A", "#FFAFC2D4",
        ];
    }
}
