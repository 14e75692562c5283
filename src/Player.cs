using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace MultiSyncStudio;

/// <summary>
/// Plays the candidate renders that Core asks for, and the short interface sounds. Nothing is
/// created until something plays, so a Player can be made and stopped where no media stack exists.
/// </summary>
public sealed class Player
{
    private MediaPlayer? _player;

    /// <summary>Raised on the UI thread when playback reaches its end by itself; Stop does not raise it.</summary>
    public event Action? Stopped;

    public void Play(string path)
    {
        Stop();
        // Media events arrive on a worker thread; the end is handed back to the thread that started playing.
        var ui = DispatcherQueue.GetForCurrentThread();
        var player = new MediaPlayer { Source = MediaSource.CreateFromUri(new Uri(path)) };
        player.MediaEnded += (_, _) => ui.TryEnqueue(() =>
        {
            if (_player != player) return;
            Stop();
            Stopped?.Invoke();
        });
        _player = player;
        player.Play();
    }

    public void Stop()
    {
        if (_player is not { } player) return;
        _player = null;
        player.Pause();
        player.Dispose();
    }

    /// <summary>The system's sound for a run that finished well, or for one that did not.</summary>
    public static void Chime(bool ok) => PlaySound(ok ? "SystemAsterisk" : "SystemHand", IntPtr.Zero, Alias | Async);

    /// <summary>A short click for buttons, only while the settings ask for it.</summary>
    public static void Click()
    {
        if (Core.Shared?.Settings.SoundOnClick != true) return;
        PlaySound(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media", "Windows Navigation Start.wav"),
            IntPtr.Zero, FileName | Async | NoDefault);
    }

    private const uint Async = 0x1, NoDefault = 0x2, Alias = 0x10000, FileName = 0x20000;

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern bool PlaySound(string sound, IntPtr module, uint flags);
}
