using System;
using System.Collections.Generic;
using System.Linq;

namespace VectorSlate.Core.Model;

/// <summary>Schraffurmuster aus Linienscharen (mm bei Maßstab 1).</summary>
public static class HatchPatterns
{
    /// <summary>Eine Schar paralleler Linien: Winkel in Grad, Abstand und Versatz senkrecht zur Richtung.</summary>
    public sealed record Family(double AngleDeg, double Spacing, double Shift = 0);

    /// <summary>Families leer = Vollfüllung (SOLID).</summary>
    public sealed record Def(string Name, string Title, Family[] Families);

    public static readonly IReadOnlyList<Def> All = new[]
    {
        new Def("SOLID", "Vollfüllung", Array.Empty<Family>()),
        new Def("ANSI31", "ANSI31 – Schräg 45° (Allgemein)", new[] { new Family(45, 3.175) }),
        new Def("ANSI32", "ANSI32 – Stahl", new[] { new Family(45, 9.525), new Family(45, 9.525, 3.175) }),
        new Def("ANSI37", "ANSI37 – Kreuzschraffur", new[] { new Family(45, 3.175), new Family(135, 3.175) }),
        new Def("LINE", "Waagerechte Linien", new[] { new Family(0, 3.175) }),
        new Def("NET", "Netz", new[] { new Family(0, 3.175), new Family(90, 3.175) }),
    };

    /// <summary>
    /// Case-insensitive; an unknown name gives ANSI31.
    /// </summary>
    public static Def Find(string name) =>
        All.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)) ?? All[1];
}
