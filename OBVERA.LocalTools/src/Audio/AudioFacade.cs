/*
 * Passes the song set as current to the music extractor and completes only once its extraction has
 * finished.
 */
using OBVERA.Core.Entities;

namespace OBVERA.LocalTools.Audio
{
    public class AudioFacade(MusicExtractor extractor)
    {
        private readonly MusicExtractor musicExtractor = extractor;

        public async Task SetCurrentSong(Song song)
        {
            await musicExtractor.ExtractMusic(song);
        }
    }
}
