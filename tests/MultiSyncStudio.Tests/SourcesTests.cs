/*
 * Drives the core through its public calls: adding media folders and loose files, device edit
 * commands, stored settings and translations, and remembered folders with cache clearing. Each
 * test builds a fresh data folder and core through TestFiles, acts through AddPaths, Command or
 * SetSettings, then reads state back from Snap or Settings. After a command the tests call Refresh
 * before reading Snap, and ReloadSettings (or a new core on the same folder) before reading
 * Settings.
 */
namespace MultiSyncStudio.Tests;

public class SourcesTests
{
    /// <summary>
    /// A fixed UTC time, passed to every generated WAV, so each run gives the files the same time.
    /// </summary>
    static readonly DateTime Noon = new(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void AddingFoldersMakesOneDeviceEachOfTheRightKind()
    {
        var data = TestFiles.Folder();
        var cam = Directory.CreateDirectory(Path.Combine(data, "cam")).FullName;
        var rec = Directory.CreateDirectory(Path.Combine(data, "rec")).FullName;
        TestFiles.Wav(cam, "c1.wav", 10, Noon);
        File.WriteAllText(Path.Combine(cam, "c2.mp4"), "");
        TestFiles.Wav(rec, "r1.wav", 60, Noon);
        using var core = TestFiles.NewCore(data);

        core.AddPaths("camera", [cam]);
        // A camera alone leaves CanStart false; it turns true once a recorder is added too.
        Assert.False(core.Snap.CanStart);
        core.AddPaths("recorder", [rec]);

        var s = core.Snap;
        Assert.Equal(["camera", "recorder"], s.Devices.Select(d => d.Kind));
        // Cameras get letters and recorders get R plus a number, as the later auto add continues
        // with B and R2.
        Assert.Equal(["A", "R1"], s.Devices.Select(d => d.Label));
        Assert.Equal([2, 1], s.Devices.Select(d => d.FileCount));
        // TotalFiles counts all three files, including the c2.mp4 that is not read.
        Assert.Equal((1, 1, 3), (s.CameraCount, s.RecorderCount, s.TotalFiles));
        Assert.True(s.CanStart);
        Assert.Equal("1 file · 00:01:00", s.Devices[1].Summary);
        // Only WAV is read; the other file is listed and warned about.
        Assert.Contains(s.Warnings, w => w.Contains("c2.mp4"));

        // Loose files with auto: audio-only goes to a recorder, video to a camera.
        core.AddPaths("auto", [TestFiles.Wav(data, "loose.wav", 5, Noon), Path.Combine(cam, "c2.mp4")]);
        // Skip(2) drops the first two devices, and Order() sorts the new pair so the test does not
        // depend on the order they were added in.
        Assert.Equal(["B camera", "R2 recorder"], core.Snap.Devices.Skip(2).Select(d => $"{d.Label} {d.Kind}").Order());
    }

    [Fact]
    public void DeviceEditsFollowInTheSnapshot()
    {
        var data = TestFiles.Folder();
        using var core = TestFiles.NewCore(data);
        core.AddPaths("camera", [TestFiles.Wav(data, "c.wav", 5, Noon)]);
        core.AddPaths("recorder", [TestFiles.Wav(Directory.CreateDirectory(Path.Combine(data, "r")).FullName, "r.wav", 5, Noon)]);

        core.Command("setDeviceEnabled", new { index = 0, enabled = false });
        core.Refresh();
        Assert.False(core.Snap.Devices[0].Enabled);
        // Disabling the only camera drops CanStart, so disabled devices do not count toward it.
        Assert.False(core.Snap.CanStart);

        core.Command("renameDevice", new { index = 0, label = "Wide" });
        // Index 1 asks for the label index 0 already holds.
        core.Command("renameDevice", new { index = 1, label = "Wide" });
        core.Refresh();
        // A label another device holds is refused.
        Assert.Equal(["Wide", "R1"], core.Snap.Devices.Select(d => d.Label));

        core.Command("removeDevice", new { index = 0 });
        core.Refresh();
        // The remaining recorder keeps R1 rather than being renumbered.
        Assert.Equal(["R1"], core.Snap.Devices.Select(d => d.Label));

        core.Command("clearDevices");
        core.Refresh();
        Assert.Empty(core.Snap.Devices);
    }

    [Fact]
    public void SettingsLastResetAndSwitchTheLanguage()
    {
        var data = TestFiles.Folder();
        using (var core = TestFiles.NewCore(data))
            core.SetSettings(new() { { "positionFormat", "timecode" }, { "threads", 2 } });
        using (var core = TestFiles.NewCore(data))
        {
            Assert.Equal(("timecode", 2), (core.Settings.PositionFormat, core.Settings.Threads));
            core.Command("resetSettings");
            core.ReloadSettings();
            // After the reset, the values are back to "time" and 0 threads.
            Assert.Equal(("time", 0), (core.Settings.PositionFormat, core.Settings.Threads));

            Assert.Equal("Settings", core.T("settings"));
            core.SetSettings(new() { { "language", "ru" } });
            Assert.Equal("Настройки", core.T("settings"));
            // Russian plural forms: 1 and 21 take one form, 3 and 22 another, and 5 and 12 a
            // third.
            Assert.Equal(["1 файл", "3 файла", "5 файлов", "12 файлов", "21 файл", "22 файла"],
                new[] { 1, 3, 5, 12, 21, 22 }.Select(core.FilesText));
        }
    }

    [Fact]
    public void FoldersAreRememberedAndTheCacheClears()
    {
        var data = TestFiles.Folder();
        using var core = TestFiles.NewCore(data);
        Assert.Null(core.LastFolder("media"));
        core.RememberFolder("media", "/shoot/day1");
        core.RememberFile("export", "/out/film.xml");
        // RememberFile stores the file's parent folder, so export gives "/out".
        Assert.Equal(("/shoot/day1", "/out"), (core.LastFolder("media"), core.LastFolder("export")));

        Directory.CreateDirectory(core.Settings.CacheDir);
        File.WriteAllBytes(Path.Combine(core.Settings.CacheDir, "render.wav"), new byte[1500]);
        core.ReloadSettings();
        // ReloadSettings rescans the cache folder, and one 1500-byte file gives (1500, 1).
        Assert.Equal((1500L, 1), (core.Settings.CacheBytes, core.Settings.CacheFiles));
        // clearCache reports the bytes it freed under "bytes".
        Assert.Equal(1500, core.Command("clearCache")["bytes"]!.GetValue<long>());
        core.ReloadSettings();
        Assert.Equal(0, core.Settings.CacheFiles);
    }
}
