/*
 * Checks in a headless Avalonia app that applying a palette updates resource-bound brushes live,
 * the Brush lookup and the IsDark flag. It also checks that the requested theme variant follows
 * the palette: dark for Dark, light for a palette whose Bg0 is white, and not dark for Neon.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Styling;
using Neo.Ui;
using Xunit;

namespace VectorSlate.Tests.App;

public class PaletteTests
{
    [AvaloniaFact]
    public void Apply_changes_bound_resources_and_variant()
    {
        var app = Application.Current!;
        var b = new Border();
        // A resource observable, not a one-time lookup, is what lets the later assertion see
        // Neon's Bg0 on the same border after another Apply.
        b.Bind(Border.BackgroundProperty, b.GetResourceObservable("Bg0"));
        new Window { Content = b }.Show();
        Palette.Apply(app, Palette.Dark);
        Assert.Equal(Palette.Dark.Bg0, ((ISolidColorBrush)b.Background!).Color);
        Assert.True(Palette.IsDark);
        Assert.Equal(Palette.Dark.Accent, ((ISolidColorBrush)Palette.Brush("Accent")).Color);
        Assert.Equal(ThemeVariant.Dark, app.RequestedThemeVariant);
        // A light company palette turns Fluent's controls light.
        Palette.Apply(app, new Palette { Bg0 = Colors.White });
        Assert.Equal(ThemeVariant.Light, app.RequestedThemeVariant);
        Palette.Apply(app, Palette.Neon);
        Assert.Equal(Palette.Neon.Bg0, ((ISolidColorBrush)b.Background!).Color);
        Assert.False(Palette.IsDark);
    }
}
