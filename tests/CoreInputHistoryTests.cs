/*
 * Tests command-line input parsing and the undo history. CoordInput.Parse turns a typed line into
 * a point, number, keyword or error result. It is given the last point (here (1,1)) for relative
 * input, an optional keyword list, and a flag for prompts that take only a number. History stores
 * a snapshot of the Drawing at each Push, and Undo and Redo restore snapshots and return the label
 * of that step.
 */
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;
using VectorSlate.Core.Ops;
using Xunit;

namespace VectorSlate.Tests;

public class CoreCoordInputTests
{
    [Theory]
    [InlineData("10,20", 10, 20)]
    [InlineData("#10,20", 10, 20)]
    [InlineData("@5,5", 6, 6)]
    [InlineData("@10<90", 1, 11)]
    [InlineData("50<30", 43.30127, 25)]
    [InlineData("2,5;3", 2.5, 3)]
    [InlineData("(1+2)*3,4", 9, 4)]
    [InlineData("@", 1, 1)]
    public void Parse_points(string text, double x, double y)
    {
        var p = Assert.IsType<PointInput>(CoordInput.Parse(text, T.P(1, 1)));
        T.Near(T.P(x, y), p.P, 1e-5);
    }

    /// <summary>
    /// Subtraction groups from the left, so 8−2−1 = 5, and a leading minus is accepted. With
    /// numberOnly set, "2,5" reads as 2.5 instead of a point.
    /// </summary>
    [Theory]
    [InlineData("2*3+1", false, 7)]
    [InlineData("8-2-1", false, 5)]
    [InlineData("-2*3", false, -6)]
    [InlineData("2,5", true, 2.5)]
    public void Parse_numbers_and_expressions(string text, bool numberOnly, double v) =>
        Assert.Equal(v, Assert.IsType<NumberInput>(CoordInput.Parse(text, null, null, numberOnly)).Value, 9);

    /// <summary>
    /// "mu" matches Muster by unique prefix. "OBJEKTE" matches Objekte exactly, ignoring case, even
    /// though Objekte2 shares the prefix.
    /// </summary>
    [Theory]
    [InlineData("mu", "Muster")]
    [InlineData("OBJEKTE", "Objekte")]
    public void Parse_keywords_by_prefix_or_exact(string text, string kw) =>
        Assert.Equal(kw, Assert.IsType<KeywordInput>(CoordInput.Parse(text, null, ["Muster", "Objekte", "Objekte2"])).Keyword);

    /// <summary>
    /// No last point is passed, so both "@" forms fail. "ob" is an ambiguous prefix. Division by
    /// zero, stray parentheses and three coordinates are all rejected with their own messages.
    /// </summary>
    [Theory]
    [InlineData("", false, "Leere Eingabe.")]
    [InlineData("ob", false, "Mehrdeutig: Objekte, Objekte2")]
    [InlineData("x", true, "Bitte eine Zahl eingeben.")]
    [InlineData("@", false, "Kein vorheriger Punkt.")]
    [InlineData("@1,2", false, "Kein vorheriger Punkt für @.")]
    [InlineData("a<b", false, "Polar: Länge<Winkel, z. B. 50<30")]
    [InlineData("1;2;3", false, "Koordinaten: x;y")]
    [InlineData("1,2,3", false, "Koordinaten: x,y (Dezimalpunkt) oder x;y")]
    [InlineData("@5", false, "Unbekannte Eingabe „@5“.")]
    [InlineData("1/0", false, "Unbekannte Eingabe „1/0“.")]
    [InlineData("2)", false, "Unbekannte Eingabe „2)“.")]
    public void Parse_errors(string text, bool numberOnly, string message) =>
        Assert.Equal(message, Assert.IsType<ErrorInput>(CoordInput.Parse(text, null, ["Objekte", "Objekte2"], numberOnly)).Message);

    /// <summary>
    /// Values that round to zero print as "0" without a minus sign, and whole numbers print without
    /// decimals.
    /// </summary>
    [Theory]
    [InlineData(1.5, "1,5")]
    [InlineData(2.0, "2")]
    [InlineData(-0.0004, "0")]
    public void Fmt_uses_decimal_comma(double v, string s) => Assert.Equal(s, CoordInput.Fmt(v));
}

public class CoreHistoryTests
{
    /// <summary>
    /// Push records the state before an edit under a label. Undo returns that label and restores
    /// the state, Redo reapplies it, a new Push clears the redo step, and Undo with nothing left
    /// returns null.
    /// </summary>
    [Fact]
    public void Undo_redo_restore_snapshots_and_new_push_clears_redo()
    {
        var d = new Drawing();
        var h = new History();
        h.Push(d, "Linie");
        d.Entities.Add(new LineEnt(T.P(0, 0), T.P(1, 0)));
        Assert.Equal("Linie", h.Undo(d));
        Assert.Empty(d.Entities);
        Assert.True(h.CanRedo);
        Assert.Equal("Linie", h.Redo(d));
        Assert.Single(d.Entities);
        h.Push(d, "Strecken");
        ((LineEnt)d.Entities[0]).B = T.P(5, 0);   // the edit must not reach the snapshot
        Assert.False(h.CanRedo);
        Assert.Equal("Strecken", h.Undo(d));
        T.Near(T.P(1, 0), ((LineEnt)d.Entities[0]).B);
        h.Undo(d);
        Assert.Empty(d.Entities);
        Assert.Null(h.Undo(d));
    }

    [Fact]
    public void Limit_drops_oldest()
    {
        var d = new Drawing();
        // With Limit 2, pushing a, b and c keeps only b and c, so the third Undo is unavailable.
        var h = new History { Limit = 2 };
        foreach (var l in new[] { "a", "b", "c" }) h.Push(d, l);
        Assert.Equal("c", h.Undo(d));
        Assert.Equal("b", h.Undo(d));
        Assert.False(h.CanUndo);
    }
}
