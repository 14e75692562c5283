// Part of the engine stand-in: export to Premiere XML (xmeml 4) and FCPXML 1.9, the CSV report,
// and import of both XML formats as devices with imported rows.
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace MssCapi;

sealed partial class Engine
{
    record struct Item(string Track, bool Audio, string Path, double At, double Duration);

    string ExportName() =>
        Setting("exportName") is { Length: > 0 } n ? n : _name.Length > 0 ? _name : "MultiSync";

    // Whole rates count frames of 1/rate s; the NTSC rates of 1001/(rate*1000) s.
    (long Num, long Den) FrameDuration => Math.Abs(_frameRate - Nominal) < 0.001 ? (1, Nominal) : (1001, Nominal * 1000L);
    long Frames(double seconds) => (long)Math.Round(seconds * FrameDuration.Den / FrameDuration.Num);

    /// <summary>What goes on the timeline: placed clips by camera, parked ones after the end, and the reference's files.</summary>
    List<Item> TimelineItems(Timeline t)
    {
        var items = t.Clips.Where(c => c.Position != null).Select(c => new Item(c.Camera, false, c.Path, c.Position!.Value, c.Duration)).ToList();
        var reference = _devices.FirstOrDefault(d => d.Label == t.Recorder);
        foreach (var f in reference?.Files ?? [])
            items.Add(new Item(reference!.Label, reference.Kind == "recorder", f.Path, f.Start - t.Origin, f.Duration));
        if (_park)
        {
            var end = items.Select(i => i.At + i.Duration).DefaultIfEmpty(0).Max();
            foreach (var c in t.Clips.Where(c => c.Position == null))
            {
                items.Add(new Item(c.Camera, false, c.Path, end, c.Duration));
                end += c.Duration;
            }
        }
        return [.. items.OrderBy(i => i.Audio).ThenBy(i => i.Track, StringComparer.Ordinal).ThenBy(i => i.At)];
    }

    JsonObject ExportTo(string format, string path)
    {
        var timeline = Current;
        if (timeline != null)
        {
            var items = TimelineItems(timeline);
            var total = items.Select(i => i.At + i.Duration).DefaultIfEmpty(0).Max();
            (format == "premiere" ? Premiere(items, total) : Fcpxml(items, total)).Save(path);
            SetSettings(new JsonObject { ["lastExport"] = format });
        }
        return new() { ["written"] = timeline != null, ["openAfter"] = Setting("openAfterExport") };
    }

    static string PathUrl(string path) => new Uri(Path.GetFullPath(path)).AbsoluteUri.Replace("file:///", "file://localhost/");
    static string LocalPath(string url) => new Uri(url.Replace("file://localhost/", "file:///")).LocalPath;

    XDocument Premiere(List<Item> items, double total)
    {
        var ntsc = FrameDuration.Num == 1001;
        XElement Rate() => new("rate", new XElement("timebase", Nominal), new XElement("ntsc", ntsc ? "TRUE" : "FALSE"));
        int id = 0;
        XElement ClipItem(Item i)
        {
            long start = Frames(i.At), length = Frames(i.Duration);
            id++;
            return new("clipitem", new XAttribute("id", $"clipitem-{id}"), new XElement("name", Path.GetFileName(i.Path)),
                new XElement("duration", length), Rate(), new XElement("start", start), new XElement("end", start + length),
                new XElement("in", 0), new XElement("out", length),
                new XElement("file", new XAttribute("id", $"file-{id}"), new XElement("name", Path.GetFileName(i.Path)),
                    new XElement("pathurl", PathUrl(i.Path)), Rate(), new XElement("duration", length)));
        }
        XElement Tracks(string kind, IEnumerable<Item> of) => new(kind, of.GroupBy(i => i.Track).Select(g => new XElement("track", g.Select(ClipItem))));
        return new XDocument(new XDocumentType("xmeml", null, null, null),
            new XElement("xmeml", new XAttribute("version", 4),
                new XElement("sequence", new XAttribute("id", "sequence-1"), new XElement("name", ExportName()),
                    new XElement("duration", Frames(total)), Rate(),
                    new XElement("media", Tracks("video", items.Where(i => !i.Audio)), Tracks("audio", items.Where(i => i.Audio))))));
    }

