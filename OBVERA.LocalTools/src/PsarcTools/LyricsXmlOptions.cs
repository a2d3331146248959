namespace OBVERA.LocalTools.PsarcTools
{
    /// <summary>
    /// Options for a lyric chart: the Japanese flag, the custom font path, the lyrics text path
    /// and the song length.
    /// </summary>
    public sealed record LyricsXmlOptions(
        bool IsJapanese = false,
        string CustomFontPath = null,
        string LyricsTextPath = null,
        int? SongLengthMs = null);
}
