/*
 * Converts a solid model whose faces come in parallel pairs one thickness apart into a sheet-metal
 * model of flat E3Plane pieces joined by E3Flex bends. GatherData indexes every surface, links
 * shared edges into per-face Coedge maps, and takes the largest face with an opposite partner as
 * the seed, which fixes the thickness. Process spreads from the seed through a queue, pairing
 * touching cylinders and planes across the thickness, then builds one thick entity per pair and
 * attaches it to the piece it was reached from (its Leeward). Holes and bosses between paired
 * planes become Formings; later passes add leftover paired planes and merge nearby formings.
 */
using static Flux.MathNames;
using System.Collections.Immutable;
using System.Xml.Linq;
using Flux.Internal;
using static System.Math;

namespace Flux;

/// <summary>
/// mThickModel is added to and never cleared, so each Process call on one instance adds to the same
/// output model.
/// </summary>
public sealed class Thickener( Model3 model ) {
   readonly Model3 mModel = model;
   EDoFlags mDoFlags;
   readonly Model3 mThickModel = new();
   /// <summary>
   /// Used only for the K-factor lookup in BuildFlex; falls back to the first entry of Material.All
   /// when the model has no owner.
   /// </summary>
   readonly Material mMatl = model.Owner?.Info.Material ?? Material.All[0];
   /// <summary>
   /// Flood-fill work list for Process: holds the seed and each face whose Pair was just set; its
   /// partner is reached through Pair, not queued.
   /// </summary>
   readonly Queue<THData> mToConnect = [];
   /// <summary>
   /// Reused by BuildFlex for both the centroid tessellation and the per-contour tessellation, and
   /// cleared before each use.
   /// </summary>
   readonly List<Point3> mPts = []; // internal scratch buffer
   readonly string mSrcFilename = model.Owner?.Info.SrcFilename ?? "";

   /// <summary>
   /// One entry per model entity at the same index, so EdgeIdx.Ent and Leeward index straight into
   /// it.
   /// </summary>
   internal THData[] Data;
   /// <summary>
   /// Set once in GatherData from the seed pair and used as the scale for every later pairing
   /// tolerance.
   /// </summary>
   double mThickness;
   Layer3 mLayer;

   /// <summary>
   /// Returns CantConvertToSheetMetal with a null model when no seed pair exists; otherwise OK,
   /// even if only the seed pair was converted.
   /// </summary>
   public EResult Process( out Model3 model, EDoFlags flags ) {
      model = default;
      mDoFlags = flags;
      THData seed = GatherData();
      if( seed == null ) return EResult.CantConvertToSheetMetal;
      List<THData> connected = [];

      // Make single, thick model
      mToConnect.Enqueue(seed);
      // Breadth-first: a plane only looks for bend cylinders, while a cylinder looks for both the
      // next flange plane and a following bend, so chains like plane, bend, bend, plane are
      // followed.
      while( mToConnect.Count > 0 ) {
         THData c1 = mToConnect.Dequeue();
         connected.Add(c1);
         if( c1.IsPlane ) {
            GetTouchingCylinders(c1, c1.Pair);
         } else {
            GetTouchingPlanes(c1, c1.Pair);
            GetTouchingCylinders(c1, c1.Pair);
         }
      }
      // Building runs in queue order, so a piece's Leeward face comes earlier in the list and
      // already holds an E3Thick to attach to.
      foreach( THData c1 in connected ) {
         if( c1.IsPlane ) BuildPlane(c1, c1.Pair);
         if( c1.Cylinder != null ) BuildFlex(c1, c1.Pair);
      }

      // Gather formings
      foreach( THData c1 in connected.Where(a => a.IsPlane).OrderBy(a => a.Area) ) {
         // Smallest planes go first; both faces of each pair are scanned, since a hole or boss can
         // start from either side.
         MarkFormings(c1, c1.Pair);
         MarkFormings(c1.Pair, c1);
      }

      // Build thick planes from keeper planes
      if( mThickModel.Baseplane != null && !flags.Has(EDoFlags.ShallowThicken) ) {
         // The second pass accepts only partners one base thickness apart within 1%; e.g.
         // thickness 2 accepts 1.98 to 2.02.
         double prevBaseTh = mThickModel.Baseplane.Thickness;
         foreach( THData d in Data ) {
            if( d.E3Thick != null ) continue;
            if( d.IsSideWall || d.IsExtSideWall || d.IsForming || !d.IsPlane ) continue;
            d.Pair ??= d.ComputePairPlane(prevBaseTh * 0.99, prevBaseTh * 1.01, true); // gets pair plane at different Z
            if( d.Pair != null ) BuildPlane(d, d.Pair, true);
         }
      }

      // Runs after all planes exist, since merging walks every E3Plane's forming list.
      MergeFormings();

      model = mThickModel;
      model?.AlignFaces();
      // The owner's K-Factor entry overrides every bend only when it parses and lies in 0.01 to
      // 0.9; e.g. "0.44" applies, "1.2" is ignored and the material values from BuildFlex stay.
      if( mModel.Owner != null &&
         model != null &&
         mModel.Owner.Info.Dict.TryGetValue("K-Factor", out string kf) &&
         double.TryParse(kf, out var factor) &&
         factor.Between(0.01, 0.9) ) {
         foreach( E3Flex e in model.Flexes ) e.KFactor = factor;
      }
      return EResult.OK;
   }

