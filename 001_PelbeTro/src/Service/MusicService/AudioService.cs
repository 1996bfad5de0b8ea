/*
 * Reads an audio file's raw bytes and measures its length with NAudio's MediaFoundationReader,
 * reporting zero for any file that cannot be opened or decoded.
 */
using NAudio.Wave;

namespace PelbeTro.Service.MusicService                   
{
    public class AudioService : IAudioService
    {
        public Task<byte[]> ReadAudioDataAsync(string filePath)
        {
            return System.IO.File.ReadAllBytesAsync(filePath);
        }

        public TimeSpan GetAudioDuration(string filePath)
        {
            try
            {
                using var reader = new MediaFoundationReader(filePath);
                return reader.TotalTime;
            }
            catch
            {
                return TimeSpan.Zero;
            }
        }
    }
}
