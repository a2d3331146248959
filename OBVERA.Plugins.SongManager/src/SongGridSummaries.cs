/*
 * Adds a root-level custom summary to each library grid column whose string tag matches one of
 * five keys, computing its text from the grid's Song items. Columns with any other tag, or none,
 * get no summary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using OBVERA.Core.Entities;

namespace OBVERA.Plugins.SongManager;

/// <summary>
/// Attaches aggregate summaries to the library grid's columns, chosen by each column's tag.
/// </summary>
internal static class SongGridSummaries
{
    public static void Attach(DataGrid grid)
    {
        foreach (var column in grid.Columns)
        {
            // A tag that is not a string becomes null through the as cast and falls to the default
            // case.
            Func<IEnumerable<Song>, string>? calc = column.Tag as string switch
            {
                "ArtistTitleAlbum" => SongCount,
                "ArrangementsInitials" => songs => $"{songs.Sum(s => s.Arrangements.Count):N0} arrangements",
                "MasteryPeak" => AverageMastery,
                "Rating" => AverageRating,
                "ActiveIssueCount" => songs => $"{songs.Count(s => s.ActiveIssueCount > 0):N0} with issues",
                _ => null
            };

            if (calc is not null)
            {
                // OfType drops any item that is not a Song before the chosen function sees the
                // rows.
                column.Summaries.Add(new DataGridCustomSummaryDescription
                {
                    Scope = DataGridSummaryScope.HierarchicalRoot,
                    CalculateFunc = (items, _) => calc(items.OfType<Song>())
                });
            }
        }
    }

    internal static string SongCount(IEnumerable<Song> songs)
    {
        var count = songs.Count();
        // For example, 1 gives "1 song" and 1234 gives "1,234 songs", with the group separator set
        // by the current culture.
        return count == 1 ? "1 song" : $"{count:N0} songs";
    }

    internal static string? AverageMastery(IEnumerable<Song> songs)
    {
        // Songs with no peak or a peak of zero or less are left out; null means the column shows
        // no average.
        var values = songs.Where(s => s.MasteryPeak is > 0).Select(s => s.MasteryPeak!.Value).ToList();
        return values.Count == 0 ? null : "Avg " + SongRowFormat.MasteryText(values.Average());
    }

    internal static string? AverageRating(IEnumerable<Song> songs)
    {
        var values = songs.Where(s => s.Rating > 0).Select(s => s.Rating).ToList();
        // A rating of zero counts as unrated; ratings 4 and 5 give "Avg 4.5 ★".
        return values.Count == 0 ? null : $"Avg {values.Average():0.0} ★";
    }
}
