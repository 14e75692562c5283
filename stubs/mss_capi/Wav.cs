// Part of the engine stand-in: the one media format it reads, PCM WAV.
namespace MssCapi;

sealed class Wav
{
    public int Rate, Channels, Bits;
    long _dataOffset, _dataBytes;
    readonly string _path;

    Wav(string path) => _path = path;

    int FrameBytes => Channels * Bits / 8;
    public double Duration => _dataBytes / (double)FrameBytes / Rate;

    /// <summary>The file's format, or null when it is not a PCM WAV this reader handles.</summary>
    public static Wav? Open(string path)
    {
        try
        {
            using var f = File.OpenRead(path);
            using var r = new BinaryReader(f);
            if (f.Length < 12 || Id(r) != "RIFF") return null;
            r.ReadUInt32();
            if (Id(r) != "WAVE") return null;
            var w = new Wav(path);
            while (f.Position + 8 <= f.Length)
            {
                var id = Id(r);
                long size = r.ReadUInt32(), next = f.Position + size + (size & 1);
                if (id == "fmt ")
                {
                    var format = r.ReadUInt16();
                    w.Channels = r.ReadUInt16();
                    w.Rate = r.ReadInt32();
                    r.ReadUInt32(); r.ReadUInt16();
                    w.Bits = r.ReadUInt16();
                    if (format != 1 && format != 0xFFFE) return null;
                }
                else if (id == "data")
                {
                    w._dataOffset = f.Position;
                    w._dataBytes = Math.Min(size, f.Length - f.Position);
                }
                f.Position = next;
            }
            return w.Rate > 0 && w.Channels > 0 && w.Bits is 8 or 16 or 24 or 32 && w._dataOffset > 0 ? w : null;
        }
        catch (IOException) { return null; }
    }

    static string Id(BinaryReader r) => System.Text.Encoding.ASCII.GetString(r.ReadBytes(4));

    /// <summary>The first channel as samples from -1 to 1.</summary>
    public float[] ReadFirstChannel()
    {
        var bytes = new byte[_dataBytes];
        using (var f = File.OpenRead(_path)) { f.Position = _dataOffset; f.ReadExactly(bytes); }
        int step = FrameBytes, size = Bits / 8;
        var samples = new float[bytes.Length / step];
        for (int i = 0; i < samples.Length; i++)
        {
            int at = i * step;
            if (size == 1) { samples[i] = (bytes[at] - 128) / 128f; continue; }
            // Little-endian signed integer of 2, 3 or 4 bytes, shifted into the top of an int.
            int v = 0;
            for (int b = 0; b < size; b++) v |= bytes[at + b] << (8 * (4 - size + b));
            samples[i] = v / 2147483648f;
        }
        return samples;
    }

    /// <summary>Writes a 16-bit stereo PCM WAV.</summary>
    public static void WriteStereo(string path, int rate, float[] left, float[] right)
    {
        using var w = new BinaryWriter(File.Create(path));
        int data = left.Length * 4;
        w.Write("RIFF"u8); w.Write(36 + data); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(rate); w.Write(rate * 4); w.Write((short)4); w.Write((short)16);
        w.Write("data"u8); w.Write(data);
        for (int i = 0; i < left.Length; i++)
        {
            w.Write((short)Math.Clamp(left[i] * 32767, -32768, 32767));
            w.Write((short)Math.Clamp(right[i] * 32767, -32768, 32767));
        }
    }
}
