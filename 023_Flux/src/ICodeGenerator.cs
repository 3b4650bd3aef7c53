using static Flux.EUnit;

namespace Flux {

    /// The abstract parent class for code generators. This is the output stage of the cut code
    /// generation, and derived classes are responsible for generating output for ACS, SHS, and
    /// other formats.
    ///
    /// This class iterates over the CutAtom sequence, generates positioning and piercing commands
    /// and calls in to derived classes to generate the actual cutting commands. Lots of other
    /// functions exist to aid in this both of a technical and utilitarian nature.
    public abstract class ICodeGenerator {
        /// <summary>
        /// Unchanged shares the value of None, so the two cannot be told apart when compared.
        /// </summary>
        public enum EKerfCorrection { None, Unchanged = None, ToRight, ToLeft }
        public enum ELaserOffType { HeadUp, MoveHeadToHome, HeadDown }
        public enum ELeadinDirection { ToRight, ToLeft }

        public enum ESegmentPurpose {
            PartContour, Approach, Escape, Corner, Traverse, SheetSliceTraverse, SheetSliceCut, ScrapTraverse, ScrapCut, StitchCutTraverse, StitchCut, CircleVaporize,
            Vaporize, CommonlineCut, ToStartPtOutsideSheet, ToEndPtOutsideSheet, TextEtching,
            CornerLoop, // only used by CLIPLaserCode - part contour cut after a slowdown - should not be included in time calcs.
            // feel free to add new ones
        }

        [Flags]
        public enum ESegmentFlags {
            /// <summary>
            /// Flag values are powers of two so any set can be combined; the two slowdown junction
            /// flags take the lowest bits.
            /// </summary>
            None = 0x00, SupressAutoMJ = 0x04, SoftMJ = 0x08, NanoMJ = 0x10, RampDownToPieCenter = 0x20,
            FromSlowdownJunction = 0x01, ToSlowdownJunction = 0x02, Last = 0x40, PreLopsidedJunction = 0x80,
            // feel free to add new ones
        }

        [Flags]
        public enum ELaserOnFlags {
            Default = 0, DistRegulationOff = 0x01, ReducedSpeed = 0x02, DistRegulationPositive = 0x04, RetraceLeadIn = 0x08,
        }

        /// <summary>
        /// Used by derived generators to skip cut segments shorter than this length in millimetres.
        /// </summary>
        protected const Double MinSegCutLen = 0.0001d; // don't cut atomic cut segments smaller than this (mm) when outputting code
        protected readonly CutAtom[] Seq; // the optimized routing sequence a plan is executed in
        public readonly Layout Lay;  // the layout being cut
        protected String Filepath;   // null or the path to the file being generated, which can be used in become part of the contents of the file

        private Int32        mCurrentAtomIndex;
        private Boolean      mInSubprogram;
        public readonly EUnit Unit;
        private Matrix2      mXfm;
        private readonly Matrix2 mBaseXfm;
        private Matrix2      mPrevAtomXfm;
        private Matrix2      mPrevFinalXfm;

        public class PartInstance {
            public readonly IStepCollection PartTech;
            public readonly Matrix2 Xfm;
            public String SubprogramName;
            public Int32 Tag;
            public PartInstance(CutEntity ent) {
                PartTech = ent.Tech;
                Xfm = ent.Xfm;
            }
        }

        // These are the basic methods that need to be implemented by derived classes
        protected abstract void Begin();                                              // start a new file etc.
        public abstract void ChangeCuttingCondition(LaserCondition cc, ELaserOnFlags flags = ELaserOnFlags.Default, Sheaf.ELevel acceleration = Sheaf.ELevel.Normal);    // changing parameters 
        protected abstract string End();                                              // terminate a file and possibly save it
        public abstract void LinearMoveTo(Point2 pt, ESegmentPurpose purpose, ESegmentFlags flags = ESegmentFlags.None);   // move in a straight line - like a G1 code
        public abstract void Stop();                                                  // M0: feedhold, wait
        public abstract void MachineStop();                                           // fully stop the machine
        public abstract void MoveAlong(Segment seg, ESegmentPurpose purpose, ESegmentFlags flags = ESegmentFlags.None, Vector3? headOrientation = null);                 // move to the end of a line or arc - like G1 or G2 or G3 codes
        public abstract void TurnLaserOn(LaserCondition pierceCond, LaserCondition cutCond, EKerfCorrection kerfCorr, Vector3? headOrientation,
            ELaserOnFlags flags = ELaserOnFlags.Default, Sheaf.ELevel acceleration = Sheaf.ELevel.Normal);
        public abstract void TurnLaserOff(ELaserOffType flags, Double headZOvertravel, Boolean suppressPingPong = false);
        public abstract void Dwell(float time, bool cool);
        public abstract void MeasureSheetThickness();

