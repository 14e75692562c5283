/*
 * Shows session dialogs over the main window and turns the user's choices into Core commands. Save
 * tries a plain save first and falls back to the name dialog when Core does not report it saved.
 * AskName serves both new-session and save-as, and AskOpen lists saved sessions as buttons, with
 * extra actions to pick a file or show the sessions folder. The shared _open flag keeps a second
 * dialog from opening while one is shown. Starting a new session and opening one stop playback
 * first and call Core.Refresh afterwards.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace MultiSyncStudio;

/// <summary>
/// Sessions UI: quick save, save-as, and open anything from the session folder
/// plus a file picker.
/// </summary>
public sealed class Sessions
{
  private readonly MainWindow _w;
  /// <summary>
  /// True while a dialog is awaited; AskName and AskOpen return immediately while it is set.
  /// </summary>
  private bool _open;

  private Core Core => _w.Core;

  public Sessions(MainWindow w) => _w = w;

  /// <summary>Quick save: to the current session's file, or asks how to save a new one.</summary>
  public void Save()
  {
    // An empty session is never saved; any reply without a true saved flag opens the save-as
    // dialog instead.
    if (Core.Snap.Devices.Count == 0) return;
    if (!Core.Bool(Core.Command("save"), "saved")) AskSaveAs();
  }

  public void AskNew() => AskName(isNew: true);

  public void AskSaveAs()
  {
    // Same empty-session guard as Save, so save-as is ignored until devices exist.
    if (Core.Snap.Devices.Count > 0) AskName(isNew: false);
  }

  private async void AskName(bool isNew)
  {
    if (_open || _w.XamlRoot is null) return;
    var box = new TextBox { PlaceholderText = Core.T("session_name_hint"), Text = isNew ? "" : Core.Snap.Title };
    var exists = Ui.Label(Core.T("session_exists"), 12, null, Ui.Warn, italic: true);
    exists.Visibility = Visibility.Collapsed;
    box.TextChanged += (_, _) =>
    {
      var name = box.Text.Trim();
      // The warning shows only in save-as mode, for a non-empty name that differs from the current
      // title and that Core reports as existing. Each keystroke sends a sessionExists command, and
      // typing the current title back or clearing the box hides the warning.
      exists.Visibility = !isNew && name.Length > 0 && name != Core.Snap.Title
                          && Core.Bool(Core.Command("sessionExists", new { name }), "exists")
        ? Visibility.Visible : Visibility.Collapsed;
    };
    var panel = Ui.Column(10);
    if (isNew) panel.Children.Add(Ui.Hint(Core.T("session_new_text")));
    panel.Children.Add(Ui.Label(Core.T("session_name"), 12, null, Ui.Dim));
    panel.Children.Add(box);
    panel.Children.Add(exists);

    var d = new ContentDialog
    {
      XamlRoot = _w.XamlRoot,
      Title = Core.T(isNew ? "session_new_title" : "session_save_as_title"),
      Content = panel,
      PrimaryButtonText = Core.T("ok"),
      CloseButtonText = Core.T("cancel"),
      DefaultButton = ContentDialogButton.Primary,
      RequestedTheme = ElementTheme.Dark,
    };
    _open = true;
    var result = await d.ShowAsync();
    // Cleared right after the dialog closes and before the cancel check, so a cancelled dialog
    // does not block later ones.
    _open = false;
    if (result != ContentDialogResult.Primary) return;
    var name = box.Text.Trim();
    // A new session is created even with an empty name, while save-as with an empty name sends
    // nothing; Refresh runs in all three cases.
    if (isNew)
    {
      Core.StopPlayback();
      Core.Command("newSession", new { name });
      _w.Show(0);
    }
    else if (name.Length > 0)
    {
      Core.Command("saveAs", new { name });
    }
    Core.Refresh();
  }

  public async void AskOpen()
  {
    if (_open || _w.XamlRoot is null) return;
    // Settings are reloaded before the language and sessions folder are read below.
    Core.ReloadSettings();
    var list = Core.SavedSessions();
    // Declared before the buttons are built so their click handlers can hide the dialog, which is
    // assigned once it is created further down.
    ContentDialog? dialog = null;

    var panel = Ui.Column(6);
    if (list.Count == 0) panel.Children.Add(Ui.Hint(Core.T("session_none")));
    // Only ru selects Russian date formatting; every other language falls back to en-GB.
    var culture = new System.Globalization.CultureInfo(Core.Settings.Language == "ru" ? "ru-RU" : "en-GB");
    foreach (var item in list)
    {
      // Modified holds Unix seconds; format g gives the short date and short time in local time.
      var when = DateTimeOffset.FromUnixTimeSeconds(item.Modified).LocalDateTime.ToString("g", culture);
      var button = new Button
      {
        HorizontalAlignment = HorizontalAlignment.Stretch,
        HorizontalContentAlignment = HorizontalAlignment.Left,
        Content = Ui.Column(2,
          Ui.Label(item.Title, 14, Microsoft.UI.Text.FontWeights.SemiBold),
          Ui.Label(Core.T("session_meta", when, item.Devices, item.Clips), 12, null, Ui.Dim)),
      };
      var path = item.Path;
      button.Click += (_, _) =>
      {
        dialog?.Hide();
        OpenPath(path);
      };
      panel.Children.Add(button);
    }
    var more = Ui.Row(8,
      Ui.Button(Core.T("session_open_file"), () =>
      {
        dialog?.Hide();
        OpenFile();
      }),
      Ui.Button(Core.T("session_show_folder"), () =>
      {
        var folder = Core.Settings.SessionsDir;
        // The folder is created first so the shell can open it even when no session has been saved
        // yet.
        Directory.CreateDirectory(folder);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = folder, UseShellExecute = true });
      }));
    more.Margin = new Microsoft.UI.Xaml.Thickness(0, 8, 0, 0);

    var scroll = new ScrollViewer { Content = panel, MaxHeight = 380 };
    var content = Ui.Column(8, scroll, more);
    var d = new ContentDialog
    {
      XamlRoot = _w.XamlRoot,
      Title = Core.T("session_open_title"),
      Content = content,
      CloseButtonText = Core.T("cancel"),
      RequestedTheme = ElementTheme.Dark,
    };
    dialog = d;
    _open = true;
    await d.ShowAsync();
    _open = false;
  }

  private void OpenPath(string path)
  {
    Core.StopPlayback();
    Core.Command("openSession", new { path });
    Core.Refresh();
  }

  private void OpenFile()
  {
    // The picker starts in the folder last remembered for sessions, and only .mss files are
    // offered unless the all-files filter is chosen.
    var paths = FileDialogs.Open(_w.Hwnd, Core.T("dlg_open_session"), folder: false, multi: false,
      folderOverride: Core.LastFolder("session"),
      filters: new[] { (Core.T("filter_session"), "*.mss"), (Core.T("filter_all"), "*.*") });
    // With nothing chosen, nothing is remembered or opened.
    if (paths.Count == 0) return;
    Core.RememberFile("session", paths[0]);
    OpenPath(paths[0]);
  }
}
