// Part of the engine stand-in: the run that places camera files by their recording times, the
// rows it gives, the edits on them, the three position formats, and the renders for listening.
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MssCapi;

sealed partial class Engine
{
    Thread? _run;
    volatile bool _cancel;
    double _progress;
    string _progressText = "", _timeText = "";

    JsonObject Start()
    {
        if (_run != null) return [];
        _cancel = false;
        // What the run works on is taken now, under the lock; the run itself goes on its own thread.
        var allowed = LicenseAllowed();
        var references = References();
        var cameras = Enabled("camera").ToList();
        _run = new Thread(() => Run(allowed, references, cameras)) { IsBackground = true };
        _run.Start();
        return [];
    }

    void Run(bool allowed, List<Device> references, List<Device> cameras)
    {
        if (!allowed)
        {
            Finish(false, T("lic_required"), null);
            return;
        }
        Raise(4, true, T("e_started"));
        var timer = Stopwatch.StartNew();
        var timelines = new List<Timeline>();
        int work = references.Sum(r => cameras.Where(c => c != r).Sum(c => c.Files.Count)), done = 0;
        foreach (var reference in references)
        {
            var timeline = new Timeline { Recorder = reference.Label, Origin = reference.Files.Select(f => f.Start).DefaultIfEmpty(0).Min() };
            foreach (var camera in cameras.Where(c => c != reference))
                foreach (var file in camera.Files)
                {
                    if (_cancel)
                    {
                        Finish(true, T("m_cancelled"), null);
                        return;
                    }
                    timeline.Clips.Add(Place(file, camera.Label, reference, timeline.Origin));
                    lock (_gate)
                    {
                        _progress = (double)++done / work;
                        _progressText = Path.GetFileName(file.Path);
                        _timeText = Clock(timer.Elapsed.TotalSeconds);
                    }
                    Raise(1, true, "");
                }
            timelines.Add(timeline);
        }
        var clips = timelines.SelectMany(t => t.Clips).ToList();
        Finish(true, T("e_done", clips.Count(c => c.Position != null), clips.Count), timelines);
    }

    /// <summary>A camera file goes where its recording time falls within one of the reference's recordings.</summary>
    Clip Place(MediaFile file, string camera, Device reference, double origin)
    {
        var clip = new Clip { Path = file.Path, Camera = camera, Duration = file.Duration, AutoDecision = "notfound", AutoCategory = "none" };
        if (reference.Files.Any(r => r.Start <= file.Start && file.Start < r.Start + r.Duration))
        {
            clip.Candidates = [Math.Round(file.Start - origin, 3)];
            clip.AutoIndex = 0;
            clip.AutoDecision = "bytime";
            clip.AutoCategory = "ok";
        }
        else clip.Note = T("e_no_cover");
        clip.Reset();
        return clip;
    }

    void Finish(bool ok, string text, List<Timeline>? timelines)
    {
        lock (_gate)
        {
            _run = null;
            _progress = 0;
            _progressText = _timeText = "";
            if (timelines != null)
            {
                _timelines = timelines;
                _state = "done";
                _current = 0;
                AutoSave();
            }
        }
        Raise(5, ok, text);
    }

    JsonObject Rows() => new()
    {
        ["rows"] = new JsonArray([.. (Current?.Clips ?? []).Select(c => new JsonObject
        {
            ["fileName"] = Path.GetFileName(c.Path), ["path"] = c.Path, ["camera"] = c.Camera,
            ["decision"] = c.Decision, ["category"] = c.Category, ["position"] = c.Position is { } p ? Format(p) : "",
            ["duration"] = Format(c.Duration), ["note"] = c.Note, ["autoIndex"] = c.AutoIndex,
            ["candidates"] = new JsonArray([.. c.Candidates.Select(x => (JsonNode)Format(x))]),
            ["chosen"] = c.Chosen, ["edited"] = c.Edited,
        })]),
    };

    Clip ClipAt(int index) => Current!.Clips[index];

