/*
 * Implements the trim, extend, offset, fillet, chamfer, break, explode and join commands on
 * drawing entities. Results are built from clones or new entities. Trim, break, offset and join
 * first turn an entity into a Chain, whose positions are a parameter from 0 to its N, and turn
 * primitive lists or parameter ranges back into entities with Chain.ToEntity. Extend follows a
 * long ray, or an arc's own circle, to the nearest boundary. Offset shifts each primitive, then
 * reconnects neighbours through JoinPoint, WithEnd and WithStart; fillet and chamfer share Corner
 * for their intersection geometry. Failures return null, and fillet and chamfer also set an error
 * message.
 */
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;

namespace VectorSlate.Core.Ops;

public static class Modify
{
   /// <summary>
   /// Smallest radius an offset circle, arc or arc piece may keep; at or below it the offset
   /// returns null.
   /// </summary>
   const double Eps = 1e-9;

   /// <summary>
   /// TRIM: cuts the target line/arc/polyline at its crossings with the given cutters and removes
   /// the piece around the pick point between the nearest crossings. The pieces beyond them are
   /// kept. Returns null if nothing gets cut.
   /// </summary>
   public static List<Entity> Trim( Entity target, IEnumerable<Entity> cutters, V2 pick )
   {
     // Entities that yield no chain make Trim return null.
     Chain c = Chain.From ( target );
     if ( c is null )
       return null;
     // The target is left out so its own primitives give no cut points; every other cutter
     // contributes all of its primitives.
     List<double> cuts = c.CutParams ( cutters.Where ( k => k != target ).SelectMany ( k => k.Prims () ) );
     // sp is the pick's position in chain parameter, compared below with the cut parameters.
     double sp = c.ParamOf ( pick );
     List<Entity> res = new List<Entity> ();

     if ( !c.Closed )
       {
         // lo and hi close in on the nearest cut below and above sp, ignoring cuts within 1e-9 of
         // either end. Example: N = 3, cuts 0.5, 1.2, 2.7 and sp = 1.5 give lo = 1.2 and hi = 2.7.
         double lo = 0, hi = c.N;
         foreach ( double t in cuts )
           {
             if ( t < sp - 1e-9 && t > 1e-9 )
               lo = Math.Max ( lo, t );
             if ( t > sp + 1e-9 && t < c.N - 1e-9 )
               hi = Math.Min ( hi, t );
           }
         if ( lo <= 1e-9 && hi >= c.N - 1e-9 )
           return null; // no cutter crossed on either side of the pick
         // The start piece is kept only when lo moved off 0; with a cut on just one side, the
         // whole stretch from the pick to that end is removed and a single piece remains.
         if ( lo > 1e-9 )
           {
             Entity a = Chain.ToEntity ( c.Sub ( 0, lo ), target );
             if ( a is not null )
               res.Add ( a );
           }
         if ( hi < c.N - 1e-9 )
           {
             Entity b = Chain.ToEntity ( c.Sub ( hi, c.N ), target );
             if ( b is not null )
               res.Add ( b );
           }
         return res;
       }

     // A closed chain needs two crossings to bound a removable span; one cut would only open the
     // loop.
     if ( cuts.Count < 2 )
       return null;
     // prev and next are the cuts just below and above the pick; when a side has none, the last or
     // first cut in the list is used instead. Example: cuts [0.5, 2.5] and sp = 0.2 give prev =
     // 2.5 and next = 0.5.
     double prev = cuts.Where ( ( double k ) => k < sp ).DefaultIfEmpty ( cuts [cuts.Count - 1] ).Max ();
     double next = cuts.Where ( ( double k ) => k > sp ).DefaultIfEmpty ( cuts [0] ).Min ();
     // The wrap-around range from next to prev leaves out the span that contains the pick.
     Entity w = Chain.ToEntity ( c.SubWrap ( next, prev ), target );
     if ( w is not null )
       res.Add ( w );
     return res;
   }