        // These are callbacks that are useful - do nothing default implementations.
        public virtual void ChangeMachineDynamics(Sheaf.ELevel dynamics) { }
        public virtual void ResetMachineDynamics() { }
        protected virtual void EnterPart(int partNumber) { }
        protected virtual void EnterAtom() { }
        protected virtual void EnterSheetCut() { }
        protected virtual Boolean SupportsSubprogram { get { return true; } }

        // Technology callbacks.
        public virtual void TC_Microjoint(Boolean isSoftJoint, Single mjWidth, Int32 nanoJointStability) { }
        public virtual void TC_Leadin(ELeadinDirection direction) { }

        // Etches text at the current point using the first marking condition, if there is one.
        public virtual void WriteText(string text, double textHeight, double angle) {
            // Without any marking condition no text is etched and no motion is emitted.
            var markCond = Lay.Config.LaserPage.GetCCs(ECut.Mark).FirstOrDefault();
            if(markCond == null)
                return;
            if(Xfm != null)
                angle = (Vector2.UnitVec(angle) * Xfm).Slope;
            // Height is reduced to 75% and, for inch output, converted from millimetres, e.g. 10
            // mm gives 7.5 mm or about 0.295 in.
            var plines = new E2Text(text, CurrentPt, textHeight * 0.75 * (Unit == Inch ? 1.0 / 25.4d : 1.0), "Simplex", angle, false).Plines;
            var savedXfm = mXfm;
            try {
                // Transform is cleared while etching because text points are already built from
                // CurrentPt and the rotated angle; finally restores it even if output throws.
                mXfm = null;
                foreach(var pline in plines) {
                    LinearMoveTo(pline.P1, ESegmentPurpose.Traverse);
                    TurnLaserOn(null, markCond, EKerfCorrection.None);
                    foreach(var seg in pline.Segs)
                        MoveAlong(seg, ESegmentPurpose.TextEtching);
                    TurnLaserOff(ELaserOffType.HeadDown, 0, false);
                }
            } finally {
                mXfm = savedXfm;
            }
        }

        // Subprogram recording
        protected abstract void EndRecording(PartInstance pi);
        protected abstract void StartRecording(Double angle);

        protected Point2 CurrentPt = Point2.Nil;

        protected ICodeGenerator(Layout lay, EUnit unit, Int32 head = -1) {
            Lay = lay;
            Unit = unit;
            // A negative head value takes the whole sequence; otherwise only atoms for that frame
            // are output.
            if(head < 0)
                Seq = lay.Sequence;
            else
                Seq = lay.Sequence.Where(a => a.NFrame == head).ToArray();
            lay.UpdatePlacementIDs();

            // Note that the coordinates reported in the emitted NC code end up being in the new 
            // coordinate space after the inverted translation is applied to the layout atoms.
            // This only applies to absolute positioning commands. Incremental moves are unaffected. 
            if(!Lay.PtCustomNCOrigin.IsNil) {
                mBaseXfm = Matrix2.Translation(-(Vector2) Lay.PtCustomNCOrigin);
            }
            if(unit == Inch) {
                if(mBaseXfm == null)
                    mBaseXfm = Matrix2.Scaling(1.0 / 25.4d);
                else
                    mBaseXfm *= Matrix2.Scaling(1.0 / 25.4d);
            }
            // mXfm is reset to this base transform after every atom, so part transforms never
            // accumulate.
            mXfm = mBaseXfm;
        }