   /// <summary>
   /// Maps each nonzero EdgeId to the entity, trim contour and curve that carry it. The loops run
   /// downward, so when an id repeats, the lowest entity index, then lowest contour and curve, is
   /// the one kept.
   /// </summary>
   Dictionary<uint, EdgeIdx> BuildEdgeIdxDict() {
      AList<Entity3> ents = mModel.Entities;
      Dictionary<uint, EdgeIdx> coedge = new();
      for( int ii = ents.Count - 1; ii >= 0; --ii ) {
         if( ents[ii] is not E3Surface sf ) continue;
         Surface surf = sf.Surface;
         if( surf.Trims != null ) {
            for( int jj = surf.Trims.Count - 1; jj >= 0; --jj ) {
               Contour3 contour = surf.Trims[jj];
               for( int kk = contour.Curves.Count - 1; kk >= 0; --kk ) {
                  Curve3 curve = contour.Curves[kk];
                  if( curve.EdgeId != 0 ) coedge[curve.EdgeId] = new EdgeIdx((ushort)ii, (ushort)jj, (ushort)kk);
               }
            }
         }
      }
      return coedge;
   }

   void BuildFlex( THData c1orig, THData c2orig ) {
      if( c1orig.IsForming || c2orig.IsForming ) return;
      bool inverted = false;
      THData c1 = c1orig;
      THData c2 = c2orig;
      // c1 becomes the outer, larger-radius cylinder; inverted records the swap so the
      // mountain/valley sense is flipped back at the end.
      if( c1.Cylinder.Radius < c2.Cylinder.Radius ) {
         (c1, c2) = (c2, c1);
         inverted = true;
      }

      // From leeward plane, and shortest distance, find tall point on cylindrical surface perpendicular to the flex
      Cylinder cyl1 = c1.Cylinder, cyl2 = c2.Cylinder;
      cyl1.GetAxis(out var axStart, out var axEnd);
      var tallPoint = Point3.Nil;
      THData leeward = Data[c1.Leeward];
      // Coedge values are the matching edges on neighbouring faces, so Contour and Curve index
      // that neighbour's trims; the first edge shared with the leeward face gives the start point.
      foreach( EdgeIdx edge in c1.Coedge.Values ) {
         if( edge.Ent != c1.Leeward ) continue;
         Contour3 leewardContour = leeward.Surface.Trims[edge.Contour];
         tallPoint = leewardContour.Curves[edge.Curve].Midpoint;
         // UV trim curves hold surface parameters in X and Y, so the midpoint must be evaluated on
         // the surface to get a 3D point.
         if( !leewardContour.IsUVCurve ) break;
         tallPoint = leeward.Surface.Evaluate(tallPoint.X, tallPoint.Y);
         break;
      }
      if( tallPoint.IsNil) return;

      // Find point on cylinder surface perpendicular to flex
      var tallPointAlt = Point3.Nil;
      THData tallCylAlt = null;
      Vector3 flexAxis = (axStart - axEnd).Normalized();
      // Looks for the far-side face: a paired plane that is not the leeward face, its partner, or
      // coplanar with it within 0.01, and whose normal is perpendicular to the bend axis.
      foreach( EdgeIdx edge in c1.Coedge.Values ) {
         THData c3 = Data[edge.Ent];
         if( c3.Plane == null || c3.Pair == null || c3 == leeward || c3.Pair == leeward ||
             leeward.IsPlane && Parallel(c3.Normal, leeward.Normal) && c3.PlaneDef.Dist(leeward.Plane.PtOnFace) < 0.01 ) continue;
         if( Perpendicular(c3.Normal, flexAxis) ) {
            tallCylAlt = c3;
            Contour3 contour = ((Surface)c3.Plane).Trims[edge.Contour];
            tallPointAlt = contour.Curves[edge.Curve].Midpoint;
            if( !contour.IsUVCurve ) break;
            tallPointAlt = ((Surface)c3.Plane).Evaluate(tallPointAlt.X, tallPointAlt.Y);
            break;
         }
      }
      if( tallCylAlt == null ) {
         // Fallback: a paired neighbouring cylinder; when leeward is a cylinder, one whose axis
         // end lies within 0.01 of leeward's axis line (squared 0.0001) is skipped.
         foreach( EdgeIdx edge in c1.Coedge.Values ) {
            THData c3 = Data[edge.Ent];
            if( c3.Cylinder == null || c3.Pair == null || c3 == leeward ) continue;
            if( leeward.IsCylinder ) {
               leeward.Cylinder.GetAxis(out Point3 aStart, out Point3 aEnd);
               c3.Cylinder.GetAxis(out Point3 bStart, out Point3 bEnd);
               if( bStart.DistToLineSq(aStart, aEnd) < 0.0001 || bEnd.DistToLineSq(aStart, aEnd) < 0.0001 ) continue; // path flexes?
            }
            tallCylAlt = c3;
            Contour3 contour = ((Surface)c3.Cylinder).Trims[edge.Contour];
            tallPointAlt = contour.Curves[edge.Curve].Midpoint;
            if( !contour.IsUVCurve ) break;
            tallPointAlt = ((Surface)c3.Cylinder).Evaluate(tallPointAlt.X, tallPointAlt.Y);
            break;
         }
      }
      if( tallCylAlt == null ) {
         // Find tallest point on surface
         double maxDist = 0;
         // Last resort: the trim-curve midpoint farthest from the line through tallPoint along the
         // axis; if every midpoint lies on that line, no bend is built.
         Point3 basePt = tallPoint + c1.Axis;
         foreach( Curve3 tCurve in cyl1.Trims.SelectMany(a => a.Curves) ) {
            Point3 c3 = tCurve.Midpoint;
            if( tCurve.IsUVCurve ) c3 = cyl1.Evaluate(c3.X, c3.Y);
            double tDist = c3.DistToLineSq(tallPoint, basePt);
            if( tDist > maxDist ) {
               maxDist = tDist;
               tallPointAlt = c3;
            }
         }
         if( maxDist == 0 ) return;
      }

      // Create XYZ trims if needed
      if( cyl1.NoXYZTrims ) cyl1.LoftTrimmingCurves();

      // Tessellate flexing cylinder
      mPts.Clear();
      foreach( Contour3 c in cyl1.XYZTrims ) {
         // This tessellation only feeds the centroid and the long-arc search below; the loop
         // further down re-tessellates per contour.
         c.Discretize(mPts, Geo.TessErr);
      }

      // Compute start and end angles
      double PathRadius = Abs(cyl1.Domain.USpan);
      if( tallCylAlt != null ) {
         Vector3 tNorm1 = GetNormal(leeward, tallPoint);
         // The angle between the two face normals is the bend angle, and zero is read as a half
         // turn. If the tessellation centroid lies on the same side as the axis start of the plane
         // through both points and the axis direction, the arc runs the long way, so e.g. 1.0
         // becomes 2π − 1.0 ≈ 5.28.
         PathRadius = tNorm1.AngleTo(GetNormal(tallCylAlt, tallPointAlt));
         if( PathRadius.IsZero() ) PathRadius = PI;
         var tPlane = new PlaneDef(tallPoint, tallPointAlt, tallPoint + (axEnd - axStart));
         if( tPlane.Valid ) {
            Vector3 vec = new();
            mPts.ForEach(a => vec += (Vector3)a);
            var tCen = (Point3)(vec / mPts.Count);
            double sign1 = tPlane.SignedDist(tCen);
            double sign2 = tPlane.SignedDist(axStart);
            if( sign1 * sign2 > 0.0001 ) PathRadius = Tau - PathRadius;
         }
      }
      Point3 pt1 = tallPoint;
      Point3 pt2 = tallPointAlt;

      // Which point wins? The adjacent plane's or what we found on the cylinder surface
      if( PathRadius > 2.7 ) { // Arc is > 2.7 radians
         var tPlane = new PlaneDef(axStart, axEnd, pt1);
         double plus = mPts.Sum(a => tPlane.SignedDist(a)) / mPts.Count;
         double sign = plus < 0 ? -1 : 1;
         pt2 = mPts.MaxBy(a => sign * tPlane.SignedDist(a));
      }

      // Snap to axis, prepare to wire up pline, get angle start
      Point3 axPt = pt1.SnapToLine(axStart, axEnd);
      Vector3 axVec = (pt1 - axPt).Normalized();
      Vector3 axAlt = (pt2 - pt2.SnapToLine(axStart, axEnd)).Normalized();
      // Unrolled lengths are measured on the mean of the two radii, i.e. at mid-thickness.
      double cylRad = (cyl1.Radius + cyl2.Radius) / 2;
      Vector3 gMid = GetNormal(leeward, tallPoint);
      // The attach frame sits half a thickness off tallPoint along the leeward normal; VecY is
      // then flipped so pt2 is on its non-negative side.
      var cs = new CoordSystem {
         Org = tallPoint + gMid * mThickness / 2.0,
      };
      cs.VecX = (axVec * axAlt).Normalized();
      cs.VecY = (gMid * cs.VecX).Normalized();
      var pd1 = new PlaneDef(cs.Org, cs.VecY);
      if( pd1.SignedDist(pt2) < 0 ) cs.VecY = -cs.VecY;

      // Wire up pline
      List<Pline> plines = [];
      // toCyl maps points into a frame at axPt built from axVec and axAlt, where Atan2 of local Y
      // and X is the angle round the axis and local Z is the position along it.
      Matrix3.ToAndFrom(axPt, axVec, axAlt, out _, out Matrix3 toCyl);
      foreach( Contour3 c in cyl1.XYZTrims ) {
         mPts.Clear();
         c.Discretize(mPts, Geo.TessErr);
         Pline pline = new();
         foreach( Point3 pt in mPts ) {
            Point3 xPt = pt * toCyl;
            double ang = Atan2(xPt.Y, xPt.X);
            // Beyond 3.05 rad, negative angles are wrapped by 2π so a wide bend unrolls without a
            // jump; each point becomes (axial position, angle × cylRad), e.g. cylRad 3 and angle
            // π/2 give about 4.71.
            if( PathRadius > 3.05 && ang < -0.001 ) ang += Tau; // arbitrary tolerance (3.05 = 174 degrees)
            if( ang < 0 ) ang = 0; // push slightly out of tolerance
            pline.Add(new Point2(xPt.Z, ang * cylRad));
         }
         pline.Close();
         pline.Cleanup(true);
         // Outlines are forced clockwise, whatever the trim direction.
         if( pline.Winding == EWinding.CCW ) pline.Reverse();
         plines.Add(pline);
      }

      // Build air bend
      AirBendSpine spine = new(mThickness, PathRadius, cyl2.Radius, 0.5);
      E3Flex fm1 = new(spine, plines) { DontCheckOverlaps = true };
      if( (cs.VecX * cs.VecY).Opposing(gMid) ) fm1.IsMountain = true;
      if( inverted ) fm1.IsMountain = !fm1.IsMountain;
      // When leeward is itself a flex, a near-zero shim plane (2 by 0.00002) is placed at the
      // frame and attached at parameter 1 of the previous flex, and the new flex attaches to the
      // shim.
      if( leeward.E3Thick is E3Plane ep ) {
         ep.Attach(fm1, cs);
      } else {
         E3Flex fm = (E3Flex)leeward.E3Thick;
         Matrix3.ToAndFrom(cs, out Matrix3 fmFr, out toCyl); // extending the flex to attach a shim plane
         var lie = new E3Plane([Pline.MakeRectangle(-1, -0.00001, 1, 0.00001)], fmFr, false) { IsShimPlane = true };
         mThickModel.Entities.Add(lie);
         fm.Attach(lie, 1);
         lie.Attach(fm1, cs);
      }
      // Both cylinders share the one flex, so later lookups from either side find it.
      c1.E3Thick = c2.E3Thick = fm1;
      mThickModel.Entities.Add(fm1);
      // The material value is set unless ForceKFactor is given; Process may still override it from
      // the owner's dictionary.
      if( (mDoFlags & EDoFlags.ForceKFactor) == 0 ) fm1.KFactor = mMatl.GetKFactor(mThickness, fm1.Radius);
   }