   /// <summary>
   /// EXTEND: lengthens a line/arc/polyline at the end nearer the pick until it meets a boundary.
   /// Boundaries stay unchanged.
   /// </summary>
   public static Entity Extend( Entity target, IEnumerable<Entity> boundaries, V2 pick )
   {
     // Boundaries are flattened into primitives, without the target, so it can't stop its own
     // extension.
     List<Prim> prims = boundaries.Where ( ( Entity b ) => b != target ).SelectMany ( ( Entity b ) => b.Prims () ).ToList ();
     if ( prims.Count == 0 )
       return null;
     //length of the ray that searches for a boundary
     const double far = 10000000;
     switch ( target )
       {
         case LineEnt l:
           {
             // atA is true when the pick is nearer B; B then moves outward along A→B, otherwise A
             // moves outward along B→A.
             bool atA = pick.DistanceTo ( l.B ) < pick.DistanceTo ( l.A );
             V2 orig = atA ? l.B : l.A;
             V2 dir = (atA ? l.B - l.A : l.A - l.B).Normalized ();
             // Only hits ahead of the moving endpoint count, so the line never gets shorter.
             V2? hit = NearestAlongRay ( orig, dir, far, prims );
             if ( hit is null )
               return null;
             LineEnt r = ( LineEnt )l.Clone ();
             if ( atA )
               r.B = hit.Value;
             else
               r.A = hit.Value;
             return r;
           }

         case ArcEnt a:
           {
             //an arc extends along its own circle; the smallest positive turn that reaches a
             //boundary wins, and the sweep may not exceed a full circle
             bool atEnd = pick.DistanceTo ( a.EndPoint ) < pick.DistanceTo ( a.StartPoint );
             // A full circle is intersected so that boundaries outside the current sweep are
             // found.
             ArcP circle = new ArcP ( a.C, a.R, 0, Geo.TwoPi );
             double best = double.PositiveInfinity, ba = 0;
             foreach ( Prim p in prims )
               foreach ( V2 x in PrimMath.Intersect ( circle, p, 1e-7 ) )
                 {
                   double ang = (x - a.C).Angle;
                   // delta is the counter-clockwise turn from End to the hit, or from the hit to
                   // Start when growing backward. Example: with Sweep = π/2, a hit 3π/2 past End
                   // fails delta < TwoPi - Sweep, because it would close the circle.
                   double delta = atEnd ? Geo.CcwDelta ( a.End, ang ) : Geo.CcwDelta ( ang, a.Start );
                   if ( delta > 1e-7 && delta < best && delta < Geo.TwoPi - a.Sweep )
                     {
                       best = delta;
                       ba = ang;
                     }
                 }
             if ( double.IsInfinity ( best ) )
               return null;
             ArcEnt r = ( ArcEnt )a.Clone ();
             if ( atEnd )
               r.End = Geo.Norm ( ba );
             else
               r.Start = Geo.Norm ( ba );
             return r;
           }

         // Closed polylines and those with fewer than two points fall through to default.
         case PolyEnt p when !p.Closed && p.Pts.Count >= 2:
           {
             bool atEnd = pick.DistanceTo ( p.Pts [p.Pts.Count - 1] ) < pick.DistanceTo ( p.Pts [0] );
             // The segment at the picked end decides whether extending is allowed; only a straight
             // one is extended.
             int seg = atEnd ? p.SegmentCount - 1 : 0;
             if ( Math.Abs ( p.BulgeAt ( seg ) ) > 1e-12 )
               return null; //bulged end segments are not extended
             V2 orig = atEnd ? p.Pts [p.Pts.Count - 1] : p.Pts [0];
             V2 prev = atEnd ? p.Pts [p.Pts.Count - 2] : p.Pts [1];
             // The ray continues the end segment outward, from its neighbouring vertex through the
             // end vertex.
             V2? hit = NearestAlongRay ( orig, (orig - prev).Normalized (), far, prims );
             if ( hit is null )
               return null;
             PolyEnt r = ( PolyEnt )p.Clone ();
             // Only the end vertex moves, so the end segment grows along its own direction.
             if ( atEnd )
               r.Pts [r.Pts.Count - 1] = hit.Value;
             else
               r.Pts [0] = hit.Value;
             return r;
           }

         // Other entity types can't be extended.
         default:
           return null;
       }
   }

