// Part of the engine stand-in: the session (devices, results, edits) and its files, *.mss in the
// sessions folder, plus the auto-save in the data folder.
using System.Text.Json.Nodes;

namespace MssCapi;

sealed partial class Engine
{
    string _name = "", _state = "idle";
    string? _file;
    double _frameRate;
    bool _park;
    int _current;
    List<Device> _devices = [];
    List<Timeline> _timelines = [];
    List<string> _warnings = [];

    string AutoSavePath => Path.Combine(_dataDir, "autosave.mss");
    string SessionPath(string name) => Path.Combine(SessionsDir, name + ".mss");
    Timeline? Current => _timelines.Count > 0 ? _timelines[Math.Min(_current, _timelines.Count - 1)] : null;

    void NewSession(string name)
    {
        _name = name;
        _file = null;
        _state = "idle";
        _frameRate = _settings["defaultFps"]!.GetValue<double>();
        _park = _settings["parkUnsynced"]!.GetValue<bool>();
        _current = 0;
        _devices = [];
        _timelines = [];
        _warnings = [];
    }

    JsonObject SessionJson() => new()
    {
        ["name"] = _name, ["state"] = _state, ["frameRate"] = _frameRate, ["parkUnsynced"] = _park, ["currentRecorder"] = _current,
        ["devices"] = new JsonArray([.. _devices.Select(d => d.ToJson())]),
        ["timelines"] = new JsonArray([.. _timelines.Select(t => t.ToJson())]),
        ["warnings"] = new JsonArray([.. _warnings.Select(w => (JsonNode)w)]),
    };

    bool WriteSession(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, SessionJson().ToJsonString());
        return true;
    }

    void ReadSession(string path, bool named)
    {
        var s = JsonNode.Parse(File.ReadAllText(path))!;
        _name = s.Str("name");
        _file = named ? path : null;
        _state = s.Str("state");
        _frameRate = s.Num("frameRate");
        _park = s.Flag("parkUnsynced");
        _current = s.Int("currentRecorder");
        _devices = [.. s["devices"]!.AsArray().Select(d => Device.FromJson(d!))];
        _timelines = [.. s["timelines"]!.AsArray().Select(t => Timeline.FromJson(t!))];
        _warnings = [.. s["warnings"]!.AsArray().Select(w => w!.GetValue<string>())];
    }

    JsonObject SaveAs(string name)
    {
        _name = name;
        _file = SessionPath(name);
        return new() { ["saved"] = WriteSession(_file) };
    }

    JsonObject SavedSessions()
    {
        var list = new JsonArray();
        if (Directory.Exists(SessionsDir))
            foreach (var f in new DirectoryInfo(SessionsDir).GetFiles("*.mss").OrderByDescending(f => f.LastWriteTimeUtc))
            {
                var s = JsonNode.Parse(File.ReadAllText(f.FullName))!;
                var devices = s["devices"]!.AsArray();
                list.Add((JsonNode)new JsonObject
                {
                    ["path"] = f.FullName, ["title"] = s.Str("name") is { Length: > 0 } n ? n : Path.GetFileNameWithoutExtension(f.Name),
                    ["devices"] = devices.Count,
                    ["clips"] = devices.Where(d => d!.Str("kind") == "camera").Sum(d => d!["files"]!.AsArray().Count),
                    ["modified"] = new DateTimeOffset(f.LastWriteTimeUtc).ToUnixTimeSeconds(),
                });
            }
        return new() { ["sessions"] = list };
    }

    void AutoSave()
    {
        if (_settings["autoSave"]!.GetValue<bool>() && _devices.Count > 0) WriteSession(AutoSavePath);
    }
}
