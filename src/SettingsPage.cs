/*
 * Builds the settings screen as a scrolling stack of captioned sections and cards. Each control
 * takes its starting value from Core.Settings and writes a change back as a single key through
 * Set. Refresh clears and rebuilds the whole page, holding _building true meanwhile so controls
 * being filled from settings do not echo those values back. Section, Card and Line append to _body
 * as they are called, so the order of calls in Refresh is the order on screen.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;

namespace MultiSyncStudio;

// Всё, чем рабочее место настраивается под режиссёра: звук на событии и на кнопке,
// количество потоков и кэш проигрывания, формат таймкода, поведение экспорта,
// автосохранение и сброс на умолчания.

public sealed class SettingsPage : IPage {
	private readonly MainWindow _w;
	private readonly ScrollViewer _root;
	private readonly StackPanel _body;
	/// <summary>
	/// Both strings live outside _body, so they survive each rebuild. _updateText keeps the last
	/// update-check result and _status keeps the message of the last action.
	/// </summary>
	private string _updateText = "", _status = "";
	// Пока страницу собирают, ползунки и переключатели выставляют свои значения из настроек —
	// и этим не записывают их обратно.
	private bool _building;

	private Core Core => _w.Core;

	public FrameworkElement Root => _root;

	public SettingsPage(MainWindow w) {
		_w = w;
		_body = new StackPanel { Spacing = 10, Padding = new Thickness(24, 20, 24, 24), MaxWidth = 1100, HorizontalAlignment = HorizontalAlignment.Left };
		_root = new ScrollViewer { Content = _body };
	}

	/// <summary>
	/// Sends a one-entry dictionary, so a change touches only its own key. While _building is true
	/// the call is dropped.
	/// </summary>
	private void Set(string key, object value) {
		if (_building) return;
		Core.SetSettings(new Dictionary<string, object> { { key, value } });
	}

	/// <summary>
	/// Settings are reloaded before anything is read, so every control starts from current values
	/// rather than from the previous build.
	/// </summary>
	public void Refresh() {
		_building = true;
		Core.ReloadSettings();
		var s = Core.Settings;
		_body.Children.Clear();
		_body.Children.Add(Ui.Title(Core.T("settings")));

		Section("set_interface");
		Card(
			Line("set_language", Choice("Русский", s.Language == "ru", () => Set("language", "ru")),
				Choice("English", s.Language == "en", () => Set("language", "en"))),
			Line("set_sound", Ui.Column(6,
				Check("sound_on_finish", s.SoundOnFinish, on => { Set("soundOnFinish", on); if (on) Player.Chime(true); }),
				Check("set_sound_click", s.SoundOnClick, on => Set("soundOnClick", on)),
				Check("set_notify", s.NotifyOnFinish, on => Set("notifyOnFinish", on))),
				Ui.Button(Core.T("set_try"), () => Player.Chime(true)))
		);

		Section("set_work");
		// The maximum is at least 1, so the slider keeps a range even when MaxThreads is 0. A
		// value of 0 means automatic.
		var threads = new Slider {
			Minimum = 0, Maximum = Math.Max(1, s.MaxThreads), StepFrequency = 1,
			Value = s.Threads, Width = 260,
		};
		var threadsText = Ui.Label(s.Threads == 0 ? Core.T("set_threads_auto", s.AutoThreads) : s.Threads.ToString(), 13);
		// Value is assigned in the initializer before this handler is attached, so building fires
		// nothing. A drag to 3.6 rounds to 4, updates the label at once and sends threads=4 as its
		// own command.
		threads.ValueChanged += (_, e) => {
			int value = (int)Math.Round(e.NewValue);
			threadsText.Text = value == 0 ? Core.T("set_threads_auto", s.AutoThreads) : value.ToString();
			if (!_building) Core.Command("setSettings", new { threads = value });
		};
		Card(
			Line("set_threads", threads, threadsText),
			Line("set_cache", Ui.Column(4,
				Ui.Label(Core.T("set_cache_size", Size(s.CacheBytes), Core.FilesText(s.CacheFiles)), 13),
				Ui.Label(s.CacheDir, 11, color: Ui.Dim),
				Ui.Hint(Core.T("set_cache_hint"))),
				Ui.Button(Core.T("set_cache_clear"), () => {
					var r = Core.Command("clearCache");
					// A reply without a bytes entry reports 0 freed. The page is then rebuilt so
					// the cache figures are read again.
					_status = Core.T("cache_cleared", Size(r["bytes"]?.GetValue<long>() ?? 0));
					Refresh();
				}))
		);

		Section("set_results");
		var fps = new ComboBox { MinWidth = 100 };
		foreach (var rate in Ui.FrameRates) fps.Items.Add(Ui.RateText(rate));
		// The stored rate may not be one of the presets, so the closest preset is selected.
		fps.SelectedIndex = Ui.NearestRate(s.DefaultFps);
		fps.SelectionChanged += (_, _) => {
			// An index of -1 (nothing selected) writes nothing.
			if (fps.SelectedIndex >= 0) Set("defaultFps", Ui.FrameRates[fps.SelectedIndex]);
		};
		var name = new TextBox { Text = s.ExportName, Width = 420 };
		// Comparing with the live Core.Settings rather than the captured s skips a write when the
		// text did not change. Enter writes unconditionally.
		name.LostFocus += (_, _) => {
			if (name.Text != Core.Settings.ExportName) Set("exportName", name.Text);
		};
		name.KeyDown += (_, e) => {
			if (e.Key == Windows.System.VirtualKey.Enter) Set("exportName", name.Text);
		};
		var clearFolder = Ui.Button(Core.T("clear"), () => Set("exportFolder", ""));
		// An empty folder means asking at export time, so there is nothing to clear.
		clearFolder.IsEnabled = s.ExportFolder.Length > 0;
		// In the open-after row, any stored value other than none highlights the editor button,
		// and that button always writes premiere.
		Card(
			Line("set_position_format",
				Choice(Core.T("set_pos_time"), s.PositionFormat == "time", () => Set("positionFormat", "time")),
				Choice(Core.T("set_pos_timecode"), s.PositionFormat == "timecode", () => Set("positionFormat", "timecode")),
				Choice(Core.T("set_pos_seconds"), s.PositionFormat == "seconds", () => Set("positionFormat", "seconds"))),
			Line("set_default_fps", fps),
			Line("set_export_folder",
				Ui.Label(s.ExportFolder.Length == 0 ? Core.T("set_export_ask") : s.ExportFolder, 13,
					color: s.ExportFolder.Length == 0 ? Ui.Dim : null),
				Ui.Button(Core.T("set_choose"), () => {
					// The dialog starts in the chosen folder, or else in the last export folder.
					// Only the first result is used, and an empty list changes nothing.
					var folders = FileDialogs.Open(_w.Hwnd, Core.T("set_export_folder"), true, false,
						s.ExportFolder.Length > 0 ? s.ExportFolder : Core.LastFolder("export"));
					if (folders.Count > 0) {
						_status = Core.T("folder_chosen", folders[0]);
						Set("exportFolder", folders[0]);
					}
				}),
				clearFolder),
			Line("set_export_name", Ui.Column(4, name, Ui.Hint(Core.T("set_export_name_hint")))),
			Line("set_open_after",
				Choice(Core.T("set_open_none"), s.OpenAfterExport == "none", () => Set("openAfterExport", "none")),
				Choice("Premiere Pro / DaVinci Resolve", s.OpenAfterExport != "none", () => Set("openAfterExport", "premiere"))),
			Line("", Check("set_park", s.ParkUnsynced, on => Set("parkUnsynced", on)))
		);

		Section("set_updates");
		// Showing the saved text keeps the last check result visible after a rebuild.
		var updLine = Ui.Hint(_updateText);
		Card(
			Line("set_updates", Ui.Column(6, Ui.Label(Core.T("set_updates_note"), 13), updLine),
				Ui.Button(Core.T("upd_check"), async () => {
					updLine.Text = Core.T("lic_working");
					_updateText = await Updates.Check(Core, manual: true, found: _w.ShowUpdate);
					updLine.Text = _updateText;
				}))
		);

		Section("sec_session");
		Card(
			Line("set_autosave", Ui.Column(4,
				Check("set_autosave_on", s.AutoSave, on => Set("autoSave", on)),
				Ui.Hint(Core.T("set_autosave_hint")))),
			Line("set_logs", Ui.Label(s.LogDir, 11, color: Ui.Dim),
				Ui.Button(Core.T("set_logs_show_win"), () => {
					// The folder is created first so the shell always has a directory to open.
					System.IO.Directory.CreateDirectory(s.LogDir);
					System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = s.LogDir, UseShellExecute = true });
				})),
			Line("", Ui.Button(Core.T("set_reset"), () => {
				// Texts are reloaded before settings because the reset can change the language and
				// its strings.
				Core.Command("resetSettings");
				Core.ReloadTexts();
				Core.ReloadSettings();
				_status = Core.T("set_reset_done");
				Core.Refresh();
			}))
		);

		// The status goes below every card and is not cleared here, so it stays through later
		// rebuilds until replaced.
		if (_status.Length > 0) _body.Children.Add(Ui.Label(_status, 12, color: Ui.Dim, wrap: true));
		_building = false;
	}

	/// <summary>
	/// For example, 1536 divides once to 1.5 and gives "1.5 KB", while 500 stays "500 B". Division
	/// stops at TB.
	/// </summary>
	private static string Size(long bytes) {
		string[] unit = { "B", "KB", "MB", "GB", "TB" };
		double value = bytes;
		int i = 0;
		while (value >= 1024 && i < unit.Length - 1) { value /= 1024; i++; }
		return i == 0 ? $"{bytes} {unit[0]}" : $"{value:0.#} {unit[i]}";
	}

	private void Section(string key) {
		var label = Ui.Label(Core.T(key), 14, FontWeights.SemiBold, Ui.Dim);
		label.Margin = new Thickness(0, 10, 0, 0);
		_body.Children.Add(label);
	}

	private void Card(params UIElement[] lines) => _body.Children.Add(Ui.Card(Ui.Column(2, lines), new Thickness(16, 6, 16, 6)));

	/// <summary>
	/// The grid has a 240-wide caption column with content filling the rest. An empty key leaves
	/// the caption blank for rows without a title.
	/// </summary>
	private UIElement Line(string key, params UIElement[] content) {
		var g = Ui.Columns("240", "*");
		g.Padding = new Thickness(0, 8, 0, 8);
		g.Children.Add(Ui.At(Ui.Label(key.Length == 0 ? "" : Core.T(key), 14), 0, 0));
		var box = Ui.Row(10, content);
		box.VerticalAlignment = VerticalAlignment.Center;
		g.Children.Add(Ui.At(box, 1, 0));
		return g;
	}

	private Button Choice(string text, bool on, Action action) => Ui.Button(text, action, on);

	private CheckBox Check(string key, bool on, Action<bool> set) {
		var box = new CheckBox { Content = Core.T(key), IsChecked = on };
		// The click sound plays before the setting is written, and an indeterminate state counts
		// as off.
		box.Click += (_, _) => {
			Player.Click();
			set(box.IsChecked == true);
		};
		return box;
	}
}
