/*
 * Holds two tools. RectTool takes two opposite corners and commits a plain or rounded rectangle.
 * Its keyword "Abrunden" briefly asks for a corner radius, then returns to whichever corner it was
 * waiting for. PolygonTool asks for the side count, then the center, then a size given by a corner
 * point, an edge midpoint or a typed radius. The side count is stored in Ed.PolygonSides, so it
 * carries over to the next use.
 */
using System;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;
using VectorSlate.Core.Ops;

namespace VectorSlate.App.Tools
{
	/// <summary>
	/// Rechteck über zwei Ecken, wahlweise mit abgerundeten Ecken.
	/// </summary>
	public sealed class RectTool : Tool
	{
		public override string Title => "Rechteck";

		private V2? _a;
		private double _radius;

		public override void Begin() => Ask("Erste Ecke angeben", InputKind.Point, "Abrunden");

		public override void OnKeyword(string k)
		{
			// The default shows the current radius, initially 0, so Enter keeps it.
			if (k == "Abrunden") { Ask("Radius der Ecken", InputKind.Number); Default = CoordInput.Fmt(_radius, 3); }
		}

		public override void OnNumber(double v)
		{
			// Expect tells whether this number answers the radius prompt; other numbers go to the
			// base handling.
			if (Expect == InputKind.Number) // Radius
			{
				// A negative radius is clamped to 0, which makes Make draw square corners.
				_radius = Math.Max(0, v);
				// Returns to the corner prompt that matches progress: the first corner if none is
				// set yet.
				Ask(_a is null ? "Erste Ecke angeben" : "Gegenüberliegende Ecke angeben",
					InputKind.Point);
			}
			else base.OnNumber(v);
		}

		public override void OnEnter()
		{
			if (Expect == InputKind.Number)                 // Radius unverändert lassen
			{
				Ask(_a is null ? "Erste Ecke angeben" : "Gegenüberliegende Ecke angeben",
					InputKind.Point);
				return;
			}
			Done = true;
		}

		private PolyEnt Make(V2 a, V2 b)
			=> _radius > 0 ? Shapes.RoundedRect(a, b, _radius) : Shapes.Rect(a, b);

		public override void OnPoint(V2 p)
		{
			if (_a is null) { _a = p; Base = p; Ask("Gegenüberliegende Ecke angeben (oder @Breite,Höhe)", InputKind.Point); return; }
			// Corners sharing X or Y within 1e-9 give zero width or height. They are rejected, and
			// the tool waits for another corner.
			if (Math.Abs(p.X - _a.Value.X) < 1e-9 || Math.Abs(p.Y - _a.Value.Y) < 1e-9)
			{
				Ed.Say("Das Rechteck hat keine Fläche.", true);   // Rechteck ohne Fläche
				return;
			}

			var poly = Make(_a.Value, p);
			Ed.Commit("Rechteck", () => Add(poly));
			Done = true;
		}

		public override void BuildPreview(Preview pv, V2 cursor)
		{
			// The preview applies the same zero-size check.
			if (_a is V2 a && Math.Abs(cursor.X - a.X) > 1e-9 && Math.Abs(cursor.Y - a.Y) > 1e-9)
				pv.Entities.Add(Make(a, cursor));
		}

		/// <summary>
		/// Example: corner (0,0) and cursor (3,2) show width 3 × height 2, each with two decimals.
		/// </summary>
		public override string? Dynamic(V2 cursor)
			=> _a is V2 a ? CoordInput.Fmt(Math.Abs(cursor.X - a.X), 2) + " × " + CoordInput.Fmt(Math.Abs(cursor.Y - a.Y), 2) : null;
	}

	/// <summary>Regelmäßiges Polygon.</summary>
	public sealed class PolygonTool : Tool
	{
		public override string Title => "Polygon";

		private bool _inscribed = true;
		private V2? _c;

		public override void Begin()
		{
			Ask("Anzahl der Seiten", InputKind.Number);
			// The default is the last used side count, stored back into Ed.PolygonSides after a
			// valid entry.
			Default = Ed.PolygonSides.ToString();
		}

		public override void OnNumber(double v)
		{
			if (Expect == InputKind.Number)
			{
				// The value is rounded, so 5.6 becomes 6. Counts outside 3 to 1024 are rejected
				// and the prompt stays.
				int n = (int)Math.Round(v);
				if (n < 3 || n > 1024) { Ed.Say("3 bis 1024 Seiten.", true); return; }
				Ed.PolygonSides = n;
				Ask("Mittelpunkt angeben", InputKind.Point);
				return;
			}
			// After the center is set, a typed number is a radius. It becomes a point at that
			// distance toward the cursor; for example, center (0,0), cursor (0,10) and 5 give
			// (0,5), which is then handled like a click.
			if (_c is V2 c)                                     // Radius numerisch
			{
				V2 d = (Ed.Cursor - c).LengthSq > 1e-18 ? (Ed.Cursor - c).Normalized() : new V2(1, 0);
				OnPoint(c + d * v);
				return;
			}
			base.OnNumber(v);
		}

		public override void OnEnter()
		{
			// Enter at the side-count prompt keeps the stored count.
			if (Expect == InputKind.Number)
			{
				Ask("Mittelpunkt angeben", InputKind.Point);
				return;
			}
			Done = true;
		}

		public override void OnKeyword(string k)
		{
			// Only "Umkreis" selects corner-point mode, and any other keyword selects
			// edge-midpoint mode. AskSize always offers the opposite keyword, so the two modes
			// toggle.
			_inscribed = k == "Umkreis";
			AskSize();
		}

		private void AskSize()
			=> Ask(_inscribed ? "Eckpunkt angeben (Umkreis)" : "Kantenmitte angeben (Inkreis)",
				InputKind.Point, _inscribed ? "Inkreis" : "Umkreis");

		public override void OnPoint(V2 p)
		{
			if (_c is null) { _c = p; Base = p; AskSize(); return; }
			// A point on the center would give a zero-size polygon, so it is ignored.
			if (p.Near(_c.Value)) return;
			var poly = Shapes.Polygon(_c.Value, Ed.PolygonSides, p, _inscribed);
			Ed.Commit("Polygon", () => Add(poly));
			Done = true;
		}

		public override void BuildPreview(Preview pv, V2 cursor)
		{
			if (_c is V2 c && !cursor.Near(c))
				pv.Entities.Add(Shapes.Polygon(c, Ed.PolygonSides, cursor, _inscribed));
		}
	}
}
