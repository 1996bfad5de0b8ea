using PelbeTro.Service.MusicService;
using Xunit;

namespace PelbeTro.Tests;

/// <summary>The cloud music catalog and track download against the studio stand-in's music folder.</summary>
[Collection("studio")]
public class StudioMusicTests(StudioServerFixture studio)
{
    [Fact]
    public async Task MusicCatalog_ListsFolderTracksAndMusicServiceDownloadsOne()
    {
        var category = Directory.CreateDirectory(Path.Combine(studio.MusicDir, "calm"));
        // The random six-character suffix keeps the title unique, so Assert.Single holds even if
        // other 晨光 files share the folder.
        var wav = Path.Combine(category.FullName, "晨光-" + Guid.NewGuid().ToString("N")[..6] + ".wav");
        File.WriteAllBytes(wav, Wav(seconds: 1));

        var categories = await MusicCatalogApi.GetCategoriesAsync();
        var calm = Assert.Single(categories, c => c.Code == "calm");
        var tracks = await MusicCatalogApi.GetTracksAsync(calm.Id, "晨光");
        var track = Assert.Single(tracks, t => t.Title == Path.GetFileNameWithoutExtension(wav));
        Assert.Equal(1000, track.DurationMs);

        var local = await new MusicService().EnsureLocalFileAsync(track);

        Assert.Equal(File.ReadAllBytes(wav), File.ReadAllBytes(local!));
        File.Delete(local!);
    }

    /// <summary>A silent 8 kHz 16-bit mono PCM WAV.</summary>
    private static byte[] Wav(int seconds)
    {
        // Two bytes per sample at 8000 samples a second: one second gives 16000 data bytes.
        int data = 8000 * 2 * seconds;
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // The RIFF size counts everything after its own field: the 36 header bytes that follow,
        // plus the data.
        w.Write("RIFF"u8); w.Write(36 + data); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(data); w.Write(new byte[data]);
        w.Flush();
        return ms.ToArray();
    }
}
