/*
 * Wraps a native engine handle. Each operation goes out as a command name plus camel-cased JSON
 * arguments and comes back as a JSON object, which is decoded into Snapshot, Row, AppSettings or
 * SavedSession. The constructor creates the engine and registers a listener, then loads texts,
 * settings and a snapshot in that order. Engine events arrive on another thread, are copied into a
 * managed string and queued onto the UI dispatcher, where Handle updates the mirrored state and
 * raises the matching event. T looks up localised texts and falls back to the key itself.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.IO;
using System.Linq;
using Microsoft.UI.Dispatching;

namespace MultiSyncStudio;

/// Mirrors the engine's state for the window. Events arrive on the engine's
/// own thread and hop to the UI thread before anyone redraws.
public sealed class Core : IDisposable
{
    /// <summary>
    /// Arguments are written with camel-cased names. Reading ignores case and accepts numbers given
    /// as strings, so a quoted "25" still fills a double such as FrameRate.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    /// <summary>
    /// Engine handle from mss_app_create; every command goes through it, and it is destroyed in
    /// Dispose.
    /// </summary>
    readonly IntPtr _app;
    /// <summary>
    /// Held in a field so the delegate handed to native code stays referenced while the engine may
    /// call it; a collected delegate would leave the engine calling into freed code.
    /// </summary>
    readonly Native.Listener _listener;
    readonly DispatcherQueue _ui;
    bool _disposed;

    public Snapshot Snap { get; private set; } = new();
    public List<Row> Rows { get; private set; } = [];
    public AppSettings Settings { get; private set; } = new();
    public Dictionary<string, string> Texts { get; private set; } = [];

    /// <summary>
    /// Each entry is one line plus the ok flag of the message it came from; Append trims the list
    /// to the newest 400.
    /// </summary>
    public List<(string Line, bool Ok)> Log { get; } = [];

    public string Status { get; set; } = "";
    public bool StatusOk { get; set; } = true;

    /// <summary>
    /// Points at the most recently constructed Core; the app's unhandled-exception handler writes
    /// to the log through it.
    /// </summary>
    public static Core Shared { get; private set; }

    /// Everything that changes does so on the UI thread, so nothing here
    /// synchronises; the window redraws and asks again.
    public event Action Changed;
    public event Action ProgressChanged;
    public event Action TextsChanged;
    public event Action LogChanged;
    // Only whether this run worked and what it said; the page decides how a
    // session that worked but did not finish reads.
    public event Action<bool, string> Finished;
    /// The licence state moved.
    public event Action LicenseChanged;

    /// Something started an operation while the state is empty. The page
    /// reacts by showing its gate; the engine has already refused, and its
    /// message is in the log.
    public event Action LicenseNeeded;

    public void NotifyLicense() => LicenseChanged?.Invoke();

    public readonly Player Player = new();
    /// <summary>
    /// Holds "row:k" for the candidate being played, or is empty. Play sets it, and both the
    /// player's Stopped event and StopPlayback clear it.
    /// </summary>
    public string Playing { get; set; } = "";

    /// Where the engine keeps its own files. The settings must land beside
    /// them, or a switch reads fine and changes nothing.
    public static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "NorneNo", "MultiSync Studio");

    /// <summary>
    /// dataDir and documentsDir default to the roaming data folder and My Documents. Texts load
    /// first, so T already resolves keys when Refresh raises Changed.
    /// </summary>
    public Core(DispatcherQueue ui, string dataDir = null, string documentsDir = null)
    {
        _ui = ui;
        dataDir = dataDir ?? DataDir;
        Directory.CreateDirectory(dataDir);
        _app = Native.mss_app_create(dataDir, documentsDir ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        _listener = (_, ev, ok, text, index) =>
        {
            // The string is copied here, on the engine's thread, so only the managed copy crosses
            // to the UI thread; a null pointer becomes an empty string.
            var s = text != IntPtr.Zero ? Marshal.PtrToStringUTF8(text) ?? "" : "";
            // TryEnqueue returns false instead of throwing when the dispatcher cannot take work,
            // and in that case the event is simply lost.
            _ui.TryEnqueue(() => { if (!_disposed) Handle(ev, ok != 0, s, index); });
        };
        Native.mss_app_set_listener(_app, _listener, IntPtr.Zero);
        // When playback ends on its own, the playing marker is cleared and the window is asked to
        // redraw.
        Player.Stopped += () => { Playing = ""; Changed?.Invoke(); };
        Shared = this;
        ReloadTexts();
        ReloadSettings();
        Refresh();
    }

    public void Dispose()
    {
        // Playback stops and the listener is cleared before the engine is destroyed, so no
        // callback arrives for a freed handle, and events already queued for the UI thread are
        // dropped rather than handled on it.
        Player.Stop();
        Native.mss_app_set_listener(_app, null, IntPtr.Zero);
        _disposed = true;
        Native.mss_app_destroy(_app);
    }

    // ---- operations ----

    public JsonObject Command(string name, object args = null)
    {
        // A missing argument object is sent as "{}".
        var argsJson = args == null ? "{}" : JsonSerializer.Serialize(args, Json);
        // The returned UTF-8 string is released with mss_free in the finally, even if parsing
        // throws. A null result, or anything that is not a JSON object, yields an empty object, so
        // callers can index it and get null rather than an exception.
        var ptr = Native.mss_app_command(_app, name, argsJson);
        if (ptr == IntPtr.Zero) return new JsonObject();
        try
        {
            return JsonNode.Parse(Marshal.PtrToStringUTF8(ptr) ?? "{}") as JsonObject ?? new JsonObject();
        }
        finally { Native.mss_free(ptr); }
    }

    /// <summary>
    /// Deserialises the whole response object into T. An empty response gives a T holding its
    /// defaults, not null.
    /// </summary>
    T Decode<T>(string name, object args = null) =>
        JsonSerializer.Deserialize<T>(Command(name, args), Json);

    /// <summary>
    /// Replaces Snap with a fresh snapshot and reloads rows, then raises Changed once for both.
    /// </summary>
    public void Refresh()
    {
        var n = Decode<Snapshot>("snapshot");
        if (n != null)
        {
            // The engine does not number its device rows; their index into the
            // engine's device array is the only handle on them there is.
            for (int i = 0; i < n.Devices.Count; i++) n.Devices[i].Index = i;
            Snap = n;
        }
        ReloadRows();
        Changed?.Invoke();
    }

    void ReloadRows()
    {
        // Without a rows array, the previous Rows stay as they are.
        if (Command("rows")["rows"] is not JsonArray rows) return;
        var decoded = JsonSerializer.Deserialize<List<Row>>(rows, Json) ?? [];
        // As with devices, Index is the position in the engine's list.
        for (int i = 0; i < decoded.Count; i++) decoded[i].Index = i;
        Rows = decoded;
    }

    public void ReloadSettings()
    {
        var n = Decode<AppSettings>("settings");
        if (n != null) Settings = n;
    }

    public void ReloadTexts()
    {
        if (Command("texts")["texts"] is JsonObject t)
            Texts = t.ToDictionary(kv => kv.Key, kv => kv.Value?.GetValue<string>() ?? "");
        // Raised even when the response held no texts and the old dictionary was kept.
        TextsChanged?.Invoke();
    }

    /// <summary>
    /// Dispatches engine event codes on the UI thread. Status, error and log events update the log
    /// and status line, finish also refreshes everything, a revision reloads only rows, and unknown
    /// codes fall back to a full Refresh.
    /// </summary>
    void Handle(int ev, bool ok, string text, int index)
    {
        switch (ev)
        {
            case 1: // kProgress
                var snap = Decode<Snapshot>("snapshot");
                if (snap != null)
                {
                    // Only the three progress fields are copied into the existing Snap. Other
                    // state and Rows stay untouched until the next full Refresh, and only
                    // ProgressChanged fires.
                    Snap.Progress = snap.Progress;
                    Snap.ProgressText = snap.ProgressText;
                    Snap.TimeText = snap.TimeText;
                }
                ProgressChanged?.Invoke();
                return;
            case 4: // kStatus
                Append(text, ok);
                Status = text; StatusOk = ok;
                Changed?.Invoke();
                return;
            case 5: // kFinished
                // A licence refusal is recognised by its text equalling the localised lic_required
                // string.
                if (!ok && text == T("lic_required")) LicenseNeeded?.Invoke();
                Append(text, ok);
                Status = text; StatusOk = ok;
                // Refresh raises Changed, so this case needs no separate call.
                Refresh();
                // Finished fires at most once per second: a second finish within one second of the
                // last reported one still updates status and log, but it is not reported. A
                // cancelled run reports false, so ok true with the m_cancelled text gives false.
                if ((DateTime.Now - _lastFinish).TotalSeconds > 1)
                {
                    _lastFinish = DateTime.Now;
                    Finished?.Invoke(ok && text != T("m_cancelled"), text);
                }
                return;
            case 6: case 7: // kError, kLogged
                if (!ok && text == T("lic_required")) LicenseNeeded?.Invoke();
                Append(text, ok);
                Status = text; StatusOk = ok;
                Changed?.Invoke();
                return;
            case 8: // kRevised -- only cells moved, nothing else.
                ReloadRows();
                Changed?.Invoke();
                return;
            default:
                Refresh();
                return;
        }
    }

    /// <summary>
    /// Starts at the minimum, so the first finish is always reported.
    /// </summary>
    DateTime _lastFinish = DateTime.MinValue;

    /// <summary>
    /// Splits multi-line text into one entry per line, all with the same ok flag, then drops the
    /// oldest entries. For example, 398 entries plus a three-line message gives 401, and the first
    /// entry is removed. Null or empty text adds nothing and raises nothing.
    /// </summary>
    public void Append(string text, bool ok)
    {
        if (string.IsNullOrEmpty(text)) return;
        foreach (var l in text.Split('\n')) Log.Add((l, ok));
        if (Log.Count > 400) Log.RemoveRange(0, Log.Count - 400);
        LogChanged?.Invoke();
    }

    /// <summary>
    /// Unknown keys come back unchanged, so a missing translation shows its key.
    /// </summary>
    public string T(string key) => Texts.TryGetValue(key, out var v) ? v : key;

    /// <summary>
    /// Replaces %1, %2 and so on with the values, formatted with the invariant culture. Working
    /// from the highest index down keeps %1 from eating the start of %10: with ten values, %10 is
    /// replaced before %1.
    /// </summary>
    public string T(string key, params object[] values)
    {
        var s = T(key);
        for (int i = values.Length - 1; i >= 0; i--)
            s = s.Replace("%" + (i + 1), Convert.ToString(values[i], System.Globalization.CultureInfo.InvariantCulture));
        return s;
    }

    /// <summary>
    /// Russian picks among three plural forms by the last one and last two digits: 21 gives
    /// file_one, 22 and 104 give file_few, and 11, 12 and 25 give file_many. Other languages use
    /// file_one only for exactly 1.
    /// </summary>
    public string FilesText(int n)
    {
        if (Settings.Language == "ru")
        {
            int mod = n % 10, mod100 = n % 100;
            string key = mod == 1 && mod100 != 11
                ? "file_one"
                : (mod >= 2 && mod <= 4 && (mod100 < 12 || mod100 > 14) ? "file_few" : "file_many");
            return $"{n} {T(key)}";
        }
        return n + " " + T(n == 1 ? "file_one" : "file_many");
    }

    // ---- thin high-level helpers the UI leans on ----

    public void AddPaths(string kind, IEnumerable<string> paths)
    {
        // The refresh that follows makes Snap and Rows show the added files.
        Command("addPaths", new { kind, paths = paths.ToArray() });
        Refresh();
    }

    /// <summary>
    /// Texts are reloaded only when the language actually changed, and FilesText's plural rules
    /// follow Settings.Language.
    /// </summary>
    public void SetSettings(Dictionary<string, object> change)
    {
        var before = Settings.Language;
        Command("setSettings", change);
        ReloadSettings();
        if (Settings.Language != before) ReloadTexts();
        Refresh();
    }

    public void Play(int row, int k)
    {
        // Playback stops first, even when no path comes back and nothing new plays.
        Player.Stop();
        var path = Command("renderCandidate", new { row, k })["path"]?.GetValue<string>();
        if (string.IsNullOrEmpty(path)) return;
        // Records row and candidate as "row:k", so row 3, candidate 1 gives "3:1".
        Playing = $"{row}:{k}"; Player.Play(path);
        Changed?.Invoke();
    }

    public void StopPlayback()
    {
        Player.Stop();
        Playing = "";
    }

    /// <summary>
    /// An empty or missing path is returned as null.
    /// </summary>
    public string LastFolder(string kind) =>
        Command("lastFolder", new { kind })["path"]?.GetValue<string>() is { Length: > 0 } r ? r : null;

    public void RememberFile(string kind, string path) =>
        Command("rememberFile", new { kind, path });

    public void RememberFolder(string kind, string path) =>
        Command("rememberFolder", new { kind, path });

    /// <summary>
    /// Any non-null sessions node is deserialised; a missing one gives an empty list.
    /// </summary>
    public List<SavedSession> SavedSessions() =>
        Command("savedSessions")["sessions"] is { } a
            ? JsonSerializer.Deserialize<List<SavedSession>>(a, Json) ?? []
            : [];

    /// <summary>
    /// True only for a JSON boolean true. A missing key, null or a value of another type reads as
    /// false.
    /// </summary>
    public bool Bool(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>
    /// Each read sends a command to the engine and yields empty when no name comes back.
    /// </summary>
    public string MediaBackend =>
        Command("mediaBackend")["name"]?.GetValue<string>() ?? "";

    public static string Version =>
        Marshal.PtrToStringUTF8(Native.mss_version()) ?? "";
}

/// <summary>
/// Decoded from the snapshot response; the defaults here stand for any key the response lacks.
/// </summary>
public sealed class Snapshot
{
    public string State { get; set; } = "idle";
    public bool Busy { get; set; }
    public bool HasResult { get; set; }
    public bool CanStart { get; set; }
    public double Progress { get; set; }
    public string ProgressText { get; set; } = "";
    public string TimeText { get; set; } = "";
    public int CurrentRecorder { get; set; }
    public bool CamerasOnly { get; set; }
    public bool Named { get; set; }
    public bool HasAutoSave { get; set; }
    public int CameraCount { get; set; }
    public int RecorderCount { get; set; }
    public int TotalFiles { get; set; }
    public List<string> Recorders { get; set; } = [];
    public Counts Counts { get; set; } = new();
    public List<string> Warnings { get; set; } = [];
    public string SessionName { get; set; } = "";
    public double FrameRate { get; set; } = 25;
    public bool ParkUnsynced { get; set; } = true;
    public List<DeviceInfo> Devices { get; set; } = [];
    public string Title { get; set; } = "";
}

// The index is assigned here when the rows are loaded.
public sealed class Row
{
    /// <summary>
    /// Position in the engine's row list, set by ReloadRows after decoding.
    /// </summary>
    public int Index { get; set; }
    public bool Chosen { get; set; }
    public bool Edited { get; set; }

    public string FileName { get; set; } = "";
    public string Path { get; set; } = "";
    public string Camera { get; set; } = "";
    public string Decision { get; set; } = "";
    public string Category { get; set; } = "";
    public string Position { get; set; } = "";
    public string Duration { get; set; } = "";
    public string Note { get; set; } = "";
    public string Alternative { get; set; } = "";
    public List<string> Candidates { get; set; } = [];

    /// <summary>
    /// Stays -1 when the response carries no value for it.
    /// </summary>
    public int AutoIndex { get; set; } = -1;
    public string Precision { get; set; } = "";
    public string Drift { get; set; } = "";
}

public sealed class Counts
{
    public int Total { get; set; }
    public int Placed { get; set; }
    public int Review { get; set; }
    public int NotFound { get; set; }
}

public sealed class DeviceInfo
{
    /// <summary>
    /// Overwritten by Refresh with the device's list position, whatever was decoded.
    /// </summary>
    public int Index { get; set; }
    public int FileCount { get; set; }
    public bool Enabled { get; set; }
    public string Label { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Source { get; set; } = "";
    public string Summary { get; set; } = "";
}

public sealed class AppSettings
{
    public string Language { get; set; } = "en";
    public bool SoundOnFinish { get; set; } = true;
    public bool SoundOnClick { get; set; } = true;
    public bool NotifyOnFinish { get; set; } = true;
    public int Threads { get; set; }
    public int MaxThreads { get; set; } = 1;
    public int AutoThreads { get; set; } = 1;
    public string PositionFormat { get; set; } = "time";
    public double DefaultFps { get; set; } = 25;
    public string ExportFolder { get; set; } = "";
    public string ExportName { get; set; } = "";
    public string OpenAfterExport { get; set; } = "none";
    public bool ParkUnsynced { get; set; } = true;
    public bool AutoSave { get; set; } = true;
    public bool CheckUpdates { get; set; } = true;
    public long CacheBytes { get; set; }
    public int CacheFiles { get; set; }
    public string LastExport { get; set; } = "fcpxml";
    public string CacheDir { get; set; } = "";
    public string LogDir { get; set; } = "";
    public string SessionsDir { get; set; } = "";
}

public sealed class SavedSession
{
    public string Path { get; set; } = "";
    public string Title { get; set; } = "";
    public int Devices { get; set; }
    public int Clips { get; set; }
    public long Modified { get; set; }
}