   /// <summary>
   /// Stands in for a ray with a segment of length far and returns the hit nearest from, or null.
   /// dir must be a unit vector so t is a distance. Hits within 1e-7 are skipped, so an endpoint
   /// already on a boundary isn't chosen.
   /// </summary>
   static V2? NearestAlongRay ( V2 from, V2 dir, double far, List<Prim> bounds )
   {
     SegP ray = new SegP ( from, from + dir * far );
     double best = double.PositiveInfinity;
     V2? at = null;
     foreach ( Prim p in bounds )
       foreach ( V2 x in PrimMath.Intersect ( ray, p, 1e-9 ) )
         {
           double t = (x - from).Dot ( dir );
           if ( t > 1e-7 && t < best )
             {
               best = t;
               at = x;
             }
         }
     return at;
   }

   /// <summary>Offset a primitive by `dist` to the side of `side`.</summary>
   public static Entity Offset ( Entity e, double dist, V2 side )
   {
     // Zero or negative distances give null; the side point, not the sign of dist, picks the
     // direction.
     if ( dist <= 0 )
       return null;
     switch ( e )
       {
         case LineEnt l:
           V2 n = (l.B - l.A).Perp.Normalized ();
           // s is +1 when side lies on the n side of the line, else -1, so both endpoints move by
           // dist toward the side point.
           double s = (side - l.A).Dot ( n) >= 0 ? 1 : -1;
           LineEnt r = ( LineEnt )l.Clone ();
           r.A = r.A + n * dist * s;
           r.B = r.B + n * dist * s;
           return r;

         case CircleEnt c:
           // A side point inside the circle shrinks it, otherwise it grows. Example: R = 5, dist =
           // 2 gives 3 inside and 7 outside; dist = 5 inside gives 0 and null.
           double nr = side.DistanceTo ( c.C ) < c.R ? c.R - dist : c.R + dist;
           if ( nr <= Eps )
             return null;
           CircleEnt cc = ( CircleEnt )c.Clone ();
           cc.R = nr;
           return cc;

         case ArcEnt a:
           // Same rule as the circle; centre and angles are kept.
           double rr = side.DistanceTo ( a.C ) < a.R ? a.R - dist : a.R + dist;
           if ( rr <= Eps )
             return null;
           ArcEnt ar = ( ArcEnt )a.Clone ();
           ar.R = rr;
           return ar;

         // Only a full ellipse whose ratio is within Eps of 1 matches; it is offset as a circle of
         // its major length, and other ellipses return null.
         case EllipseEnt el when el.IsFull && Math.Abs ( el.Ratio - 1 ) < Eps :
           //circular enough to offset as a circle
           return Offset ( new CircleEnt ( el.C, el.Major.Length ).WithStyleOf ( el ), dist, side );

         case PolyEnt p:
           return OffsetPoly ( p, dist, side );
       }
     return null;
   }

