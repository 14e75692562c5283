/*
 * Shows the licence screen from cached licence info and runs licence actions through Licensing.
 * Refresh rebuilds the whole body on every call. Because it creates a new key box each time, typed
 * text and focus survive only through _keyText and the focus check. Do marks the page busy,
 * redraws, awaits Licensing.Run, stores the outcome message and redraws again. After a successful
 * activation it also sends a heartbeat.
 */
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace MultiSyncStudio;

/// Licence: состояние, ключ, действия.
public sealed class LicensePage : IPage
{
    readonly MainWindow _w;
    readonly ScrollViewer _root = new();
    readonly StackPanel _body = new() { Spacing = 12, Padding = new Thickness(24, 20, 24, 24), MaxWidth = 820, HorizontalAlignment = HorizontalAlignment.Left };

    /// <summary>
    /// Replaced on every Refresh, so _keyText holds the typed text between rebuilds and is copied
    /// into each new box.
    /// </summary>
    TextBox _key = new();
    string _keyText = "";
    /// <summary>
    /// While _busy is set, the action buttons are disabled and a progress row replaces the message.
    /// _message and _messageOk hold the last outcome and its colour.
    /// </summary>
    bool _busy;
    string _message = "";
    bool _messageOk = true;

    Core Core => _w.Core;
    public FrameworkElement Root => _root;

    public LicensePage(MainWindow w)
    {
        _w = w;
        _root.Content = _body;
    }

    public void Refresh()
    {
        var info = Licensing.Load(Core);
        // Фокус поля ключа — до перерисовки, пока поле ещё в дереве.
        var hadFocus = _key.FocusState != FocusState.Unfocused;
        _key = new TextBox { PlaceholderText = "MSS-XXXXX-XXXXX-XXXXX-XXXXX", Width = 380, FontFamily = Ui.Mono, Text = _keyText };
        _key.TextChanged += (_, _) => _keyText = _key.Text;
        _key.KeyDown += (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Enter)
                Do("activate", _key.Text);
        };
        // The new box can take focus only after it is loaded into the tree. The caret moves to the
        // end so typing continues where it stopped.
        if (hadFocus)
            _key.Loaded += (_, _) =>
            {
                _key.Focus(FocusState.Programmatic);
                _key.SelectionStart = _key.Text.Length;
            };

        _body.Children.Clear();
        _body.Children.Add(Ui.Title(Core.T("licence")));

        // Состояние — цветной кружок и фраза из ядра (тексты уже нужного языка).
        var stateText = info.State == "trial" ? Core.T("lic_state_trial", info.DaysLeft) : Core.T("lic_state_" + info.State);
        // The dot is green when info.Allowed is true and uses the warning colour otherwise.
        var state = Ui.Column(8,
            Ui.Row(10, new Ellipse { Width = 10, Height = 10, Fill = info.Allowed ? Ui.Ok : Ui.Warn, VerticalAlignment = VerticalAlignment.Center },
                Ui.Label(stateText, 15, FontWeights.SemiBold)));
        if (info.State is "licensed" or "updatesExpired")
        {
            if (info.Key != "")
                state.Children.Add(Ui.With(Ui.Label(info.Key, 13, color: Ui.Dim), t => t.FontFamily = Ui.Mono));
            if (info.Name != "")
                state.Children.Add(Ui.Label(Core.T("lic_owner", info.Name), 13, color: Ui.Dim));
            // A value of 0 adds no line. A date more than 50 years ahead (50 × 365 × 24 × 3600 =
            // 1,576,800,000 seconds past now) reads as free updates instead of a date.
            if (info.UpdatesUntil > 0)
                state.Children.Add(Ui.Label(info.UpdatesUntil > DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 50L * 365 * 24 * 3600
                    ? Core.T("lic_updates_free") : Core.T("lic_updates_until", Date(info.UpdatesUntil)), 13, color: Ui.Dim));
        }

        if (info.State == "none")
            state.Children.Add(Ui.Row(10,
                Ui.With(Ui.Button(Core.T("lic_start_trial"), () => Do("trial"), accent: true), b => b.IsEnabled = !_busy),
                Ui.Hint(Core.T("lic_trial_note"))));
        _body.Children.Add(Ui.Card(state));
        // Every state other than licensed, including none, trial and updatesExpired, gets key
        // entry and a buy button. Launch errors for the buy link are swallowed. Only licensed gets
        // deactivate.
        if (info.State != "licensed")
            _body.Children.Add(Ui.Card(Ui.Column(10,
                Ui.Label(Core.T("lic_key"), 13, FontWeights.SemiBold),
                Ui.Row(8, _key, Ui.With(Ui.Button(Core.T("lic_activate"), () => Do("activate", _key.Text), accent: true),
                    b => b.IsEnabled = !_busy)),
                Ui.Button(Core.T("lic_buy"), () => { try { Windows.System.Launcher.LaunchUriAsync(new Uri(info.BuyUrl)); } catch { } }))));
        else
            _body.Children.Add(Ui.Card(Ui.Column(8,
                Ui.With(Ui.Button(Core.T("lic_deactivate"), () => Do("deactivate")), b => b.IsEnabled = !_busy),
                Ui.Hint(Core.T("lic_deactivate_note")))));

        // The progress row takes precedence over the message, and Do clears the message before the
        // request.
        if (_busy)
            _body.Children.Add(Ui.Row(8, new ProgressRing { IsActive = true, Width = 16, Height = 16 }, Ui.Label(Core.T("lic_working"), 13, color: Ui.Dim)));
        else if (_message != "")
            _body.Children.Add(Ui.Label(_message, 13, color: _messageOk ? Ui.Ok : Ui.Error, wrap: true));
    }

    async void Do(string action, string key = "")
    {
        // Re-entry while a request is running is ignored. An activation with a blank key, for
        // example "  ", which trims to "", returns without any request.
        if (_busy || (action == "activate" && key.Trim() == ""))
            return;
        _busy = true;
        _message = "";
        // This first redraw shows the disabled buttons and the progress row before the network
        // wait starts.
        Refresh();
        var error = await Licensing.Run(Core, action, key);
        _busy = false;
        _messageOk = error is null;
        // Run returns null on success, so the success text is chosen by action. Any action other
        // than trial or activate gets the deactivated text.
        _message = error ?? Core.T(action == "trial" ? "lic_trial_started" : action == "activate" ? "lic_activated" : "lic_deactivated");
        // The key is cleared before the redraw so the rebuilt box starts empty after a successful
        // activation.
        if (error is null && action == "activate")
            _keyText = "";
        Refresh();
        if (error is null && action == "activate")
            await Licensing.Heartbeat(Core); // стартовое согласие после свежей активации
    }

    /// <summary>
    /// Turns Unix seconds into a local long date. It uses Russian formatting when the language
    /// setting is "ru" and British English otherwise.
    /// </summary>
    string Date(long t)
    {
        var d = DateTimeOffset.FromUnixTimeSeconds(t).LocalDateTime;
        return d.ToString("D", new CultureInfo(Core.Settings.Language == "ru" ? "ru-RU" : "en-GB"));
    }
}
