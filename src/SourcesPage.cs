/*
 * Builds the sources screen in code and keeps it in step with Core. The layout has a header with
 * the title, session name, add and session menus and a clear button; a hint; a drop frame holding
 * the device list or an empty message; and a footer with progress and start/cancel. User actions
 * become Core.Command or Core.AddPaths calls, most followed by Core.Refresh, and Refresh reads
 * Core.Snap to set texts, enabled states and visibility. Menus are rebuilt on every Refresh so
 * labels and enabled items follow the language and snapshot. Device rows are rebuilt only when a
 * key built from devices, busy flag and language changes.
 */
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.System;

namespace MultiSyncStudio;

/// <summary>The main page: session menu, device list, drop zone and synchronisation.</summary>
public sealed class SourcesPage : IPage
{
    private readonly MainWindow _w;
    private readonly Grid _root;
    private readonly TextBlock _title, _session;
    private readonly DropDownButton _add, _sessionMenu;
    private readonly Button _clear, _start, _cancel;
    private readonly TextBlock _hint, _empty, _time, _percent, _progressText, _ready;
    private readonly StackPanel _devices, _progress;
    private readonly Border _dropFrame;
    private readonly ProgressBar _bar;
    /// <summary>
    /// Key the device rows were last built from. Every real key ends with the busy flag and the
    /// language, so it is never empty, and the first Refresh always builds the list.
    /// </summary>
    private string _devicesKey = "";

    private Core Core => _w.Core;
    public FrameworkElement Root => _root;

    public SourcesPage(MainWindow w)
    {
        _w = w;
        // AllowDrop on the root lets files be dropped anywhere on the page, not just on the list
        // frame.
        _root = new Grid { Padding = new Thickness(24, 20, 24, 16), RowSpacing = 12, AllowDrop = true };
        _title = Ui.Title("");
        _session = Ui.Label("", 13, color: Ui.Dim);
        _add = new DropDownButton();
        _sessionMenu = new DropDownButton();
        // Refresh right after the command makes the page redraw from the snapshot the clear
        // produced.
        _clear = Ui.Button("", () => { Core.Command("clearDevices"); Core.Refresh(); });
        _hint = Ui.Hint("");

        _devices = new StackPanel { Spacing = 6 };
        _empty = Ui.Label("", 14, color: Ui.Dim);
        _dropFrame = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(0),
        };

