/*
 * Holds a fixed table of named dash patterns and a lineweight ladder, with case-insensitive
 * lookups that fall back for unknown linetypes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VectorSlate.Core.Model;

/// <summary>AutoCAD-style linetypes and standard lineweights.</summary>
public static class LineTypes
{
    /// <summary>
    /// Pattern holds segment lengths: positive for dashes, negative for gaps, zero for a dot; empty
    /// means solid.
    /// </summary>
    public sealed record Def(string Name, string Title, double[] Pattern, string Description);

    /// <summary>The linetype set.</summary>
    public static readonly IReadOnlyList<Def> All = new[]
    {
        new Def(Continuous, "Durchgehend", Array.Empty<double>(), "Solid line"),
        new Def("DASHED", "Strichlinie", new[] {12.7, -6.35}, "Dashed __ __ __ __"),
        new Def("HIDDEN", "Verdeckt", new[] {6.35, -3.175}, "Hidden __ __ __ __"),
        new Def("CENTER", "Mittellinie", new[] {31.75, -6.35, 6.35, -6.35}, "Center ____ _ ____ _"),
        new Def("PHANTOM", "Phantom", new[] {31.75, -6.35, 6.35, -6.35, 6.35, -6.35}, "Phantom ____ _ _ ____"),
        new Def("DASHDOT", "Strich-Punkt", new[] {12.7, -6.35, 0, -6.35}, "Dash dot __ . __ ."),
        new Def("DOT", "Punktlinie", new[] {0.0, -6.35}, "Dot . . . . ."),
        new Def("BORDER", "Rand", new[] {12.7, -6.35, 12.7, -6.35, 0, -6.35}, "Border __ __ . __ __ ."),
    };

    /// <summary>
    /// ByLayer has no entry in All, so Find returns null for it and only Title treats it specially.
    /// </summary>
    public const string ByLayer = "ByLayer";
    public const string Continuous = "Continuous";

    /// <summary>ISO/Metric standard ladder in mm.</summary>
    public static readonly double[] Weights =
        {0, 0.05, 0.09, 0.13, 0.15, 0.18, 0.2, 0.25, 0.3, 0.35, 0.4, 0.5, 0.53, 0.6, 0.7, 0.8, 0.9,
         1.0, 1.06, 1.2, 1.4, 1.58, 2.0, 2.11};

    public const double DefaultWeight = 0.25;

    public static Def? Find(string name) =>
        All.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Unknown or null names yield an empty pattern, which is drawn like Continuous.
    /// </summary>
    public static double[] Pattern(string name) => Find(name)?.Pattern ?? Array.Empty<double>();

    /// <summary>
    /// ByLayer is checked first; otherwise a matching title is used ("dashed" gives Strichlinie),
    /// else the name itself, or empty text for null.
    /// </summary>
    public static string Title(string name) => string.Equals(name, ByLayer, StringComparison.OrdinalIgnoreCase)
        ? "VonLayer" : Find(name)?.Title ?? name ?? "";
}
