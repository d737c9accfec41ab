/*
 * Builds one PolyEnt point by point. Each point carries the bulge of the segment that starts at
 * it, and bulge 0 means a straight segment. The last point holds a placeholder 0, which OnPoint,
 * "Schließen" or the preview overwrites once the next end is known. In arc mode the bulge is
 * chosen so the new arc continues tangent to the end of the previous segment. The polyline is
 * committed in a single Commit call on Enter or close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;

namespace VectorSlate.App.Tools
{
	/// <summary>
	/// Polylinie mit Strecken und Bögen („Bogen“/„Linie“ schaltet
	/// zwischen Strecke und Bogen, „Schließen“, „Zurück“ nimmt den letzten Punkt zurück).
	/// </summary>
	public sealed class PolylineTool : Tool
	{
		public override string Title => "Polylinie";

		private readonly PolyEnt _poly = new();
		private bool _arc;

		public override void Begin() => Ask("Startpunkt angeben", InputKind.Point);

		/// <summary>Tangente am Ende der bisherigen Polylinie für den Anschluss des neuen Bogens.</summary>
		private V2 EndTangent()
		{
			int n = _poly.Pts.Count;
			// With fewer than two points there is no segment yet, so a first arc starts heading
			// along +X.
			if (n < 2) return new V2(1, 0);
			var last = new PolyEnt { Pts = _poly.Pts.ToList(), Bulges = _poly.Bulges.ToList() };
			// Segment n − 2 is the last segment between existing points, and its tangent is taken
			// at parameter 1.
			return last.Segment(n - 2).Tangent(1);
		}

		/// <summary>Bulge des tangential anschließenden Bogens vom letzten Punkt bis p.</summary>
		private double BulgeTo(V2 p)
		{
			if (!_arc || _poly.Pts.Count == 0) return 0;
			V2 a = _poly.Pts[^1];
			V2 d = p - a;
			if (d.Length < 1e-12) return 0;
			V2 t = EndTangent();
			// turn is the signed angle from the tangent to the chord. For a tangent arc the sweep
			// is twice that angle; for example, tangent +X from (0,0) to (1,1) gives turn π/4 and
			// sweep π/2, a quarter circle.
			double turn = Math.Atan2(t.Cross(d), t.Dot(d));   // [-π, +π]
			return Geo.BulgeFromSweep(2 * turn);
		}

		public override void OnPoint(V2 p)
		{
			// A repeated point would make a zero-length segment, so it is ignored.
			if (_poly.Pts.Count > 0 && p.Near(_poly.Pts[^1]))
			{
				return;
			}
			else if (_poly.Pts.Count > 0)
			{
				_poly.Bulges[^1] = BulgeTo(p);
			}
			_poly.Pts.Add(p);
			_poly.Bulges.Add(0);
			Base = p;
			Next();
		}

		private void Next()
		{
			var kw = new List<string> { _arc ? "Linie" : "Bogen" };
			if (_poly.Pts.Count >= 3) kw.Add("Schließen");
			if (_poly.Pts.Count >= 2) kw.Add("Zurück");
			Ask(_arc ? "Endpunkt des Bogens angeben" : "Nächsten Punkt angeben",
				InputKind.Point, kw.ToArray());
		}

		public override void OnKeyword(string k)
		{
			switch (k)
			{
				case "Bogen": _arc = true; Next(); break;
				case "Linie": _arc = false; Next(); break;
				// After the last point is removed, the new last point's bulge described the
				// removed segment, so it is reset to the 0 placeholder.
				case "Zurück" when _poly.Pts.Count > 1:
					_poly.Pts.RemoveAt(_poly.Pts.Count - 1);
					_poly.Bulges.RemoveAt(_poly.Bulges.Count - 1);
					_poly.Bulges[^1] = 0;
					Base = Ed.LastPoint = _poly.Pts[^1];
					Next();
					break;
				case "Schließen" when _poly.Pts.Count >= 3:
					// The closing segment runs from the last point back to the first, so its bulge
					// is stored on the last point.
					_poly.Bulges[^1] = BulgeTo(_poly.Pts[0]);
					_poly.Closed = true;
					Finish();
					break;
			}
		}

		public override void OnEnter() => Finish();

		private void Finish()
		{
			// A single point makes no polyline, so Enter then just ends the tool.
			if (_poly.Pts.Count >= 2)
			{
				var p = (PolyEnt)_poly.Clone();
				Ed.Commit("Polylinie", () => Add(p));
			}
			Done = true;
		}

		public override void BuildPreview(Preview pv, V2 cursor)
		{
			if (_poly.Pts.Count == 0) return;
			var c = (PolyEnt)_poly.Clone();
			c.Bulges[^1] = BulgeTo(cursor);
			c.Pts.Add(cursor);
			c.Bulges.Add(0);
			pv.Entities.Add(c);
		}
	}
}
