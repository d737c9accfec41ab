/*
 * Builds an angular dimension from a vertex and one point on each leg. These come either from two
 * picked non-parallel lines or, after Enter at the first prompt, from three typed points. In pick
 * mode the lines' intersection becomes the vertex, and each pick point is projected onto its own
 * line to get a leg point. In point mode OnPoint fills the vertex, the first leg and the second
 * leg in that order. Once all three are set, the next point places the arc, and Make turns this
 * state into the DimEnt used for the preview, the live text and the commit.
 */
using System;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;

namespace VectorSlate.App.Tools
{
	/// <summary>Maßbezug für den Winkel zwischen zwei Linien.</summary>
	public sealed class AngularDimTool : Tool
	{
		public override string Title => "Bemaßung Winkel";

		private LineEnt _l1;
		private V2 _pick1;
		/// <summary>
		/// Which of these are still null acts as the progress marker that decides what OnPoint does
		/// with the next point.
		/// </summary>
		private V2? _vertex, _a, _b;
		private bool _pointMode;

		public override void Begin()
			=> Ask("Erste Linie wählen (Eingabe = Scheitelpunkt angeben)", InputKind.Pick);

		/// <summary>
		/// Excluding _l1 forces the second pick onto a different line.
		/// </summary>
		public override bool CanPick(Entity e) => e is LineEnt && e != _l1;

		public override void OnEnter()
		{
			// Enter switches to point mode only at the very first prompt; after a line is picked,
			// or once in point mode, it ends the tool.
			if (_l1 is null && !_pointMode)
			{
				_pointMode = true;
				Ask("Scheitelpunkt angeben", InputKind.Point);
				return;
			}
			Done = true;
		}

		public override void OnPick(Entity e, V2 at)
		{
			if (e is not LineEnt l2) return;

			if (_l1 is null)
			{
				_l1 = l2; _pick1 = at;
				Ask("Zweite Linie wählen", InputKind.Pick);
				return;
			}

			// Each line goes in as start point plus direction (B − A). A false result leaves _l1
			// in place, so the user can simply pick another second line.
			if (!Geo.LineLine(_l1.A, _l1.B - _l1.A, l2.A, l2.B - l2.A,
					out V2 v, out _, out _))
			{
				Ed.Say("Die Linien sind parallel.", true);
				return;
			}
			_vertex = v;
			// The projected pick point decides on which side of the vertex each leg lies, so where
			// the lines are clicked selects the angle that is dimensioned.
			_a = PrimMath.ProjectOnLine(_pick1, _l1.A, _l1.B);
			_b = PrimMath.ProjectOnLine(at, l2.A, l2.B);
			// Schenkelpunkt im Scheitel: den vom Scheitel entfernteren Endpunkt der Linie nehmen
			if (_a.Value.Near(v)) _a = _l1.A.DistanceTo(v) > _l1.B.DistanceTo(v) ? _l1.A : _l1.B;
			if (_b.Value.Near(v)) _b = l2.A.DistanceTo(v) > l2.B.DistanceTo(v) ? l2.A : l2.B;
			Base = v;
			Ask("Position des Maßbogens angeben", InputKind.Point);
		}

		public override void OnPoint(V2 p)
		{
			if (_pointMode && _vertex is null)
			{
				_vertex = p; Base = p;
				Ask("Punkt auf dem ersten Schenkel", InputKind.Point);
				return;
			}
			if (_pointMode && _a is null) { _a = p; Ask("Punkt auf dem zweiten Schenkel", InputKind.Point); return; }
			if (_pointMode && _b is null) { _b = p; Ask("Position des Maßbogens angeben", InputKind.Point); return; }
			// In pick mode, points arriving before both lines are picked are ignored.
			if (_vertex is null || _a is null || _b is null) return;

			DimEnt d = Make(p);
			Ed.Commit(Title, () => DimLayer.Add(Ed, d));
			Done = true;
		}

		private DimEnt Make(V2 loc) => new DimEnt
		{
			Type = DimKind.Angular,
			P1 = _vertex!.Value,
			P2 = _a!.Value,
			P3 = _b!.Value,
			Loc = loc,
		};

		public override void BuildPreview(Preview pv, V2 cursor)
		{
			// A cursor on the vertex gives the arc no radius, so no preview is built then; Dynamic
			// falls back to the base text in the same case.
			if (_vertex is not null && _a is not null && _b is not null
				&& !cursor.Near(_vertex.Value))
				pv.Entities.Add(Make(cursor));
		}

		public override string? Dynamic(V2 cursor)
			=> _vertex is null || _a is null || _b is null || cursor.Near(_vertex.Value) ? base.Dynamic(cursor)
			: Make(cursor).DisplayText(Doc.Dim);
	}
}
