/*
 * Do-nothing ITtsService: it reports itself unavailable, never becomes ready, and yields a null
 * path, so any caller treats synthesis as failed.
 */
using System.Threading.Tasks;

namespace PelbeTro.Service.Audio
{
    /// <summary>
    /// Text-to-speech service that is never available and produces no audio.
    /// </summary>
    public sealed class UnsupportedTtsService : ITtsService
    {
        public bool IsAvailable => false;

        public Task<bool> EnsureReadyAsync()
        {
            return Task.FromResult(false);
        }

        public Task<string> SynthesizeToWavAsync(string text, string outputPath)
        {
            return Task.FromResult<string>(null);
        }
    }
}
