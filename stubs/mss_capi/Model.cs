// Part of the engine stand-in: devices, their media, and the results of a run, with the JSON that
// session files hold.
using System.Text.Json.Nodes;

namespace MssCapi;

sealed class MediaFile
{
    public string Path = "";
    /// <summary>Recording start in seconds (Unix time for files read from disk, timeline time for imported ones).</summary>
    public double Start, Duration;
    public bool Audio;

    /// <summary>A WAV is read for its length; its recording ends at the file's last write.</summary>
    public static MediaFile Read(string path)
    {
        var wav = Wav.Open(path);
        var duration = wav?.Duration ?? 0;
        var end = new DateTimeOffset(File.GetLastWriteTimeUtc(path)).ToUnixTimeMilliseconds() / 1000.0;
        return new MediaFile { Path = path, Start = end - duration, Duration = duration, Audio = wav != null };
    }

    public JsonObject ToJson() => new() { ["path"] = Path, ["start"] = Start, ["duration"] = Duration, ["audio"] = Audio };

    public static MediaFile FromJson(JsonNode n) => new()
    {
        Path = n.Str("path"), Start = n.Num("start"), Duration = n.Num("duration"), Audio = n.Flag("audio"),
    };
}

sealed class Device
{
    public string Label = "", Kind = "", Source = "";
    public bool Enabled = true;
    public List<MediaFile> Files = [];

    public JsonObject ToJson() => new()
    {
        ["label"] = Label, ["kind"] = Kind, ["source"] = Source, ["enabled"] = Enabled,
        ["files"] = new JsonArray([.. Files.Select(f => f.ToJson())]),
    };

    public static Device FromJson(JsonNode n) => new()
    {
        Label = n.Str("label"), Kind = n.Str("kind"), Source = n.Str("source"), Enabled = n.Flag("enabled"),
        Files = [.. n["files"]!.AsArray().Select(f => MediaFile.FromJson(f!))],
    };
}

/// <summary>One camera file on a recorder's timeline: where the run put it and what the user did since.</summary>
sealed class Clip
{
    public string Path = "", Camera = "", Note = "";
    public double Duration;
    public List<double> Candidates = [];
    public int AutoIndex = -1;
    public string AutoDecision = "", AutoCategory = "";
    public double? Position;
    public string Decision = "", Category = "";
    public bool Chosen, Edited;

    /// <summary>Back to what the run decided.</summary>
    public void Reset()
    {
        Position = AutoIndex >= 0 ? Candidates[AutoIndex] : null;
        Decision = AutoDecision;
        Category = AutoCategory;
        Chosen = Edited = false;
    }

    public JsonObject ToJson() => new()
    {
        ["path"] = Path, ["camera"] = Camera, ["note"] = Note, ["duration"] = Duration,
        ["candidates"] = new JsonArray([.. Candidates.Select(c => (JsonNode)c)]), ["autoIndex"] = AutoIndex,
        ["autoDecision"] = AutoDecision, ["autoCategory"] = AutoCategory, ["position"] = Position,
        ["decision"] = Decision, ["category"] = Category, ["chosen"] = Chosen, ["edited"] = Edited,
    };

    public static Clip FromJson(JsonNode n) => new()
    {
        Path = n.Str("path"), Camera = n.Str("camera"), Note = n.Str("note"), Duration = n.Num("duration"),
        Candidates = [.. n["candidates"]!.AsArray().Select(c => c!.GetValue<double>())], AutoIndex = (int)n.Num("autoIndex"),
        AutoDecision = n.Str("autoDecision"), AutoCategory = n.Str("autoCategory"), Position = n["position"]?.GetValue<double>(),
        Decision = n.Str("decision"), Category = n.Str("category"), Chosen = n.Flag("chosen"), Edited = n.Flag("edited"),
    };
}

/// <summary>The clips placed against one reference device; positions count from Origin.</summary>
sealed class Timeline
{
    public string Recorder = "";
    public double Origin;
    public List<Clip> Clips = [];

    public JsonObject ToJson() => new()
    {
        ["recorder"] = Recorder, ["origin"] = Origin, ["clips"] = new JsonArray([.. Clips.Select(c => c.ToJson())]),
    };

    public static Timeline FromJson(JsonNode n) => new()
    {
        Recorder = n.Str("recorder"), Origin = n.Num("origin"), Clips = [.. n["clips"]!.AsArray().Select(c => Clip.FromJson(c!))],
    };
}

static class JsonArgs
{
    public static string Str(this JsonNode n, string key) => n[key]?.GetValue<string>() ?? "";
    public static double Num(this JsonNode n, string key) => n[key]?.GetValue<double>() ?? 0;
    public static int Int(this JsonNode n, string key) => (int)n.Num(key);
    public static bool Flag(this JsonNode n, string key) => n[key]?.GetValue<bool>() ?? false;
}
