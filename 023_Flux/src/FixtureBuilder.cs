
/*
 * Builds a fixture for a part from its shell meshes, placed in mount coordinates. Plates are
 * spaced evenly across the mount bound in X and Y. Each plate's outline comes from mesh
 * cross-sections at both of its faces, then gets circular flashback clearances and half-depth
 * slots so that X and Y plates interlock and lock into a base plate. Build drives every step, and
 * ComputeMountBound caches the union of the section bounds that all steps share. The two
 * Prepare…Insertion methods cut opposite halves of each slot, and PrepareBasePlate cuts a cross
 * slot at each plate crossing.
 */
namespace Flux
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using static Flux.FX;

    /// <summary>
    /// Generates a fixture built on 2 interlocking sets of plates and a base.
    /// </summary>
    internal class FixtureBuilder
    {
        public FixtureBuilder(TrimTech tech) {
            mPart = tech.Owner;
            this.Tech = tech;
            // Each shell's surfaces are placed by its assembly transform and then by the part
            // mount transform, so all sections share mount coordinates.
            mSections = tech.GetShells().Select((a) => new AlignedMeshSection(a.Surfaces, a.AssemblyXfm * tech.PartMountXfm))
                            .ToList();
        }

        private readonly List<AlignedMeshSection> mSections;
        /// <summary>
        /// Null outside developer mode. When set, it maps each built plate to that plate's debug
        /// dictionary.
        /// </summary>
        public Dictionary<object, object>         Dbg          { get; } = BA.DeveloperMC ? new Dictionary<object, object>() : null;
        private readonly Part                     mPart;
        private TrimTech                          Tech         { get; }
        /// <summary>
        /// Starts empty and is filled on the first ComputeMountBound call.
        /// </summary>
        private Bound3                            _bound       = Bound3.Empty;
        private object                            mDbgInfo;
        private TrimCAMSettings                   Settings     => mPart.Settings.Trim;

        public Fixture Build() {
         
            int    c             = Settings.PlatesAlongX;
            int    cRows         = Settings.PlatesAlongY;
            var    mountOffset   = Settings.MountOffset;
            var    plateThick    = Settings.RibThickness;
            var    mountBound    = ComputeMountBound();

            float ventRadius = 2.5f;
            // Each plate sits at the centre of an equal cell. With an X span of 200 and 4 plates,
            // dx is 50 and the ordinates are XMin + 25, 75, 125 and 175.
            float dx         = mountBound.XSpan.Length / c;
            float dy         = mountBound.YSpan.Length / cRows;

            var xOrds = Enumerable.Range(0, c).Select((a) => mountBound.XMin + dx/2  + a * dx).ToList();
            var yOrds = Enumerable.Range(0, cRows).Select((a) => mountBound.YMin + dy/2  + a * dy).ToList();
            
            List<FPlate> plates = new List<FPlate>();
            // order stays false, so X plates take PrepareForSecondInsertion and Y plates take
            // PrepareforFirstInsertion, which gives the two axes opposite slot halves.
            bool         order  = false;

            Point3  min        = mountBound.Min;
            Point3  max        = mountBound.Max;
            // Vents sit midway between the pairs that SelectPair makes from the other axis's
            // ordinates, ventRadius + 2 above the plate bottom. With ZMin 0, offset 30 and radius
            // 2.5 that height is -25.5.
            var ventsX = yOrds.SelectPair<float, Point2f>((p , p2) => new Point2f((p + p2) / 2, mountBound.ZMin - mountOffset + ventRadius + 2));
            var ventsY = xOrds.SelectPair<float, Point2f>((p , p2) => new Point2f((p + p2) / 2, mountBound.ZMin - mountOffset + ventRadius + 2));

            // With the NoFinish option set to 1, plates keep their raw section outlines, with no
            // clearance cuts and no slots.
            bool    noFinish        = TrimUtil.GetOptN("NoFinish", -1) == 1;

            // X plates take the first c letters and Y plates the letters after them, so X plus Y
            // plates must total at most 26.
            var     idChars         = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            float   baseCrossMarkX  = (float) Fixture.BaseLockLength;
            float   baseCrossMarkY  = (float) Fixture.BaseLockLength;

            // X plates first
            var clAlong      = new Bound2(new Point2(min.Y, min.Z), new Point2(max.Y, max.Z));
            // Build reads this result by plate index, one list of avoidance points for each X
            // ordinate.
            List<List<Point2>>    avoidancesForPlatesAlongX= ComputeFlashbackPositions(xOrds, true).ToList( );
            for (int i = 0; i < c; i++) {
                // sometimes we need to dump Dbg, so make new one for next plate
                var thisOrd = xOrds[i];
                // A fresh dictionary is needed before ComputePlateOutline, which stores this
                // plate's "xsections" entry in it.
                if (Dbg !=null)
                    mDbgInfo = new Dictionary<string, object>();

                var plateRev = ComputePlateOutline(thisOrd, true, mountOffset, plateThick);
                // The clearance circles are added to this plate's "xsections" debug list, at the
                // same 4.5 radius that CutOutFlashbackClearance cuts.
                if (Dbg != null && !noFinish)
                    foreach (var a in avoidancesForPlatesAlongX[i])
                        ((List<Pline>)((Dictionary<string, object>)mDbgInfo)["xsections"]).Add(Pline.MakeCircle(a, 4.5));
                if (!noFinish) {
                    // Clearances are cut before slotting, so the slot cuts act on the
                    // already-cleared outline.
                    plateRev = CutOutFlashbackClearance(plateRev,avoidancesForPlatesAlongX[i]) ;

                    plateRev = order
                                   ? PrepareforFirstInsertion(plateRev, clAlong, mountOffset, yOrds, baseCrossMarkX)
                                   : PrepareForSecondInsertion(plateRev, clAlong, mountOffset, yOrds, baseCrossMarkX);
                }
                plates.Add(new FPlate(idChars[i], thisOrd, true, plateRev, ventsX, ventRadius));
                // Debug data is keyed by the plate instance.
                Dbg?.Add(plates.Last(),mDbgInfo);
            }

            // Y plates second
            clAlong       = new Bound2(new Point2(min.X, min.Z), new Point2(max.X, max.Z));
            var avoidancesForPlatesAlongY = ComputeFlashbackPositions(yOrds,false).ToList( );
            for (int i = 0; i < cRows; i++) {
                // sometimes we need to dump Dbg, so make new one for next plate
                var thisOrd = yOrds[i];
                if (Dbg !=null)
                    mDbgInfo = new Dictionary<string, object>();

                var plateRev = ComputePlateOutline(thisOrd, false, mountOffset, plateThick);
                if (Dbg != null  && !noFinish)
                    foreach (var a in avoidancesForPlatesAlongY[i])
                        ((List<Pline>)((Dictionary<string, object>)mDbgInfo)["xsections"]).Add(Pline.MakeCircle(a, 4.5));
                if (!noFinish) {
// Boolean steps that yield no polyline make First throw InvalidOperationException. A Y plate then
// falls back to a bare rectangle that spans the mount bound in X, from mountOffset below ZMin up
// to ZMin, and an error is logged.
try {
    plateRev = CutOutFlashbackClearance(plateRev, avoidancesForPlatesAlongY[i]);
    plateRev = order ? PrepareForSecondInsertion(plateRev, clAlong, mountOffset, xOrds, baseCrossMarkY) : PrepareforFirstInsertion(plateRev, clAlong, mountOffset, xOrds, baseCrossMarkY);
        } catch (System.InvalidOperationException) {
            Bound3 mountBound1 = ComputeMountBound();
            plateRev = Pline.MakeRectangle(new Bound2(Geo.P2(mountBound1.XMin, mountBound1.ZMin - mountOffset),
                                                      Geo.P2(mountBound1.XMax, mountBound1.ZMin)));
            Out( EOut.Error, "Failed fixture processing" );
    }
                }

                // Y plate ids start after the c X plate ids.
                plates.Add(new FPlate(idChars[c + i], thisOrd, false, plateRev, ventsY, ventRadius));
                Dbg?.Add(plates.Last(),mDbgInfo);
            }

            // Base Plate last
            var mountBound2 = new Bound2(Geo.P2(min.X, min.Y), Geo.P2(max.X, max.Y))
                              .InflatedL((double) Settings.RibGridPadding);
            var baseBound = mountBound2.InflatedL((double) Settings.BasePlateMargin);

            // Cross slots start at the first X and Y ordinates and step by dx and dy, so one slot
            // lands at each plate crossing.
            var basePlates = PrepareBasePlate(baseBound, plateThick, baseCrossMarkX, baseCrossMarkY, c, cRows,
                new Point2f(xOrds[0], yOrds[0]), dx, dy);
            
            return new Fixture(Tech, plates, mountBound, mountOffset, basePlates);
        }

        /// <summary>
        /// Collects the flashback-avoidance path points of every contour that is not skipped in any
        /// subpart. FlashbackClearance then turns them into clearance positions for the given
        /// ordinates and rib thickness.
        /// </summary>
        private IEnumerable<List<Point2>> ComputeFlashbackPositions(List<float> ordinates, bool alongX) {
            var contours = new List<List<Point3>>();
            foreach (var tpcam in mPart.TrimTech.TrimJobTech.Subparts ) {
                foreach (var tcam in tpcam.Contours) {
                    if (tcam.IsSkipped)
                        continue;
                    var pts = tcam.GetFlashbackAvoidancePathPoints().ToList();
                    contours.Add(pts);
                }
            }

            return (new FlashbackClearance(ordinates, Settings.RibThickness, alongX)).Compute(contours);
        }

        /// <summary>
        /// Chains the visible segments, sorted by start X, into the plate's top profile. It runs
        /// the profile out flat to the padded overhang at both ends and closes it along a bottom
        /// edge mountOffset below the bound.
        /// </summary>
        private Pline ConstructPlateOutline(IEnumerable<Segment> segs, bool alongX,
                                            Bound3 mountBound, float mountOffset) {
            Point3 min         = mountBound.Min;
            Point3 max         = mountBound.Max;
            Bound2 rctOverhang = alongX
                                     ? new Bound2(new Point2(min.Y, min.Z), new Point2(max.Y, max.Z))
                                     : new Bound2(new Point2(min.X, min.Z), new Point2(max.X, max.Z));

            // Padding widens only the horizontal extent; the vertical extent comes from the bound
            // and the mount offset.
            float pad = Settings.RibGridPadding;
            rctOverhang.XMin -= pad;
            rctOverhang.XMax += pad;

            Pline   pl     = new Pline();
            Segment? prev = null;
            foreach (var seg in segs.OrderBy((a) => a.A.X)) {
                var s = seg;
                if (!prev.HasValue) {
                    // The first segment is reached by a flat lead-in from the left overhang edge
                    // at that segment's height.
                    pl.Add(new Point2(rctOverhang.XMin, s.A.Y));
                    pl.Add(s.A);
                } else {
                    pl.Add(prev.Value.B);
                    // When one segment does not end where the next begins, the two are joined by a
                    // straight edge; a shared point is added only once.
                    if (!prev.Value.B.EQ(s.A)) {
                        pl.Add(s.A);
                    }
                }
                
                prev = s;
            }

            // With no segments, the polyline is only the two bottom corners added below.
            if (prev.HasValue){
                pl.Add(prev.Value.B);
                pl.Add(new Point2(rctOverhang.XMax, prev.Value.B.Y));
            }
            
            // just bottom
            pl.Add(new Point2(rctOverhang.XMax, rctOverhang.YMin - mountOffset))
              .Add(new Point2(rctOverhang.XMin, rctOverhang.YMin - mountOffset));
            // The raw chain can hold repeated or collinear points, so it is cleaned up before it
            // is closed and its direction reversed.
            var ret = pl.Cleanup(true)
                     .Close()
                     .Reverse();
            return ret;
        }

        private Bound3 ComputeMountBound() {
            // If every section bound is empty, the cache stays empty and is rebuilt on each call.
            if (_bound.IsEmpty) {
                foreach (var section in mSections) {
                    _bound.Union(section.Bound);
                }
            }

            return _bound;
        }

        /// <summary>
        /// Cuts the meshes at both faces of the plate, so the outline clears the part across the
        /// whole plate thickness. Ordinate 100 with thickness 6 gives cuts at 97 and 103.
        /// </summary>
        private Pline ComputePlateOutline(float ordinate, bool alongX, float mountOffset, float plateThickness) {
        
            var addDbgSegs = mDbgInfo != null
                                 ? new List<Point2f>( )
                                 : null ;

            // The sequence is lazy, so each enumeration below runs GetSection again.
            IEnumerable<Pline> xsections = ComputeMountSection(ordinate - plateThickness / 2, alongX, addDbgSegs)
                                   .Concat(ComputeMountSection(ordinate + plateThickness / 2, alongX, addDbgSegs));
            
            if (mDbgInfo != null) {
                ((Dictionary<string, object>)mDbgInfo).Add("xsections", xsections
                                   .Select((a) => a.Clone())
                                   .ToList());
                
                
                ((Dictionary<string, object>)mDbgInfo).Add("xsegments", addDbgSegs);
            }

            // Every section is closed counter-clockwise before area tests and unions.
            List<Pline> ccwPlines = xsections.Select((a) => a.Cleanup(true).CloseCCW()).ToList();
            if (ccwPlines.None())
                Out(EOut.Info, "No xsections!");
            // Slivers smaller than 1 in area are dropped.
            while (ccwPlines.Any(( a ) => a.Area < 1))
                ccwPlines.Where((a) => a.Area < 1).ToList().ForEach((a) => ccwPlines.Remove(a));

            // When no section is left, the plate is a padded rectangle from mountOffset below ZMin
            // up to ZMin.
            if (ccwPlines.None()) {
                Bound3 mountBound = ComputeMountBound();
                float pad = Settings.RibGridPadding;
                if (alongX) {
                    return Pline.MakeRectangle(new Bound2(Geo.P2(mountBound.YMin -  pad,
                                                                 mountBound.ZMin - mountOffset),
                                                          Geo.P2(mountBound.YMax + pad, mountBound.ZMin)));
                }

                return Pline.MakeRectangle(new Bound2(Geo.P2(mountBound.XMin -  pad, mountBound.ZMin - mountOffset),
                                                      Geo.P2(mountBound.XMax + pad, mountBound.ZMin)));
            }

            // With UntangleSegs, the union is skipped and the segment store is untangled instead.
            // With OneByOne, sections are unioned one at a time and the running result is carried
            // forward.
            bool untangle = TrimUtil.GetOptN("UntangleSegs", -1) == 1;
            if (!untangle) {
                bool oneByOne = TrimUtil.GetOptN("OneByOne", -1) == 1;
                if (oneByOne) {
                    var merged = new List<Pline>() { ccwPlines.First() };
                    foreach (var pl in ccwPlines.Skip(1)) {
                        merged.Add(pl);
                        merged = PlineBoolean.DoOperation(PlineBoolean.EOp.Union, merged)
                                             .ToList();
                    }

                    ccwPlines = merged;
                } else {
                    ccwPlines = PlineBoolean.DoOperation(PlineBoolean.EOp.Union, ccwPlines)
                                            .ToList();
                }
            }

            var segs = new FSegStore(ccwPlines);
            if (untangle) 
                segs = segs.Untangled();

            // Only the segments that FSegOcclusion reports as visible become the outline's top
            // profile.
            var visSegs = FSegOcclusion.ComputeVisibility(segs);
            if (mDbgInfo != null)
                ((Dictionary<string, object>)mDbgInfo).Add("xvisible", visSegs);

            return ConstructPlateOutline(visSegs, alongX, ComputeMountBound(), mountOffset);
        }

        private IEnumerable<Pline> ComputeMountSection(float ordinate, bool alongX, List<Point2f> dbgIntersectionSegPts) {
            foreach (var section in mSections) {
                foreach (var c in section.GetSection(ordinate, alongX, dbgIntersectionSegPts))
                    yield return c;
            }
        }

        /// <summary>
        /// Cuts each slot from above: an opening 0.2 wider than the rib runs from fh below the
        /// bound's bottom up past its top. Tabs lockLength wide are then added under the plate
        /// bottom, baseThick deep, to seat in the base. With offset 30, fh is 15, so the plate
        /// keeps only its lower half at each slot.
        /// </summary>
        private Pline PrepareforFirstInsertion(Pline plateOutline, Bound2 mountBound, float mountOffset,
                                               IEnumerable<float> lockpositions, float lockLength) {
            float t        = Settings.RibThickness;
            float baseThick= Settings.BaseThickness;

            // make slot a little bigger than plate thickness
            const float epsilon = 0.2f;
            t += epsilon;

            var fh = ComputeSlotDepth(mountBound,  mountOffset); 

            // cut slot, just enough to make room for plate

            var rects = new List<Pline>() {
                plateOutline
            };

            foreach (float lockpos in lockpositions) {
                Point2 ind = Geo.P2(lockpos - t / 2, mountBound.YMin - fh);
                Point2 uax = Geo.P2(lockpos + t / 2, mountBound.YMax + 1f);
                rects.Add(Pline.MakeRectangle(new Bound2((ind), (uax))));
            }

            // SUBTRACT
            var plates = PlineBoolean.DoOperation(PlineBoolean.EOp.Subtract, rects.ToArray()).ToList();
            // If the cut splits the plate or removes it, the result is null, and the plate keeps
            // only its vents.
            if (plates.Count != 1)
                return null;

            // need to also do the far side, from under base
            foreach (float lockpos in lockpositions) {
                Point2 ind = Geo.P2(lockpos - lockLength / 2, mountBound.YMin - mountOffset - baseThick);
                // The tab reaches 1 above the plate bottom, so it overlaps the plate and the union
                // fuses into one piece.
                Point2 uax = Geo.P2(lockpos + lockLength / 2, mountBound.YMin - mountOffset + 1f);
                plates.Add(Pline.MakeRectangle(new Bound2((ind), (uax))));
            }

            return PlineBoolean.DoOperation(PlineBoolean.EOp.Union, plates.ToArray()).First();
        }

        /// <summary>
        /// The mirror of PrepareforFirstInsertion. Tabs are added first, and then each slot is cut
        /// from below the tab up to fh below the bound. With offset 30 that removes the lower half,
        /// which meets the other axis's upper-half cut.
        /// </summary>
        private Pline PrepareForSecondInsertion(Pline plateOutline, Bound2 mountBound, float mountOffset,
                                                IEnumerable<float> lockPositions, float lockLength) {
            float t         = Settings.RibThickness;
            float baseThick = Settings.BaseThickness;

            // make slot a little bigger than plate thickness
            const float epsilon = 0.2f;
            t += epsilon;

            var plates = new List<Pline>() {
                plateOutline
            };
            foreach (float lockpos in lockPositions) {
                Point2 ind = Geo.P2(lockpos - lockLength / 2, mountBound.YMin - mountOffset - baseThick);
                Point2 uax = Geo.P2(lockpos + lockLength / 2, mountBound.YMin - mountOffset + 1f);
                plates.Add(Pline.MakeRectangle(new Bound2((ind), (uax))));
            }

            plateOutline = PlineBoolean.DoOperation(PlineBoolean.EOp.Union, plates.ToArray()).First();

            plates = PlineBoolean.DoOperation(PlineBoolean.EOp.Union, plates.ToArray()).ToList();
            // A union that does not give exactly one piece makes the result null.
            if (plates.Count != 1)
                return null;

            // cut slot, just enough to make room for plate
            double fh = ComputeSlotDepth(mountBound,  mountOffset);

            foreach (float lockpos in lockPositions) {
                // The cut starts 1 below the tab bottom, so it clears the tab completely.
                Point2 ind = Geo.P2(lockpos - t / 2, mountBound.YMin - mountOffset - baseThick - 1f);
                Point2 uax = Geo.P2(lockpos + t / 2, mountBound.YMin - fh);
                plates.Add(Pline.MakeRectangle(new Bound2((ind), (uax))));
            }

            return PlineBoolean.DoOperation(PlineBoolean.EOp.Subtract, plates.ToArray()).First();
        }

        /// <summary>
        /// Half of the mount offset, so the two slot halves meet at mid-height of the material
        /// below the part.
        /// </summary>
        private static double ComputeSlotDepth(Bound2 mountBound, float mountOffset) {
            return mountOffset / 2 ;
        }

        private static IEnumerable<Pline> PrepareBasePlate(Bound2 baseBound, float slotThick,float crossWidth, float crossHeight, 
                                                           int cols, int rows, Point2f pos,float dx, float dy) {

            // The outer rectangle is yielded first, ahead of the cross slots;
            // Fixture.GetNcOriginSnaps relies on this order.
            yield return Pline.MakeRectangle(baseBound); 
            for (int r = 0; r < rows; r++) {
                for (int c = 0; c < cols; c++) {
                    Vector2 at     = new Vector2(pos.X + c * dx, pos.Y + r * dy);
                    yield return MakeCrossSlot(crossWidth,crossHeight,slotThick).Xform(Matrix2.Translation(at));
                }
            }
            
        }

        /// <summary>
        /// Builds a plus-shaped cutout centred on the origin, starting at the top-right inner
        /// corner. Its arms are thick wide and reach ±width/2 and ±height/2: width 16 and thick 6
        /// give arms to ±8 with half-thickness 3. The closed outline is offset by -0.1, and the
        /// first result is used.
        /// </summary>
        private static Pline MakeCrossSlot(float width ,float height, float thick) {
            float w2 = width / 2;
            float h2 = height / 2;
            float t2 = thick / 2;
            
            Point2[] pln = {
                Geo.P2(t2, t2),
                Geo.P2(t2, h2),
                Geo.P2(-t2, h2),
                Geo.P2(-t2, t2),
                Geo.P2(-w2, t2),
                Geo.P2(-w2, -t2),
                Geo.P2(-t2, -t2),
                Geo.P2(-t2, -h2),
                Geo.P2(t2, -h2),
                Geo.P2(t2, -t2),
                Geo.P2(w2, -t2),
                Geo.P2(w2, t2),
            };

            return new Pline(pln) { IsClosed = true }.Offset(-.1f).First();

        }

        /// <summary>
        /// Subtracts a 4.5-radius circle at each avoidance point. First throws
        /// InvalidOperationException if nothing is left.
        /// </summary>
        private static Pline CutOutFlashbackClearance(Pline plateOutline, List<Point2> avoidancePoss)
        {
            var plates = new List<Pline>() {
                plateOutline
            };
            plates.AddRange(avoidancePoss.Select((a) => Pline.MakeCircle(a, 4.5)));
            return PlineBoolean.DoOperation(PlineBoolean.EOp.Subtract, plates.ToArray()).First();
        }
    }
}
