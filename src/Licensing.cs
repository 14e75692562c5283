/*
 * Sends licence requests over HTTP, while Core builds each request and interprets each response.
 * Call asks Core for a URL and body, posts them, then passes the status and text back to Core and
 * notifies it. A network failure reaches Core as status 0 with empty text. Run and Heartbeat build
 * on Call. Start stores the window and the in-use check, refreshes the licence, sends a heartbeat
 * and repeats it every three minutes. End posts a closing request and waits at most two seconds.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace MultiSyncStudio;

/// Лицензионный клиент: ядро готовит запросы и разбирает ответы,
/// здесь — только исполнитель HTTP-запроса.
public static class Licensing
{
    /// <summary>
    /// One client shared by all requests. A timeout after 20 seconds surfaces as an exception that
    /// Call catches.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// _window supplies the XamlRoot for the dialog and stays null until Start. _alert stops a
    /// timer heartbeat from opening a second dialog while one is shown.
    /// </summary>
    static MainWindow? _window;
    static bool _alert;

    /// Состояние из кэша, без сети — для первой отрисовки.
    public static LicenseInfo Load(Core core) =>
        JsonSerializer.Deserialize<LicenseInfo>(core.Command("license")!, Json) ?? new LicenseInfo();

    /// Один запрос к серверу: ядро собирает запрос, здесь он отправляется, ядро разбирает ответ.
    public static async Task<JsonNode> Call(Core core, string action, object args)
    {
        var prep = core.Command("licenseRequest", args)!;
        // An error from Core becomes the message without touching the network. Run then returns
        // it, because "done" is absent.
        if (prep["error"] is { } e)
            return new JsonObject { ["message"] = e.GetValue<string>() };
        var url = prep["url"]?.GetValue<string>();
        var body = prep["body"]?.GetValue<string>();
        if (url is null || body is null)
            return new JsonObject { ["message"] = "?" };

        // These keep 0 and "" when the post throws, which is how Core sees an offline attempt.
        var status = 0;
        var text = "";
        try
        {
            using var resp = await Http.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json"));
            status = (int)resp.StatusCode;
            text = await resp.Content.ReadAsStringAsync();
        }
        catch { /* оффлайн — ядро получит пустой ответ */ }

        var result = core.Command("licenseResponse", new { action, status, body = text })!;
        // Runs after every response, including failed and offline ones.
        core.NotifyLicense();
        return result;
    }

    /// Действие с лицензией; в случае ошибки — текст для пользователя (перевод уже тут).
    public static async Task<string?> Run(Core core, string action, string key = "")
    {
        var r = await Call(core, action, new { action, key });
        // Success only when "done" is true. Otherwise the message is returned, or "?" when there
        // is none; for example {"done":false} yields "?".
        return r["done"]?.GetValue<bool>() == true ? null : r["message"]?.GetValue<string>() ?? "?";
    }

    /// Проверка сессии; при конфликте или предупреждении — диалог.
    public static async Task Heartbeat(Core core)
    {
        // Only a licensed state is pinged, and never while a dialog is still open.
        if (_alert || Load(core).State != "licensed")
            return;
        var r = await Call(core, "ping", new { action = "ping", inUse = _inUse() });
        if (r["message"]?.GetValue<string>() is not { } m)
            return;
        var conflict = r["conflict"]?.GetValue<bool>() == true; // другое устройство заняло сессию
        // Without a conflict or warning flag, the message is not shown.
        if (!conflict && r["warning"]?.GetValue<bool>() != true)
            return;
        // A kicked session gets no takeover button, only the quit button.
        var kicked = r["kicked"]?.GetValue<bool>() ?? false;

        _alert = true;
        var choice = ContentDialogResult.None;
        try
        {
            if (_window?.XamlRoot is { } root)
            {
                var dlg = new ContentDialog
                {
                    XamlRoot = root, Title = core.T("lic_conflict_title"),
                    Content = new TextBlock { Text = m, TextWrapping = TextWrapping.Wrap, MaxWidth = 520 },
                    CloseButtonText = core.T(conflict ? "lic_conflict_quit" : "ok"),
                    RequestedTheme = ElementTheme.Dark,
                };
                if (conflict && !kicked)
                    dlg.PrimaryButtonText = core.T("lic_takeover");
                choice = await dlg.ShowAsync();
            }
        }
        catch { /* окна уже нет — модального согласия быть не может */ }
        // Reset after the dialog closes or after ShowAsync throws, so later heartbeats can alert
        // again.
        _alert = false;

        // A takeover is sent only when the user picks the primary button. The app keeps running
        // only if the server returns done. Any other conflict outcome, including a failed takeover
        // or a closed dialog, exits the app, while a warning alone just returns.
        if (conflict && choice == ContentDialogResult.Primary &&
            (await Call(core, "takeover", new { action = "takeover" }))["done"]?.GetValue<bool>() == true)
            return; // сессия перенесена на это устройство
        if (conflict)
            Microsoft.UI.Xaml.Application.Current.Exit();
    }

    /// При закрытии — завершить сессию на сервере.
    public static void End(Core core)
    {
        try
        {
            if (Load(core).State != "licensed")
                return;
            var prep = core.Command("licenseRequest", new { action = "end" })!;
            if (prep["url"]?.GetValue<string>() is not { } url || prep["body"]?.GetValue<string>() is not { } body)
                return;
            // Bounds the shutdown delay to two seconds. The response is never read.
            Task.Run(() => Http.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json"))).Wait(2000);
        }
        catch { /* не задерживаем закрытие */ }
    }

    /// <summary>
    /// Reports in use until Start replaces it with the caller's check.
    /// </summary>
    static Func<bool> _inUse = () => true;

    public static async void Start(MainWindow w, Core core, Func<bool> inUse)
    {
        _window = w;
        _inUse = inUse;
        var cached = Load(core);
        // With no licence, Start requests a trial. Licensed and updatesExpired states re-run
        // activation with an empty key. A trial state sends nothing here.
        if (cached.State == "none")
            await Run(core, "trial");
        else if (cached.State is "licensed" or "updatesExpired")
            await Run(core, "activate");
        await Heartbeat(core);
        var timer = new Microsoft.UI.Xaml.DispatcherTimer { Interval = TimeSpan.FromMinutes(3) };
        timer.Tick += async (_, _) => await Heartbeat(core);
        timer.Start();
    }
}
