/*
 * Builds WinUI elements with one shared look: brushes come either from fixed RGB values or from
 * application resource lookups, and factory methods return configured TextBlocks, Buttons,
 * Borders, StackPanels and Grids. The extension methods At, With and Tip return the element they
 * were given, so they chain inside factory argument lists, for example a Label placed into a
 * Columns grid with At. It also maps category strings to status brushes and snaps frame rates to a
 * fixed table for display.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace MultiSyncStudio;

/// <summary>Shared WinUI helpers: palette, control factories.</summary>
public static class Ui
{
    public static readonly Microsoft.UI.Xaml.Media.FontFamily Mono = new("Consolas");

    /// <summary>
    /// Looks the key up in the running application's resources, so it works only once
    /// Application.Current exists, and a value that isn't a Brush throws InvalidCastException at
    /// the cast.
    /// </summary>
    public static Microsoft.UI.Xaml.Media.Brush Res(string key) =>
        (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources[key];
    public static Microsoft.UI.Xaml.Media.Brush Solid(byte r, byte g, byte b) =>
        new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, r, g, b));

    // Status palette (#6CCB5F / #F7A23B / #FF99A4).
    public static Microsoft.UI.Xaml.Media.Brush Ok => Solid(108, 203, 95);
    /// <summary>
    /// Like Ok, these build a new opaque SolidColorBrush on every read, so two reads never return
    /// the same instance; Accent, Dim and Text below repeat their resource lookup on every read.
    /// </summary>
    public static Microsoft.UI.Xaml.Media.Brush Warn => Solid(247, 162, 59);
    public static Microsoft.UI.Xaml.Media.Brush Error => Solid(255, 153, 164);
    public static Microsoft.UI.Xaml.Media.Brush Accent => Res("AccentTextFillColorPrimaryBrush");
    public static Microsoft.UI.Xaml.Media.Brush Dim => Res("TextFillColorSecondaryBrush");
    public static Microsoft.UI.Xaml.Media.Brush Text => Res("TextFillColorPrimaryBrush");

    /// <summary>
    /// A null weight or color leaves the TextBlock default, and every label is vertically centred.
    /// </summary>
    public static TextBlock Label(string text, double size = 14, Windows.UI.Text.FontWeight? weight = null,
        Microsoft.UI.Xaml.Media.Brush? color = null, bool wrap = false, bool italic = false)
    {
        var t = new TextBlock
        {
            Text = text, FontSize = size, VerticalAlignment = VerticalAlignment.Center,
        };
        if (weight is { } w) t.FontWeight = w;
        if (color is not null) t.Foreground = color;
        if (italic) t.FontStyle = Windows.UI.Text.FontStyle.Italic;
        t.TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
        // Ellipsis trimming applies only to single-line labels, because wrapped text grows instead
        // of being cut.
        if (!wrap) t.TextTrimming = TextTrimming.CharacterEllipsis;
        return t;
    }

    public static TextBlock Title(string text) => Label(text, 26, Microsoft.UI.Text.FontWeights.SemiBold);

    public static TextBlock Hint(string text) => Label(text, 12, color: Dim, wrap: true);

    /// <summary>
    /// Accent buttons take the AccentButtonStyle resource; the click handler calls Player.Click
    /// before the supplied action, and a tooltip is set only for non-empty tip text.
    /// </summary>
    public static Button Button(string text, Action click, bool accent = false, string? tip = null)
    {
        var b = new Button { Content = text };
        if (accent) b.Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"];
        b.Click += (_, _) => { Player.Click(); click(); };
        if (!string.IsNullOrEmpty(tip)) ToolTipService.SetToolTip(b, tip);
        return b;
    }

    public static Button IconButton(string glyph, Action click, string? tip = null)
    {
        var b = new Button
        {
            Content = new FontIcon { Glyph = glyph, FontSize = 14 },
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 6, 8, 6),
        };
        b.Click += (_, _) => { Player.Click(); click(); };
        if (!string.IsNullOrEmpty(tip)) ToolTipService.SetToolTip(b, tip);
        return b;
    }

    /// <summary>
    /// Padding defaults to 16 left and right and 12 top and bottom; a null border brush falls back
    /// to the card stroke resource.
    /// </summary>
    public static Border Card(UIElement child, Thickness? padding = null, Microsoft.UI.Xaml.Media.Brush? border = null)
        => new()
        {
            Child = child,
            Background = Res("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = border ?? Res("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = padding ?? new Thickness(16, 12, 16, 12),
        };

    /// <summary>
    /// Spacing comes first, so children must follow it positionally, as in Row(10, a, b); they are
    /// added in argument order.
    /// </summary>
    public static StackPanel Row(double spacing = 8, params UIElement[] children)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        foreach (var c in children) p.Children.Add(c);
        return p;
    }

    public static StackPanel Column(double spacing = 8, params UIElement[] children)
    {
        var p = new StackPanel { Orientation = Orientation.Vertical, Spacing = spacing };
        foreach (var c in children) p.Children.Add(c);
        return p;
    }

    /// <summary>
    /// Each width string makes one column: "*" is one star share, "Auto" sizes to content, anything
    /// else is parsed as pixels in the current culture, so Columns("Auto", "*", "120") gives auto,
    /// fill and 120px, and a non-numeric string throws FormatException.
    /// </summary>
    public static Grid Columns(params string[] widths)
    {
        var g = new Grid { ColumnSpacing = 10 };
        foreach (var w in widths)
            g.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = w == "*" ? new GridLength(1, GridUnitType.Star)
                      : w == "Auto" ? GridLength.Auto
                      : new GridLength(double.Parse(w)),
            });
        return g;
    }

    /// <summary>
    /// Sets the Grid column and row attached values and returns the element for chaining; they take
    /// effect only once the element sits in a Grid.
    /// </summary>
    public static T At<T>(this T e, int column, int row = 0) where T : FrameworkElement
    {
        Grid.SetColumn(e, column);
        Grid.SetRow(e, row);
        return e;
    }

    public static T With<T>(this T e, Action<T> set) where T : FrameworkElement { set(e); return e; }
    public static T Tip<T>(this T e, string tip) where T : FrameworkElement
    {
        if (!string.IsNullOrEmpty(tip)) ToolTipService.SetToolTip(e, tip);
        return e;
    }

    /// <summary>
    /// Unknown categories, null included, fall to the discard arm and get the accent brush.
    /// </summary>
    public static Microsoft.UI.Xaml.Media.Brush CategoryColor(string c) => c switch
    {
        "ok" => Ok,
        "review" => Warn,
        "none" => Error,
        _ => Accent,
    };

    public static readonly double[] FrameRates =
        { 23.976, 24, 25, 29.97, 30, 50, 59.94, 60 };

    /// <summary>
    /// Returns an index into FrameRates, not a rate, and strict &lt; keeps the earlier entry on a
    /// tie; 29.5 gives index 3 (29.97, 0.47 away) over 30 (0.5 away). NaN or infinite input never
    /// beats double.MaxValue, leaving the starting index 2, which is 25.
    /// </summary>
    public static int NearestRate(double fps)
    {
        int best = 2;
        double d = double.MaxValue;
        for (int i = 0; i < FrameRates.Length; i++)
            if (Math.Abs(FrameRates[i] - fps) < d) { d = Math.Abs(FrameRates[i] - fps); best = i; }
        return best;
    }

    /// <summary>
    /// Whole values print without decimals, 24 as "24"; others keep up to three decimals in
    /// invariant culture, so 23.976 stays "23.976".
    /// </summary>
    public static string RateText(double r) => r == Math.Round(r) ? ((int)r).ToString()
        : r.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}