   static Entity OffsetPoly ( PolyEnt p, double dist, V2 side )
   {
     //locate the segment nearest the pick and offset every segment of the polyline together -
     //arcs open or close radially, so dist means the same thing along the whole chain
     Chain c = Chain.From ( p );
     if ( c is null )
       return null;
     // The integer part of the pick's chain parameter selects the nearest primitive; clamping
     // keeps a parameter of exactly N on the last one.
     int idx = Math.Clamp ( ( int )Math.Floor ( c.ParamOf ( side ) ), 0, c.N - 1 );
     ( V2 near, double tp ) = c.Prims [idx].Closest ( side );
     V2 t = c.Prims [idx].Tangent ( tp );
     // The cross product's sign shows the pick's side of the nearest primitive; mv then carries
     // that side to every primitive.
     double s = t.Cross ( side - near ) >= 0 ? 1 : -1;
     double mv = dist * s;
     List<Prim> off = new List<Prim> ();
     foreach ( Prim q in c.Prims )
       switch ( q )
           {
             case SegP g:
               // Each segment shifts by mv along its normalised Perp.
               V2 nn = (g.B - g.A).Perp.Normalized () * mv;
               off.Add ( new SegP ( g.A + nn, g.B + nn ) );
               break;

             case ArcP a:
               // The sweep's sign decides whether a positive mv shrinks or grows the radius,
               // because an arc's inner side depends on its turning direction. Example: R = 4,
               // Sweep > 0, mv = 1 gives 3.
               double nr = a.R - Math.Sign ( a.Sweep ) * mv;
               if ( nr <= Eps )
                 return null; //would collapse inside this arc
               off.Add ( a with { R = nr } );
               break;
           }

     //consecutive offset pieces are cut back or lengthened to where they meet
     int n = p.Closed ? off.Count : off.Count - 1;
     List<Prim> capped = new List<Prim> ( off );
     for ( int k = 0; k < n; k++ )
       {
         int nx = (k + 1) % off.Count;
         // Joins read from capped, so a piece whose start was moved by the previous join keeps
         // that start when its end is adjusted.
         V2? x = JoinPoint ( capped [k], capped [nx] );
         if ( x is not null )
           {
             capped [k] = WithEnd ( capped [k], x.Value );
             capped [nx] = WithStart ( capped [nx], x.Value );
           }
       }

     //close any join that is still open with a connector
     List<Prim> fin = new List<Prim> ();
     // Where JoinPoint found no meeting point a gap remains, and a straight connector bridges it
     // as a bevel.
     for ( int k = 0; k < capped.Count; k++ )
       {
         fin.Add ( capped [k] );
         if ( k + 1 < capped.Count || p.Closed )
           {
             Prim nx = capped [(k + 1) % capped.Count];
             if ( !capped [k].End.Near ( nx.Start, 1e-7 ) && (k + 1 < capped.Count || p.Closed) )
               fin.Add ( new SegP ( capped [k].End, nx.Start ) );
           }
       }
     // When the result is a polyline it takes the source's Closed flag.
     Entity res = Chain.ToEntity ( fin, p );
     if ( res is PolyEnt pe )
       pe.Closed = p.Closed;
     return res;
   }

   /// <summary>Where two consecutive primitives meet; null when they stay apart (bevel).</summary>
   static V2? JoinPoint ( Prim a, Prim b )
   {
     // hint, the midpoint of the gap, selects among several candidate intersections the one
     // nearest the corner.
     V2 hint = (a.End + b.Start) / 2;
     List<V2> c = new List<V2> ();
     // Pieces already touching within Near's default tolerance keep their shared point.
     if ( a.End.Near ( b.Start ) )
       return a.End;
     switch ( a, b )
       {
         // Two segments are intersected as infinite lines; when LineLine reports no intersection
         // there is no candidate.
         case (SegP u, SegP v) when GeoHit ( u, v, out V2 x ):
           c.Add ( x );
           break;

         case (SegP u, ArcP v):
           // A segment's line is intersected with the arc's full circle, taking the point from
           // each result tuple.
           c.AddRange ( PrimMath.LineCircle ( u.A, u.B - u.A, v.C, v.R ).Select ( ( r ) => r.Item1 ) );
           break;

         case (ArcP u, SegP v):
           c.AddRange ( PrimMath.LineCircle ( v.A, v.B - v.A, u.C, u.R ).Select ( ( r ) => r.Item1 ) );
           break;

         case (ArcP u, ArcP v):
           c.AddRange ( PrimMath.CircleCircle ( u.C, u.R, v.C, v.R ) );
           break;
       }
     // No candidate gives null, and the caller leaves a gap for a connector.
     return c.Count == 0 ? null : c.OrderBy ( ( V2 k ) => k.DistanceTo ( hint ) ).First ();
   }

   static bool GeoHit ( SegP a, SegP b, out V2 x )
   {
     if ( Geo.LineLine ( a.A, a.B - a.A, b.A, b.B - b.A, out x, out _, out _ ) )
       return true;
     return false;
   }