        _progress = new StackPanel { Spacing = 6 };
        _time = Ui.Label("", 13);
        _percent = Ui.Label("", 13, FontWeights.SemiBold);
        _bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 6 };
        _progressText = Ui.Label("", 12, color: Ui.Dim);
        _ready = Ui.Label("", 12, color: Ui.Dim);
        _start = Ui.Button("", () => { Core.Command("start"); Core.Refresh(); }, accent: true);
        _cancel = Ui.Button("", () => Core.Command("cancel"));
        _start.KeyboardAccelerators.Add(new KeyboardAccelerator { Key = VirtualKey.Enter, Modifiers = VirtualKeyModifiers.Control });

        // Four rows: header, hint, the star-sized list that takes the remaining height, and
        // footer.
        for (int i = 0; i < 4; i++)
            _root.RowDefinitions.Add(new RowDefinition { Height = i == 2 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });

        // The session name column is star-sized, which pushes the three buttons to the right edge.
        var header = Ui.Columns("Auto", "*", "Auto", "Auto", "Auto");
        header.Children.Add(Ui.At(_title, 0));
        _session.Margin = new Thickness(6, 6, 0, 0);
        header.Children.Add(Ui.At(_session, 1));
        header.Children.Add(Ui.At(_add, 2));
        header.Children.Add(Ui.At(_sessionMenu, 3));
        header.Children.Add(Ui.At(_clear, 4));
        _root.Children.Add(header);

        _root.Children.Add(Ui.At(_hint, 0, 1));

        // The scrolling list and the empty message share one cell; Refresh collapses the message
        // whenever devices exist.
        var dropPlaceholder = new Grid();
        dropPlaceholder.Children.Add(new ScrollViewer { Content = _devices });
        _empty.HorizontalAlignment = HorizontalAlignment.Center;
        dropPlaceholder.Children.Add(_empty);
        _dropFrame.Child = dropPlaceholder;
        _root.Children.Add(Ui.At(_dropFrame, 0, 2));

        var footer = Ui.Column(8);

        var timeRow = Ui.Columns("*", "Auto");
        timeRow.Children.Add(Ui.At(_time, 0));
        timeRow.Children.Add(Ui.At(_percent, 1));
        _progress.Children.Add(timeRow);

        _progress.Children.Add(_bar);
        _progress.Children.Add(_progressText);
        footer.Children.Add(_progress);

        var bottom = Ui.Columns("*", "Auto", "Auto");
        bottom.Children.Add(Ui.At(_ready, 0));
        bottom.Children.Add(Ui.At(_cancel, 1));
        bottom.Children.Add(Ui.At(_start, 2));
        footer.Children.Add(bottom);
        _root.Children.Add(Ui.At(footer, 0, 3));

        // Only storage items are accepted, as a copy, and the frame gets a 2-pixel accent border
        // as feedback.
        _root.DragOver += (_, e) =>
        {
            if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
            e.AcceptedOperation = DataPackageOperation.Copy;
            _dropFrame.BorderBrush = Ui.Accent;
            _dropFrame.BorderThickness = new Thickness(2);
        };
        _root.DragLeave += (_, _) => _dropFrame.BorderThickness = new Thickness(0);
        _root.Drop += async (_, e) =>
        {
            // The highlight is cleared before any checks, so it also disappears when the drop is
            // then ignored.
            _dropFrame.BorderThickness = new Thickness(0);
            // Drops are ignored while a synchronisation is running.
            if (!e.DataView.Contains(StandardDataFormats.StorageItems) || Core.Snap.Busy) return;
            var items = await e.DataView.GetStorageItemsAsync();
            // Items whose Path is null or empty are skipped, so only items with a file system path
            // reach Core.
            var paths = items.Select(i => i.Path).Where(p => !string.IsNullOrEmpty(p)).ToList();
            // Dropped items use the "auto" kind, unlike the folder menu items, which pass camera
            // or recorder explicitly.
            if (paths.Count > 0) Core.AddPaths("auto", paths);
        };
    }

    /// <summary>
    /// Creates new flyouts on each call, so item texts and enabled states reflect the current
    /// language and snapshot.
    /// </summary>
    private void BuildMenus()
    {
        var add = new MenuFlyout();
        add.Items.Add(Item("camera_folder", () => AddFolder("camera")));
        add.Items.Add(Item("recorder_folder", () => AddFolder("recorder")));
        add.Items.Add(Item("files_auto", AddFiles));
        add.Items.Add(new MenuFlyoutSeparator());
        add.Items.Add(Item("files_from_xml", AddFromXml));
        _add.Flyout = add;
        // Strips a trailing " ▾" from the translated text, as DropDownButton already draws its own
        // chevron.
        _add.Content = Core.T("add").Replace(" ▾", "");

        var snap = Core.Snap;
        var session = new MenuFlyout();
        session.Items.Add(Item("session_new", () => _w.Sessions.AskNew()));
        session.Items.Add(Item("session_open", () => _w.Sessions.AskOpen()));
        session.Items.Add(new MenuFlyoutSeparator());
        // Save and save-as stay disabled while the session has no devices.
        session.Items.Add(Item("session_save", () => _w.Sessions.Save(), enabled: snap.Devices.Count > 0));
        session.Items.Add(Item("session_save_as", () => _w.Sessions.AskSaveAs(), enabled: snap.Devices.Count > 0));
        session.Items.Add(new MenuFlyoutSeparator());
        session.Items.Add(Item("restore_session", () => { Core.Command("restoreAutoSave"); Core.Refresh(); }, enabled: snap.HasAutoSave));
        _sessionMenu.Flyout = session;
        _sessionMenu.Content = Core.T("session_menu").Replace(" ▾", "");
    }

    /// <summary>
    /// Makes a translated menu item that runs the given action on click.
    /// </summary>
    private MenuFlyoutItem Item(string key, System.Action action, bool enabled = true)
    {
        var item = new MenuFlyoutItem { Text = Core.T(key), IsEnabled = enabled };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// The kind picks the dialog title and is passed on to AddPaths; the first chosen folder is
    /// remembered under "media" for the next dialog.
    /// </summary>
    private void AddFolder(string kind)
    {
        var paths = FileDialogs.Open(_w.Hwnd,
            Core.T(kind == "camera" ? "dlg_camera_folder" : "dlg_recorder_folder"),
            folder: true, multi: true, folderOverride: Core.LastFolder("media"));
        if (paths.Count == 0) return;
        Core.RememberFolder("media", paths[0]);
        Core.AddPaths(kind, paths);
    }

    /// <summary>
    /// Files are added with the "auto" kind, and the first file is remembered with RememberFile
    /// rather than RememberFolder.
    /// </summary>
    private void AddFiles()
    {
        var paths = FileDialogs.Open(_w.Hwnd, Core.T("dlg_device_files"), folder: false, multi: true,
            folderOverride: Core.LastFolder("media"),
            filters: new[] { (Core.T("filter_media"), "*.mp4;*.mov;*.mxf;*.mts;*.m2ts;*.mkv;*.avi;*.wav;*.mp3;*.m4a;*.aac;*.flac"),
                             (Core.T("filter_all"), "*.*") });
        if (paths.Count == 0) return;
        Core.RememberFile("media", paths[0]);
        Core.AddPaths("auto", paths);
    }

    /// <summary>
    /// Only one project file can be chosen; Core imports its devices through a command, then the
    /// page refreshes.
    /// </summary>
    private void AddFromXml()
    {
        var paths = FileDialogs.Open(_w.Hwnd, Core.T("dlg_files_from_xml"), folder: false, multi: false,
            folderOverride: Core.LastFolder("xml"),
            filters: new[] { (Core.T("filter_xml"), "*.xml;*.fcpxml;*.prproj"), (Core.T("filter_all"), "*.*") });
        if (paths.Count == 0) return;
        Core.RememberFile("xml", paths[0]);
        Core.Command("importXmlAsDevices", new { path = paths[0] });
        Core.Refresh();
    }

    /// <summary>
    /// Pushes the current snapshot into every control; it can run many times, so the device list is
    /// guarded by a key.
    /// </summary>
    public void Refresh()
    {
        var s = Core.Snap;
        _title.Text = Core.T("sources");
        _session.Text = string.IsNullOrEmpty(s.Title) ? Core.T("session_untitled") : s.Title;
        BuildMenus();

        // Both menus are disabled while busy, so the session cannot change during a run.
        _add.IsEnabled = _sessionMenu.IsEnabled = !s.Busy;
        _clear.Content = Core.T("clear");
        _clear.IsEnabled = s.Devices.Count > 0 && !s.Busy;
        _hint.Text = Core.T("drop_hint");
        _empty.Text = Core.T("no_devices");
        _empty.Visibility = s.Devices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Rebuild the device list only when it actually changed.
        string key = string.Join("|", s.Devices.Select(d => $"{d.Label}/{d.Kind}/{d.Enabled}/{d.Summary}"))
                   + s.Busy + Core.Settings.Language;
        // For example, one enabled camera "A" gives "A/camera/True/<summary>" followed by "False"
        // and the language; toggling it changes True to False and forces a rebuild, while
        // progress-only refreshes keep the existing rows.
        if (key != _devicesKey)
        {
            _devicesKey = key;
            _devices.Children.Clear();
            foreach (var d in s.Devices) _devices.Children.Add(DeviceRow(d, s.Busy));
        }

        _progress.Visibility = s.Busy ? Visibility.Visible : Visibility.Collapsed;
        _time.Text = s.TimeText;
        // The cast truncates, so a progress of 0.457 shows "45 %".
        _percent.Text = $"{(int)(s.Progress * 100)} %";
        // The bar's 0 to 1 range matches Progress directly, with no scaling.
        _bar.Value = s.Progress;
        _progressText.Text = s.ProgressText;

        _ready.Visibility = s.Busy ? Visibility.Collapsed : Visibility.Visible;
        // The message is chosen in order: no camera asks for one; one camera and no recorder asks
        // for a recorder or second camera; two or more cameras without a recorder reports
        // cameras-only readiness; any camera with a recorder is ready to sync.
        _ready.Text = s.CameraCount == 0 ? Core.T("need_camera")
            : (s.RecorderCount == 0 && s.CameraCount < 2 ? Core.T("need_recorder_or_camera")
            : (s.RecorderCount == 0 ? Core.T("cameras_only_ready") : Core.T("ready_to_sync")));
        _start.Content = Core.T("synchronise");
        _start.Visibility = s.Busy ? Visibility.Collapsed : Visibility.Visible;
        // Enabling follows CanStart from the snapshot, not the ready message chosen above.
        _start.IsEnabled = s.CanStart;
        _cancel.Content = Core.T("cancel");
        // Start and cancel swap places depending on Busy, so only one is shown at a time.
        _cancel.Visibility = s.Busy ? Visibility.Visible : Visibility.Collapsed;
    }

    // One device row: enabled, name, info, remove.
    private FrameworkElement DeviceRow(DeviceInfo d, bool busy)
    {
        // Columns: checkbox, label box, info that fills the width, remove button.
        var grid = Ui.Columns("Auto", "Auto", "*", "Auto");

        var check = new CheckBox { IsChecked = d.Enabled, IsEnabled = !busy, MinWidth = 0, VerticalAlignment = VerticalAlignment.Center };
        check.Click += (_, _) =>
        {
            // The index is captured when the row is built; each change triggers a Refresh, which
            // rebuilds the rows with current indexes.
            Core.Command("setDeviceEnabled", new { index = d.Index, enabled = check.IsChecked == true });
            Core.Refresh();
        };
        grid.Children.Add(Ui.At(check, 0));

        // The editable label is blue for cameras and green for any other kind.
        var label = new TextBox
        {
            Text = d.Label, Width = 56, TextAlignment = TextAlignment.Center,
            FontWeight = FontWeights.Bold, IsEnabled = !busy, VerticalAlignment = VerticalAlignment.Center,
            Background = d.Kind == "camera" ? Ui.Solid(31, 95, 184) : Ui.Solid(46, 125, 50),
            Foreground = Ui.Solid(255, 255, 255), BorderThickness = new Thickness(0)
        };
        // Does nothing when the text is unchanged. After renaming it shows the label from the new
        // snapshot, which Core may have altered, and keeps the typed text if no device exists at
        // that index.
        void Commit()
        {
            if (label.Text == d.Label) return;
            Core.Command("renameDevice", new { index = d.Index, label = label.Text });
            Core.Refresh();
            label.Text = Core.Snap.Devices.ElementAtOrDefault(d.Index)?.Label ?? label.Text;
        }
        // A rename is committed on focus loss or when Enter is pressed.
        label.LostFocus += (_, _) => Commit();
        label.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) Commit(); };
        grid.Children.Add(Ui.At(label, 1));

        var info = Ui.Column(2, Ui.Label(Core.T(d.Kind == "camera" ? "camera" : "recorder")),
            Ui.Label(d.Summary, 12, color: Ui.Dim));
        grid.Children.Add(Ui.At(info, 2));

        // Removal uses the captured index, and the refresh rebuilds the list.
        var remove = Ui.IconButton("\uE711", () => { Core.Command("removeDevice", new { index = d.Index }); Core.Refresh(); });
        remove.IsEnabled = !busy;
        grid.Children.Add(Ui.At(remove, 3));

        var card = Ui.Card(grid, new Thickness(14, 10, 8, 10));
        // Disabled devices are drawn at half opacity but stay editable unless busy.
        card.Opacity = d.Enabled ? 1 : 0.5;
        return card;
    }
}
