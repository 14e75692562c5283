// Part of the engine stand-in: one Engine per handle, answering the JSON commands of src/Core.cs.
using System.Globalization;
using System.Reflection;
using System.Text.Json.Nodes;

namespace MssCapi;

sealed partial class Engine : IDisposable
{
    public const string Version = "1.0.0";
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly string[] VideoExt = [".mp4", ".mov", ".mxf", ".mts", ".m2ts", ".mkv", ".avi"];
    static readonly string[] AudioExt = [".wav", ".mp3", ".m4a", ".aac", ".flac"];
    // Commands after which the auto-save is written.
    static readonly HashSet<string> Changes =
    [
        "addPaths", "setDeviceEnabled", "renameDevice", "removeDevice", "clearDevices", "setCurrentRecorder", "setFrameRate",
        "setParkUnsynced", "chooseCandidate", "undoMove", "nudgeClip", "setClipPosition", "autoAll", "importXmlAsDevices",
        "newSession", "saveAs", "openSession",
    ];
    const string DefaultSettings = """
        {"language":"en","soundOnFinish":true,"soundOnClick":true,"notifyOnFinish":true,"threads":0,
         "positionFormat":"time","defaultFps":25,"exportFolder":"","exportName":"","openAfterExport":"none",
         "parkUnsynced":true,"autoSave":true,"checkUpdates":true,"lastExport":"fcpxml",
         "licenseServer":"http://127.0.0.1:8787","updateServer":"http://127.0.0.1:8787"}
        """;

    readonly string _dataDir, _documentsDir;
    readonly object _gate = new();
    Action<int, bool, string, int>? _listener;
    JsonObject _settings = [];
    Dictionary<string, string> _texts = [];

    public Engine(string dataDir, string documentsDir)
    {
        _dataDir = dataDir;
        _documentsDir = documentsDir;
        Directory.CreateDirectory(dataDir);
        LoadSettings();
        NewSession("");
    }

    public void Dispose()
    {
        _cancel = true;
        _run?.Join();
    }

    public void SetListener(Action<int, bool, string, int>? listener) => _listener = listener;

    void Raise(int ev, bool ok, string text, int index = 0) => _listener?.Invoke(ev, ok, text, index);

    public string Command(string name, string argsJson)
    {
        JsonObject reply;
        try
        {
            var args = JsonNode.Parse(argsJson) as JsonObject ?? [];
            lock (_gate)
            {
                reply = Dispatch(name, args);
                if (Changes.Contains(name)) AutoSave();
            }
        }
        catch (Exception e) { reply = new() { ["error"] = e.Message }; }
        return reply.ToJsonString();
    }