   static Prim WithEnd ( Prim p, V2 x )
   {
     switch ( p )
       {
         case SegP s:
           return new SegP ( s.A, x );

         case ArcP a:
           // Moving an arc's end keeps A0 and recomputes the sweep to x's angle, keeping the old
           // turning direction.
           return a with { Sweep = SignedSweep ( a.A0, (x - a.C).Angle, a.Sweep ) };
       }
     return p;
   }

   static Prim WithStart ( Prim p, V2 x )
   {
     if ( p is SegP s )
       return new SegP ( x, s.B );
     ArcP a = ( ArcP )p;
     // Moving the start keeps the old end angle A1 fixed; any non-segment is treated as an arc.
     double a1 = a.A1;
     double a0 = (x - a.C).Angle;
     return a with { A0 = a0, Sweep = SignedSweep ( a0, a1, a.Sweep ) };
   }

   /// <summary>
   /// Measures from→to counter-clockwise for a non-negative old sweep, else clockwise as a negative
   /// value. Example: from 0 to π/2 gives π/2, or -3π/2 for a negative old sweep.
   /// </summary>
   static double SignedSweep ( double from, double to, double oldSweep ) =>
     oldSweep >= 0 ? Geo.CcwDelta ( from, to ) : -Geo.CcwDelta ( to, from );

   /// <summary>
   /// FILLET between two lines; radius 0 => sharp corner (both lines meet at the intersection).
   /// </summary>
   public static (LineEnt l1, LineEnt l2, ArcEnt arc)? Fillet ( LineEnt l1, V2 pick1, LineEnt l2, V2 pick2, double r, out string error )
   {
     error = null;
     // Corner fails only when the two lines have no intersection, reported as parallel.
     if ( !Corner ( l1, pick1, l2, pick2, out V2 x, out V2 u1, out V2 u2, out V2 far1, out V2 far2 ) )
       {
         error = "Die Linien sind parallel.";
         return null;
       }
     double theta = Math.Acos ( Math.Clamp ( u1.Dot ( u2 ), -1, 1 ) ); //angle between the rays x->u
     // An angle near 0 or π means the rays overlap or are collinear, and no arc fits between them.
     if ( theta < 1e-9 || theta > Math.PI - 1e-9 )
       {
         error = "Die Linien liegen auf einer Geraden.";
         return null;
       }
     LineEnt r1 = ( LineEnt )l1.Clone ();
     LineEnt r2 = ( LineEnt )l2.Clone ();
     // A zero radius trims or extends both lines to the intersection, with no arc.
     if ( r <= 1e-12 )
       {
         r1.A = far1;
         r1.B = x;
         r2.A = x;
         r2.B = far2;
         return (r1, r2, null);
       }
     // tlen is the distance from x to each tangent point. Example: perpendicular lines (theta =
     // π/2) and r = 2 give tan(π/4) = 1, so tlen = 2.
     double tlen = r / Math.Tan ( theta / 2 );
     // Both tangent points must lie on the kept part of their lines, up to the far endpoints.
     if ( tlen > far1.DistanceTo ( x ) + 1e-9 || tlen > far2.DistanceTo ( x ) + 1e-9 )
       {
         error = "Der Radius ist zu groß für diese Linien.";
         return null;
       }
     V2 t1 = x + u1 * tlen;
     V2 t2 = x + u2 * tlen;
     // The centre lies on the angle bisector at r / sin(theta/2) from x; for theta = π/2 and r = 2
     // that is about 2.83.
     V2 c = x + (u1 + u2).Normalized () * (r / Math.Sin ( theta / 2 ));
     r1.A = far1;
     r1.B = t1;
     r2.A = t2;
     r2.B = far2;
     double a1 = (t1 - c).Angle, a2 = (t2 - c).Angle;
     // The arc runs counter-clockwise the shorter way between the tangent angles, swapping start
     // and end when needed.
     ArcEnt arc = Geo.CcwDelta ( a1, a2 ) <= Math.PI
       ? new ArcEnt ( c, r, Geo.Norm ( a1 ), Geo.Norm ( a2 ) )
       : new ArcEnt ( c, r, Geo.Norm ( a2 ), Geo.Norm ( a1 ) );
     arc.WithStyleOf ( l1 );
     return (r1, r2, arc);
   }

