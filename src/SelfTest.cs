/*
 * Drives an unattended verification run. Requested looks for a --selftest flag followed by three
 * values. Run then uses the window's Core to start a trial and build a session from one camera
 * path and one recorder path. It runs the matching, exports the results and captures each page.
 * Every step appends to a text log, which is written to selftest.txt in the output folder even
 * when a step throws, and then the window is closed. Shot renders the window's current content to
 * a PNG, so Run pauses after each page switch before it captures.
 */
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;

namespace MultiSyncStudio;

/// <summary>
/// Self-test mode for verification: with --selftest args the app loads the given sources, runs the matching,
/// exports and captures each section into a folder while the window stays off screen. Not part of the normal product.
/// </summary>
internal static class SelfTest
{
  public static bool Requested(out string cam, out string rec, out string outDir)
  {
    cam = rec = outDir = "";
    var a = Environment.GetCommandLineArgs();
    var i = Array.IndexOf(a, "--selftest");
    // Needs three values after the flag: for args [exe, --selftest, a, b] the flag is at index 1
    // and Length 4 is less than 5, so it returns false with all three outputs left empty.
    if (i < 0 || a.Length < i + 4) return false;
    cam = a[i + 1]; rec = a[i + 2]; outDir = a[i + 3];
    return true;
  }

  public static async void Run(MainWindow w, string cam, string rec, string outDir)
  {
    var log = new StringBuilder();
    try
    {
      Directory.CreateDirectory(outDir);
      // Places the window far past the left edge, so pages still render while it is off screen.
      w.AppWindow.Move(new Windows.Graphics.PointInt32(-4000, 40));
      var core = w.Core;
      await Task.Delay(1500);
      // A null result from the trial call is logged as started.
      log.AppendLine("trial: " + (await Licensing.Run(core, "trial") ?? "started"));
      core.Command("newSession", new { name = "Самопроверка" });
      core.AddPaths("camera", [cam]);
      core.AddPaths("recorder", [rec]);
      log.AppendLine($"devices: {core.Snap.Devices.Count}, cameras {core.Snap.CameraCount}, recorders {core.Snap.RecorderCount}, canStart {core.Snap.CanStart}");
      w.Show(0);
      await Task.Delay(800);
      await Shot(w, Path.Combine(outDir, "1_sources.png"));

      var done = new TaskCompletionSource<string>();
      // TrySetResult lets a repeated Finished event pass silently once the task is already
      // completed.
      core.Finished += (ok, text) => done.TrySetResult(text);
      core.Command("start");
      // Caps the wait at five minutes; on timeout the run still continues and logs TIMEOUT instead
      // of the finish text.
      var finished = await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromMinutes(5)));
      log.AppendLine("finished: " + (finished == done.Task ? done.Task.Result : "TIMEOUT"));
      await Task.Delay(1000);

      var snap = core.Snap;
      log.AppendLine($"state {snap.State}, rows {core.Rows.Count}, placed {snap.Counts.Placed}, review {snap.Counts.Review}, not found {snap.Counts.NotFound}");
      // Only the first ten rows are logged, each with its candidates joined by commas.
      foreach (var r in core.Rows.Take(10))
        log.AppendLine($"  {r.Camera} {r.FileName} {r.Decision} {r.Position} [{string.Join(", ", r.Candidates)}]");

      w.Show(1);
      await Task.Delay(1000);
      await Shot(w, Path.Combine(outDir, "2_results.png"));

      var xml = Path.Combine(outDir, "Самопроверка.xml");
      var fcpxml = Path.Combine(outDir, "Самопроверка.fcpxml");
      log.AppendLine("premiere: " + core.Command("exportTo", new { format = "premiere", path = xml }).ToJsonString());
      log.AppendLine("fcpxml: " + core.Command("exportTo", new { format = "fcpxml", path = fcpxml }).ToJsonString());
      log.AppendLine($"files: {File.Exists(xml)} {File.Exists(fcpxml)}");
      log.AppendLine("csv: " + core.Command("saveTable", new { path = Path.Combine(outDir, "Самопроверка.csv") }).ToJsonString());

      w.Show(2);
      await Task.Delay(800);
      await Shot(w, Path.Combine(outDir, "3_settings.png"));
      w.Show(3);
      await Task.Delay(800);
      await Shot(w, Path.Combine(outDir, "4_license.png"));
      w.Show(4);
      await Task.Delay(800);
      await Shot(w, Path.Combine(outDir, "5_help.png"));

      log.AppendLine("log: " + string.Join(" | ", core.Log.Select(l => l.Line).TakeLast(6)));
      log.AppendLine("OK");
    }
    catch (Exception e)
    {
      log.AppendLine("ERROR: " + e);
    }
    // Outside the try, so the log, including any ERROR line, is written whether or not a step
    // failed.
    File.WriteAllText(Path.Combine(outDir, "selftest.txt"), log.ToString(), Encoding.UTF8);
    w.Close();
  }

  /// <summary>Renders the window content to a PNG in true colors.</summary>
  private static async Task Shot(MainWindow w, string file)
  {
    if (w.Content is not { } content) return;
    var target = new Microsoft.UI.Xaml.Media.Imaging.RenderTargetBitmap();
    await target.RenderAsync(content);
    // Pixels come back as BGRA8 premultiplied bytes, which matches the format given to the encoder
    // below.
    var pixels = await target.GetPixelsAsync();
    using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
    var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, stream);
    encoder.SetPixelData(
      Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
      (uint)target.PixelWidth, (uint)target.PixelHeight, 96, 96, pixels.ToArray());
    await encoder.FlushAsync();
    // Rewinds after FlushAsync so the read starts at the beginning of the encoded PNG; the whole
    // stream size is read in one call.
    stream.Seek(0);
    var png = new byte[stream.Size];
    await stream.ReadAsync(png.AsBuffer(), (uint)stream.Size, Windows.Storage.Streams.InputStreamOptions.None);
    File.WriteAllBytes(file, png);
  }
}