   /// <summary>
   /// Returns null when the edge does not start a forming; otherwise marks the gathered faces and
   /// their thick entities as forming and returns a Forming trimmed by the seed contour on p1 and,
   /// if reached, the closing contour on p2.
   /// </summary>
   Forming BuildForming( E3Plane ep, THData p1, THData p2, EdgeIdx seedEdge ) {
      // Create a seed spot from an edge of a plane facing the opposite direction of the bend
      if( !IsFormingSeed(p1, p2, seedEdge, out THData seed) ) return null;

      // Gather all components of forming operation
      Queue<THData> qq = new();
      qq.Add(seed);
      HashSet<THData> set = new() { seed };
      ushort iBegin = seedEdge.Contour;
      ushort iEnd = ushort.MaxValue;
      // Floods through edge neighbours without crossing p1; reaching p2 records which p2 contour
      // closes the forming, the last one seen if several.
      while( qq.Count > 0 ) {
         THData d = qq.Dequeue();
         foreach( EdgeIdx t in d.Coedge.Values ) {
            if( t.Ent == p1.Index ) continue;
            if( t.Ent == p2.Index ) iEnd = t.Contour;
            else {
               THData data2 = Data[t.Ent];
               if( set.Add(data2) ) qq.Add(data2);
            }
         }
      }
      // A set made only of cylinders along the plate normal that stay between both faces is a
      // plain straight hole, not a forming.
      if( set.All(a => a.IsCylinder && Parallel(a.Axis, p1.Normal)) && set.All(a => LiesBetween(p1, p2, a)) ) return null;

      // Look up side walls that are contiguous with the seed
      foreach( var edge in p1.Coedge ) {
         // Side walls on the same p1 contour as the seed that also touch p2 join the forming.
         if( edge.Key.Contour != iBegin ) continue;
         THData sideWall = Data[edge.Value.Ent];
         if( !sideWall.IsSideWall ) continue;
         if( !sideWall.Neighbors.Contains(p2.Index) ) continue;
         set.Add(sideWall);
      }

      // Discard side walls that are too large (full box mode)
      if( set.Any(a => a.IsSideWall) ) {
         Bound3 tBDsub = new(set.Select(a => a.Ent.Bound));
         // Sorting makes tList[1] the middle extent; e.g. a 250 × 30 × 2 bound has middle 30 and
         // is kept, 250 × 220 × 2 is rejected.
         var tList = new[] { tBDsub.Size.X, tBDsub.Size.Y, tBDsub.Size.Z }.Sorted().ToList();
         if( tList[1] > 200 ) return null; // Box too large
      }

      // Mark all parts of forming to IsForming = true
      set.ForEach(a => a.IsForming = true);

      // Base trim and optional through-ring, opriented in YZ of cylinder radius 1 (i.e., 1 pline unit 1 cylinder radian)
      List<Pline> trims = [];
      // Trims are expressed in the frame of whichever of p1 and p2 is the front face.
      Matrix3 tTo = ((CSSurf)(p1.IsBackFace ? p2 : p1).Plane).From;
      Pline pl = ((Surface)p1.Plane).Trims[seedEdge.Contour].ToPline(tTo);
      pl.IsOnBackFace = p1.IsBackFace;
      // A front-face seed removes the matching hole from the plane so it is not both a hole and a
      // forming.
      if( !p1.IsBackFace ) ep.RemoveClosestHole(pl);
      trims.Add(pl);
      if( iEnd < ushort.MaxValue ) {
         pl = ((Surface)p2.Plane).Trims[iEnd].ToPline(tTo);
         pl.IsOnBackFace = p2.IsBackFace;
         trims.Add(pl);
      }

      // Set forming part as host and consume *their* holes, final product is only pierced by the new plane
      set.Select(a => a.E3Thick).NonNull().ForEach(a => a.IsForming = true);
      List<Surface> profile = set.Select(a => a.Ent).OfType<E3Surface>().Select(a => a.Surface).ToList();
      return new Forming(ep, profile, trims, mSrcFilename, CoordSystem.World * ep.Xfm, ep.Thickness);
   }