        protected Int32 CurrentAtomIndex { get { return mCurrentAtomIndex; } }
        public CutAtom CurrentAtom { get { return Seq[CurrentAtomIndex]; } }
        protected String FileName { get { return Filepath.IsBlank() ? null : Path.GetFileName(Filepath); } }
        protected Boolean InSubprogram { get { return mInSubprogram; } }
        public Boolean InFullPathVaporizationMode { get; private set; }
        protected CutAtom NextAtom { get { return (CurrentAtomIndex + 1) >= Seq.Length ? null : Seq[CurrentAtomIndex + 1]; } }
        protected Matrix2 Xfm { get { return mXfm; } }

        // The main driver loop
        public string Generate(Boolean FlatCode, string filePath) {
            Filepath = filePath;
            Begin();
            // MaxValue means the index is never reached, turning off full-path vaporization
            // handling.
            var nextVaporizationStepIndex = (Lay.Config.Vaporize == Sheaf.EVaporization.FullPath) ? 0 : Int32.MaxValue;
            // Flat output is also used when the generator cannot record subprograms.
            if(FlatCode || !SupportsSubprogram) {
                for(var i = 0; i < Seq.Length; i++) {  // broken into many functional elements to support hierarchical layouts
                    mCurrentAtomIndex = i;
                    EnterAtom();
                    if(i > 0)
                        WayPoints(Seq[i - 1]);
                    var atom = Seq[i];
                    if(atom.Entity.Pcmt != null) {
                        // EnterPart fires only when the placement changes, so consecutive atoms of
                        // one part instance count as one part.
                        if(i == 0 || !atom.Entity.Xfm.EQ(Seq[i - 1].Entity.Xfm))
                            EnterPart(atom.Entity.Pcmt.PartID);
                    }
                    if(!CurrentAtom.SuppressApproach)
                        LinearMoveTo(atom.Start, ESegmentPurpose.Traverse);
                    if(i == nextVaporizationStepIndex)
                        nextVaporizationStepIndex = GenVaporizationCode();
                    // The laser is switched off after an atom only if the next atom needs its own
                    // approach; otherwise cutting continues without interruption.
                    GenAtomCode(atom, !NextAtom?.SuppressApproach ?? true);
                }
                TurnLaserOff(ELaserOffType.MoveHeadToHome, 0, false);
            } else {
                CutAtom recordStart = null;
                // Closes the current recording; non-part entities such as sheet cuts end without a
                // PartInstance.
                void exitSubprogram(CutEntity ce) {
                    EndRecording(ce.Pcmt == null ? null : new PartInstance(ce));
                    recordStart = null;
                    mInSubprogram = false;
                }

                for(Int32 i = 0, c = Seq.Length; i < c; i++) {  // broken into many functional elements to support hierarchical layouts
                    mCurrentAtomIndex = i;
                    EnterAtom();
                    var atom = Seq[i];
                    CutAtom prevAtom = i > 0 ? Seq[i - 1] : null;
                    // A new subprogram starts whenever the placement transform changes, so each
                    // recording covers one contiguous run of a placement.
                    if(recordStart == null || !recordStart.Entity.Xfm.EQ(atom.Entity.Xfm)) {
                        if(recordStart != null)
                            exitSubprogram(prevAtom.Entity);
                        if(i > 0)
                            WayPoints(prevAtom);
                        if(atom.Entity.Pcmt != null)
                            EnterPart(atom.Entity.Pcmt.PartID);
                        else if(atom.Entity.IsSheetSliceCut || atom.Entity.IsRemnantSheetCut)
                            EnterSheetCut();
                        // The first atom of a recording always gets its approach move, even if it
                        // is marked to suppress it, so the move stays outside the subprogram.
                        LinearMoveTo(atom.Start, ESegmentPurpose.Traverse);
                        recordStart = atom;
                        StartRecording(recordStart.Entity.Angle);
                        mInSubprogram = true;
                    } else {
                        if(i > 0)
                            WayPoints(prevAtom);
                        if(!CurrentAtom.SuppressApproach)
                            LinearMoveTo(atom.Start, ESegmentPurpose.Traverse);
                    }
                    if(i == nextVaporizationStepIndex)
                        nextVaporizationStepIndex = GenVaporizationCode();
                    GenAtomCode(atom, !NextAtom?.SuppressApproach ?? true);
                }
                // The final recording is still open after the loop and must be closed before
                // homing.
                if(recordStart != null)
                    exitSubprogram(Seq[Seq.Length - 1].Entity);
                TurnLaserOff(ELaserOffType.MoveHeadToHome, 0, false);
            }
            return End();
        }

