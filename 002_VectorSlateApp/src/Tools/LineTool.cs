/*
 * Draws a chain of separate lines. Each point after the first commits one LineEnt from the
 * previous point, so every segment is its own Commit. _pts holds the accepted points and _made the
 * committed segments, always one fewer. "Zurück" undoes the last segment and drops the last point
 * to keep that pairing, and "Schließen" feeds the first point back in to close the chain.
 */
using System.Collections.Generic;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;

namespace VectorSlate.App.Tools
{
	/// <summary>Linie: Startpunkt, dann wiederholt der nächste Endpunkt.</summary>
	public sealed class LineTool : Tool
	{
		public override string Title => "Linie";

		private readonly List<V2> _pts = new();
		private readonly List<LineEnt> _made = new();

		public override void Begin() => Ask("Ersten Punkt angeben", InputKind.Point);

		public override void OnPoint(V2 p)
		{
			if (_pts.Count > 0 && p.Near(_pts[^1])) return;   // doppelter Punkt wird ignoriert
			if (_pts.Count > 0)
			{
				V2 a = _pts[^1];
				LineEnt? made = null;
				// The new segment is captured through the lambda so that "Zurück" can later drop
				// it from _made.
				Ed.Commit("Linie", () => made = Add(new LineEnt(a, p)));
				_made.Add(made!);
			}
			_pts.Add(p);
			Base = p;
			// Closing is offered only from three points on, since with two points it would just
			// draw back over the first segment.
			Ask("Nächsten Punkt angeben", InputKind.Point,
				_pts.Count >= 3 ? new[] { "Schließen", "Zurück" } : new[] { "Zurück" });
		}

		public override void OnKeyword(string k)
		{
			if (k == "Zurück" && _made.Count > 0)
			{
				Ed.History.Undo(Doc);                         // die letzte Strecke
				_made.RemoveAt(_made.Count - 1);
				_pts.RemoveAt(_pts.Count - 1);
				// The previous point becomes the base again, so the rubber-band preview restarts
				// from it.
				Base = Ed.LastPoint = _pts[^1];
				Ask("Nächsten Punkt angeben", InputKind.Point,
					_pts.Count >= 3 ? new[] { "Schließen", "Zurück" } : new[] { "Zurück" });
			}
			else if (k == "Schließen" && _pts.Count >= 3)
			{
				// Closing reuses OnPoint, which commits the segment back to the start; for
				// example, points P0, P1, P2 get a third segment P2→P0.
				OnPoint(_pts[0]);
				Done = true;
			}
		}

		public override void BuildPreview(Preview pv, V2 cursor)
		{
			if (Base is V2 a) pv.Entities.Add(new LineEnt(a, cursor));
		}
	}
}
