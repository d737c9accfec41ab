/*
 * Dimensions the radius or diameter of a curve. A pick yields a center and radius from a circle,
 * an arc, or the polyline arc nearest the pick point, and the next point places the text. Make
 * aims the dimension from the center toward the cursor, ending on the curve at distance _r. The
 * same Make serves the preview, the live text and the commit, and _picked gates all three until a
 * valid pick.
 */
using System;
using System.Linq;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;

namespace VectorSlate.App.Tools
{
	/// <summary>
	/// Maßbezug für Radius oder Durchmesser von Kreisen und Bögen.
	/// </summary>
	public sealed class RadialDimTool : Tool
	{
		private readonly bool _diameter;

		public RadialDimTool(bool diameter) { _diameter = diameter; }

		public override string Title => _diameter ? "Bemaßung Durchmesser" : "Bemaßung Radius";

		private V2 _c;
		private double _r;
		private bool _picked;

		public override void Begin()
			=> Ask("Kreis oder Bogen wählen", InputKind.Pick);

		/// <summary>
		/// Polylines qualify only if they contain at least one arc primitive.
		/// </summary>
		public override bool CanPick(Entity e)
			=> e is CircleEnt || e is ArcEnt || (e is PolyEnt p && p.Prims().Any(x => x is ArcP));

		public override void OnPick(Entity e, V2 at)
		{
			switch (e)
			{
				case CircleEnt ci: _c = ci.C; _r = ci.R; break;
				case ArcEnt ar: _c = ar.C; _r = ar.R; break;
				case PolyEnt pl:
					var arc = pl.Prims().OfType<ArcP>().OrderBy(x => PrimMath.Distance(x, at)).FirstOrDefault();
					// If no arc is found, the pick is ignored and the pick prompt remains.
					if (arc is null) return;
					_c = arc.C; _r = arc.R;
					break;
				default: return;
			}
			_picked = true;
			Base = _c;
			Ask("Position der Maßzahl angeben", InputKind.Point);
		}

		private DimEnt Make(V2 loc)
		{
			// Example: center (0,0), r 5, cursor (3,4) gives dir (0.6,0.8) and P2 (3,4). A cursor
			// on the center falls back to +X.
			V2 dir = (loc - _c).LengthSq > 1e-18 ? (loc - _c).Normalized() : new V2(1, 0);
			return new DimEnt
			{
				Type = _diameter ? DimKind.Diameter : DimKind.Radius,
				P1 = _c,
				P2 = _c + dir * _r,
				Loc = loc,
			};
		}

		public override void OnPoint(V2 p)
		{
			if (!_picked) return;
			DimEnt d = Make(p);
			Ed.Commit(Title, () => DimLayer.Add(Ed, d));
			Done = true;
		}

		public override void BuildPreview(Preview pv, V2 cursor)
		{
			if (_picked) pv.Entities.Add(Make(cursor));
		}

		public override string? Dynamic(V2 cursor)
			=> _picked ? Make(cursor).DisplayText(Doc.Dim) : null;
	}
}