    XDocument Fcpxml(List<Item> items, double total)
    {
        var (num, den) = FrameDuration;
        string Time(double seconds) => $"{Frames(seconds) * num}/{den}s";
        var assets = new List<XElement>();
        var lanes = items.Where(i => !i.Audio).Select(i => i.Track).Distinct().ToList();
        var clips = items.Select(i =>
        {
            var id = "r" + (assets.Count + 1);
            assets.Add(new XElement("asset", new XAttribute("id", id), new XAttribute("name", Path.GetFileName(i.Path)),
                new XAttribute("start", "0s"), new XAttribute("duration", Time(i.Duration)), new XAttribute("hasVideo", i.Audio ? 0 : 1),
                new XAttribute("hasAudio", 1), new XAttribute("format", "r0"),
                new XElement("media-rep", new XAttribute("kind", "original-media"), new XAttribute("src", new Uri(Path.GetFullPath(i.Path)).AbsoluteUri))));
            return new XElement("asset-clip", new XAttribute("ref", id), new XAttribute("lane", i.Audio ? -1 : lanes.IndexOf(i.Track) + 1),
                new XAttribute("offset", Time(i.At)), new XAttribute("name", Path.GetFileName(i.Path)),
                new XAttribute("start", "0s"), new XAttribute("duration", Time(i.Duration)));
        }).ToList();
        return new XDocument(new XDocumentType("fcpxml", null, null, null),
            new XElement("fcpxml", new XAttribute("version", "1.9"),
                new XElement("resources", new XElement("format", new XAttribute("id", "r0"), new XAttribute("frameDuration", $"{num}/{den}s"),
                    new XAttribute("width", 1920), new XAttribute("height", 1080)), assets),
                new XElement("library", new XElement("event", new XAttribute("name", ExportName()),
                    new XElement("project", new XAttribute("name", ExportName()),
                        new XElement("sequence", new XAttribute("format", "r0"), new XAttribute("duration", Time(total)),
                            new XAttribute("tcStart", "0s"), new XAttribute("tcFormat", "NDF"),
                            new XElement("spine", new XElement("gap", new XAttribute("name", "Gap"), new XAttribute("offset", "0s"),
                                new XAttribute("start", "0s"), new XAttribute("duration", Time(total)), clips))))))));
    }

    JsonObject SaveTable(string path)
    {
        static string Cell(string s) => s.IndexOfAny([',', '"', '\n']) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        var lines = new List<string> { "Camera,File,Decision,Position,Duration,Note,Path" };
        foreach (var c in Current?.Clips ?? [])
            lines.Add(string.Join(",", new[]
            {
                c.Camera, Path.GetFileName(c.Path), T("d_" + c.Decision), c.Position is { } p ? Format(p) : "", Format(c.Duration), c.Note, c.Path,
            }.Select(Cell)));
        File.WriteAllLines(path, lines, new UTF8Encoding(true));
        return new() { ["written"] = true };
    }

    // ---- import ----

