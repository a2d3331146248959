namespace OBVERA.UserInterface.ViewModels
{
    /// <summary>
    /// A display row for a song-level style tag with a count of songs that
    /// carry it.
    /// </summary>
    public sealed record TagOption(string Name, int SongCount)
    {
        /// <summary>
        /// Only exactly 1 is singular; 0 and negatives get the plural, e.g. "0 songs".
        /// </summary>
        public string CountText => SongCount == 1
            ? "1 song"
            : $"{SongCount} songs";
    }
}
