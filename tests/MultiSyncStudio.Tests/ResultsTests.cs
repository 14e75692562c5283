using System.Runtime.InteropServices;
using System.Text.Json;
using System.Xml.Linq;

namespace MultiSyncStudio.Tests;

public class ResultsTests
{
    /// <summary>
    /// A session in the done state, opened from a session file: on recorder R1 (0 to 120 s), camera A
    /// has a clip placed by time at 10 s, one with two candidates to review, and one not found.
    /// </summary>
    static (Core Core, string Folder) DoneSession()
    {
        var folder = TestFiles.Folder();
        object Clip(string name, double duration, double[] candidates, string decision, string category) => new
        {
            path = Path.Combine(folder, name), camera = "A", note = candidates.Length == 0 ? "no recording" : "", duration, candidates,
            autoIndex = candidates.Length > 0 ? 0 : -1, autoDecision = decision, autoCategory = category,
            position = candidates.Length > 0 ? candidates[0] : (double?)null, decision, category, chosen = false, edited = false,
        };
        object Device(string label, string kind, params (string Name, double Start, double Duration)[] files) => new
        {
            label, kind, source = folder, enabled = true,
            files = files.Select(f => new { path = Path.Combine(folder, f.Name), start = f.Start, duration = f.Duration, audio = false }),
        };
        var session = Path.Combine(folder, "Shoot.mss");
        File.WriteAllText(session, JsonSerializer.Serialize(new
        {
            name = "Shoot", state = "done", frameRate = 25.0, parkUnsynced = true, currentRecorder = 0, warnings = Array.Empty<string>(),
            devices = new[] { Device("A", "camera", ("a1.mov", 10, 20), ("a2.mov", 40, 8), ("a3.mov", 500, 5)), Device("R1", "recorder", ("r1.wav", 0, 120)) },
            timelines = new[]
            {
                new
                {
                    recorder = "R1", origin = 0.0,
                    clips = new[] { Clip("a1.mov", 20, [10], "bytime", "ok"), Clip("a2.mov", 8, [40, 64.2], "review", "review"), Clip("a3.mov", 5, [], "notfound", "none") },
                },
            },
        }));
        var core = TestFiles.NewCore(folder);
        core.Command("openSession", new { path = session });
        core.Refresh();
        return (core, folder);
    }

    static string Send(IntPtr app, string name, object? args = null)
    {
        var reply = Native.mss_app_command(app, name, JsonSerializer.Serialize(args ?? new { }));
        try { return Marshal.PtrToStringUTF8(reply)!; }
        finally { Native.mss_free(reply); }
    }

