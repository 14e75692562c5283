/*
 * Runs an update check as a round trip through the Core: the Core supplies the request, the HTTP
 * fetch happens here, and the status and body go back to the Core, which decides whether a release
 * is available and what message to show. A found release reaches the caller as an UpdateInfo,
 * which Banner turns into a strip with notes, download and dismiss buttons. One HttpClient with a
 * 15-second timeout is shared by every check.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace MultiSyncStudio;

public record UpdateInfo(string Version, string Url, string Notes);

public static class Updates
{
    private static readonly System.Net.Http.HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    /// <summary>Asks the Core for the update request, fetches it and lets the
    /// Core judge the response; reports a newer release through
    /// <paramref name="found"/> and returns the Core's message.</summary>
    public static async Task<string> Check(Core core, bool manual, Action<UpdateInfo> found)
    {
        var request = core.Command("updateRequest", null);
        // Automatic checks stop unless enabled is exactly true; manual checks skip this gate, and
        // both return an empty message when there is no url.
        if (!manual && request["enabled"]?.GetValue<bool>() != true) return "";
        string? url = request["url"]?.GetValue<string>();
        if (url is null) return "";
        // If the request throws, a timeout included, status stays 0 and body stays empty, and the
        // Core still gets an updateResponse.
        int status = 0; string body = "";
        try
        {
            using var msg = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
            // TryAddWithoutValidation keeps the header even if the version text breaks
            // product-token rules.
            msg.Headers.TryAddWithoutValidation("User-Agent",
                "MultiSyncStudio/" + request["current"]?.GetValue<string>());
            msg.Headers.CacheControl = new() { NoCache = true };
            using var resp = await Http.SendAsync(msg);
            status = (int)resp.StatusCode;
            // Non-success status codes don't throw here; the status and body go to the Core as
            // they are.
            body = await resp.Content.ReadAsStringAsync();
        }
        catch { /* transport failure -> not available */ }
        var result = core.Command("updateResponse", new { status, body });
        // An available result must carry version and url, while notes may be absent and becomes an
        // empty string.
        if (result["available"]?.GetValue<bool>() == true)
            found(new UpdateInfo(result["version"]!.GetValue<string>(),
                result["url"]!.GetValue<string>(), result["notes"]?.GetValue<string>() ?? ""));
        return result["message"]?.GetValue<string>() ?? "";
    }

    /// <summary>Small notification banner docked at the top of the window.</summary>
    public static FrameworkElement Banner(MainWindow w, UpdateInfo u, Action close)
    {
        var core = w.Core;
        var row = Ui.Row(10,
            new FontIcon { Glyph = "\uE896", FontSize = 16,
                Foreground = Ui.Solid(10, 132, 255) },
            Ui.Label(core.T("upd_available", u.Version), 13, Microsoft.UI.Text.FontWeights.SemiBold));
        async Task Show()
        {
            try
            {
                var dialog = new ContentDialog
                {
                    XamlRoot = w.XamlRoot,
                    Title = core.T("upd_available", u.Version),
                    Content = new ScrollViewer
                    {
                        MaxHeight = 360,
                        Content = new TextBlock { Text = u.Notes, TextWrapping = TextWrapping.Wrap,
                            IsTextSelectionEnabled = true },
                    },
                    CloseButtonText = core.T("ok"),
                    RequestedTheme = ElementTheme.Dark,
                };
                await dialog.ShowAsync();
            }
            catch { /* a second dialog may already be open */ }
        }
        // The notes button appears only when there are notes, and the dialog task is discarded
        // rather than awaited.
        if (u.Notes.Length > 0) row.Children.Add(Ui.Button(core.T("upd_notes"), () => _ = Show()));
        row.Children.Add(Ui.Button(core.T("upd_download"), () =>
        {
            // Opens the release URL with its shell handler, and launch failures are ignored.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                { FileName = u.Url, UseShellExecute = true }); }
            catch { }
        }, accent: true));
        // Later only calls close, so removing the banner is up to the caller.
        row.Children.Add(Ui.Button(core.T("upd_later"), close));
        row.VerticalAlignment = VerticalAlignment.Center;
        return new Border
        {
            Child = row,
            Padding = new Thickness(16, 8, 16, 8),
            Background = Ui.Solid(44, 44, 46),
            BorderBrush = Ui.Solid(58, 58, 60),
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
    }
}
