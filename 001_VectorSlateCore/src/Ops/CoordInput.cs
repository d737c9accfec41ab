using System.Globalization;
using VectorSlate.Core.Geometry;

namespace VectorSlate.Core.Ops;

/// <summary>Eingabe in der Befehlszeile: Zahl, Koordinate (x,y oder x;y, Länge&lt;Winkel, @ relativ, # absolut)
/// oder Schlüsselwort. Im Format x,y trennt das Komma die Felder – Dezimalzahlen verwenden dort Punkt.
/// Schlüsselwort nur bei führendem Buchstaben.</summary>
public static class CoordInput
{
    /// <summary>
    /// Keywords are tried first, then number-only mode, then coordinates. Every failure comes back
    /// as an ErrorInput and nothing is thrown.
    /// </summary>
    public static CadInput Parse(string text, V2? last, IReadOnlyList<string>? keywords = null, bool numberOnly = false)
    {
        string s = (text ?? "").Trim();
        if (s.Length == 0) return new ErrorInput("Leere Eingabe.");

        // Keywords are matched only on a leading letter, so "1e3", "@..." and "#..." never hit a
        // keyword. An exact match beats a prefix, so a keyword that is a prefix of another keyword
        // can still be chosen. A keyword led by a digit ("3P", "2P") is matched only exactly.
        if (keywords is { Count: > 0 } && (char.IsLetter(s[0]) || keywords.Contains(s, StringComparer.OrdinalIgnoreCase)))
        {
            var exact = keywords.FirstOrDefault(k => string.Equals(k, s, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return new KeywordInput(exact);
            var pref = keywords.Where(k => k.StartsWith(s, StringComparison.OrdinalIgnoreCase)).ToList();
            if (pref.Count == 1) return new KeywordInput(pref[0]);
            if (pref.Count > 1) return new ErrorInput("Mehrdeutig: " + string.Join(", ", pref));
        }

        if (numberOnly)
        {
            // In number-only mode a comma is a decimal point, so "2,5" is 2.5 and not a
            // coordinate.
            if (!TryNumber(s.Replace(',', '.'), out double nv)) return new ErrorInput("Bitte eine Zahl eingeben.");
            return new NumberInput(nv);
        }

        bool rel = false;
        // A bare "@" gives the last point itself, a zero offset.
        if (s.StartsWith('@')) { rel = true; s = s[1..].Trim(); if (s.Length == 0)
            return last is { } lp ? new PointInput(lp) : new ErrorInput("Kein vorheriger Punkt."); }
        else if (s.StartsWith('#')) s = s[1..].Trim();

        V2 raw;
        int lt = s.IndexOf('<');
        // Polar is checked before ";" and ",", so "2,5<45" reads the comma as a decimal comma. A
        // leading "<" (lt == 0) is not treated as polar.
        if (lt > 0)
        {
            if (!TryNumber(s[..lt].Replace(',', '.'), out double len)
                || !TryNumber(s[(lt + 1)..].Replace(',', '.'), out double deg))
                return new ErrorInput("Polar: Länge<Winkel, z. B. 50<30");
            // The angle is in degrees. For example, 50<30 gives about (43.301, 25).
            raw = V2.Polar(Geo.Rad(deg), len);
        }
        else if (s.Contains(';'))
        {
            // ";" is checked before ",", so in "2,5;3" the commas are decimal commas: x = 2.5, y =
            // 3.
            var p = s.Split(';');
            if (p.Length != 2 || !TryNumber(p[0].Replace(',', '.'), out var x) || !TryNumber(p[1].Replace(',', '.'), out var y))
                return new ErrorInput("Koordinaten: x;y");
            raw = new V2(x, y);
        }
        else if (s.Contains(','))
        {
            var p = s.Split(',');
            if (p.Length != 2 || !TryNumber(p[0], out var x) || !TryNumber(p[1], out var y))
                return new ErrorInput("Koordinaten: x,y (Dezimalpunkt) oder x;y");
            raw = new V2(x, y);
        }
        else
        {
            // A lone number is accepted only without "@". "@5" is an error.
            if (!rel && TryNumber(s, out double v)) return new NumberInput(v);
            return new ErrorInput("Unbekannte Eingabe „" + text + "“.");
        }

        if (rel)
        {
            if (last is not { } lp) return new ErrorInput("Kein vorheriger Punkt für @.");
            return new PointInput(lp + raw);
        }
        return new PointInput(raw);
    }

    public static bool TryNumber(string s, out double v)
    {
        s = s.Trim();
        // A plain number is tried first, and expressions are only a fallback. Infinite or NaN
        // results such as "1/0" return false.
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return double.IsFinite(v);
        // Spaces are dropped. The whole string must be consumed, so "2)" or trailing text fails.
        // FormatExceptions from Factor end up as false here.
        try { int i = 0; string t = s.Replace(" ", ""); v = Expr(t, ref i); return i == t.Length && double.IsFinite(v); }
        catch { v = 0; return false; }
    }
    static double Expr(string s, ref int i)
    {
        double v = Term(s, ref i);
        // The loop is left-associative: 8-2-1 = 5.
        while (i < s.Length && (s[i] == '+' || s[i] == '-')) { char op = s[i++]; double r = Term(s, ref i); v = op == '+' ? v + r : v - r; }
        return v;
    }
    static double Term(string s, ref int i)
    {
        double v = Factor(s, ref i);
        while (i < s.Length && (s[i] == '*' || s[i] == '/')) { char op = s[i++]; double r = Factor(s, ref i); v = op == '*' ? v * r : v / r; }
        return v;
    }
    static double Factor(string s, ref int i)
    {
        // Unary minus binds tighter than * and /: "-2*3" = -6 and "--2" = 2.
        if (i < s.Length && s[i] == '-') { i++; return -Factor(s, ref i); }
        if (i < s.Length && s[i] == '(') { i++; double x = Expr(s, ref i); if (i >= s.Length || s[i] != ')') throw new FormatException(); i++; return x; }
        int a = i;
        while (i < s.Length && (char.IsDigit(s[i]) || s[i] is '.' or 'e' or 'E')) i++;
        if (a == i) throw new FormatException();
        return double.Parse(s[a..i], NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    /// <summary>Zahl als Kurzform mit Dezimalkomma, ohne nachlaufende Nullen ("-0" → "0").</summary>
    public static string Fmt(double v, int decimals = 3)
    {
        // For example, 1.5 becomes "1,5", 2.000 becomes "2", and -0.0004 becomes "-0.000", then
        // "-0", then "0".
        string s = v.ToString("F" + decimals, CultureInfo.InvariantCulture);
        if (s.Contains('.')) s = s.TrimEnd('0').TrimEnd('.');
        if (s == "-0") s = "0";
        return s.Replace('.', ',');
    }

    /// <summary>Eine Zahl aus einem Dialogfeld: Komma oder Punkt, dazu ganze Ausdrücke (200/3, 2*3,5) – wie im CAD.</summary>
    public static bool TryField(string text, out double v)
        => TryNumber((text ?? "").Trim().Replace(',', '.'), out v);
}