   /// <summary>
   /// Builds one E3Plane for a plane pair, owned by the larger face, and attaches it to the flex it
   /// was reached from. Does nothing if either face is part of a forming or its XYZ trims cannot be
   /// made.
   /// </summary>
   void BuildPlane( THData tempP1, THData tempP2, bool secondPass = false ) {
      if( tempP1.IsForming || tempP2.IsForming ) return;
      if( tempP1.Plane.NoXYZTrims && !tempP1.Plane.LoftTrimmingCurves() ) return;
      if( tempP2.Plane.NoXYZTrims && !tempP2.Plane.LoftTrimmingCurves() ) return;

      // Select larger plane if areas are different
      double area1 = tempP1.Plane.Area;
      double area2 = tempP2.Plane.Area;
      // Example: areas 500 and 502 swap, since 502 > 501.2; areas 50 and 80 do not, since area2 is
      // under 100.
      if( area2 > 100 && area2 > area1 * 1.002 ) {
         BuildPlane(tempP2, tempP1, secondPass); // recursive, but keeping the bigger plane disc as owner
         return;
      }

      List<Pline> trims = [];
      for( int ii = 0; ii < tempP1.Plane.Trims.Count; ii++ ) {
         Pline pl = tempP1.Plane.Trims[ii].ToPline(tempP1.Plane.From);
         int count = pl.Count;
         if( count == 0 ) continue;
         // Holes of more than 18 nodes whose nodes are all equidistant from the circle through
         // nodes 0, n/3 and 2n/3 become exact circles; with 24 nodes those are 0, 8 and 16.
         if( ii > 0 && count > 18 ) {
            Point2 tCen = Geo.Get3PCircleCenter(pl.GetNode(0), pl.GetNode(count / 3), pl.GetNode(2 * count / 3));
            if( !tCen.IsNil ) {
               DRange range = new(pl.Nodes.Select(a => tCen.DistTo(a)));
               if( range.Max.EQ(range.Min) ) pl = Pline.MakeCircle(tCen, range.Mid);
            }
         }
         trims.Add(pl);
      }

      // Flip default face orientation if plane's on the bottom
      Point3 pt = tempP2.Plane.PtOnFace * tempP1.Plane.From;
      // The partner's point in p1's local frame below Z = 0 means the material lies behind p1, so
      // the face is reversed.
      bool reverse = pt.Z < 0;

      // Create neutral-axis surface
      if( secondPass ) {
         // Don't attach leftover wallpaper
         Pline pl = trims[0]; // called first on outer edge
         // Second-pass leftovers are kept only if the outer trim has straight segments, at least
         // 100 area and is not donut-shaped.
         if( pl.Segs.All(a => a.IsCurved) ) return; // This is a cylindrical surface?
         if( pl.Area < 100 ) return; // Filter small ones?
         if( pl.ShapeDesc.Id == ShapeId.Donut ) return; // Filter donuts
      }
      E3Plane ep = new(trims, tempP1.Plane.To, reverse) { Layer = mLayer, DontCheckOverlaps = true };
      tempP1.E3Thick = tempP2.E3Thick = ep;
      mThickModel.Entities.Add(ep);

      // Attach to leeward
      if( tempP1.Leeward != -1 ) {
         // A plane reached from a bend is attached to that flex at the lie computed for it; a
         // plane with no leeward becomes the base plane if none is set yet.
         THData dataLeewardFace = Data[tempP1.Leeward];
         if( dataLeewardFace.E3Thick != null ) {
            E3Flex fex = (E3Flex)dataLeewardFace.E3Thick;
            fex.Attach(ep, fex.ComputeConnectingLie(ep));
            return;
         }
      } else {
         mThickModel.Baseplane ??= ep;
      }
   }

