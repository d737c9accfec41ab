/*
 * Builds hatch entities either from a point inside an area or from picked closed objects. Loop
 * converts a closed polyline, circle or full ellipse into a boundary of vertices with per-vertex
 * bulges. For a point, OnPoint takes the smallest visible boundary containing it as the outer loop
 * and adds directly enclosed boundaries as islands. Each hatch is created in one undoable Commit
 * using the editor's current pattern, scale and angle, which the Muster keyword changes through an
 * asynchronous dialog.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;

namespace VectorSlate.App.Tools
{
    /// <summary>
    /// Schraffieren: einen Punkt innerhalb der Flaeche angeben (die kleinste
    /// umschliessende geschlossene Kontur wird gesucht, Inseln darin bleiben frei)
    /// oder geschlossene Objekte waehlen. Das Muster wird per Dialog eingestellt.
    /// </summary>
    public sealed class HatchTool : Tool
    {
        public override string Title => "Schraffur";

        public override void Begin() => AskPoint();

        private void AskPoint()
        {
            var m = HatchPatterns.Find(Ed.HatchPattern);
            Ask($"Punkt innerhalb der Fläche angeben – Muster {m.Title}",
                InputKind.Point, "Muster", "Objekte");
        }

        public override void OnKeyword(string k)
        {
            // The dialog runs without being awaited; the keyword step returns at once, and the
            // result is applied when the dialog closes.
            if (k == "Muster") { _ = ChooseAsync(); return; }
            if (k == "Objekte")
                Ask("Geschlossenes Objekt wählen", InputKind.Pick);
        }

        private async Task ChooseAsync()
        {
            if (Ed.Ui == null) return;
            var r = await Ed.Ui.ChooseHatchAsync(Ed.HatchPattern, Ed.HatchScale, Ed.HatchAngle);
            if (r != null)
            {
                Ed.HatchPattern = r.Value.pattern;
                Ed.HatchScale = r.Value.scale;
                Ed.HatchAngle = r.Value.angle;
            }
            // A cancelled dialog keeps the old settings but still re-prompts; AfterStep is called
            // by hand because this runs outside the editor's input path.
            AskPoint();
            Ed.AfterStep();
        }

        /// <summary>
        /// Limits picking to entities that Loop can turn into a boundary.
        /// </summary>
        public override bool CanPick(Entity e) => Loop(e) != null;

        /// <summary>Geschlossene, schraffierbare Polylinien, Kreise und volle Ellipsen.</summary>
        public static HatchLoop? Loop(Entity e)
        {
            switch (e)
            {
                case PolyEnt p when p.Closed && p.Pts.Count >= 2:
                    return new HatchLoop
                    {
                        Pts = p.Pts.ToList(),
                        Bulges = Enumerable.Range(0, p.Pts.Count).Select(p.BulgeAt).ToList()
                    };
                case CircleEnt c:
                    // A circle becomes two semicircles between the ends of its horizontal
                    // diameter; bulge 1 is a half-circle arc in the usual polyline bulge
                    // convention.
                    var cp = c.C + new V2(c.R, 0);
                    return new HatchLoop
                    {
                        Pts = new List<V2> { cp, c.C - new V2(c.R, 0) },
                        Bulges = new List<double> { 1, 1 }
                    };
                case EllipseEnt el when el.IsFull:
                    var pts = PrimMath.Flatten(el.Prims()).ToList();
                    pts.RemoveAt(pts.Count - 1);    // der Kurven-Endpunkt fällt mit dem Anfang zusammen
                    // The ellipse is flattened to straight segments, so every bulge is zero.
                    return new HatchLoop { Pts = pts, Bulges = pts.Select(_ => 0.0).ToList() };
            }
            return null;
        }

        public override void OnPick(Entity e, V2 at)
        {
            var l = Loop(e);
            if (l == null) { Ed.Say("Nur geschlossene Polylinien, Kreise und Ellipsen.", true); return; }
            // Each picked object gives a separate hatch with a single loop and no islands.
            Make(new List<HatchLoop> { l });
            Ask("Weiteres geschlossenes Objekt wählen", InputKind.Pick);
        }

        public override void OnPoint(V2 p)
        {
            // Alle geschlossenen Umrandungen am Punkt; die kleinste ist die Aussenkontur.
            var cand = Doc.Entities
                .Where(Doc.IsVisible)
                .Select(e => (e, l: Loop(e)))
                .Where(x => x.l != null)
                .Select(x => (x.e, l: x.l!, pts: x.l!.Flatten()))
                .ToList();

            // Loops with fewer than three flattened points are dropped; sorting by absolute area
            // puts the smallest containing loop first, so a circle of area 100 inside a rectangle
            // of area 400 becomes the outer loop.
            var inside = cand
                .Where(c => c.pts.Count >= 3 && PrimMath.InPolygon(c.pts, p))
                .OrderBy(c => System.Math.Abs(PrimMath.SignedArea(c.pts)))
                .ToList();

            if (inside.Count == 0)
            {
                Ed.Say("Keine geschlossene Umrandung gefunden – Konturen mit „Verbinden“ " +
                       "zu einer geschlossenen Polylinie machen oder [Objekte] wählen.", true);
                return;
            }

            var outer = inside[0];
            var loops = new List<HatchLoop> { outer.l };
            var outerArea = System.Math.Abs(PrimMath.SignedArea(outer.pts));

            // Inseln: alle anderen Umrandungen, die in der Aussenkontur liegen.
            foreach (var c in cand)
            {
                // Skips the outer loop itself, loops at least as large as it, and loops containing
                // the point, which enclose the outer loop instead.
                if (ReferenceEquals(c.e, outer.e) ||
                    c.pts.Count < 3 ||
                    System.Math.Abs(PrimMath.SignedArea(c.pts)) >= outerArea ||
                    PrimMath.InPolygon(c.pts, p))
                    continue;
                // Only direct children become islands: with circle A inside the outer loop and
                // circle B inside A, A is added, but B is excluded because A contains it.
                // Containment is judged by the flattened vertices only.
                if (c.pts.All(q => PrimMath.InPolygon(outer.pts, q)) &&
                    !cand.Any(o => !ReferenceEquals(o.e, outer.e) && !ReferenceEquals(o.e, c.e) &&
                                   o.pts.Count >= 3 && System.Math.Abs(PrimMath.SignedArea(o.pts)) < outerArea &&
                                   o.pts.All(q => PrimMath.InPolygon(outer.pts, q)) &&
                                   c.pts.All(q => PrimMath.InPolygon(o.pts, q))))
                    loops.Add(c.l);
            }

            Make(loops);
        }

        private void Make(List<HatchLoop> loops)
        {
            var h = new HatchEnt { Loops = loops, Pattern = Ed.HatchPattern,
                                   Scale = Ed.HatchScale, Angle = Ed.HatchAngle };
            Ed.Commit("Schraffur", () => Add(h));
            // The island count is the number of loops minus the outer one.
            Ed.Say("Schraffur erstellt (" + (loops.Count > 1 ? $"{loops.Count - 1} Insel(n)" : "ohne Inseln") + ").");
        }
    }
}