   /// <summary>
   /// CHAMFER (Fase) between two lines. Equal distances give the classic corner cut;
   /// both zero degenerates to a sharp corner.
   /// </summary>
   public static (LineEnt l1, LineEnt l2, LineEnt cut)? Chamfer ( LineEnt l1, V2 pick1, LineEnt l2, V2 pick2, double d1, double d2, out string error )
   {
     error = null;
     if ( !Corner ( l1, pick1, l2, pick2, out V2 x, out V2 u1, out V2 u2, out V2 far1, out V2 far2 ) )
       {
         error = "Die Linien sind parallel.";
         return null;
       }
     LineEnt r1 = ( LineEnt )l1.Clone ();
     LineEnt r2 = ( LineEnt )l2.Clone ();
     // Only both distances zero give a sharp corner; a single zero still yields a cut line with
     // one end at x.
     if ( d1 <= 1e-12 && d2 <= 1e-12 )
       {
         r1.A = far1;
         r1.B = x;
         r2.A = x;
         r2.B = far2;
         return (r1, r2, null);
       }
     // Each distance runs from x along its own line and may not pass that line's far endpoint.
     if ( d1 > far1.DistanceTo ( x ) + 1e-9 || d2 > far2.DistanceTo ( x ) + 1e-9 )
       {
         error = "Der Fasenabstand ist zu groß für diese Linien.";
         return null;
       }
     V2 t1 = x + u1 * d1;
     V2 t2 = x + u2 * d2;
     r1.A = far1;
     r1.B = t1;
     r2.A = t2;
     r2.B = far2;
     LineEnt bevel = new LineEnt ( t1, t2 ).WithStyleOf ( l1 );
     return (r1, r2, bevel);
   }

   /// <summary>
   /// Corner geometry shared by fillet/chamfer: intersection point x, unit vectors from x along
   /// each line (toward the picked end), and the far endpoints kept by the operation.
   /// </summary>
   static bool Corner ( LineEnt l1, V2 pick1, LineEnt l2, V2 pick2,
                        out V2 x, out V2 u1, out V2 u2, out V2 far1, out V2 far2 )
   {
     x = u1 = u2 = far1 = far2 = default;
     // x is the intersection of the infinite lines, so it may lie beyond either segment.
     if ( !Geo.LineLine ( l1.A, l1.B - l1.A, l2.A, l2.B - l2.A, out x, out _, out _ ) )
       return false;
     // Each pick is projected onto its line; the direction from x to that projection chooses the
     // side of the intersection to keep.
     V2 side1 = PrimMath.ProjectOnLine ( pick1, l1.A, l1.B );
     V2 side2 = PrimMath.ProjectOnLine ( pick2, l2.A, l2.B );
     // A pick that projects onto x falls back to the direction of the endpoint farther from x.
     u1 = (side1 - x).LengthSq > 1e-18 ? (side1 - x).Normalized () : NearFar ( l1, x ).Normalized ();
     u2 = (side2 - x).LengthSq > 1e-18 ? (side2 - x).Normalized () : NearFar ( l2, x ).Normalized ();
     V2 xx = x, a = u1, b = u2;
     // The far endpoint is the one reaching farther along u.
     far1 = (l1.A - xx).Dot ( a ) >= (l1.B - xx).Dot ( a ) ? l1.A : l1.B;
     far2 = (l2.A - xx).Dot ( b ) >= (l2.B - xx).Dot ( b ) ? l2.A : l2.B;
     // When both endpoints lie behind x along u, a far point is set at the line's length along u,
     // at least 1e-6, so the kept line keeps a length.
     if ( (far1 - x).Dot ( u1 ) <= 1e-12 )
       far1 = x + u1 * Math.Max ( l1.Length, 1e-6 );
     if ( (far2 - x).Dot ( u2 ) <= 1e-12 )
       far2 = x + u2 * Math.Max ( l2.Length, 1e-6 );
     return true;
   }