   /// <summary>
   /// True when every outer point of wall lies within the signed-distance span from p1 to p2,
   /// widened by InflatedL(0.01); e.g. p2 at −2 gives the span −2 to 0.
   /// </summary>
   static bool LiesBetween( THData p1, THData p2, THData wall ) {
      var pld1 = p1.PlaneDef;
      var zspan = new DRange(0, pld1.SignedDist(p2.Plane.PtOnFace)).InflatedL(0.01);
      List<Point3f> outerPts = [];
      wall.Ent.Surface.GetOuterPoints(outerPts);
      return outerPts.All(pt => zspan.Contains(pld1.SignedDist(pt)));
   }

   /// <summary>
   /// Decides whether the face across a hole edge of p1 starts a forming. Outer-contour edges,
   /// forming faces and side walls never do; tori, cones, spheres, cylinders along the plate normal
   /// and non-line edges always do.
   /// </summary>
   bool IsFormingSeed( THData p1, THData p2, EdgeIdx seedEdge, out THData seed ) {
      if( seedEdge.Contour == 0 ) {
         seed = null;
         return false; // peripheral edge of p1, not a circular hole like a screw mounting point
      }
      seed = Data[p1.Coedge[seedEdge].Ent];
      if( seed.IsForming || seed.IsSideWall || seed.IsExtSideWall ) return false;
      if( seed.IsTorus || seed.IsCone || seed.IsSphere ) return true;
      if( seed.IsCylinder && Parallel(seed.Axis, p1.Normal) ) return true;

      // Trace connected planes that aren't pierced by a big floor hole, but generate a true side wall
      Curve3 seedCv = GetCurve(seedEdge);
      if( !seedCv.IsLine ) return true; // Go straight to form for arcs and nurbs
      Queue<THData> qq = new();
      qq.Add(seed);
      HashSet<THData> set = new() { seed };
      // Traces faces linked to the seed without crossing side walls. True once an edge back on p1
      // curves or strays over 0.1 from the seed edge's line, or when p2 is reached unless the seed
      // is a paired cylinder at least 15 tall.
      while( qq.Count > 0 ) {
         THData d = qq.Dequeue();
         foreach( EdgeIdx edge in d.Coedge.Values ) {
            if( edge.Ent == p1.Index ) {
               Curve3 edgeCv = GetCurve(edge);
               if( !edgeCv.IsLine ) return true;
               Point3 dist = edgeCv.Start;
               if( dist.DistToLine(seedCv.Start, seedCv.End) > 0.1 ) return true;
               dist = edgeCv.End;
               if( dist.DistToLine(seedCv.Start, seedCv.End) > 0.1 ) return true;
            } else if( edge.Ent == p2.Index ) {
               if( seed.Pair == null ) return true;
               if( !seed.IsCylinder || seed.Cylinder.Height < 15 ) return true;
            } else {
               THData d2 = Data[edge.Ent];
               if( !d2.IsSideWall && !d2.IsExtSideWall && set.Add(d2) ) qq.Add(d2);
            }
         }
      }
      return false;
   }