    JsonObject Dispatch(string name, JsonObject a) => name switch
    {
        "settings" => Settings(),
        "setSettings" => SetSettings(a),
        "resetSettings" => ResetSettings(),
        "texts" => new() { ["texts"] = new JsonObject([.. _texts.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value))]) },
        "lastFolder" => new() { ["path"] = Folders()[a.Str("kind")]?.GetValue<string>() ?? "" },
        "rememberFile" => RememberFolder(a.Str("kind"), Path.GetDirectoryName(a.Str("path")) ?? ""),
        "rememberFolder" => RememberFolder(a.Str("kind"), a.Str("path")),
        "clearCache" => ClearCache(),
        "mediaBackend" => new() { ["name"] = "PCM WAV (engine stand-in)" },
        "addPaths" => AddPaths(a.Str("kind"), [.. a["paths"]!.AsArray().Select(p => p!.GetValue<string>())]),
        "setDeviceEnabled" => Edit(() => _devices[a.Int("index")].Enabled = a.Flag("enabled")),
        "renameDevice" => RenameDevice(a.Int("index"), a.Str("label")),
        "removeDevice" => Edit(() => _devices.RemoveAt(a.Int("index"))),
        "clearDevices" => Edit(() => { _devices.Clear(); _warnings.Clear(); }),
        "snapshot" => Snapshot(),
        "rows" => Rows(),
        "start" => Start(),
        "cancel" => Edit(() => _cancel = true),
        "setCurrentRecorder" => Edit(() => _current = Math.Clamp(a.Int("index"), 0, Math.Max(0, _timelines.Count - 1))),
        "setFrameRate" => Edit(() => _frameRate = a.Num("value")),
        "setParkUnsynced" => Edit(() => _park = a.Flag("value")),
        "chooseCandidate" => ChooseCandidate(a.Int("index"), a.Int("value")),
        "undoMove" => Edit(() => ClipAt(a.Int("index")).Reset()),
        "nudgeClip" => Edit(() => { var c = ClipAt(a.Int("index")); if (c.Position is { } p) Move(c, p + a.Num("value")); }),
        "setClipPosition" => SetClipPosition(a.Int("index"), a.Str("text")),
        "autoAll" => Edit(() => Current?.Clips.ForEach(c => c.Reset())),
        "renderCandidate" => new() { ["path"] = Render(a.Int("row"), a.Int("k")) },
        "suggestedExportName" => new() { ["name"] = ExportName() + "." + a.Str("format") },
        "exportFolder" => new() { ["path"] = Setting("exportFolder") },
        "exportTo" => ExportTo(a.Str("format"), a.Str("path")),
        "saveTable" => SaveTable(a.Str("path")),
        "importXmlAsDevices" => Import(a.Str("path")),
        "newSession" => Edit(() => NewSession(a.Str("name"))),
        "save" => new() { ["saved"] = _file != null && WriteSession(_file) },
        "saveAs" => SaveAs(a.Str("name")),
        "sessionExists" => new() { ["exists"] = File.Exists(SessionPath(a.Str("name"))) },
        "savedSessions" => SavedSessions(),
        "openSession" => Edit(() => ReadSession(a.Str("path"), named: true)),
        "restoreAutoSave" => Edit(() => ReadSession(AutoSavePath, named: false)),
        "license" => License(),
        "licenseRequest" => LicenseRequest(a),
        "licenseResponse" => LicenseResponse(a.Str("action"), a.Int("status"), a.Str("body")),
        "updateRequest" => new() { ["enabled"] = _settings["checkUpdates"]!.GetValue<bool>(), ["url"] = Setting("updateServer").TrimEnd('/') + "/update.json", ["current"] = Version },
        "updateResponse" => UpdateResponse(a.Int("status"), a.Str("body")),
        _ => new() { ["error"] = "unknown command: " + name },
    };

    static JsonObject Edit(Action change)
    {
        change();
        return [];
    }

    // ---- settings and texts ----

    string SettingsPath => Path.Combine(_dataDir, "settings.json");
    string CacheDir => Path.Combine(_dataDir, "cache");
    string LogDir => Path.Combine(_dataDir, "logs");
    string SessionsDir => Path.Combine(_documentsDir, "MultiSync Studio", "Sessions");
    string Setting(string key) => _settings[key]!.GetValue<string>();

    void LoadSettings()
    {
        _settings = (JsonObject)JsonNode.Parse(DefaultSettings)!;
        if (File.Exists(SettingsPath) && JsonNode.Parse(File.ReadAllText(SettingsPath)) is JsonObject saved)
            foreach (var (key, value) in saved)
                if (_settings.ContainsKey(key)) _settings[key] = value?.DeepClone();
        LoadTexts();
    }

    void LoadTexts()
    {
        var language = Setting("language") == "ru" ? "ru" : "en";
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"texts.{language}.txt")!;
        using var reader = new StreamReader(stream);
        _texts = [];
        while (reader.ReadLine() is { } line)
            if (line.Split('\t', 2) is [var key, var text])
                _texts[key] = text.Replace("\\n", "\n");
    }

    string T(string key, params object[] values)
    {
        var s = _texts.GetValueOrDefault(key, key);
        for (int i = values.Length - 1; i >= 0; i--) s = s.Replace("%" + (i + 1), Convert.ToString(values[i], Inv));
        return s;
    }

    /// <summary>The count with the plural form its language wants (Russian has three).</summary>
    string FilesText(int n)
    {
        int mod = n % 10, mod100 = n % 100;
        var key = Setting("language") != "ru" ? (n == 1 ? "file_one" : "file_many")
            : mod == 1 && mod100 != 11 ? "file_one" : mod is >= 2 and <= 4 && (mod100 < 12 || mod100 > 14) ? "file_few" : "file_many";
        return $"{n} {T(key)}";
    }

    JsonObject Settings()
    {
        var s = (JsonObject)_settings.DeepClone();
        var cache = Directory.Exists(CacheDir) ? new DirectoryInfo(CacheDir).GetFiles() : [];
        s["maxThreads"] = Environment.ProcessorCount;
        s["autoThreads"] = Environment.ProcessorCount;
        s["cacheBytes"] = cache.Sum(f => f.Length);
        s["cacheFiles"] = cache.Length;
        s["cacheDir"] = CacheDir;
        s["logDir"] = LogDir;
        s["sessionsDir"] = SessionsDir;
        return s;
    }

    JsonObject SetSettings(JsonObject change)
    {
        foreach (var (key, value) in change)
            if (_settings.ContainsKey(key)) _settings[key] = value?.DeepClone();
        File.WriteAllText(SettingsPath, _settings.ToJsonString());
        if (change.ContainsKey("language")) LoadTexts();
        return [];
    }

    JsonObject ResetSettings()
    {
        File.Delete(SettingsPath);
        LoadSettings();
        return [];
    }

    string FoldersPath => Path.Combine(_dataDir, "folders.json");

    JsonObject Folders() => File.Exists(FoldersPath) ? (JsonObject)JsonNode.Parse(File.ReadAllText(FoldersPath))! : [];

    JsonObject RememberFolder(string kind, string path)
    {
        var folders = Folders();
        folders[kind] = path;
        File.WriteAllText(FoldersPath, folders.ToJsonString());
        return [];
    }

    JsonObject ClearCache()
    {
        long bytes = 0;
        if (Directory.Exists(CacheDir))
            foreach (var f in new DirectoryInfo(CacheDir).GetFiles())
            {
                bytes += f.Length;
                f.Delete();
            }
        return new() { ["bytes"] = bytes };
    }

    // ---- devices ----

    JsonObject AddPaths(string kind, string[] paths)
    {
        var loose = new List<string>();
        foreach (var path in paths)
        {
            if (!Directory.Exists(path)) { loose.Add(path); continue; }
            var files = Directory.GetFiles(path).Where(IsMedia).Order().ToList();
            if (files.Count == 0) _warnings.Add(T("e_no_media", path));
            else AddDevice(kind == "auto" ? KindOf(files) : kind, path, files);
        }
        // Loose files make one device a folder; with auto, audio and video of a folder part ways.
        foreach (var folder in loose.Where(IsMedia).GroupBy(f => Path.GetDirectoryName(f) ?? ""))
            foreach (var group in kind == "auto" ? folder.GroupBy(f => KindOf([f])) : [folder.GroupBy(_ => kind).First()])
                AddDevice(group.Key, folder.Key, [.. group.Order()]);
        return [];
    }

    static bool IsMedia(string path) => Path.GetExtension(path).ToLowerInvariant() is var ext && (VideoExt.Contains(ext) || AudioExt.Contains(ext));

    static string KindOf(IEnumerable<string> files) =>
        files.All(f => AudioExt.Contains(Path.GetExtension(f).ToLowerInvariant())) ? "recorder" : "camera";

    void AddDevice(string kind, string source, List<string> files)
    {
        var device = new Device { Kind = kind, Source = source, Label = NewLabel(kind), Files = [.. files.Select(MediaFile.Read)] };
        foreach (var f in device.Files.Where(f => !f.Audio)) _warnings.Add(T("e_not_read", Path.GetFileName(f.Path)));
        _devices.Add(device);
    }

    /// <summary>Cameras take the first free letter, recorders the first free R number.</summary>
    string NewLabel(string kind)
    {
        var names = kind == "camera" ? Enumerable.Range(0, 26).Select(i => ((char)('A' + i)).ToString()) : Enumerable.Range(1, 99).Select(i => "R" + i);
        return names.First(n => _devices.All(d => d.Label != n));
    }

    JsonObject RenameDevice(int index, string label)
    {
        var device = _devices[index];
        label = label.Trim();
        if (label.Length > 4) label = label[..4];
        // An empty label or one another device holds keeps the old one.
        if (label.Length == 0 || _devices.Any(d => d != device && d.Label == label)) return [];
        foreach (var t in _timelines)
        {
            if (t.Recorder == device.Label) t.Recorder = label;
            foreach (var c in t.Clips.Where(c => c.Camera == device.Label)) c.Camera = label;
        }
        device.Label = label;
        return [];
    }

    IEnumerable<Device> Enabled(string kind) => _devices.Where(d => d.Enabled && d.Kind == kind);

    /// <summary>The recorders, or with none and two cameras or more, the first camera.</summary>
    List<Device> References()
    {
        var recorders = Enabled("recorder").ToList();
        return recorders.Count > 0 || Enabled("camera").Count() < 2 ? recorders : [Enabled("camera").First()];
    }

    bool CamerasOnly => !Enabled("recorder").Any() && Enabled("camera").Count() >= 2;

    static string Clock(double seconds) => TimeSpan.FromSeconds(Math.Round(seconds)).ToString(@"hh\:mm\:ss", Inv);

    JsonObject Snapshot()
    {
        var t = Current;
        var busy = _run != null;
        int cameras = Enabled("camera").Count(), recorders = Enabled("recorder").Count();
        return new()
        {
            ["state"] = busy ? "running" : _state, ["busy"] = busy, ["hasResult"] = _timelines.Count > 0,
            ["canStart"] = !busy && cameras > 0 && (recorders > 0 || cameras >= 2),
            ["progress"] = _progress, ["progressText"] = _progressText, ["timeText"] = _timeText,
            ["currentRecorder"] = _current, ["camerasOnly"] = CamerasOnly, ["named"] = _file != null,
            ["hasAutoSave"] = File.Exists(AutoSavePath),
            ["cameraCount"] = cameras, ["recorderCount"] = recorders,
            ["totalFiles"] = _devices.Sum(d => d.Files.Count),
            ["recorders"] = new JsonArray([.. (_timelines.Count > 0 ? _timelines.Select(x => x.Recorder) : References().Select(d => d.Label)).Select(n => (JsonNode)n)]),
            ["counts"] = new JsonObject
            {
                ["total"] = t?.Clips.Count ?? 0, ["placed"] = t?.Clips.Count(c => c.Category == "ok") ?? 0,
                ["review"] = t?.Clips.Count(c => c.Category == "review") ?? 0, ["notFound"] = t?.Clips.Count(c => c.Category == "none") ?? 0,
            },
            ["warnings"] = new JsonArray([.. _warnings.Select(w => (JsonNode)w)]),
            ["sessionName"] = _name, ["title"] = _name, ["frameRate"] = _frameRate, ["parkUnsynced"] = _park,
            ["devices"] = new JsonArray([.. _devices.Select(d => new JsonObject
            {
                ["fileCount"] = d.Files.Count, ["enabled"] = d.Enabled, ["label"] = d.Label, ["kind"] = d.Kind, ["source"] = d.Source,
                ["summary"] = $"{FilesText(d.Files.Count)} · {Clock(d.Files.Sum(f => f.Duration))}",
            })]),
        };
    }
}
