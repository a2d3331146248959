/*
 * Cleans DLC text fields by converting them to composed Unicode (FormC) and passing them through
 * StringValidator. When validation leaves an empty value, it falls back to the trimmed original or
 * to a sort value built from the display text.
 */
using System;
using Rocksmith2014.DLCProject;

namespace OBVERA.LocalTools.PsarcTools;

internal static class DlcNameRules
{
    /// <summary>
    /// Null or empty input gives an empty string. If validation strips every character, the trimmed
    /// normalized input is returned instead.
    /// </summary>
    public static string Field(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;

        string normalized = value.Normalize(System.Text.NormalizationForm.FormC);
        string safe = StringValidator.field(normalized).Trim();
        return safe.Length > 0 ? safe : normalized.Trim();
    }

    /// <summary>
    /// Validates a given sort value first. If it is null, empty, or validates to nothing, the sort
    /// value is built from the display field.
    /// </summary>
    public static string SortField(string? sort, StringValidator.FieldType fromDisplay)
    {
        string safe = string.IsNullOrEmpty(sort)
            ? string.Empty
            : StringValidator.sortField(sort.Normalize(System.Text.NormalizationForm.FormC)).Trim();
        return safe.Length > 0
            ? safe
            : StringValidator.convertToSortField(fromDisplay).Trim();
    }

    public static string ArtistSort(string? sort, string artist) =>
        SortField(sort, StringValidator.FieldType.NewArtistName(artist));

    public static string TitleSort(string? sort, string title) =>
        SortField(sort, StringValidator.FieldType.NewTitle(title));

    public static string AlbumSort(string? sort, string album) =>
        SortField(sort, StringValidator.FieldType.NewAlbumName(album));
}