   /// <summary>
   /// Returns null when the entity is not an E3Surface or any index is out of range.
   /// </summary>
   Curve3 GetCurve( EdgeIdx edge ) {
      try {
         E3Surface tE3s = (E3Surface)mModel.Entities[edge.Ent];
         Contour3 contour = tE3s.Surface.Trims[edge.Contour];
         return contour.Curves[edge.Curve];
      } catch {
         return null;
      }
   }

   /// <summary>
   /// For a plane returns its stored normal; for a cylinder, the radial direction from the axis
   /// through pt, reversed when the paired cylinder is larger, so it points away from the partner.
   /// </summary>
   static Vector3 GetNormal( THData data, Point3 pt ) {
      if( data.Plane != null ) return data.Normal;
      data.Cylinder.GetAxis(out Point3 axStart, out Point3 axEnd);
      Point3 axPt = pt.SnapToLine(axStart, axEnd);
      var start = (pt - axPt).Normalized();
      if( data.Pair != null && data.Pair.Cylinder.Radius > data.Cylinder.Radius ) start = -start;
      return start;
   }

   /// <summary>
   /// Returns the seed face with Pair set, or null when no face has a partner or the largest
   /// remaining face has zero area.
   /// </summary>
   THData GatherData() {
      // Gather relevant data, find plane pairs
      AList<Entity3> planes = mModel.Entities;
      Data = new THData[planes.Count];
      for( int ii = 0; ii < Data.Length; ++ii ) Data[ii] = new THData(this, planes[ii] as E3Surface, ii);

      // Compute circumscribing plane pairs
      var coedge = BuildEdgeIdxDict();
      // Each curve with both its own id and PairId indexed links the two sides in both directions,
      // filling every face's Coedge.
      foreach( Curve3 c in mModel.EnumCurves() ) {
         if( coedge.TryGetValue(c.EdgeId, out EdgeIdx ie1) &&
             coedge.TryGetValue(c.PairId, out EdgeIdx ie2) ) {
            Data[ie1.Ent].Coedge[ie1] = ie2; // weak ie2: edge on plane
            Data[ie2.Ent].Coedge[ie2] = ie1; // weak ie1: edge on plane
         }
      }
      THData d1 = null;
      // Faces are sorted by area descending, so the first zero area means all the rest are zero
      // too.
      foreach( THData d in Data.OrderByDescending(a => a.Area) ) { // consider larger ones before small ones
         if( d.Area.IsZero() ) return null;
         d.Pair = d.ComputePairPlane(0.25, 0, false);
         if( d.Pair != null ) {
            d1 = d;
            break;
         }
      }
      if( d1 == null ) return null;
      var bd = mModel.Bound;
      var bdCen = (Point3)bd.Midpoint;

      // Create new model
      mThickness = d1.PlaneDef.Snap(Point3.Zero).DistTo(d1.Pair.PlaneDef.Snap(Point3.Zero));
      mLayer = new Layer3("0", Color32.White) { Thickness = mThickness };
      mThickModel.Layers.Clear(); // purge default layer
      mThickModel.Layers.Add(mLayer);

      double D1 = d1.PlaneDef.Dist(bdCen);
      double D2 = d1.Pair.PlaneDef.Dist(bdCen);
      (THData p1, THData p2) = D1 < D2 ? (d1.Pair, d1) : (d1, d1.Pair); // begin bend of the 'underside' of the model
      MarkPlaneSidewalls(p1, p2);
      p2.IsBackFace = true;
      return p1;
   }

   /// <summary>
   /// For each free cylinder next to p1, finds its partner among the free cylinders next to p1Pair,
   /// then marks their shared neighbours as side walls, sets both Leewards and queues c1.
   /// </summary>
   void GetTouchingCylinders( THData p1, THData p1Pair ) {
      List<THData> inWallCandidates = [];
      foreach( int ii in p1.NCylinders ) {
         THData c1 = Data[ii];
         if( c1.IsSideWall || c1.IsForming || c1.Pair != null ) continue;
         inWallCandidates.Clear();

         // Find cylindrical flange on other side
         for( int jj = 0; jj < 2; ++jj ) {
            foreach( int kk in p1Pair.NCylinders ) {
               THData c2 = Data[kk];
               if( ii == kk || c2.IsSideWall || c2.IsForming || c2.Pair != null ) continue;
               if( jj == 0 && !c1.Neighbors.Intersects(c2.Neighbors) ) continue;
               if( !Parallel(c1.Axis, c2.Axis) ) continue;
               c1.Cylinder.GetAxis(out Point3 aStart, out _);
               c2.Cylinder.GetAxis(out Point3 bStart, out Point3 bEnd);
               // Axes must be parallel, with c1's axis start within half a thickness of c2's axis
               // line.
               if( aStart.DistToLine(bStart, bEnd) > mThickness / 2 ) continue;
               inWallCandidates.Add(c2);
            }
            if( inWallCandidates.Count > 0 ) break;
         }
         // For flanges, keep points again closest to the ideal axis
         if( inWallCandidates.Count > 1 ) {
            // When c1's axis is longer than 1, candidates whose axis midpoint projects outside it
            // are dropped, but never the last one.
            c1.Cylinder.GetAxis(out Point3 aStart, out Point3 aEnd);
            for( int jj = inWallCandidates.Count - 1; jj >= 0; --jj ) {
               inWallCandidates[jj].Cylinder.GetAxis(out Point3 bStart, out Point3 bEnd);
               if( aStart.DistTo(aEnd) > 1 ) {
                  Point3 pt3 = bStart.Midpoint(bEnd);
                  double lerp = pt3.LieOn(aStart, aEnd);
                  bool keeper = lerp < 0 || lerp > 1;
                  if( keeper && inWallCandidates.Count > 1 ) inWallCandidates.RemoveAt(jj);
               }
            }
         }
         if( inWallCandidates.Count > 1 ) {
            double bestError = double.MaxValue;
            THData bestCyl = null;
            // If several remain, the one whose axis midpoint is closest to c1's axis line wins.
            c1.Cylinder.GetAxis(out Point3 cAxStart, out Point3 cAxEnd);
            foreach( var c2 in inWallCandidates ) {
               c2.Cylinder.GetAxis(out Point3 dAxStart, out Point3 dAxEnd);
               Point3 aMid = dAxStart.Midpoint(dAxEnd);
               double t = aMid.DistToLine(cAxStart, cAxEnd);
               if( t < bestError ) {
                  bestError = t;
                  bestCyl = c2;
               }
            }
            inWallCandidates.Clear();
            inWallCandidates.Add(bestCyl);
         }

         // Add keeper side walls
         if( inWallCandidates.Count == 1 ) {
            foreach( int jj in c1.Neighbors.Intersect(inWallCandidates[0].Neighbors) ) Data[jj].IsSideWall = true;
            inWallCandidates[0].IsBackFace = true;
            c1.Pair = inWallCandidates[0];
            c1.Leeward = p1.Index;
            inWallCandidates[0].Leeward = p1Pair.Index;
            mToConnect.Enqueue(c1);
         }
      }
   }