    JsonObject Import(string path)
    {
        var doc = XDocument.Load(path);
        var (rate, items) = doc.Root!.Name == "fcpxml" ? ReadFcpxml(doc) : ReadPremiere(doc);
        NewSession(Path.GetFileNameWithoutExtension(path));
        _frameRate = rate;
        // A camera's own sound in an audio track is not a recording.
        var video = items.Where(i => !i.Audio).Select(i => i.Path).ToHashSet();
        var timeline = new Timeline();
        foreach (var track in items.Where(i => !i.Audio || !video.Contains(i.Path)).GroupBy(i => i.Audio ? "audio" : i.Track))
        {
            var audio = track.First().Audio;
            var device = new Device
            {
                Kind = audio ? "recorder" : "camera", Source = path, Label = NewLabel(audio ? "recorder" : "camera"),
                Files = [.. track.Select(i => new MediaFile { Path = i.Path, Start = i.At, Duration = i.Duration, Audio = Wav.Open(i.Path) != null })],
            };
            _devices.Add(device);
            if (audio) timeline.Recorder = device.Label;
            else
                foreach (var i in track)
                {
                    var clip = new Clip { Path = i.Path, Camera = device.Label, Duration = i.Duration, Candidates = [i.At], AutoIndex = 0, AutoDecision = "imported", AutoCategory = "ok" };
                    clip.Reset();
                    timeline.Clips.Add(clip);
                }
        }
        if (timeline.Recorder.Length == 0) timeline.Recorder = _devices.FirstOrDefault()?.Label ?? "";
        _timelines = [timeline];
        _state = "imported";
        return [];
    }

    static (double Rate, List<Item> Items) ReadPremiere(XDocument doc)
    {
        var sequence = doc.Descendants("sequence").First();
        var rate = sequence.Element("rate")!;
        var timebase = (int)rate.Element("timebase")!;
        var fps = (string?)rate.Element("ntsc") == "TRUE" ? timebase * 1000 / 1001.0 : timebase;
        // A file written out once may be referred to later by its id alone.
        var urls = doc.Descendants("file").Where(f => f.Element("pathurl") != null)
            .GroupBy(f => (string?)f.Attribute("id") ?? "").ToDictionary(g => g.Key, g => (string)g.First().Element("pathurl")!);
        var items = new List<Item>();
        foreach (var kind in new[] { "video", "audio" })
        {
            var tracks = sequence.Element("media")?.Element(kind)?.Elements("track").ToList() ?? [];
            for (int t = 0; t < tracks.Count; t++)
                foreach (var c in tracks[t].Elements("clipitem"))
                {
                    var file = c.Element("file");
                    var url = (string?)file?.Element("pathurl") ?? urls.GetValueOrDefault((string?)file?.Attribute("id") ?? "");
                    if (url == null) continue;
                    long start = (long)c.Element("start")!, end = (long)c.Element("end")!;
                    items.Add(new Item(kind + t, kind == "audio", LocalPath(url), start / fps, (end - start) / fps));
                }
        }
        return (fps, items);
    }

    static (double Rate, List<Item> Items) ReadFcpxml(XDocument doc)
    {
        static double Seconds(XAttribute? a)
        {
            var s = ((string?)a ?? "0s").TrimEnd('s').Split('/');
            return double.Parse(s[0], Inv) / (s.Length > 1 ? double.Parse(s[1], Inv) : 1);
        }
        var fps = Math.Round(1 / Seconds(doc.Descendants("format").First().Attribute("frameDuration")), 3);
        var sources = doc.Descendants("asset").ToDictionary(a => (string)a.Attribute("id")!,
            a => (string?)a.Attribute("src") ?? (string?)a.Element("media-rep")?.Attribute("src") ?? "");
        var items = new List<Item>();
        foreach (var c in doc.Descendants("asset-clip"))
        {
            var lane = (int?)c.Attribute("lane") ?? 0;
            // A connected clip's offset counts on its parent's own time.
            var parent = c.Parent!;
            var at = parent.Name == "spine" ? Seconds(c.Attribute("offset"))
                : Seconds(parent.Attribute("offset")) + Seconds(c.Attribute("offset")) - Seconds(parent.Attribute("start"));
            items.Add(new Item("lane" + lane, lane < 0, new Uri(sources[(string)c.Attribute("ref")!]).LocalPath, at, Seconds(c.Attribute("duration"))));
        }
        return (fps, items);
    }
}
