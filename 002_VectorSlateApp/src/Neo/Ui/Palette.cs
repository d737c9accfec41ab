using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace Neo.Ui;

/// <summary>
/// A UI colour set. Apply puts each colour into the application resources as a brush under its
/// property name ("Bg0", "Accent", ...), where the views bind to it dynamically.
/// </summary>
public sealed class Palette
{
    public string Name { get; init; } = "";
    public Color Bg0 { get; init; }
    public Color Bg1 { get; init; }
    public Color Bg2 { get; init; }
    public Color Bg3 { get; init; }
    public Color Line { get; init; }
    public Color LineBright { get; init; }
    public Color Text { get; init; }
    public Color TextDim { get; init; }
    public Color TextMute { get; init; }
    public Color Accent { get; init; }
    public Color Accent2 { get; init; }
    public Color Accent3 { get; init; }
    public Color Success { get; init; }
    public Color Warning { get; init; }
    public Color Danger { get; init; }
    public bool Glow { get; init; }

    static Color C(string hex) => Color.Parse(hex);

    public static Palette Neon { get; } = new()
    {
        Name = "Neon",
        Bg0 = C("#060B15"), Bg1 = C("#0B1322"), Bg2 = C("#111C30"), Bg3 = C("#18263F"),
        Line = C("#1E2C45"), LineBright = C("#2E4468"),
        Text = C("#E6F1FF"), TextDim = C("#A0B4D0"), TextMute = C("#6A7F9E"),
        Accent = C("#00E5FF"), Accent2 = C("#FF3DCB"), Accent3 = C("#FFB020"),
        Success = C("#3DDC97"), Warning = C("#FFC53D"), Danger = C("#FF4D6A"), Glow = true,
    };

    public static Palette Dark { get; } = new()
    {
        Name = "Dark",
        Bg0 = C("#16161A"), Bg1 = C("#1E1E23"), Bg2 = C("#26262C"), Bg3 = C("#303038"),
        Line = C("#34343C"), LineBright = C("#4A4A55"),
        Text = C("#E8E8EC"), TextDim = C("#B0B0B8"), TextMute = C("#7A7A85"),
        Accent = C("#4C9AFF"), Accent2 = C("#A78BFA"), Accent3 = C("#F5A524"),
        Success = C("#4CC38A"), Warning = C("#F5C451"), Danger = C("#F0565F"),
    };

    public static Palette Current { get; private set; } = Neon;

    /// <summary>True for the plain dark palette (the canvas then uses a grey night background).</summary>
    public static bool IsDark => Current == Dark;

    Dictionary<string, Color> Map() => new()
    {
        ["Bg0"] = Bg0, ["Bg1"] = Bg1, ["Bg2"] = Bg2, ["Bg3"] = Bg3,
        ["Line"] = Line, ["LineBright"] = LineBright,
        ["Text"] = Text, ["TextDim"] = TextDim, ["TextMute"] = TextMute,
        ["Accent"] = Accent, ["Accent2"] = Accent2, ["Accent3"] = Accent3,
        ["Success"] = Success, ["Warning"] = Warning, ["Danger"] = Danger,
    };

    public static void Apply(Application app, Palette p)
    {
        Current = p;
        // Replacing the entries raises ResourcesChanged, so dynamic bindings pick up the new brushes.
        foreach (var (key, c) in p.Map()) app.Resources[key] = new SolidColorBrush(c);
        // Fluent's own controls follow the background's brightness (a company palette may be light).
        app.RequestedThemeVariant = p.Bg0.R * 0.299 + p.Bg0.G * 0.587 + p.Bg0.B * 0.114 < 128
            ? ThemeVariant.Dark : ThemeVariant.Light;
    }

    /// <summary>A fixed brush of the current palette; it does not follow a later theme change.</summary>
    public static IBrush Brush(string key) => new SolidColorBrush(Current.Map()[key]);
}