        public void TurnLaserOn(LaserCondition pierceCond, LaserCondition cutCond, EKerfCorrection kerfCorr, ELaserOnFlags flags = ELaserOnFlags.Default, Sheaf.ELevel acceleration = Sheaf.ELevel.Normal) {
            TurnLaserOn(pierceCond, cutCond, kerfCorr, null, flags, acceleration);
        }

        public void VaporizePoint(Point2 pt, Double radius) {
            TurnLaserOn(null, Lay.Config.LaserPage.VaporizeCond, EKerfCorrection.None);
            // Radii of 0.001 or less just pulse the laser in place; otherwise two half-circle arcs
            // trace a full circle of that radius.
            if(radius > 0.001) {
                var pt1 = pt + new Vector2(radius, 0);
                var pt2 = pt - new Vector2(radius, 0);
                LinearMoveTo(pt1, ESegmentPurpose.CircleVaporize);
                MoveAlong(new Segment(pt1, pt, pt2, true), ESegmentPurpose.CircleVaporize);
                MoveAlong(new Segment(pt2, pt, pt1, true), ESegmentPurpose.CircleVaporize);
                TurnLaserOff(ELaserOffType.HeadDown, 0, false);
                LinearMoveTo(pt, ESegmentPurpose.Traverse);
            } else
                TurnLaserOff(ELaserOffType.HeadDown, 0, false);
        }

        public Point2 VaporizePline(Pline pline) {
            TurnLaserOn(null, Lay.Config.LaserPage.VaporizeCond, EKerfCorrection.None);
            for(int j = 0, c = pline.Count; j < c; ++j)
                MoveAlong(pline[j], ESegmentPurpose.Vaporize, (j == c - 1) ? ESegmentFlags.SupressAutoMJ : ESegmentFlags.None);
            // Leaves the laser on; the caller is responsible for switching it off.
            return pline.P2; // return end pt;
        }

        /// <summary>
        /// 645.16 is 25.4 squared, converting mm² to in².
        /// </summary>
        protected String AreaStr(double mm2) { return ToStr(Unit == Inch ? mm2 / 645.16d : mm2); }
        protected Double Length(Double lenInMM) { return Unit != EUnit.Inch ? lenInMM : lenInMM / 25.4; }
        protected String LengthStr(Double lenInMM) { return ToStr(Length(lenInMM)); }
        protected String LengthToS(double len, EUnit unit) { return ToS(unit == Inch ? len / 25.4 : len, unit == Inch ? 5 : 3); }

        protected String ToStr(Double f) { return ToS(f, Unit == Inch ? 5 : 3); }
        /// <summary>
        /// Trailing zeros and a bare point are removed, e.g. 12.500 becomes 12.5 and 3.000 becomes
        /// 3.
        /// </summary>
        protected virtual String ToS(double f, int precision) { return f.ToString("F" + precision.ToString(), BA.InvariantFormat).TrimEnd('0').TrimEnd('.').Unminus(); }

