/*
 * Builds the results view and refills it from Core.Snap and Core.Rows on each Refresh. The view
 * has a header with a recorder picker and session buttons, category filter chips with counts, a
 * list of row cards, warnings, a one-line status and an export bar. The constructor lays out the
 * fixed grid once. Refresh clears and rebuilds every dynamic part, and the row list is rebuilt
 * through MakeRow. User actions send a Core.Command, then call Core.Refresh or Refresh. Per-row
 * view state (the open move panel, pinned rows and pending candidate picks) lives in fields and is
 * dropped when the recorder or the snapshot State changes.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace MultiSyncStudio;

/// <summary>
/// "Where it is, and what to do about it": view controls, then the decision list,
/// then export.
/// </summary>
public sealed class ResultsPage : IPage
{
    public FrameworkElement Root => _root;
    readonly MainWindow _w;
    Core Core => _w.Core;
    readonly Grid _root;
    readonly TextBlock _title;
    readonly ComboBox _recorder;
    readonly StackPanel _headerButtons;
    readonly StackPanel _filters;
    readonly TextBlock _hint;
    readonly ItemsRepeater _list;
    readonly ScrollViewer _listScroll;
    readonly TextBlock _empty;
    readonly StackPanel _warnings;
    readonly ScrollViewer _warnScroll;
    readonly TextBlock _status;
    readonly Grid _exportBar;
    /// <summary>
    /// Active filter key: "all", "ok", "review" or "none". A row passes the filter when this is
    /// "all" or when it equals the row's Category.
    /// </summary>
    string _filter = "all";
    /// <summary>
    /// -1 means no panel is open. Because only one index is held, opening a row closes any other
    /// open row.
    /// </summary>
    int _openRow = -1;                 // index of the row whose manual move panel is open
    /// <summary>
    /// Row indices kept in the list whatever the filter, so a row that changes category after an
    /// edit stays in view. The set is cleared on a filter change, a recorder change and a new
    /// State.
    /// </summary>
    readonly HashSet<int> _pinned = [];
    /// <summary>
    /// Keyed by row Index. An entry is removed after confirm or auto, so the row falls back to the
    /// candidate in effect.
    /// </summary>
    readonly Dictionary<int, int> _selection = [];   // per-row candidate selected,
                                                      // separate from which one is confirmed
    bool _updating;
    /// <summary>
    /// Snapshot State from the previous Refresh, compared on each call to detect a new import.
    /// </summary>
    string _lastState = "";

    public ResultsPage(MainWindow w)
    {
        _w = w;
        _root = new Grid
        {
            Padding = new Thickness(24, 20, 24, 16),
            RowSpacing = 10,
        };
        // Seven rows: header, filters, hint, list body, warnings, status and export bar. Only row
        // 3 is star-sized, so the list takes the leftover height.
        for (var i = 0; i < 7; i++)
            _root.RowDefinitions.Add(new RowDefinition
            {
                Height = i == 3 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto,
            });

        _title = Ui.Title("");
        _recorder = new ComboBox { MinWidth = 160 };
        // Switching recorder drops the open panel, pins and pending picks, because they are keyed
        // by row index and would otherwise carry over to the new recorder's rows.
        _recorder.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 while Refresh clears and refills Items.
            if (_updating || _recorder.SelectedIndex < 0) return;
            Core.Command("setCurrentRecorder",
                new { index = _recorder.SelectedIndex });
            _openRow = -1;
            _pinned.Clear();
            _selection.Clear();
            Core.Refresh();
        };

        _headerButtons = Ui.Row(8);
        // The star column between the title and the recorder picker pushes the picker and the
        // buttons to the right edge.
        var header = Ui.Columns("Auto", "*", "Auto", "Auto");
        header.Children.Add(Ui.At(_title, 0,0));
        header.Children.Add(Ui.At(_recorder, 2,0));
        header.Children.Add(Ui.At(_headerButtons, 3,0));
        _root.Children.Add(header);

        _filters = Ui.Row(6);
        _root.Children.Add(Ui.At(_filters, 0,1));
        _hint = Ui.Hint("");
        _root.Children.Add(Ui.At(_hint, 0,2));

        // Each item is built by MakeRow. Refresh assigns a new list every time, so cards reflect
        // the current field state.
        _list = new ItemsRepeater
        {
            Layout = new StackLayout { Spacing = 4 },
            ItemTemplate = new RowFactory(MakeRow),
        };
        _listScroll = new ScrollViewer { Content = _list };
        // The list and the empty/progress text share one cell, and Refresh makes exactly one of
        // them visible.
        var body = new Grid();
        body.Children.Add(_listScroll);
        _empty = Ui.Label("", size: 14, color: Ui.Dim, wrap: true);
        _empty.HorizontalAlignment = HorizontalAlignment.Center;
        _empty.VerticalAlignment = VerticalAlignment.Center;
        _empty.TextAlignment = TextAlignment.Center;
        _empty.MaxWidth = 520;
        body.Children.Add(_empty);
        _root.Children.Add(Ui.At(body, 0,3));

        _warnings = new StackPanel { Spacing = 2 };
        // Capped height, so many warnings scroll instead of squeezing the list.
        _warnScroll = new ScrollViewer { MaxHeight = 96, Content = _warnings };
        _root.Children.Add(Ui.At(_warnScroll, 0,4));
        _status = Ui.Label("", 12, wrap: true);
        _root.Children.Add(Ui.At(_status, 0,5));

        // Nine slots, filled in BuildExportBar in order: fps label, fps picker, park checkbox,
        // stretching gap, report button, divider, export label, and the two export buttons.
        _exportBar = Ui.Columns("Auto", "Auto", "Auto", "*", "Auto", "Auto", "Auto", "Auto", "Auto");
        _root.Children.Add(Ui.At(_exportBar, 0,6));
    }

    public void Refresh()
    {
        var s = Core.Snap;
        _updating = true;
        if (s.State != _lastState)              // a different import: start the view fresh
        {
            _openRow = -1; _pinned.Clear(); _selection.Clear(); _lastState = s.State;
        }

        _title.Text = Core.T("results");
        _recorder.Visibility = s.Recorders.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        // Items are rebuilt only when the recorder names differ in order, compared by ToString, so
        // an unchanged list is left alone.
        if (!_recorder.Items.Cast<object>().Select(o => o?.ToString()).SequenceEqual(s.Recorders))
        {
            _recorder.Items.Clear();
            foreach (var r in s.Recorders) _recorder.Items.Add(r);
        }
        // Clamps a stale index. For example, CurrentRecorder 5 with 3 recorders selects 2, and
        // with no recorders the selection is -1. _updating stops this assignment from firing
        // setCurrentRecorder.
        _recorder.SelectedIndex = s.Recorders.Count > 0
            ? Math.Min(s.CurrentRecorder, s.Recorders.Count - 1) : -1;

        // Rebuilt on each refresh. "Auto all" appears only after the run is done and at least one
        // row has been edited.
        _headerButtons.Children.Clear();
        if (s.State == "done")
        {
            if (Core.Rows.Any(r => r.Edited))
                _headerButtons.Children.Add(Ui.Button(Core.T("auto_all"), () =>
                {
                    // Playback stops and pending picks are dropped before autoAll, so the
                    // refreshed rows show the new in-effect candidates.
                    Core.StopPlayback();
                    Core.Command("autoAll", null);
                    _selection.Clear();
                    Core.Refresh();
                }, tip: Core.T("auto_all_tip")));
        }
        var save = Ui.Button(Core.T("session_save"), () => _w.Sessions.Save());
        save.IsEnabled = s.HasResult;
        _headerButtons.Children.Add(save);
        _headerButtons.Children.Add(Ui.Button(Core.T("session_new"), () =>
        {
            _openRow = -1; _w.Sessions.AskNew();
        }));

        _filters.Children.Clear();
        // Filters and hint show only with a result. The hint is hidden again below while the state
        // is "imported".
        _filters.Visibility = _hint.Visibility = s.HasResult ? Visibility.Visible : Visibility.Collapsed;
        if (s.HasResult)
        {
            _filters.Children.Add(Filter("all", Core.T("all", s.Counts.Total), Ui.Text));
            // The same count reads as "found" while imported and as "placed" otherwise. The review
            // chip is omitted when nothing needs review.
            _filters.Children.Add(
                Filter("ok", Core.T(s.State == "imported" ? "found_n" : "placed_n", s.Counts.Placed), Ui.Ok));
            if (s.Counts.Review > 0)
                _filters.Children.Add(Filter("review", Core.T("review_n", s.Counts.Review), Ui.Warn));
            _filters.Children.Add(
                Filter("none", Core.T(s.CamerasOnly ? "nopair_n" : "notfound_n", s.Counts.NotFound), Ui.Error));
        }
        _hint.Text = Core.T(s.CamerasOnly ? "position_hint_cams" : "position_hint");
        if (s.State == "imported") _hint.Visibility = Visibility.Collapsed;

        _listScroll.Visibility = s.HasResult ? Visibility.Visible : Visibility.Collapsed;
        // Pinned rows pass any filter. For example, under "review", row 7 that was just confirmed
        // and became "ok" stays listed until the filter is changed.
        _list.ItemsSource = s.HasResult
            ? Core.Rows.Where(r => _filter == "all" || r.Category == _filter || _pinned.Contains(r.Index)).ToList() : null;
        _empty.Visibility = s.HasResult ? Visibility.Collapsed : Visibility.Visible;
        // While busy, the empty area shows progress. Progress 0.456 becomes (int)45.6, so "45 %".
        _empty.Text = s.Busy
            ? $"{s.ProgressText}\n{s.TimeText}\n{(int)(s.Progress * 100)} %"
            : Core.T("no_results");

        _warnings.Children.Clear();
        foreach (var warning in s.Warnings)
            _warnings.Children.Add(Ui.Label("⚠ " + warning, 12, color: Ui.Warn, wrap: true));
        _warnScroll.Visibility = s.Warnings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Only the first line here.
        var lines = (Core.Status ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Empty entries are removed, so "\nSaved\nmore" shows "Saved".
        _status.Text = lines.Length > 0 ? lines[0] : "";
        // A long first line wraps to at most two lines, then ends in an ellipsis.
        _status.MaxLines = 2;
        _status.TextTrimming = TextTrimming.CharacterEllipsis;
        _status.Foreground = Core.StatusOk ? Ui.Dim : Ui.Error;
        _status.Visibility = string.IsNullOrEmpty(Core.Status) ? Visibility.Collapsed : Visibility.Visible;

        // Runs before _updating is cleared, and the fps handler is attached only after its
        // SelectedIndex is set, so building the bar sends no setFrameRate.
        BuildExportBar(s);
        _updating = false;
    }

    /// <summary>
    /// Makes one filter chip. The active chip gets bold text and an outline. Clicking it switches
    /// the filter, drops all pins so only matching rows remain, and redraws.
    /// </summary>
    Button Filter(string key, string text, Microsoft.UI.Xaml.Media.Brush color)
    {
        var b = new Button
        {
            Content = new TextBlock
            {
                Text = text, Foreground = color,
                FontWeight = _filter == key ? FontWeights.SemiBold : FontWeights.Normal,
            },
            // The chosen filter is marked by outline, and only the chip you're on gets one.
            BorderBrush = _filter == key ? Ui.Res("TextFillColorSecondaryBrush") : null,
        };
        b.Click += (_, _) => { _filter = key; _pinned.Clear(); Refresh(); };
        return b;
    }

    void BuildExportBar(Snapshot s)
    {
        // Rebuilt from scratch each Refresh, and left empty and hidden without a result.
        _exportBar.Children.Clear();
        _exportBar.Visibility = s.HasResult ? Visibility.Visible : Visibility.Collapsed;
        if (!s.HasResult) return;

        _exportBar.Children.Add(Ui.At(Ui.Label(Core.T("fps"), 13, color: Ui.Dim), 0, 0));
        var fps = new ComboBox { MinWidth = 90 };
        foreach (var r in Ui.FrameRates) fps.Items.Add(Ui.RateText(r));
        // Maps the snapshot's rate to the index of the nearest entry in the rate list.
        fps.SelectedIndex = Ui.NearestRate(s.FrameRate);
        fps.SelectionChanged += (_, _) =>
        {
            if (_updating || fps.SelectedIndex < 0) return;
            Core.Command("setFrameRate", new { value = Ui.FrameRates[fps.SelectedIndex] });
            Core.Refresh();
        };
        _exportBar.Children.Add(Ui.At(fps, 1, 0));

        // The park option is offered only after the run is done.
        if (s.State == "done")
        {
            var park = Ui.Tip(new CheckBox { Content = Core.T("park_unsynced"), IsChecked = s.ParkUnsynced },
                Core.T("park_tip"));
            // Click sends the checkbox's new state, with null counted as unchecked.
            park.Click += (_, _) =>
            {
                Core.Command("setParkUnsynced", new { value = park.IsChecked == true });
                Core.Refresh();
            };
            _exportBar.Children.Add(Ui.At(park, 2, 0));
        }

        _exportBar.Children.Add(Ui.At(
            Ui.Button(Core.T("report_csv"), SaveReport, tip: Core.T("report_csv_tip")), 4, 0));
        _exportBar.Children.Add(Ui.At(new Border
        {
            Width = 1, Height = 28,
            Background = Ui.Res("DividerStrokeColorDefaultBrush"),
            Margin = new Thickness(6, 0, 6, 0),
        }, 5, 0));
        _exportBar.Children.Add(Ui.At(Ui.Label(
            Core.T("export_to"), 13, FontWeights.SemiBold), 6, 0));
        // Whichever format was exported last gets true as the third Button argument and the other
        // gets false. ReloadSettings after each export keeps this current.
        var lastIsPremiere = Core.Settings.LastExport == "premiere";
        _exportBar.Children.Add(Ui.At(Ui.Button(Core.T("export_premiere"),
            () => Export("premiere"), lastIsPremiere, Core.T("export_premiere_tip")), 7, 0));
        _exportBar.Children.Add(Ui.At(Ui.Button(Core.T("export_fcpxml"),
            () => Export("fcpxml"), !lastIsPremiere, Core.T("export_fcpxml_tip")), 8, 0));
    }

    void Export(string format)
    {
        // The extension ("xml" for Premiere, "fcpxml" otherwise) is sent as the format for the
        // name suggestion. A missing name falls back to "MultiSync." plus that extension.
        var sugg = Core.Command("suggestedExportName", new { format =
            format == "premiere" ? "xml" : "fcpxml" });
        var ext = format == "premiere" ? "xml" : "fcpxml";
        var name = sugg["name"]?.GetValue<string>() ?? "MultiSync." + ext;
        var fixedDir = Core.Command("exportFolder", null)["path"]?.GetValue<string>();
        // A non-empty fixed export folder from Core wins over the last folder remembered for
        // exports.
        string? initialDir = !string.IsNullOrEmpty(fixedDir)
            ? fixedDir
            : Core.LastFolder("export");
        var path = FileDialogs.Save(_w.Hwnd,
            Core.T(format == "premiere" ? "dlg_export_premiere" : "dlg_export_fcpxml"),
            name, ext, Core.T(format == "premiere" ? "filter_premiere" : "filter_fcpxml"),
            initialDir);
        // A null path means the dialog was cancelled, so nothing is remembered or written.
        if (path == null) return;
        Core.RememberFile("export", path);
        var res = Core.Command("exportTo", new { format, path });
        // Settings are reloaded before Refresh so the export bar highlights the format just used.
        Core.ReloadSettings();
        Refresh();
        // A missing openAfter counts as "none". The file is opened with the shell's default
        // handler only when Core reports it written.
        var openAfter = res["openAfter"]?.GetValue<string>() ?? "none";
        if (Core.Bool(res, "written") && openAfter != "none")
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                { FileName = path, UseShellExecute = true });
            }
            catch { /* the export itself succeeded; opening it is a bonus */ }
        }
    }

    void SaveReport()
    {
        // Same save flow as Export, but for the CSV table and its own remembered folder.
        var sugg = Core.Command("suggestedExportName", new { format = "csv" });
        var name = sugg["name"]?.GetValue<string>() ?? "MultiSync.csv";
        var path = FileDialogs.Save(_w.Hwnd, Core.T("dlg_save_report"),
            name, "csv", Core.T("filter_csv"), Core.LastFolder("report"));
        if (path == null) return;
        Core.RememberFile("report", path);
        var res = Core.Command("saveTable", new { path });
        var written = Core.Bool(res, "written");
        // On success the status reads "saved: <path>". On failure it shows only the message, and
        // StatusOk false draws it in the error color.
        Core.Status = Core.T(written ? "report_saved" : "report_failed") + (written ? ": " + path : "");
        Core.StatusOk = written;
        Refresh();
    }

    /// <summary>
    /// "group:B" becomes the d_group text with "B" as its argument. Known codes map to "d_" plus
    /// the code, and any other code is shown as is.
    /// </summary>
    static string DecisionText(Core c, string d) =>
        d.StartsWith("group:") ? c.T("d_group", d[6..])
        : new[] { "placed", "order", "conflict", "review", "notfound", "imported", "chosen", "manual", "bytime", "best", "single" }.Contains(d)
            ? c.T("d_" + d) : d;

    /// <summary>Pin a row the user has acted on, so the current filter keeps
    /// showing it.</summary>
    void Touch(Row r)
    {
        _pinned.Add(r.Index);
    }

    UIElement MakeRow(Row r)
    {
        // The candidate picker needs more than one candidate and a finished run. Moving needs a
        // position text.
        var showPicker = r.Candidates.Count > 1 && Core.Snap.State == "done";
        var editable = !string.IsNullOrEmpty(r.Position) && Core.Snap.State == "done";
        var open = _openRow == r.Index && editable;
        // Which candidate is currently in effect is found by comparing the row's position text to
        // each candidate, so inEffect is -1 when the position matches none of them, for example
        // after a nudge or a typed position.
        var inEffect = r.Candidates.IndexOf(r.Position);
        // Priority: the user's pending pick, then the candidate in effect, then AutoIndex clamped
        // to 0. For example, with no pick, inEffect -1 and AutoIndex -1, it is 0.
        var listening = _selection.TryGetValue(r.Index, out var sel)
            ? sel : inEffect is >= 0 ? inEffect : Math.Max(r.AutoIndex, 0);

        // Fixed widths for the decision and camera columns keep the text aligned across all cards.
        var line = Ui.Columns("Auto", "132", "78", "*", "Auto", "Auto", "Auto", "Auto", "Auto");
        line.Children.Add(Ui.At(new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            Width = 8, Height = 8, Fill = Ui.CategoryColor(r.Category),
            VerticalAlignment = VerticalAlignment.Center,
        }, 0,0));
        line.Children.Add(Ui.At(Ui.Label(DecisionText(Core, r.Decision), 12,
            color: Ui.CategoryColor(r.Category)), 1,0));
        line.Children.Add(Ui.At(Ui.Label(r.Camera, 13, FontWeights.SemiBold, Ui.Accent), 2,0));
        line.Children.Add(Ui.At(Ui.Label(r.FileName, 13), 3,0));
        // The precision label is dropped while the move panel is open, which frees the space for
        // the note.
        if (!string.IsNullOrEmpty(r.Precision) && !open)
            line.Children.Add(Ui.At(Ui.Label(Core.T("precision_is", r.Precision), 11, color: Ui.Dim), 4,0));
        if (!string.IsNullOrEmpty(r.Drift))
            line.Children.Add(Ui.At(Ui.Label(r.Drift, 11, color: Ui.Dim), 5,0));
        // The reason is shown inline when there is no position, or when the row is open.
        if (!string.IsNullOrEmpty(r.Note) && (string.IsNullOrEmpty(r.Position) || open))
        {
            var note = Ui.Label(r.Note, 11, color: Ui.Warn);
            note.MaxWidth = 400;
            line.Children.Add(Ui.At(note, 6,0));
        }
        if (showPicker)
        {
            var chips = Ui.Row(4);
            for (var i = 0; i < r.Candidates.Count; i++)
            {
                var isAuto = i == r.AutoIndex;
                // A chip is pending when it is picked but not in effect. The in-effect chip gets
                // the accent style, and a pending chip gets a 2-pixel accent outline.
                var isPending = i == listening && listening != inEffect;
                // Copied because a for loop's i is one variable shared by every closure. Without
                // the copy, each click would see the final value.
                var index = i;
                var content = Ui.Row(4, new TextBlock
                {
                    Text = $"{i + 1} · {r.Candidates[i]}", FontFamily = Ui.Mono,
                    FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                });
                if (isAuto) content.Children.Add(new TextBlock
                {
                    Text = Core.T("auto_mark"), FontSize = 10, Foreground = Ui.Dim,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                // Core.Playing holds "row:candidate". For example, "4:1" marks the second chip of
                // row 4 as playing.
                if (Core.Playing == $"{r.Index}:{i}") content.Children.Add(new TextBlock
                {
                    Text = "♪", FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                });
                var chip = Ui.Tip(new Button { Content = content, Padding = new Thickness(8, 3, 8, 4) },
                    Core.T("variant_tip"));
                if (i == inEffect)
                    chip.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
                else if (isPending)
                {
                    chip.BorderBrush = Ui.Accent;
                    chip.BorderThickness = new Thickness(2);
                }
                // Clicking a chip picks it and toggles its playback. It never changes which
                // candidate is in effect, because that takes Confirm.
                chip.Click += (_, _) =>
                {
                    Touch(r);
                    _selection[r.Index] = index;
                    if (Core.Playing == $"{r.Index}:{index}") Core.StopPlayback();
                    else Core.Play(r.Index, index);
                    Refresh();
                };
                chips.Children.Add(chip);
            }
            // Plays or stops the picked candidate, the same one Confirm would apply.
            var playing = Core.Playing == $"{r.Index}:{listening}";
            chips.Children.Add(Ui.IconButton(playing ? "\uE71A" : "\uE768", () =>
            {
                Touch(r);
                if (playing) Core.StopPlayback();
                else Core.Play(r.Index, listening);
                Refresh();
            }, Core.T("listen_tip")));
            // "Confirmed" shows only when the row is chosen and nothing different is pending.
            // Otherwise Confirm is offered, with true as its third argument only when a different
            // candidate is picked.
            if (r.Chosen && listening == inEffect)
                chips.Children.Add(Ui.Label(Core.T("confirmed"), 12, color: Ui.Ok));
            else
                chips.Children.Add(Ui.Button(Core.T("confirm"), () =>
                {
                    Touch(r);
                    Core.StopPlayback();
                    // Applies the picked candidate. Removing the pick lets the refreshed row
                    // follow the new in-effect candidate.
                    Core.Command("chooseCandidate", new { index = r.Index, value = listening });
                    _selection.Remove(r.Index);
                    Core.Refresh();
                }, listening != inEffect, Core.T(listening != inEffect ? "confirm_tip" : "confirm_auto_tip")));
            // Offered whenever the row has been edited, whichever candidate is selected.
            if (r.Edited)
                chips.Children.Add(Ui.Button(Core.T("auto_choice"), () =>
                {
                    Touch(r);
                    Core.StopPlayback();
                    // The auto choice is restored through the same undoMove command used by the
                    // move panel.
                    Core.Command("undoMove", new { index = r.Index });
                    _selection.Remove(r.Index);
                    Core.Refresh();
                }, false, Core.T("auto_tip")));
            line.Children.Add(Ui.At(chips, 7,0));
        }
        else
        {
            var pos = new TextBlock
            {
                Text = r.Position, FontFamily = Ui.Mono, FontSize = 13,
                Width = 116, TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
            };
            line.Children.Add(Ui.At(pos, 7,0));
        }
        if (editable)
            line.Children.Add(Ui.At(Ui.IconButton(open ? "\uE70E" : "\uE70D", () =>
            {
                Touch(r);
                // Clicking toggles this row. Opening it replaces any other open row.
                _openRow = _openRow == r.Index ? -1 : r.Index;
                Refresh();
            }, Core.T("move_tip")), 8,0));
        else
        {
            // Keep the columns aligned when there is no expander button.
            line.Children.Add(Ui.At(new Border { Width = 36 }, 8,0));
        }

        // Stacks the summary line and, when open, the move panel under it.
        var body = Ui.Column(4, line);

        if (open)
        {
            // Shifts by seconds. A frame step is 1/FrameRate, for example 0.04 s at 25 fps.
            void nudge(double sec)
            {
                Touch(r);
                Core.Command("nudgeClip", new { index = r.Index, value = sec });
                Core.Refresh();
            }
            var exact = Ui.Tip(new TextBox { Text = r.Position, FontFamily = Ui.Mono, Width = 140,
                TextAlignment = TextAlignment.Center }, Core.T("exact_tip"));
            exact.KeyDown += (_, e) =>
            {
                // Only Enter commits the typed text, which is sent unparsed for Core to accept or
                // reject.
                if (e.Key != Windows.System.VirtualKey.Enter) return;
                Touch(r);
                var res = Core.Command("setClipPosition", new { index = r.Index, text = exact.Text });
                if (!Core.Bool(res, "accepted")) exact.Text = r.Position;          // a typo never moves
                Core.Refresh();
            };
            var nudgeRow = Ui.Row(6,
                Ui.Label(Core.T("move"), 12, color: Ui.Dim),
                Ui.Button(Core.T("minus_second"), () => nudge(-1)),
                Ui.Button(Core.T("minus_frame"), () => nudge(-1 / Core.Snap.FrameRate)),
                exact,
                Ui.Button(Core.T("plus_frame"), () => nudge(1 / Core.Snap.FrameRate)),
                Ui.Button(Core.T("plus_second"), () => nudge(1)));
            // Undo appears here only without a picker, because picker rows already offer the auto
            // button, which sends the same command.
            if (r.Edited && !showPicker)
                nudgeRow.Children.Add(Ui.Button(Core.T("undo_move"), () =>
                {
                    Core.Command("undoMove", new { index = r.Index });
                    Core.Refresh();
                }, tip: Core.T("undo_tip")));
            nudgeRow.Children.Add(Ui.Label(Core.T("position_on_recorder"), 11, color: Ui.Dim));
            nudgeRow.Margin = new Thickness(18, 0, 0, 4);
            body.Children.Add(nudgeRow);
        }

        // Review rows get the warning color. The note becomes a card-wide tooltip only while the
        // row is closed, since an open row shows it inline.
        var card = Ui.Card(body, new Thickness(12, 6, 8, 6),
            r.Category == "review" ? Ui.Warn : null);
        // Whole-row tooltip with the reason while the row is closed.
        if (!string.IsNullOrEmpty(r.Note) && !open)
            Ui.Tip(card, r.Note);
        return card;
    }
}
