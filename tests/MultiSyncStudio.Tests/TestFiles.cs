namespace MultiSyncStudio.Tests;

/// <summary>Temporary folders, WAV files with a chosen recording time, and a Core over them.</summary>
static class TestFiles
{
    public static string Folder() => Directory.CreateTempSubdirectory("mss-test-").FullName;

    /// <summary>A Core as the app makes it, without a DispatcherQueue, on a data folder and a documents folder.</summary>
    public static Core NewCore(string data) => new(null!, data, Path.Combine(data, "documents"));

    /// <summary>A 16-bit mono PCM WAV of the given length whose recording ends at <paramref name="end"/>.</summary>
    public static string Wav(string folder, string name, double seconds, DateTime end, int rate = 8000)
    {
        var path = Path.Combine(folder, name);
        int samples = (int)(seconds * rate);
        using (var w = new BinaryWriter(File.Create(path)))
        {
            w.Write("RIFF"u8); w.Write(36 + samples * 2); w.Write("WAVE"u8);
            w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8); w.Write(samples * 2);
            for (int i = 0; i < samples; i++) w.Write((short)(8000 * Math.Sin(i * 0.05)));
        }
        File.SetLastWriteTimeUtc(path, end);
        return path;
    }
}