    [Fact]
    public void ARunWithoutALicenceIsRefused()
    {
        var data = TestFiles.Folder();
        using var core = TestFiles.NewCore(data);
        var end = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        var app = Native.mss_app_create(data, data);
        var finished = new TaskCompletionSource<(bool, string)>();
        Native.Listener listener = (_, ev, ok, text, _) =>
        {
            if (ev == 5) finished.TrySetResult((ok != 0, Marshal.PtrToStringUTF8(text) ?? ""));
        };
        Native.mss_app_set_listener(app, listener, IntPtr.Zero);
        Send(app, "addPaths", new { kind = "camera", paths = new[] { TestFiles.Wav(data, "c.wav", 5, end) } });
        Send(app, "addPaths", new { kind = "recorder", paths = new[] { TestFiles.Wav(Directory.CreateDirectory(Path.Combine(data, "r")).FullName, "r.wav", 60, end) } });

        Send(app, "start");
        Assert.True(finished.Task.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal((false, core.T("lic_required")), finished.Task.Result);
        Assert.Contains("\"rows\":[]", Send(app, "rows"));

        Native.mss_app_set_listener(app, null, IntPtr.Zero);
        Native.mss_app_destroy(app);
        GC.KeepAlive(listener);
    }

    [Fact]
    public void EditsMoveClipsAndUndoReturnsThem()
    {
        var (core, _) = DoneSession();
        using var _ = core;
        Assert.Equal(("done", 3, 1, 1, 1), (core.Snap.State, core.Snap.Counts.Total, core.Snap.Counts.Placed, core.Snap.Counts.Review, core.Snap.Counts.NotFound));
        Assert.Equal(["00:00:40.000", "00:01:04.200"], core.Rows[1].Candidates);

        core.Command("nudgeClip", new { index = 0, value = 1 / core.Snap.FrameRate });
        core.Command("nudgeClip", new { index = 0, value = -1.0 });
        core.Refresh();
        Assert.Equal(("00:00:09.040", "manual", true), (core.Rows[0].Position, core.Rows[0].Decision, core.Rows[0].Edited));

        // Time, timecode and seconds are accepted; a typo moves nothing.
        foreach (var (text, expected) in new[] { ("00:01:02.5", "00:01:02.500"), ("00:00:30:12", "00:00:30.480"), ("75.25", "00:01:15.250") })
        {
            Assert.True(core.Bool(core.Command("setClipPosition", new { index = 0, text }), "accepted"));
            core.Refresh();
            Assert.Equal(expected, core.Rows[0].Position);
        }
        foreach (var typo in new[] { "00:0x:10", "00:00:10:25", "1:2" })
            Assert.False(core.Bool(core.Command("setClipPosition", new { index = 0, text = typo }), "accepted"));
        core.Refresh();
        Assert.Equal("00:01:15.250", core.Rows[0].Position);

        core.Command("undoMove", new { index = 0 });
        core.Command("chooseCandidate", new { index = 1, value = 1 });
        core.Refresh();
        Assert.Equal(("00:00:10.000", "bytime", false), (core.Rows[0].Position, core.Rows[0].Decision, core.Rows[0].Edited));
        var chosen = core.Rows[1];
        Assert.Equal(("00:01:04.200", "chosen", true, true, "ok"), (chosen.Position, chosen.Decision, chosen.Chosen, chosen.Edited, chosen.Category));
        Assert.Equal(0, core.Snap.Counts.Review);

        core.Command("autoAll");
        core.Refresh();
        Assert.Equal(("00:00:40.000", "review", false), (core.Rows[1].Position, core.Rows[1].Category, core.Rows[1].Chosen));
        Assert.DoesNotContain(core.Rows, r => r.Edited);
    }

    [Fact]
    public void ExportsImportBackToTheSamePositions()
    {
        var (core, folder) = DoneSession();
        using var _ = core;
        core.Command("setParkUnsynced", new { value = false });
        foreach (var (format, ext) in new[] { ("premiere", "xml"), ("fcpxml", "fcpxml") })
        {
            var file = Path.Combine(folder, "cut." + ext);
            Assert.True(core.Bool(core.Command("exportTo", new { format, path = file }), "written"));
            core.ReloadSettings();
            Assert.Equal(format, core.Settings.LastExport);

            using var back = TestFiles.NewCore(TestFiles.Folder());
            back.Command("importXmlAsDevices", new { path = file });
            back.Refresh();
            Assert.Equal("imported", back.Snap.State);
            Assert.Equal(["A camera 2", "R1 recorder 1"], back.Snap.Devices.Select(d => $"{d.Label} {d.Kind} {d.FileCount}"));
            Assert.Equal(["a1.mov 00:00:10.000 imported", "a2.mov 00:00:40.000 imported"],
                back.Rows.Select(r => $"{r.FileName} {r.Position} {r.Decision}"));
        }
    }

    [Fact]
    public void FrameRateAndParkingChangeTheExport()
    {
        var (core, folder) = DoneSession();
        using var _ = core;
        var file = Path.Combine(folder, "cut.xml");
        Dictionary<string, long> Starts()
        {
            core.Command("exportTo", new { format = "premiere", path = file });
            return XDocument.Load(file).Descendants("clipitem").ToDictionary(c => (string)c.Element("name")!, c => (long)c.Element("start")!);
        }

        // The unsynced clip is parked after the end of the recording (120 s at 25 fps).
        Assert.Equal(3000, Starts()["a3.mov"]);
        core.Command("setParkUnsynced", new { value = false });
        Assert.DoesNotContain("a3.mov", Starts().Keys);
        core.Command("setFrameRate", new { value = 50 });
        Assert.Equal(500, Starts()["a1.mov"]);
        Assert.Equal("50", (string?)XDocument.Load(file).Descendants("timebase").First());
    }

    [Fact]
    public void TheReportHasARowForEachClip()
    {
        var (core, folder) = DoneSession();
        using var _ = core;
        var csv = Path.Combine(folder, "report.csv");
        Assert.True(core.Bool(core.Command("saveTable", new { path = csv }), "written"));
        var lines = File.ReadAllLines(csv);
        Assert.Equal(4, lines.Length);
        Assert.Equal($"A,a1.mov,{core.T("d_bytime")},00:00:10.000,00:00:20.000,,{Path.Combine(folder, "a1.mov")}", lines[1]);
        Assert.StartsWith($"A,a3.mov,{core.T("d_notfound")},,", lines[3]);
    }

    [Fact]
    public void SessionsSaveListAndOpen()
    {
        var data = TestFiles.Folder();
        using var core = TestFiles.NewCore(data);
        core.AddPaths("camera", [TestFiles.Wav(data, "c.wav", 5, DateTime.UtcNow)]);
        // A session with no file yet is not saved by a quick save.
        Assert.False(core.Bool(core.Command("save"), "saved"));
        Assert.False(core.Bool(core.Command("sessionExists", new { name = "Day 1" }), "exists"));

        core.Command("saveAs", new { name = "Day 1" });
        Assert.True(core.Bool(core.Command("sessionExists", new { name = "Day 1" }), "exists"));
        var saved = Assert.Single(core.SavedSessions());
        Assert.Equal(("Day 1", 1, 1), (saved.Title, saved.Devices, saved.Clips));

        core.Command("newSession", new { name = "" });
        core.Refresh();
        Assert.Empty(core.Snap.Devices);
        core.Command("openSession", new { path = saved.Path });
        core.Refresh();
        Assert.Equal(("Day 1", true, 1), (core.Snap.Title, core.Snap.Named, core.Snap.Devices.Count));
        Assert.True(core.Bool(core.Command("save"), "saved"));
    }

    [Fact]
    public void TheAutoSaveRestoresTheLastSession()
    {
        var data = TestFiles.Folder();
        using (var core = TestFiles.NewCore(data))
            core.AddPaths("camera", [TestFiles.Wav(data, "c.wav", 5, DateTime.UtcNow)]);
        using (var core = TestFiles.NewCore(data))
        {
            Assert.True(core.Snap.HasAutoSave);
            Assert.Empty(core.Snap.Devices);
            core.Command("restoreAutoSave");
            core.Refresh();
            var device = Assert.Single(core.Snap.Devices);
            Assert.Equal(("A", "camera", 1), (device.Label, device.Kind, device.FileCount));
        }
    }

    [Fact]
    public void ListeningRendersTheClipAgainstTheRecorder()
    {
        var (core, folder) = DoneSession();
        using var _ = core;
        // The camera clip and the recording as PCM WAV (the engine reads the content, not the name).
        TestFiles.Wav(folder, "a1.mov", 20, DateTime.UtcNow);
        TestFiles.Wav(folder, "r1.wav", 120, DateTime.UtcNow);

        var path = core.Command("renderCandidate", new { row = 0, k = 0 })["path"]!.GetValue<string>();
        Assert.StartsWith(core.Settings.CacheDir, path);
        // 20 s of 16-bit stereo at 8 kHz after the 44-byte header.
        var bytes = File.ReadAllBytes(path);
        Assert.Equal(44 + 20 * 8000 * 4, bytes.Length);
        // The recorder is on the left channel.
        Assert.Contains(Enumerable.Range(0, 1000), i => BitConverter.ToInt16(bytes, 44 + i * 4) != 0);
        Assert.Equal("", core.Command("renderCandidate", new { row = 2, k = 0 })["path"]!.GetValue<string>());
    }
}