   void GetTouchingPlanes(THData c1, THData c1Pair) {
      List<THData> inWallCandidates = [];
      // For each free plane next to cylinder c1, finds a partner among the free planes next to
      // c1Pair, marks side walls, sets both Leewards and queues the plane.
      foreach (int i in c1.NPlanes)
      {
         THData pl1 = Data[i];
         if (pl1.IsSideWall || pl1.Pair != null) continue; // no side walls or pairs already taken...
         inWallCandidates.Clear();

         // Find first flange in the opposite direction of the bend, but something that is close in area to the opposing
         // plane... If not, find *some* close to it.
         THData fallback = null;
         for (int pass = 0; pass < 2; ++pass)
         {
            foreach (int j in c1Pair.NPlanes)
            {
               THData pl2 = Data[j];
               if (pl2.IsSideWall || pl2.Pair != null) continue;
               if (pass == 0 && !pl1.Neighbors.Intersects(pl2.Neighbors)) continue;
               if (!Parallel(pl1.Normal, pl2.Normal)) continue;
               if (!Perpendicular(c1.Axis, pl1.Normal)) continue;
               double area1 = pl1.Area;
               double area2 = pl2.Area;
               // Areas must be within half of the larger; e.g. 100 and 60 pass, 100 and 40 fail.
               if (System.Math.Abs(area1 - area2) > System.Math.Max(area1, area2) * 0.5) continue;
               double dist = pl1.PlaneDef.Dist(pl2.Plane.PtOnFace);
               // Partners must be 0.5 to 1.5 thicknesses apart.
               if (dist < mThickness * 0.5 || dist > mThickness * 1.5) continue;
               if (pass == 1) // check for distance to self
               {
                  // Pass 1 keeps outlines matching within 1.5 thicknesses and remembers the last
                  // one within 6 as a fallback.
                  double error = ProjectionError(pl1, pl2, double.MaxValue);
                  if (error < mThickness * 1.5) inWallCandidates.Add(pl2);
                  else if (error < mThickness * 6) fallback = pl2; // potentially wide backup
               }
               else inWallCandidates.Add(pl2);
            }
            if (inWallCandidates.Count > 0) break;
         }
         if (inWallCandidates.Count == 0 && fallback != null) inWallCandidates.Add(fallback);

         // In the special case of bending hinges, there can be multiple hits!
         if (inWallCandidates.Count > 1)
         {
            // If exactly one candidate lies 0.9 to 1.1 thicknesses away, it alone is kept.
            List<THData> rejects = [.. inWallCandidates.Where(a => a.PlaneDef.Dist(pl1.Plane.PtOnFace).Between(mThickness * 0.9, mThickness * 1.1))];
            if (rejects.Count == 1)
            {
               inWallCandidates.Clear();
               inWallCandidates.Add(rejects[0]);
            }
         }
         if (inWallCandidates.Count > 1)
         {
            // Otherwise the candidate with the smallest outline projection error is kept.
            THData worst = inWallCandidates.MinBy(a => ProjectionError(a, pl1, double.MaxValue));
            inWallCandidates.Clear();
            inWallCandidates.Add(worst);
         }

         // Add keeper side walls
         if (inWallCandidates.Count == 1)
         {
            inWallCandidates[0].IsBackFace = true;
            pl1.Pair = inWallCandidates[0];
            MarkPlaneSidewalls(pl1, inWallCandidates[0]);
            pl1.Leeward = c1.Index;
            inWallCandidates[0].Leeward = c1Pair.Index;
            mToConnect.Enqueue(pl1);
         }
      }
   }

   void MarkFormings( THData d1, THData d2 ) {
      // Tries every edge of d1 as a forming seed; only planes built as E3Plane are scanned.
      if( d1?.E3Thick is not E3Plane ep || d2 == null ) return;
      foreach( var kvp in d1.Coedge ) {
         var frm = BuildForming(ep, d1, d2, kvp.Key);
         if( frm != null ) ep.Formings.Add(frm);
      }
   }