   //direction toward the line's far endpoint (used when the pick lands exactly on x)
   static V2 NearFar ( LineEnt l, V2 x ) => l.A.DistanceTo ( x ) > l.B.DistanceTo ( x ) ? l.A - x : l.B - x;

   /// <summary>BREAK the object between two picked points.</summary>
   public static List<Entity> Break ( Entity e, V2 p1, V2 p2 )
   {
     Chain c = Chain.From ( e );
     if ( c is null )
       return null;
     double a = c.ParamOf ( p1 ), b = c.ParamOf ( p2 );
     List<Entity> res = new List<Entity> ();
     if ( !c.Closed )
       {
         // On an open chain pick order doesn't matter: the span between the picks is removed, and
         // an end piece is kept only if it reaches more than 1e-9 in parameter from its end.
         double lo = Math.Min ( a, b ), hi = Math.Max ( a, b );
         if ( lo > 1e-9 )
           {
             Entity p = Chain.ToEntity ( c.Sub ( 0, lo ), e );
             if ( p is not null )
               res.Add ( p );
           }
         if ( hi < c.N - 1e-9 )
           {
             Entity q = Chain.ToEntity ( c.Sub ( hi, c.N ), e );
             if ( q is not null )
               res.Add ( q );
           }
         return res;
       }
     // Identical picks on a closed chain remove nothing: a circle gives null, any other loop is
     // rebuilt from SubWrap(a, a).
     if ( Math.Abs ( a - b ) < 1e-9 )
       {
         if ( c.IsCircle )
           return null; //two identical picks on a circle: nothing to remove
         Entity whole = Chain.ToEntity ( c.SubWrap ( a, a ), e );
         if ( whole is not null )
           res.Add ( whole );
         return res;
       }
     // The kept part is the wrap-around range from the second pick to the first, so pick order
     // chooses which side is removed.
     Entity keep = Chain.ToEntity ( c.SubWrap ( b, a ), e );
     if ( keep is not null )
       res.Add ( keep );
     return res;
   }

   /// <summary>
   /// EXPLODE one object into its pieces: polylines into segments, dimensions into lines, arrows
   /// and text, hatches into loops or pattern lines, ellipses into a sampled polyline.
   /// Returns null for anything else.
   /// </summary>
   public static List<Entity> Explode ( Entity e, DimStyle style )
   {
     List<Entity> res = new List<Entity> ();
     switch ( e )
       {
         case PolyEnt p:
           // Every primitive becomes its own entity, styled from the polyline through ToEntity.
           foreach ( Prim q in p.Prims () )
             {
               Entity part = Chain.ToEntity ( new List<Prim> { q }, p );
               if ( part is not null )
                 res.Add ( part );
             }
           return res;

         case DimEnt d:
           {
             // The dimension is built with the given style; its lines, arrow polygons and text
             // each become separate entities.
             DimGraphics g = d.Build ( style );
             foreach ( Prim q in g.Lines )
               {
                 Entity part = Chain.ToEntity ( new List<Prim> { q }, d );
                 if ( part is not null )
                   res.Add ( part );
               }
             // Each arrow becomes a solid hatch whose single loop holds the arrow's points with
             // three zero bulges.
             foreach ( V2[] ar in g.Arrows )
               res.Add ( new HatchEnt
                            {
                              Pattern = "SOLID",
                              Loops = { new HatchLoop { Pts = ar.ToList (), Bulges = new List<double> { 0, 0, 0 } } }
                            }.WithStyleOf ( d ) );
             res.Add ( new TextEnt
                         {
                           P = g.TextPos,
                           Value = g.Text,
                           Height = g.TextHeight,
                           Rotation = g.TextAngle,
                           Align = TextAlign.Center
                         }.WithStyleOf ( d ) );
             return res;
           }

         case HatchEnt h:
           // Solid hatches become their loops as polylines; patterned ones become their individual
           // pattern lines.
           if ( h.IsSolid )
             foreach ( HatchLoop l in h.Loops )
               res.Add ( l.AsPoly ().WithStyleOf ( h ) );
           else
             foreach ( SegP s in h.PatternLines () )
               res.Add ( new LineEnt ( s.A, s.B ).WithStyleOf ( h ) );
           return res;

         case EllipseEnt el: //sampled into a polyline
           // The ellipse's primitives are flattened with Geo.TwoPi / 72 (5 degrees) as the step,
           // into a polyline closed when the ellipse is full.
           PolyEnt pl = new PolyEnt ( PrimMath.Flatten ( el.Prims (), Geo.TwoPi / 72 ).ToList (), el.IsFull ).WithStyleOf ( el );
           // For a full ellipse a last point repeating the first is dropped with its bulge, since
           // Closed already links them.
           if ( el.IsFull && pl.Pts.Count > 1 && pl.Pts [0].Near ( pl.Pts [pl.Pts.Count - 1] ) )
             {
               pl.Pts.RemoveAt ( pl.Pts.Count - 1 );
               pl.Bulges.RemoveAt ( pl.Bulges.Count - 1 );
             }
           res.Add ( pl );
           return res;
       }
     return null; //not explodable
   }

