/*
 * One class covers three measurements, chosen by Kind at construction. Id reports the coordinates
 * of every clicked point and stays active. Distance reports length, deltas and angle between two
 * points. Area either collects corners until Enter or takes a picked closed object. Clicked points
 * gather in _pts, which feeds both the result and the preview guide lines. Results are only
 * printed through Ed.Say; nothing is added to the drawing.
 */
using System;
using System.Collections.Generic;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;
using VectorSlate.Core.Ops;

namespace VectorSlate.App.Tools
{
	/// <summary>
	/// Vermessen: Abstand zweier Punkte, Fläche eines Objekts, Koordinaten
	/// </summary>
	public sealed class MeasureTool : Tool
	{
		public enum Kind { Distance, Area, Id }

		private readonly Kind _kind;
		private readonly List<V2> _pts = new();

		public MeasureTool(Kind kind) { _kind = kind; }

		public override string Title => _kind switch
		{
			Kind.Distance => "Abstand messen",
			Kind.Area => "Fläche messen",
			_ => "Koordinaten",
		};

		public override void Begin()
		{
			switch (_kind)
			{
				case Kind.Distance: Ask("Ersten Punkt angeben", InputKind.Point); break;
				case Kind.Area: Ask("Ersten Eckpunkt angeben", InputKind.Point, "Objekt"); break;
				default: Ask("Punkt angeben", InputKind.Point); break;
			}
		}

		/// <summary>
		/// All reported values use four decimals.
		/// </summary>
		private static string F(double v) => CoordInput.Fmt(v, 4);

		public override void OnPoint(V2 p)
		{
			_pts.Add(p);
			Base = p;
			switch (_kind)
			{
				case Kind.Id:
					Ed.Say("X = " + F(p.X) + "   Y = " + F(p.Y)); break;
				case Kind.Distance:
					if (_pts.Count == 1) { Ask("Zweiten Punkt angeben", InputKind.Point); break; }
					var d = _pts[1] - _pts[0];
					// Example: (0,0) to (3,4) gives Abstand 5, ΔX 3, ΔY 4; the angle is
					// normalized, then shown in degrees with three decimals.
					Ed.Say($"Abstand = {F(d.Length)}   ΔX = {F(d.X)}   ΔY = {F(d.Y)}   Winkel = {CoordInput.Fmt(Geo.Deg(Geo.Norm(d.Angle)), 3)}°");
					Done = true;
					break;
				case Kind.Area:
					Ask("Nächsten Eckpunkt angeben (Eingabe = Ergebnis)", InputKind.Point);
					break;
			}
		}

		public override void OnKeyword(string k)
		{
			// "Objekt" is offered only at the first Area prompt and switches from collecting
			// corners to picking.
			if (k == "Objekt") Ask("Geschlossenes Objekt wählen", InputKind.Pick);
		}

		public override bool CanPick(Entity e)
			=> e is CircleEnt or PolyEnt or HatchEnt or EllipseEnt;

		public override void OnPick(Entity e, V2 at)
		{
			switch (e)
			{
				case CircleEnt c: Ed.Say("Fläche = " + F(Math.PI * c.R * c.R) + "   Umfang = " + F(2 * Math.PI * c.R)); break;
				case PolyEnt pl:
					Ed.Say(pl.Closed
						? "Fläche = " + F(pl.Area()) + "   Umfang = " + F(pl.Length)
						: "Länge = " + F(pl.Length) + " (offene Polylinie)");
					break;
				case HatchEnt h: Ed.Say("Fläche = " + F(h.Area())); break;
				// Ellipse area is π·a·b, with a = length of Major and b = a·Ratio; for example,
				// length 2 and Ratio 0.5 give π·2·1 ≈ 6.2832.
				case EllipseEnt el: Ed.Say("Fläche = " + F(Math.PI * el.Major.Length * el.Major.Length * el.Ratio)); break;
			}
			Done = true;
		}

		public override void OnEnter()
		{
			// With fewer than three corners, Enter ends the tool without printing anything.
			if (_kind == Kind.Area && _pts.Count >= 3)
			{
				// Taking the absolute value makes the result independent of click direction; for
				// example, (0,0), (4,0), (4,3) give area 6 and perimeter 4+3+5 = 12.
				double a = Math.Abs(PrimMath.SignedArea(_pts));
				double l = 0;
				// The modulo wraps the last corner back to the first, which closes the perimeter.
				for (int i = 0; i < _pts.Count; i++) l += _pts[i].DistanceTo(_pts[(i + 1) % _pts.Count]);
				Ed.Say("Fläche = " + F(a) + "   Umfang = " + F(l));
			}
			Done = true;
		}

		public override void BuildPreview(Preview pv, V2 cursor)
		{
			if (_pts.Count == 0 || _kind == Kind.Id) return;
			var all = new List<V2>(_pts) { cursor };
			for (int i = 0; i + 1 < all.Count; i++) pv.Guides.Add((all[i], all[i + 1]));
			// The closing guide appears once the cursor makes at least a triangle.
			if (_kind == Kind.Area && all.Count >= 3) pv.Guides.Add((all[^1], all[0]));
		}
	}
}
