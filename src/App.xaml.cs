/*
 * Starts the app: on launch it creates and activates the main window, and from construction on it
 * catches unhandled UI exceptions, logs them to Core and to a file, and marks them handled.
 */
using System;
using System.IO;
using Microsoft.UI.Xaml;

namespace MultiSyncStudio;

public partial class App : Application
{
    private MainWindow _window;

    public App()
    {
        InitializeComponent();
        // Never let a stray binding exception tear down the whole app while
        // someone might be mid-retime; report it and keep going.
        UnhandledException += (_, e) =>
        {
            // Core.Shared is null until a Core has been constructed, so the null-conditional keeps
            // an early exception from throwing again here.
            Core.Shared?.Append("! " + e.Exception.Message, false);
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                        "NorneNo", "MultiSync Studio", "logs");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "ui-errors.log"),
                                   $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} 0x{e.Exception.HResult:X8} {e.Exception}\r\n\r\n");
            }
            catch { }
            e.Handled = true;
        };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        _window = new MainWindow();
        _window.Activate();
    }
}
