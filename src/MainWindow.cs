/*
 * Builds the window entirely in code and routes the Core's events to the pages. _shown records the
 * visible page, so event-driven refreshes touch only that page and a programmatic selection is not
 * handled twice. The top grid row stays empty until ShowUpdate puts a banner there. Handlers are
 * wired before the first Show, and closing ends licensing before the Core is disposed.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;

namespace MultiSyncStudio;

/// <summary>
/// The window: the five pages behind a navigation bar, the update banner above them, and the
/// Core's events turned into redraws, sounds and notifications.
/// </summary>
public sealed class MainWindow : Window
{
    // Page order is the one SelfTest and the pages use with Show.
    private static readonly string[] Labels = ["sources", "results", "settings", "licence", "help"];
    /// <summary>
    /// Indexed in Labels order: Show(3) opens the licence page and Show(1) the results page.
    /// </summary>
    private readonly IPage[] _pages;
    private readonly NavigationView _nav;
    private readonly Grid _root;
    private FrameworkElement? _banner;
    /// <summary>
    /// Stays -1 until the first Show, so RefreshShown does nothing before then.
    /// </summary>
    private int _shown = -1;
    /// <summary>
    /// Tracks whether the window is active. OnFinished only sends a notification while this is
    /// false.
    /// </summary>
    private bool _front = true;

    public Core Core { get; }
    public Sessions Sessions { get; }
    public IntPtr Hwnd => WinRT.Interop.WindowNative.GetWindowHandle(this);
    public XamlRoot? XamlRoot => Content?.XamlRoot;

    public MainWindow()
    {
        Title = "MultiSync Studio";
        Core = new Core(DispatcherQueue.GetForCurrentThread());
        Sessions = new Sessions(this);
        _pages = [new SourcesPage(this), new ResultsPage(this), new SettingsPage(this), new LicensePage(this), new HelpPage(this)];

        _nav = new NavigationView { IsSettingsVisible = false, IsBackButtonVisible = NavigationViewBackButtonVisible.Collapsed };
        // Items are created without text, so Relabel alone can set and later reset their labels.
        foreach (var _ in Labels) _nav.MenuItems.Add(new NavigationViewItem());
        Relabel();
        _nav.SelectionChanged += (_, e) =>
        {
            // An item that is not found gives -1, which Show ignores.
            var index = _nav.MenuItems.IndexOf(e.SelectedItem);
            if (index != _shown) Show(index);
        };
        // Row 0 holds the update banner when there is one.
        _root = new Grid();
        // Auto height collapses this row to nothing when no banner is present, and the star row
        // takes the rest.
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _root.Children.Add(_nav.At(0, 1));
        Content = _root;

        Core.Changed += RefreshShown;
        Core.ProgressChanged += RefreshShown;
        // Relabel runs before the refresh, so the navigation bar and the page switch language
        // together.
        Core.TextsChanged += () => { Relabel(); RefreshShown(); };
        Core.LicenseChanged += () => _pages[3].Refresh();
        Core.LicenseNeeded += () => Show(3);
        Core.Finished += OnFinished;
        Activated += (_, e) => _front = e.WindowActivationState != WindowActivationState.Deactivated;
        Closed += (_, _) =>
        {
            // Licensing.End receives the Core, so it runs before the Core is disposed.
            Licensing.End(Core);
            Core.Dispose();
        };
        Show(0);

        try { AppNotificationManager.Default.Register(); }
        catch { /* without notifications the sound and the page still tell */ }
        Licensing.Start(this, Core, () => Core.Snap.Busy || Core.Snap.Devices.Count > 0);
        // The task is discarded and not awaited, so the constructor does not wait for the update
        // check.
        _ = Updates.Check(Core, manual: false, found: ShowUpdate);
        if (SelfTest.Requested(out var cam, out var rec, out var outDir)) SelfTest.Run(this, cam, rec, outDir);
    }

    public void Show(int index)
    {
        if (index < 0 || index >= _pages.Length) return;
        // Set first, so the selection change below does not show the page a second time.
        _shown = index;
        _nav.SelectedItem = _nav.MenuItems[index];
        _nav.Content = _pages[index].Root;
        _pages[index].Refresh();
    }

    public void ShowUpdate(UpdateInfo update)
    {
        // Removes any earlier banner, so at most one is shown.
        if (_banner != null) _root.Children.Remove(_banner);
        _banner = Updates.Banner(this, update, () =>
        {
            // Reads the field when the banner is dismissed, which is the banner added just below.
            _root.Children.Remove(_banner);
            _banner = null;
        });
        _root.Children.Add(_banner);
    }

    private void RefreshShown()
    {
        if (_shown >= 0) _pages[_shown].Refresh();
    }

    private void Relabel()
    {
        for (int i = 0; i < Labels.Length; i++)
            ((NavigationViewItem)_nav.MenuItems[i]).Content = Core.T(Labels[i]);
    }

    private void OnFinished(bool ok, string text)
    {
        if (Core.Settings.SoundOnFinish) Player.Chime(ok);
        if (Core.Settings.NotifyOnFinish && !_front)
        {
            try { AppNotificationManager.Default.Show(new AppNotificationBuilder().AddText(Title).AddText(text).BuildNotification()); }
            catch { /* notifications may be off for this app */ }
        }
        // Only a successful finish switches to the results page. A failure leaves the current page
        // shown.
        if (ok) Show(1);
    }
}
