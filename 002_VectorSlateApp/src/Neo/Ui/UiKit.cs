/*
 * Builds Avalonia controls in code for a compact toolbar-style UI: Material icons, icon-with-label
 * content, icon and text buttons, separators, styled text, primary and ghost buttons, list rows
 * and a sideways scroller. The look is left to the style classes the helpers attach ("tool",
 * "primary", "ghost", "row", "mute") and to the "Line" resource, so it comes from whatever styles
 * and resources are in scope. The button factories wire Click to a parameterless callback and
 * discard the event arguments. Each helper returns a new control and keeps no shared state.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Neo.Ui;

/// <summary>
/// Icon + compact control helpers for the Neo UI.
/// </summary>
public static class UiKit
{
    /// <summary>
    /// Width and height both take size, so the icon stays square; 18 is the default toolbar size.
    /// </summary>
    public static MaterialIcon Icon(MaterialIconKind kind, double size = 18) =>
        new() { Kind = kind, Width = size, Height = size };

    /// <summary>
    /// Returns the icon alone when there is no text, otherwise a centred panel of icon then text;
    /// vertical stacks the text under the icon with tighter spacing (2 vs 7) and smaller type (11
    /// vs 13).
    /// </summary>
    public static Control IconLabel(MaterialIconKind kind, string label, double size = 18, bool vertical = false)
    {
        // A null or empty label, including the null that Tool and Toggle pass through by default,
        // yields the bare icon rather than a panel with an empty TextBlock.
        if (string.IsNullOrEmpty(label)) return Icon(kind, size);
        var sp = new StackPanel
        {
            Orientation = vertical ? Orientation.Vertical : Orientation.Horizontal,
            Spacing = vertical ? 2 : 7,
        };
        sp.HorizontalAlignment = HorizontalAlignment.Center;
        sp.Children.Add(Icon(kind, size));
        var t = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, FontSize = vertical ? 11 : 13 };
        if (vertical) t.HorizontalAlignment = HorizontalAlignment.Center;
        sp.Children.Add(t);
        return sp;
    }

    /// <summary>
    /// The tip serves as both tooltip and accessible name; vertical layouts get a 20-unit icon
    /// instead of 18, with the label beneath it.
    /// </summary>
    public static Button Tool(MaterialIconKind kind, string tip, Action onClick, string? label = null, bool vertical = false)
    {
        var b = new Button { Content = IconLabel(kind, label!, vertical ? 20 : 18, vertical) };
        b.Classes.Add("tool");
        ToolTip.SetTip(b, tip);
        AutomationProperties.SetName(b, tip);
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// Same wiring as Tool, but as a ToggleButton with the default icon size and a horizontal
    /// layout.
    /// </summary>
    public static ToggleButton Toggle(MaterialIconKind kind, string tip, Action onClick, string? label = null)
    {
        var b = new ToggleButton { Content = IconLabel(kind, label!) };
        b.Classes.Add("tool");
        ToolTip.SetTip(b, tip);
        AutomationProperties.SetName(b, tip);
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// Text-only tool button; a null weight means normal weight.
    /// </summary>
    public static Button TextTool(string text, string tip, Action onClick, double fontSize = 13, FontWeight? weight = null)
    {
        var b = new Button { Content = new TextBlock { Text = text, FontSize = fontSize, FontWeight = weight ?? FontWeight.Normal } };
        b.Classes.Add("tool");
        ToolTip.SetTip(b, tip);
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>A thin vertical separator in the theme's line colour.</summary>
    public static Control VSep()
    {
        var sep = new Border { Width = 1, Height = 24, Margin = new Thickness(6, 0), VerticalAlignment = VerticalAlignment.Center };
        // Binding to the resource observable instead of reading the value once lets the separator
        // recolour whenever the Line resource changes, such as on a theme switch.
        sep.Bind(Border.BackgroundProperty, sep.GetResourceObservable("Line"));
        return sep;
    }

    public static TextBlock Text(string text, string? cls = null, double? size = null, TextWrapping wrap = TextWrapping.NoWrap)
    {
        var t = new TextBlock { Text = text, TextWrapping = wrap, VerticalAlignment = VerticalAlignment.Center };
        // cls may hold several space-separated class names; repeated spaces produce no empty
        // entries.
        if (cls != null) foreach (var c in cls.Split(' ', StringSplitOptions.RemoveEmptyEntries)) t.Classes.Add(c);
        if (size.HasValue) t.FontSize = size.Value;
        return t;
    }
    public static Button Primary(string text, Action onClick)
    {
        var b = new Button { Content = text };
        b.Classes.Add("primary");
        b.Click += (_, _) => onClick();
        return b;
    }
    public static Button Ghost(string text, Action onClick)
    {
        var b = new Button { Content = text };
        b.Classes.Add("ghost");
        b.Click += (_, _) => onClick();
        return b;
    }
    /// <summary>A full-width sidebar/result row: icon · title + subtitle.</summary>
    public static Button Row(MaterialIconKind kind, string title, string subtitle, Action onClick)
    {
        // The Auto column sizes to the icon and the star column gives the text the remaining
        // width, so a long title trims with an ellipsis instead of widening the row.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var icon = Icon(kind, 20);
        icon.Margin = new Thickness(0, 0, 12, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(icon);
        var sp = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        sp.Children.Add(new TextBlock { Text = title, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis });
        // Without a subtitle only the title is stacked, so the row stays single-line.
        if (!string.IsNullOrEmpty(subtitle))
        {
            var sub = new TextBlock { Text = subtitle, FontSize = 11.5 };
            sub.Classes.Add("mute");
            // Long path-like subtitles are trimmed by path segment instead of by character.
            sub.TextTrimming = TextTrimming.PathSegmentEllipsis;
            sp.Children.Add(sub);
        }
        Grid.SetColumn(sp, 1);
        g.Children.Add(sp);
        var b = new Button { Content = g };
        b.Classes.Add("row");
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>A horizontal-only scroller; a plain vertical mouse wheel scrolls it sideways.</summary>
    public static ScrollViewer HScroll(Control content)
    {
        var sv = new ScrollViewer
        {
            Content = content,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // Turns a purely vertical wheel step into horizontal movement of 60 units per unit of
        // delta: wheel down (Delta.Y = -1) moves 60 to the right, and wheel up moves left but
        // never below offset 0.
        sv.PointerWheelChanged += (_, e) =>
        {
            // Events that already carry horizontal delta keep the default scrolling.
            if (e.Delta.X != 0) return;
            sv.Offset = new Vector(Math.Max(0, sv.Offset.X - e.Delta.Y * 60), 0);
            // Marking the event handled stops it from bubbling on to outer scrollers.
            e.Handled = true;
        };
        return sv;
    }
}
