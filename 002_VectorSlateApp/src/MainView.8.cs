/*
 * Builds two modal dialogs for the drawing tools: one edits a text item's content, height,
 * rotation and alignment, the other picks a hatch pattern with its scale and angle. Each method
 * fills a StackPanel using the outer view's Pair helper, passes it to the view's Dialogs.ShowAsync
 * with a predicate that checks the fields, and then parses the fields again into the returned
 * tuple. Any button other than OK yields null.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;
using Neo.Ui;
using VectorSlate.App.Services;
using VectorSlate.App.Tools;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.IO;
using VectorSlate.Core.Model;
using VectorSlate.Core.Ops;

namespace VectorSlate.App;

public sealed partial class MainView : UserControl
{
    // ----------------------------- Werkzeug-UI vom Dokument trennen -----------------------------

    private sealed partial class ToolUi : IToolUi
    {
        /// <summary>
        /// The ShowAsync predicate lets any non-OK button through, and lets OK through only when
        /// the height parses as a number above zero and the rotation parses at all.
        /// </summary>
        public async Task<(string text, double height, double rotDeg, TextAlign align)?> EditTextAsync(
            string title, string text, double height, double rotationDeg, TextAlign align)
        {
            var panel = new StackPanel { Spacing = 8 };
            var tb = new TextBox { Text = text, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 80, Watermark = "Text (Zeilenumbruch mit Eingabetaste)" };
            panel.Children.Add(tb);
            var heightBox = new TextBox { Text = CoordInput.Fmt(height, 3) };
            var rotBox = new TextBox { Text = CoordInput.Fmt(rotationDeg, 2) };
            panel.Children.Add(_v.Pair("Höhe", heightBox, "Drehung °", rotBox));
            // The item order must match TextAlign's values, because the enum converts directly to
            // and from SelectedIndex.
            var alignBox = new ComboBox
            {
                ItemsSource = new[] { "Links", "Zentriert", "Rechts" },
                SelectedIndex = (int)align,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            panel.Children.Add(alignBox);
            // Sonderzeichen direkt einfügen
            var symPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
            foreach (var s in new[] { "Ø", "±", "°", "²", "³", "×", "≈", "≤", "≥", "µ" })
            {
                var sym = s;
                var b = new Button { Content = s, Padding = new Thickness(8, 2), MinWidth = 30 };
                b.Classes.Add("ghost");
                b.Click += (_, _) =>
                {
                    // The caret index is clamped to the text length so that Insert cannot throw.
                    // For example, with the text "ab", the caret at 2 and a click on "Ø", the text
                    // becomes "abØ" and the caret moves to 3.
                    int i = Math.Clamp(tb.CaretIndex, 0, (tb.Text ?? "").Length);
                    tb.Text = (tb.Text ?? "").Insert(i, sym);
                    tb.CaretIndex = i + sym.Length;
                    tb.Focus();
                };
                symPanel.Children.Add(b);
            }
            panel.Children.Add(UiKit.HScroll(symPanel));
            // sofort tippen können
            Dispatcher.UIThread.Post(() => tb.Focus(), DispatcherPriority.Background);
            var res = await _v.Dialogs.ShowAsync(title, panel, new[] { "OK", "Abbrechen" }, -1, 1,
                i => i != 0 || (CoordInput.TryField(heightBox.Text, out var h) && h > 0
                                && CoordInput.TryField(rotBox.Text, out _)),
                MaterialIconKind.FormTextbox, 520, false);
            // Null means the dialog was cancelled.
            if (res != 0) return null!;
            // On OK, the predicate has already accepted both fields, so these parses succeed.
            CoordInput.TryField(heightBox.Text, out var hh);
            CoordInput.TryField(rotBox.Text, out var rr);
            // Line breaks are normalised to "\n". A selection index of -1 falls back to 0, which
            // is the first alignment.
            return ((tb.Text ?? "").Replace("\r\n", "\n"), hh, rr, (TextAlign)Math.Max(0, alignBox.SelectedIndex));
        }

        public async Task<(string pattern, double scale, double angle)?> ChooseHatchAsync(
            string pattern, double scale, double angle)
        {
            var pats = HatchPatterns.All.ToList();
            var panel = new StackPanel { Spacing = 8 };
            var cb = new ComboBox
            {
                ItemsSource = pats.Select(x => x.Title).ToList(),
                SelectedIndex = Math.Max(0, pats.FindIndex(x => x.Name == pattern)),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            panel.Children.Add(cb);
            var scaleBox = new TextBox { Text = CoordInput.Fmt(scale, 3) };
            var angBox = new TextBox { Text = CoordInput.Fmt(angle, 2) };
            panel.Children.Add(_v.Pair("Maßstab", scaleBox, "Winkel °", angBox));
            var res = await _v.Dialogs.ShowAsync("Schraffurmuster", panel, new[] { "OK", "Abbrechen" }, 0, 1,
                i => i != 0 || (CoordInput.TryField(scaleBox.Text, out var s) && s > 0
                                && CoordInput.TryField(angBox.Text, out _)),
                MaterialIconKind.Texture, 520, false);
            if (res != 0) return null!;
            CoordInput.TryField(scaleBox.Text, out var sc);
            CoordInput.TryField(angBox.Text, out var an);
            // The pattern's Name is returned, not the Title shown in the list. A missing selection
            // maps to the first pattern.
            return (pats[Math.Max(0, cb.SelectedIndex)].Name, sc, an);
        }
    }
}