   /// <summary>
   /// Pairs d1 with d2 and classes each edge neighbour of d1 that also touches d2. Perpendicular
   /// planes are side walls if rectangular or between the faces, else outer side walls; cylinders
   /// along the normal within about 1° are side walls.
   /// </summary>
   internal void MarkPlaneSidewalls( THData d1, THData d2 ) {
      d1.Pair = d2;
      Vector3 norm1 = d1.Plane.Normal;
      foreach( var kvp in d1.Coedge ) {
         THData wall = Data[kvp.Value.Ent];
         if( wall.Plane != null && Perpendicular(wall.Normal, norm1) && wall.Neighbors.Contains(d2.Index) ) {
            if( wall.Plane.IsRectangle ) {
               wall.IsSideWall = true;
            } else if( LiesBetween(d1, d2, wall) ) {
               wall.IsSideWall = true;
            } else {
               wall.IsExtSideWall = true; // info purposes, will *not* be consumed
            }
         } else if( wall.Cylinder != null && Parallel(wall.Axis, norm1, 0.999847) && wall.Neighbors.Contains(d2.Index) ) {
            wall.IsSideWall = true;
         } else if( wall.Neighbors.Contains(d2.Index) ) {
            // Two-row or two-column NURBS walls count when the direction between their first
            // control points runs along the normal.
            if( wall.IsNurb ) {
               var ns = (NurbSurface)wall.Ent.Surface;
               if( ns.Rows == 2 ) {
                  var tAx = (ns.Ctrl[1] - ns.Ctrl[0]).Normalized();
                  if( Parallel(norm1, tAx) ) wall.IsSideWall = true;
               }
               if( ns.Cols == 2 ) {
                  var tAx = (ns.Ctrl[ns.Rows] - ns.Ctrl[0]).Normalized();
                  if( Parallel(norm1, tAx) ) wall.IsSideWall = true;
               }
            } else if( wall.IsSweptSurface ) {
               var ss = (SweptSurface)wall.Ent.Surface;
               if( Parallel(norm1, ss.Sweep) && LiesBetween(d1, d2, wall)) wall.IsSideWall = true;
            }
         }
      }
   }

   void MergeFormings() {
      foreach( E3Plane p in mThickModel.Entities.OfType<E3Plane>() ) {
         var list = p.Formings;
         // Walking backward lets a merged forming be removed without shifting the ones still to
         // visit; each single-footprint forming merges into the first earlier one whose bound
         // intersects it within 5 thicknesses.
         for( int ii = list.Count - 1; ii >= 0; --ii ) {
            Forming f1 = list[ii];
            if( f1.Footprint.Length == 1 ) {
               for( int jj = ii - 1; jj >= 0; --jj ) {
                  Forming f2 = list[jj];
                  if( f2.Footprint.Length == 1 ) {
                     var bd1 = f1.Footprint[0].Bound;
                     var bd2 = f2.Footprint[0].Bound;
                     if( bd1.Intersects(bd2) && bd1.AlignDist(bd2) < 5 * p.Thickness ) {
                        f2.Merge(f1);
                        list.RemoveAt(ii);
                        break;
                     }
                  }
               }
            }
         }
      }
      foreach( Forming frm in mThickModel.EnumFormings() ) {
         // A matching library forming, when found, copies its data onto this one.
         var tMatch = Forming.Match(frm);
         if( tMatch != null ) tMatch.CopyTo(frm);
      }

      // Cleaning up floors for raised engravings, only one pline
      foreach( Forming frm in mThickModel.EnumFormings() ) {
         if( !frm.IsEngraving ) continue;
         var invXfm = frm.Owner.InvXfm;
         foreach( Plane pln in frm.Surfaces.OfType<Plane>() ) {
            // Engraving surfaces facing the owner's Z at height 0 or ±thickness add their outer
            // contour as an extra footprint on the first footprint's side.
            if( Abs((pln.Normal * invXfm).Z).EQ(1) ) {
               double tPtZ = (pln.PtOnFace * invXfm).Z;
               if( tPtZ.EQ(0) || tPtZ.EQ(frm.Thickness) || tPtZ.EQ(-frm.Thickness) ) {
                  var outer = pln.OuterContour;
                  if( outer != null ) {
                     Pline pl = outer.ToPline(frm.Owner.InvXfm);
                     pl.IsOnBackFace = frm.Footprint[0].IsOnBackFace;
                     frm.Footprint = [.. frm.Footprint, pl];
                  }
               }
            }
         }
      }
   }

   /// <summary>
   /// The default limit is cos 0.1°; vectors must already be unit length.
   /// </summary>
   internal static bool Parallel( Vector3 v1, Vector3 v2, double limit = 0.99999847 ) => System.Math.Abs(v1.CosineToAlreadyNormalized(v2)) > limit;

   /// <summary>
   /// 0.001745 is sin 0.1°, so this allows 0.1° off square.
   /// </summary>
   internal static bool Perpendicular( Vector3 v1, Vector3 v2 ) => System.Math.Abs(v1.CosineToAlreadyNormalized(v2)) < 0.001745;

   /// <summary>
   /// Returns the largest distance from the start and midpoint of each segment of pl1's first XYZ
   /// trim to pl2's, both flattened into pl1's frame so the plate offset is ignored; returns early
   /// once a distance exceeds maxError.
   /// </summary>
   internal static double ProjectionError(THData pl1, THData pl2, double maxError) {
      var p1 = pl1.Plane;
      var p2 = pl2.Plane;

      p1.MakeXYZTrims();
      p2.MakeXYZTrims();
      Pline r1 = p1.XYZTrims.First().ToPline(p1.From);
      Pline r2 = p2.XYZTrims.First().ToPline(p1.From);
      double result = 0;
      foreach (Segment seg in r1.Segs)
      {
         double dist = r2.DistTo(seg.A);
         if (dist > maxError) return dist;
         if (dist > result) result = dist;
         dist = r2.DistTo(seg.Midpoint);
         if (dist > maxError) return dist;
         if (dist > result) result = dist;
      }

      return result;
   }
}