   /// <summary>
   /// JOIN: chains open pieces that meet end to end into one polyline; null unless every piece
   /// connects.
   /// </summary>
   public static PolyEnt Join ( IReadOnlyList<Entity> items, double tol = 1e-6 )
   {
     List<List<Prim>> chains = new List<List<Prim>> ();
     foreach ( Entity e in items )
       {
         // Closed chains and entities with no chain are skipped; fewer than two open chains give
         // null.
         Chain c = Chain.From ( e );
         if ( c is not null && !c.Closed )
           chains.Add ( new List<Prim> ( c.Prims ) );
       }
     if ( chains.Count < 2 )
       return null;
     // acc begins as the first chain and grows at either end, reversing a chain when its end meets
     // acc's end or its start meets acc's start.
     List<Prim> acc = chains [0];
     chains.RemoveAt ( 0 );
     bool grew = true;
     // Each pass attaches at most one chain, then restarts the scan; the loop stops when a full
     // pass attaches nothing, so with several matches the order of items decides.
     while ( grew && chains.Count > 0 )
       {
         grew = false;
         for ( int i = 0; i < chains.Count; i++ )
           {
             List<Prim> ch = chains [i];
             V2 head = acc [0].Start, tail = acc [acc.Count - 1].End;
             if ( ch [0].Start.Near ( tail, tol ) )
               acc.AddRange ( ch );
             else if ( ch [ch.Count - 1].End.Near ( tail, tol ) )
               acc.AddRange ( Reverse ( ch ) );
             else if ( ch [ch.Count - 1].End.Near ( head, tol ) )
               acc.InsertRange ( 0, ch );
             else if ( ch [0].Start.Near ( head, tol ) )
               acc.InsertRange ( 0, Reverse ( ch ) );
             else
               continue;
             chains.RemoveAt ( i );
             grew = true;
             break;
           }
       }
     if ( chains.Count > 0 )
       return null; //not all pieces touch end to end
     PolyEnt pl = new PolyEnt ();
     // Each primitive adds its start vertex and a bulge: zero for segments, derived from the sweep
     // for arcs.
     foreach ( Prim p in acc )
       {
         pl.Pts.Add ( p.Start );
         pl.Bulges.Add ( p is ArcP a ? Geo.BulgeFromSweep ( a.Sweep ) : 0 );
       }
     // A chain ending where it began becomes closed instead of repeating its first point;
     // otherwise the end point is appended with a trailing zero bulge.
     if ( acc [acc.Count - 1].End.Near ( acc [0].Start, tol ) )
       pl.Closed = true;
     else
       {
         pl.Pts.Add ( acc [acc.Count - 1].End );
         pl.Bulges.Add ( 0 );
       }
     // The style comes from the first item, even if that item was skipped as closed.
     return pl.WithStyleOf ( items [0] );
   }

   /// <summary>
   /// Reverses both the primitive order and each primitive's direction, so the chain runs from its
   /// old end to its old start.
   /// </summary>
   static IEnumerable<Prim> Reverse ( List<Prim> p ) => p.AsEnumerable ().Reverse ().Select ( ( Prim x ) => x.Reversed () );
}