    JsonObject ChooseCandidate(int index, int value)
    {
        var clip = ClipAt(index);
        clip.Position = clip.Candidates[value];
        clip.Chosen = true;
        clip.Edited = value != clip.AutoIndex;
        clip.Decision = clip.Edited ? "chosen" : clip.AutoDecision;
        clip.Category = "ok";
        return [];
    }

    static void Move(Clip clip, double position)
    {
        clip.Position = Math.Max(0, Math.Round(position, 6));
        clip.Decision = "manual";
        clip.Category = "ok";
        clip.Edited = true;
        clip.Chosen = false;
    }

    JsonObject SetClipPosition(int index, string text)
    {
        var position = Parse(text);
        if (position is { } p) Move(ClipAt(index), p);
        return new() { ["accepted"] = position != null };
    }

    int Nominal => (int)Math.Round(_frameRate);

    /// <summary>Seconds in the position format of the settings: time, timecode at the session's rate, or seconds.</summary>
    string Format(double seconds)
    {
        switch (Setting("positionFormat"))
        {
            case "seconds":
                return seconds.ToString("0.000", Inv);
            case "timecode":
                long frames = (long)Math.Round(seconds * _frameRate), s = frames / Nominal;
                return $"{s / 3600:00}:{s / 60 % 60:00}:{s % 60:00}:{frames % Nominal:00}";
            default:
                long ms = (long)Math.Round(seconds * 1000);
                return $"{ms / 3600000:00}:{ms / 60000 % 60:00}:{ms / 1000 % 60:00}.{ms % 1000:000}";
        }
    }

    /// <summary>Any of the three formats; null for anything else.</summary>
    double? Parse(string text)
    {
        text = text.Trim().Replace(',', '.');
        if (Regex.Match(text, @"^\d+(\.\d+)?$").Success) return double.Parse(text, Inv);
        var m = Regex.Match(text, @"^(\d+):([0-5]\d):([0-5]\d)(?:(\.\d{1,3})|:(\d\d))?$");
        if (!m.Success) return null;
        double whole = int.Parse(m.Groups[1].Value) * 3600 + int.Parse(m.Groups[2].Value) * 60 + int.Parse(m.Groups[3].Value);
        if (!m.Groups[5].Success) return whole + (m.Groups[4].Success ? double.Parse(m.Groups[4].Value, Inv) : 0);
        var frame = int.Parse(m.Groups[5].Value);
        return frame < Nominal ? (whole * Nominal + frame) / _frameRate : null;
    }

    /// <summary>
    /// A stereo WAV of the clip's span at candidate k: the recorder on the left, the clip's own
    /// sound on the right. Empty when the clip's audio cannot be read.
    /// </summary>
    string Render(int row, int k)
    {
        if (Current is not { } timeline || row < 0 || row >= timeline.Clips.Count) return "";
        var clip = timeline.Clips[row];
        if (k < 0 || k >= clip.Candidates.Count || Wav.Open(clip.Path) is not { } wav) return "";
        var own = wav.ReadFirstChannel();
        var recorder = new float[own.Length];
        foreach (var recording in _devices.FirstOrDefault(d => d.Label == timeline.Recorder)?.Files ?? [])
        {
            // Where the recording starts, in seconds from the start of the clip.
            var offset = recording.Start - timeline.Origin - clip.Candidates[k];
            if (offset >= clip.Duration || offset + recording.Duration <= 0 || Wav.Open(recording.Path) is not { } rw) continue;
            var samples = rw.ReadFirstChannel();
            for (int i = 0; i < recorder.Length; i++)
            {
                var j = (long)((i / (double)wav.Rate - offset) * rw.Rate);
                if (j >= 0 && j < samples.Length) recorder[i] = samples[j];
            }
        }
        Directory.CreateDirectory(CacheDir);
        var path = Path.Combine(CacheDir, $"{Path.GetFileNameWithoutExtension(clip.Path)}-{k + 1}.wav");
        Wav.WriteStereo(path, wav.Rate, recorder, own);
        return path;
    }
}