        private void GenAtomCode(CutAtom atom, Boolean laserOffAtEnd = true) {
            if(atom.PierceOnly) { // special degenerate case: laser on and off with no motion of head, like a large pierce delay - shouldn't happen I think
                if(atom.Step is TraceCut tc && CutLib.IsFullPierce(tc.Pierce)) {
                    TurnLaserOn(tc.PierceCondition, null, EKerfCorrection.None);
                    TurnLaserOff(atom.LowZTravelAfter ? ELaserOffType.HeadDown : ELaserOffType.HeadUp, atom.SafeTraverseHeight, atom.PingPongOff);
                } else
                    Except.CodingError(36);
                return;
            }
            if(atom.Entity.Pcmt != null) {
                var mat = atom.Xfm;
                // The combined transform is cached so atoms of the same placement reuse it instead
                // of multiplying again.
                if(mPrevAtomXfm == null || mPrevAtomXfm != mat) {
                    mPrevAtomXfm = mat;
                    // Part transform is applied before the base transform so origin shift and inch
                    // scaling act on placed coordinates.
                    mPrevFinalXfm = mXfm = mBaseXfm == null ? mat : mat * mBaseXfm;
                } else  
                    mXfm = mPrevFinalXfm;
            }
            atom.Step.GenCode(this);
            if(laserOffAtEnd && atom.Step is LaserStep) {
                TurnLaserOff(atom.LowZTravelAfter ? ELaserOffType.HeadDown : ELaserOffType.HeadUp, atom.SafeTraverseHeight, atom.PingPongOff);
                if(atom.Step is PlineCut)
                    ResetMachineDynamics();
            }
            if(atom.MachineStop) MachineStop();
            // Restores the base transform so traverses between atoms are not moved by the last
            // part's transform.
            mXfm = mBaseXfm;
        }

        /// <summary>
        /// Emits the vaporization pass for a run of consecutive atoms and returns the index of the
        /// next atom where this should be tried again.
        /// </summary>
        private int GenVaporizationCode() {
            var atom = Seq[mCurrentAtomIndex];
            if(!atom.Step.HasVaporizationStep) {
                return mCurrentAtomIndex + 1;
            }
            var prevAtomIndex = mCurrentAtomIndex;  //save the last index
            InFullPathVaporizationMode = true;
            var nextAtomIndex = mCurrentAtomIndex;
            var prevAtom = atom;
            var prevEnd = atom.Start;
            while(nextAtomIndex < Seq.Length) {
                mCurrentAtomIndex = nextAtomIndex;
                var nextAtom = Seq[nextAtomIndex];
                if(!nextAtom.Step.HasVaporizationStep) {
                    break;
                }
                // The first atom is already approached by the caller; only later atoms need
                // laser-off and a traverse.
                if(nextAtomIndex > prevAtomIndex) {
                    if(!ReferenceEquals(prevAtom.Entity, nextAtom.Entity)
                        || !prevAtom.Entity.Xfm.EQ(nextAtom.Entity.Xfm)
                        || prevEnd.DistTo(nextAtom.Start) > 15) {
                        break;
                    }
                    TurnLaserOff(ELaserOffType.HeadDown, 0, false);
                    EnterAtom();
                    if(nextAtomIndex > 0)
                        WayPoints(Seq[nextAtomIndex - 1]);
                    LinearMoveTo(nextAtom.Start, ESegmentPurpose.Traverse);
                }
                // The laser is kept on here because the loop switches it off itself before the
                // next move.
                GenAtomCode(nextAtom, false);
                prevEnd = nextAtom.End; //save the last atom end point
                ++nextAtomIndex;
            }
            if(nextAtomIndex > prevAtomIndex) {
                var new_dist = atom.Start - prevEnd;
                // After the pass, the head returns to the first atom's start for normal cutting;
                // it stays down for returns under 15 units.
                TurnLaserOff(new_dist.Length < 15.0 ? ELaserOffType.HeadDown : ELaserOffType.HeadUp, 0, false);
                LinearMoveTo(atom.Start, ESegmentPurpose.Traverse);
            }
            InFullPathVaporizationMode = false;
            // Restores the index so the caller's loop cuts the same atoms again after vaporizing
            // them.
            mCurrentAtomIndex = prevAtomIndex;
            return nextAtomIndex;
        }

        private void WayPoints(CutAtom atom) {
            if(!atom.Waypoints.IsBlank()) {
                foreach(var wp in atom.Waypoints)
                    LinearMoveTo(wp, ESegmentPurpose.Traverse);
            }
        }

    } // class ICodeGenerator

} // ns
