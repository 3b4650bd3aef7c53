/*
 * Works out, for one bend stage, where the posed part, the punch, the die and the gauges collide,
 * and turns those hits into cached status bits, tool-flip codes, the phase of a crash and red
 * display marks. Callers first call PrepareForCrashTests and assign SimPoseSheet, then set CPhase.
 * The CPhase setter records the bend lie, ram, I-axis, part transform and gauge positions, and
 * clears only the cached collider sets whose inputs changed. GridCrash then tests the model, flex,
 * tool and gauge colliders pairwise. Status results live in mStat and mCState, and the bits in
 * mValid and mCValid mark which results are current so they are not computed again.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace Flux
{
    public sealed partial class BendOp : ISheafSite, IBSimStage, DorlaNiaStage, INotifyPropChanged
    {
        /// <summary>
        /// Returns true unless the mount stops more than overhang short of the shifted span at
        /// either end, with 1e-3 of slack. Example: span [100,300], xShift 10, overhang 5 needs
        /// ms.Max &gt;= 305 and ms.Min &lt;= 115, so a mount [110,305] passes and a mount [120,400]
        /// fails.
        /// </summary>
        private static bool MountCoversSpan(BendMount mount, DRange span, double xShift, double overhang)
        {
            var ms = mount.XSpan;
            if (ms.Max < span.Max + xShift - overhang - 1e-3) return false;
            if (ms.Min > span.Min + xShift + overhang + 1e-3) return false;
            return true;
        }

        /// <summary>
        /// True when any one of the given bits is set, not only when all of them are.
        /// </summary>
        private bool Get(EFlags flags) => (mFlags & flags) != 0;

        [PostLoad]
        void PostLoad0(Dictionary<string, object> dict)
        {
            // The null-conditional call together with "is true" skips a null dict. Both BAPos
            // entries are initialised from the same dictionary.
            if (dict?.ContainsKey("LBAEnabled") is true)
            {
                BAPos[0].Init(dict);
                BAPos[1].Init(dict);
            }

            // An enum's ToString gives digits only for a value with no named member. Such a value
            // is changed to Unknown, and the Z-bend tag is set in its place.
            if (Kind.ToString() == "4")
            {
                Kind = EBendKind.Unknown;
                IsZBendTagged = true;
            }
        }

        private void RunCrashTests(EBStatus mask, EBCStatus cmask)
        {
            // Only bits that the crasher supports, that are not yet valid and that the caller
            // asked for get tested. When nothing is left, no test is run.
            var mask0 = NBendCrash.Gamut & ~mValid & mask;
            var cmask0 = NBendCrash.CGamut & ~mCValid & cmask;
            if (mask0 != 0 || cmask0 != 0)
            {
                var (stat, cstat) = Tech.Crasher.TestStage(this, mask0, cmask0);
                // The wide-tool error flags force a crash result for punch or die whatever the
                // crasher reported.
                if (mask0.HasFlag(EBStatus.PunchCrash) && ErrWidePunch) stat |= EBStatus.PunchCrash;
                if (mask0.HasFlag(EBStatus.DieCrash) && ErrWideDie) stat |= EBStatus.DieCrash;
                // Operator precedence makes this (mStat & ~mask0) | stat, so the tested bits are
                // cleared and then refilled from the result. Marking them valid afterwards means
                // repeat calls skip them.
                mStat = mStat & ~mask0 | stat;
                mValid |= mask0;
                mCState = mCState & ~cmask0 | cstat;
                mCValid |= cmask0;
            }
        }

        /// <summary>
        /// Passes the one-based sequence number, so the first stage is passed 1.
        /// </summary>
        string ISheafSite.SHName => MiscExtensions.XL(6423, SeqNo + 1);
        ISheafSite ISheafSite.SHParent => Owner;
        Dictionary<SH, object> ISheafSite.SHDict { get => mSHDict; set => mSHDict = value; }
        /// <summary>
        /// Returns whether the flag word actually changed, so callers can react only to real
        /// changes.
        /// </summary>
        private bool Set(EFlags flag, bool value)
        {
            var oldFlags = mFlags;
            if (value) mFlags |= flag; else mFlags &= ~flag;
            return oldFlags != mFlags;
        }

        /// <summary>
        /// Sets or clears EntFlag.Ground for every entity. The work runs once, until GroundComputed
        /// is cleared again.
        /// </summary>
        private void UpdateGround()
        {
            // Stops at bend lines
            HashSet<E3Thick> sGround()
            {
                // Breadth-first walk outward from this bend's own flexes through each entity's
                // windward and leeward neighbours.
                var ret = new HashSet<E3Thick>();
                var queue = new Queue<E3Thick>();
                foreach (var flex in Flexes) queue.Enqueue(flex);
                foreach (var flex in Flexes) ret.Add(flex); // these pass outright
                var fsh = ZeroPoseSheet;

                while (queue.Count > 0)
                {
                    var ent = queue.Dequeue();
                    var pairs = ent.Windward.Concat(ent.Leeward).NonNull().ToList();
                    foreach (var p in pairs)
                    {
                        // A neighbouring flex that is already bent in the zero pose is another
                        // bend line. The walk neither adds it nor goes past it.
                        if (p is E3Flex f && !fsh[f].FlexLie.IsZero()) continue;
                        // HashSet.Add returns false for entities already reached, so each entity
                        // is queued at most once even when the neighbour links form loops.
                        if (ret.Add(p)) queue.Enqueue(p);
                    }
                }

                return ret; // never returns null
            }

            if ((mFlags & EFlags.GroundComputed) == 0)
            {
                // The flag is set before the work starts, so later calls skip the whole
                // computation.
                mFlags |= EFlags.GroundComputed;
                var static_ground = sGround();
                var sh = ZeroPoseSheet;
                var osh = OnePoseSheet;
                var xfm = sh;
                // A plane whose zero-pose Y bounds reach past ±0.8 thickness on both sides lies
                // across the bend zone. Example: thickness 2 gives a margin of 1.6, so a plane
                // with YMin -3 and YMax 5 loses ground status.
                var safeMargin = Owner.Thickness * 0.8;
                var span = XFullSpan.Translated(MappingPt.X);
                for (int j = 0; j < Owner.Ents.Length; j++)
                {
                    // Reachability from this bend alone decides the result for flexes and
                    // non-plane entities, and for every entity of a Z-bend. Only reachable planes
                    // of other bends get the further geometric tests.
                    var ent = Owner.Ents[j]; var ok = static_ground.Contains(ent);
                    if (ok && ent is E3Plane p && !IsZBend)
                    {
                        var bb = xfm[j].Bound;

                        // Is everything within our volume and pinch?
                        if (IsBumping || bb.YMin < -safeMargin && bb.YMax > safeMargin || !p.FormingCollider.IsEmpty)
                        {
                            ok = false; // surface is within bending zone, so anything's a candidate
                        }

                        // Is it concave as seen from outside?
                        if (ok && !IsHem)
                        {
                            // The plane centre is taken into machine coordinates at lie 0 and at
                            // lie 1. If it sits more than 1.0 lower at lie 1, the plane is not
                            // ground.
                            var c = p.CenterPoint * xfm[p].XfmToMC;
                            if ((p.CenterPoint * osh[p].XfmToMC).Z < c.Z - 1.0) ok = false;
                        }

                        if (ok)
                        {
                            // Is it displaced by the bending around relevant axis?
                            if (!bb.XSpan.Overlaps(span) && bb.YMin * bb.YMax < 0f)
                            {
                                ok = false;
                            }
                        }
                    }
                    // Every entity's Ground bit is written, so stale values from earlier runs are
                    // replaced.
                    if (ok) mEntFlags[j] |= EntFlag.Ground; else mEntFlags[j] &= ~EntFlag.Ground;
                }
            }
        }

        /// <summary>
        /// Returns (surface index, entry index) of the first surface of gauge nbg that touches the
        /// part in its zero pose. It returns (-1,-1) when there is no hit or nbg is outside the
        /// machine's gauge range.
        /// </summary>
        public (int, int) ComputeBGSurface(int nbg)
        {
            var sh = ZeroPoseSheet;
            var entColliders = new List<Collider>();
            foreach (var entry in sh.Entries)
            {
                // This bend's own flexes get an empty collider, so they never register a hit. The
                // list still stays index-aligned with sh.Entries, so the returned n is an entry
                // index.
                if (entry.Ent is E3Flex flex && _flexes.Contains(flex)) entColliders.Add(Collider.Empty);
                else entColliders.Add(entry.GetCollider(sh.XfmToMC, true));
            }

            var machine = Owner.BMachine;
            if (!nbg.Between(0, machine.Gauges.Length - 1)) return (-1, -1);

            var surfaces = Owner.BGSurfaces[nbg];
            // Each surface is pulled back by 0.2 before testing: support surfaces down in Z,
            // finger surfaces along X (+X for gauge 0, -X otherwise), and every surface -Y. This
            // keeps bare contact from counting as a crash.
            var clearance = 0.2;
            for (int i = 0; i < surfaces.Length; i++)
            {
                // The offset is rebuilt for each surface because the clearance steps below change
                // it in place.
                var offset = (Vector3)MappingPt + Gauges[nbg].Vec;
                var surf = surfaces[i];
                if (surf.Support) offset.Z -= clearance;
                if (surf is FingerBGSurfDef)
                {
                    if (nbg == 0) offset.X += clearance;
                    else offset.X -= clearance;
                }
                offset.Y -= clearance;
                var surfCollider = Owner.BGSurfaces[nbg][i].Collider.Xformed(offset);
                for (int n = 0; n < entColliders.Count; n++)
                {
                    // Surfaces are scanned in order, then entries, and the first hit is returned.
                    if (Collider.Crash(entColliders[n], surfCollider)) return (i, n);
                }
            }
            return (-1, -1);
        }

        /// <summary>
        /// Bit 1 means the punch in normal orientation clears the part, and bit 2 means it clears
        /// when turned 180° about Z. The code starts at 3 if the punch can flip and at 1 otherwise.
        /// A crash in any span clears that bit for good, and later spans skip it.
        /// </summary>
        public int CrossSectionCrashCodePunch(BPunch punch)
        {
            if (IsHem || IsZBend || IsDoubleSheet)
            {
                return 3;
                // Hem can have no effect, and also, part might be more than 1 thickness below bend line
                // Z-bend has no geometry
                // Double sheeting crash line can be 1 thick below
            }

            // If the whole bend is shorter than two ear-notch widths, no placement fits, so both
            // orientations are reported clear.
            if (XFullSpan.Length < punch.EarNotchWidth * 2)
            {
                return 3; // Hole's really small, can't check anything
            }

            // The one-pose sheet and the first phase are set before the test. The pose sheet comes
            // first because the CPhase setter works from it when computing the bend target.
            SimPoseSheet = OnePoseSheet;
            CPhase = sPhases[0];
            var ret = punch.CanFlip(Owner.BMachine) ? 3 : 1; var PunchCSCollider = punch.GetCSCollider();
            var rows = ModelColliders;
            // The punch is placed above the mapping point by the model sink, 0.5, one thickness
            // and the punch height. Example: Z 0, sink 0, thickness 2, height 100 gives 102.5.
            var safe_z = MappingPt.Z + _modelSink + .5f + Owner.Thickness + punch.Height;
            // Rows flagged as adjacent planes are skipped by GridCrash.
            var skipRows = AdjacentPlanes;
            // Example: EarNotchWidth 10 and BendToolShorterBy 2 give ramAdjust 3. End testers are
            // then added only when a span is longer than 26, and they sit at midx ± (outward -
            // 13).
            var ramAdjust = Settings.BendToolShorterBy + 1f;
            var testers = new List<Collider>();
            var rot = Matrix3.Rotation(EAxis.Z, Math.PI);
            foreach (var span in XSpans)
            {
                // Spans too short for the notch add no test and leave both bits as they are.
                if (span.Length < punch.EarNotchWidth * 2)
                {
                    continue;
                }

                var midx = span.Mid + MappingPt.X;
                var outward = span.Length / 2;
                if ((ret & 1) != 0)
                {
                    testers.Clear();
                    testers.Add(new Collider(PunchCSCollider, Matrix3.Translation(midx, 0, safe_z)));
                    if (span.Length > (punch.EarNotchWidth + ramAdjust) * 2)
                    {
                        testers.Add(new Collider(PunchCSCollider, Matrix3.Translation(midx + outward - punch.EarNotchWidth - ramAdjust, 0, safe_z)));
                        testers.Add(new Collider(PunchCSCollider, Matrix3.Translation(midx - outward + punch.EarNotchWidth + ramAdjust, 0, safe_z)));
                    }
                    // The shared hint fields carry the last crash location, so the next search
                    // starts where the previous crash was found.
                    if (GridCrash(rows, testers.ToArray(), ref _CSCrashHintM, ref _CSCrashHintP, skipRows))
                    {
                        ret &= ~1;
                    }
                }

                if ((ret & 2) != 0)
                {
                    testers.Clear();
                    testers.Add(new Collider(PunchCSCollider, rot * Matrix3.Translation(midx, 0, safe_z)));
                    if (span.Length > (punch.EarNotchWidth + ramAdjust) * 2)
                    {
                        testers.Add(new Collider(PunchCSCollider, rot * Matrix3.Translation(midx + outward - punch.EarNotchWidth - ramAdjust, 0, safe_z)));
                        testers.Add(new Collider(PunchCSCollider, rot * Matrix3.Translation(midx - outward + punch.EarNotchWidth + ramAdjust, 0, safe_z)));
                    }
                    if (GridCrash(rows, testers.ToArray(), ref _CSCrashHintM, ref _CSCrashHintP, skipRows))
                    {
                        ret &= ~2;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Same bit code as the punch version. It also checks a double sheet, does not skip short
        /// spans, and places testers at the I-axis position in Y.
        /// </summary>
        public int CrossSectionCrashCodeDie(BDie die)
        {
            if (IsHem || IsZBend)
            {
                return 3;
                // Hem can have no effect, and also, part might be more than 1 thickness below bend line
                // Z-bend has no geometry
            }

            // A die with a V width above 20 is reported clear in both orientations without
            // testing.
            if (die.VWidth > 20)
            {
                return 3;
                // Die's just too big, might as well consider it safe
            }

            // The die test uses the zero-pose sheet and the second phase, where the punch test
            // uses the one-pose sheet and the first phase.
            SimPoseSheet = ZeroPoseSheet;
            CPhase = sPhases[1];
            var ret = die.CanFlip(Owner.BMachine) ? 3 : 1; var DieCSCollider = die.GetCSCollider();
            var rows = ModelColliders;
            var skipRows = AdjacentPlanes;
            var ramAdjust = Settings.BendToolShorterBy + 1f;
            // The die top sits 0.1 below the mapping point, so the die body extends from there
            // downward by its height.
            var safe_z = MappingPt.Z - .1f - die.Height;
            var iAxis = mIAxisPosition;
            var testers = new List<Collider>();
            var rot = Matrix3.Rotation(EAxis.Z, Math.PI);
            foreach (var span in XSpans)
            {
                var midx = span.Mid + MappingPt.X;
                var outward = span.Length / 2;
                if ((ret & 1) != 0)
                {
                    testers.Clear();
                    testers.Add(new Collider(DieCSCollider, Matrix3.Translation(midx, iAxis, safe_z)));
                    // Example: ramAdjust 3 means spans longer than 9 get end testers at midx ±
                    // (outward - 3).
                    if (span.Length > ramAdjust * 3)
                    {
                        testers.Add(new Collider(DieCSCollider, Matrix3.Translation(midx + outward - ramAdjust, iAxis, safe_z)));
                        testers.Add(new Collider(DieCSCollider, Matrix3.Translation(midx - outward + ramAdjust, iAxis, safe_z)));
                    }
                    if (GridCrash(rows, testers.ToArray(), ref _CSCrashHintM, ref _CSCrashHintP, skipRows))
                    {
                        ret &= ~1;
                    }
                }

                if ((ret & 2) != 0)
                {
                    testers.Clear();
                    testers.Add(new Collider(DieCSCollider, rot * Matrix3.Translation(midx, iAxis, safe_z)));
                    if (span.Length > ramAdjust * 3)
                    {
                        testers.Add(new Collider(DieCSCollider, rot * Matrix3.Translation(midx + outward - ramAdjust, iAxis, safe_z)));
                        testers.Add(new Collider(DieCSCollider, rot * Matrix3.Translation(midx - outward + ramAdjust, iAxis, safe_z)));
                    }
                    if (GridCrash(rows, testers.ToArray(), ref _CSCrashHintM, ref _CSCrashHintP, skipRows))
                    {
                        ret &= ~2;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the earliest phase and lie at which the given crash occurs. The wide-tool errors
        /// are reported at the end of bending.
        /// </summary>
        public (EBPhase Phase, double Percent) GetCrashPhase(EBStatus crash)
        {
            // Only the bits of crash that share values with ECrashTest.BG are kept. The two enums
            // are compared by raw bit value.
            var test = (ECrashTest)((ulong)crash & (ulong)ECrashTest.BG);
            // Phases are sorted by sPhaseOrder and then by lie on first use, and the sorted array
            // is reused afterwards.
            sOrderedPhases ??= sPhases.OrderBy(a => sPhaseOrder[a.Phase]).ThenBy(a => a.Lie).ToArray();
            if (crash == EBStatus.PunchCrash && ErrWidePunch) return (EBPhase.Bending, 1);
            if (crash == EBStatus.DieCrash && ErrWideDie) return (EBPhase.Bending, 1);
            PrepareForCrashTests();
            bool robot = Owner.Robotic;
            foreach (var phase in sOrderedPhases)
            {
                if (!phase.Phase.NeedsCrashTest(robot)) continue;
                SimPoseSheet = GetPoseSheet(phase.BendLie(this));
                CPhase = phase;
                // Flex-tool testing is skipped while bumping.
                var bgt = phase.FlexToolTest && !IsBumping;
                var mc = ModelColliders;
                var ms = AdjacentPlanes;
                var fc = bgt ? FlexColliders : null;

                if ((test & ECrashTest.BG) != 0)
                {
                    var bc = BGColliders;
                    if ((test & ECrashTest.BG) != 0 &&
                        (GridCrash(mc, bc, ref _modelBGHint, ref _BGModelHint, null) ||
                         phase.FlexBGTest && !IsBumping && GridCrash(FlexColliders, bc, ref _flexBGHint, ref _BGFlexHint, null)))
                    {
                        // The first phase that shows a gauge hit is reported, with the current
                        // phase's lie.
                        return (_CPhase.Phase, _CPhase.Lie);
                    }
                }
            }

            // Crash kinds other than gauge crashes, and gauge crashes not found in the walk, are
            // passed on to the owner's crasher.
            var (ph, li) = Owner.Crasher.GetCrashPhase(this, crash, EBCStatus.OK);
            return (ph, li);
        }

        /// <summary>
        /// Fills the shared crash frame for one phase and lie, then runs the frame test and paints
        /// hits red. It marks part entities, gauge plates and mounts that collide.
        /// </summary>
        public void SetCollisionColors(EBPhase phase, double lie, bool reset)
        {
            PrepareForCrashTests();
            var frame = Tech.CrashState;
            frame.Reset();

            // (1) Compute CrashPhase, poseSheet and various colliders

            var pse = new CrashPhase { Phase = phase, Lie = lie, Mask = ECrashTest.BG };
            PoseSheet snew;
            // The cached zero and one pose sheets are reused, and a new sheet is created only for
            // an in-between lie.
            if (pse.BendLie(this).IsZero()) snew = ZeroPoseSheet;
            else if (pse.BendLie(this).EQ(1.0)) snew = OnePoseSheet;
            else snew = Owner.CreatePoseSheet(SeqNo, pse.BendLie(this));
            // A reset sets the phase to Last, so the CPhase setter sees a phase change and drops
            // the cached gauge colliders.
            if (reset) _CPhase.Phase = EBPhase.Last;

            SimPoseSheet = snew;
            CPhase = pse;

            // (2) Tabulate in frame
            var modelCols = ModelColliders;
            var punchCols = PunchColliders;
            var dieCols = DieColliders;
            var bgCols = BGColliders;
            var ptCols = UnbiasedPunchColliders;
            var flexCols = FlexColliders;
            var bentFlex = BentFlexCollider;
            var modelColors = new bool[modelCols.Length];
            var plateColors = new bool[bgCols.Length];
            var selfx = SelfCrashGrid;
            var frameModelColors = frame.Model;

            // Gather colors
            if (phase.NeedsCrashTest(Owner.Robotic))
            {
                // Selects which self-crash grid bit applies: 1 at lie 0, 4 at lie 1 and 2 in
                // between, within 1e-4. Example: a lie of 0.00005 uses bit 1.
                var mask = 2;
                if (pse.BendLie(this).EQ(0.0, 1e-4)) mask = 1;
                else if (pse.BendLie(this).EQ(1.0, 1e-4)) mask = 4;

                for (int MN = 0; MN < modelCols.Length; MN++)
                {
                    for (int BG = 0; BG < bgCols.Length; BG++)
                    {
                        // A pair is tested only while at least one side is not yet marked.
                        if (!frameModelColors[MN] || !plateColors[BG])
                        {
                            if (Collider.Crash(modelCols[MN], bgCols[BG]))
                            {
                                frameModelColors[MN] = plateColors[BG] = true;
                            }
                        }
                    }
                    if (pse.FlexBGTest && flexCols != null)
                    {
                        for (int BG = 0; BG < bgCols.Length; BG++)
                        {
                            if (!modelColors[MN] || !plateColors[BG])
                            {
                                if (Collider.Crash(flexCols[MN], bgCols[BG]))
                                {
                                    modelColors[MN] = plateColors[BG] = true;
                                }
                            }
                        }
                    }

                    if (phase.DuringBending(this))
                    {
                        // Only pairs below the diagonal are visited, so each unordered pair of
                        // entities is tested once.
                        for (int OT = 0; OT < MN; OT++) // like matrix of I-J
                        {
                            var One = selfx[MN, OT];
                            if ((One & mask) != 0)
                            {
                                Collider A = modelCols[MN], B = modelCols[OT];
                                // Flexes are tested with their bent-flex collider instead of the
                                // model collider.
                                if (Owner.Ents[MN] is E3Flex) A = bentFlex[MN];
                                if (Owner.Ents[OT] is E3Flex) B = bentFlex[OT];
                                if (Collider.Crash(A, B))
                                {
                                    frameModelColors[MN] = frameModelColors[OT] = true;
                                }
                            }
                        }
                    }
                }
            }

            // Special upopen to transition
            if (phase == EBPhase.UpOpen && BGTransition == Sheaf.EBGTransition.TDC)
            {
                for (int MN = 0; MN < modelCols.Length; MN++)
                {
                    for (int BG = 0; BG < bgCols.Length; BG++)
                    {
                        if (!frameModelColors[MN] || !plateColors[BG])
                        {
                            if (Collider.Crash(modelCols[MN], bgCols[BG]))
                            {
                                frameModelColors[MN] = plateColors[BG] = true;
                            }
                        }
                    }
                }
            }

            // Now process error mask
            // crash on punches and dies, since positions are ambiguous
            var ch = pse.BendLie(this);
            var slideErrors = ErrWidePunch || ErrWideDie;
            // Near the end of bending, every mount this bend uses is marked when the wide error
            // matches its tool kind.
            if (slideErrors && phase == EBPhase.Bending && ch > .9)
            {
                for (int sl = 0; sl < mSetup.Mounts.Count; sl++)
                {
                    var mounting = mSetup.Mounts[sl];
                    if (UsesMount(mounting))
                    {
                        if (ErrWidePunch && mounting.Tool is BPunch)
                        {
                            frame.Mounts[sl] = true;
                        }
                        if (ErrWideDie && mounting.Tool is BDie)
                        {
                            frame.Mounts[sl] = true;
                        }
                    }
                }
            }

            // And check overbend

            if (ch > 1.01 && !Owner.Model.IsExtrudedF)
            {
                // Lies above 1.01 count as overbend, so the part is checked against itself in that
                // pose as well.
                CrashTestOverbend(ch, frameModelColors);
            }

            // (5) Scan frame
            Tech.Crasher.TestFrame(Tech.Frame, frame, false, NBendCrash.ETest._All);

            // Sync colors
            for (int j = 0; j < plateColors.Length; j++) frame.Gauges[j] |= plateColors[j];
            // Gauge hits were merged into frame.Gauges, indexed like BGColliders, just before
            // painting.
            Tech.PaintRed(frame);
        }

        private bool CrashTest(EBCStatus cmask)
        {
            // A skipped stage never reports a crash.
            if (IsSkipped) return false;
            // Only the EBCStatus tests in cmask are requested. The result is whether any of those
            // bits is set in mCState afterwards.
            RunCrashTests(EBStatus.OK, cmask);
            return (mCState & cmask) != 0;
        }

        /// <summary>
        /// Walks every phase in sPhases, posing the part at each one, and records gauge crashes in
        /// mStat.
        /// </summary>
        private void CrashTestAtEveryLie(ECrashTest crashMask)
        {
            PrepareForCrashTests();
            // Tests whose results are still valid are dropped from the mask, and stale bits for
            // the remaining tests are cleared.
            crashMask = MungCrashTestMask(crashMask);

            var bump = IsBumping;
            var robotic = Owner.Robotic;

            for (int j = 0; j < sPhases.Length; j++)
            {
                var cp = sPhases[j];
                if (cp.Phase == EBPhase.OverBending && !NeedsOverbending) continue;

                var ctest = crashMask & cp.Mask;
                if (ctest == ECrashTest.None) continue;

                // Non-robotic setups skip robot-only phases and the part-handling phases listed
                // below.
                if (!robotic)
                {
                    if (cp.OnlyRobot) continue;
                    switch (cp.Phase)
                    {
                        case EBPhase.PartInsert:
                        case EBPhase.DownMute:
                        case EBPhase.LowerToDie:
                        case EBPhase.PreBendSafe:
                        case EBPhase.PostBendSafe:
                            continue;
                    }
                }
                else
                {
                    // Robotic setups skip the fully bent pose of a Z-bend and any phase that has
                    // no step.
                    if (cp.Phase == EBPhase.Bending && cp.Lie.EQ(1) && IsZBend
                        || Steps.None(a => a.Phase == cp.Phase)) continue;
                }

                if (cp.Phase == EBPhase.GaugeRetract && cp.Lie > 0 && !AnyRetraction) continue;
                // While dragging, only the start and end of bending are tested.
                if (Owner.Dragging && !(cp.Phase == EBPhase.Bending && (cp.Lie == 0 || cp.Lie == 1))) continue;

                SimPoseSheet = GetPoseSheet(cp.BendLie(this));
                CPhase = cp;

                var mc = ModelColliders;
                var mn = ModelNonAdjacentColliders;
                var bgt = cp.FlexToolTest && !IsBumping;
                var fc = bgt ? FlexColliders : null;

                //bg crash consult
                if ((ctest & ECrashTest.BG) != 0)
                {
                    var bc = BGColliders;
                    if ((ctest & ECrashTest.BG) != 0)
                    {
                        // The first gauge crash removes BG from the mask, so later phases do not
                        // test gauges again. UpOpen and PostBendSafe report a transition crash.
                        // Other phases report a gauge crash, with the pinch variant at lie 0.
                        if (GridCrash(mc, bc, ref _modelBGHint, ref _BGModelHint, UserSidePlanes))
                        {
                            crashMask &= ~ECrashTest.BG;
                            if (cp.Phase == EBPhase.UpOpen || cp.Phase == EBPhase.PostBendSafe)
                            {
                                mStat |= EBStatus.BGCrashTransition;
                            }
                            else
                            {
                                mStat |= EBStatus.BGCrash;
                                if (cp.BendLie(this).IsZero()) mStat |= EBStatus.BGCrashAtPinch;
                            }
                        }
                        if (cp.FlexBGTest && GridCrash(FlexColliders, bc, ref _flexBGHint, ref _BGFlexHint, null))
                        {
                            crashMask &= ~ECrashTest.BG;
                            mStat |= EBStatus.BGCrash;
                            if (cp.BendLie(this).IsZero()) mStat |= EBStatus.BGCrashAtPinch;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tests each row against each column. Row and column scans start at the hint offsets and
        /// wrap around. Example: with 4 rows and yHint 2, rows are tried in the order 2, 3, 0, 1.
        /// On the first crash, both hints are set to the crashing indices and true is returned.
        /// skipRows is indexed by the real row index. A null rows array yields false.
        /// </summary>
        private static bool GridCrash(Collider[] rows, Collider[] cols, ref int yHint, ref int xHint, bool[] skipRows = null)
        {
            if (rows == null) return false;
            int iCount = rows.Length, jCount = cols.Length;
            for (int i = 0; i < iCount; i++)
            {
                int io = (i + yHint) % iCount;
                if (skipRows != null && skipRows[io]) continue;
                var row = rows[io];
                for (int j = 0; j < jCount; j++)
                {
                    var col = cols[(j + xHint) % jCount];
                    if (Collider.Crash(row, col))
                    {
                        yHint = io;
                        xHint = (j + xHint) % jCount;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same hinted, wrapping scan as GridCrash, but against one collider.
        /// </summary>
        private static bool VecCrash(Collision ctx, Collider[] rows, Collider one, ref int yHint, bool[] skipRows = null)
        {
            if (rows == null) return false;
            int iCount = rows.Length;
            for (int i = 0; i < iCount; i++)
            {
                int io = (i + yHint) % iCount;
                if (skipRows != null && skipRows[io]) continue;
                var row = rows[io];
                if (Collider.Crash(row, one))
                {
                    yHint = io;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the requested mask reduced to the tests that must still run.
        /// </summary>
        private ECrashTest MungCrashTestMask(ECrashTest mask)
        {
            void Update(EBStatus stat)
            {
                // Requested bits that are already valid are dropped. Otherwise their old status is
                // cleared and they are marked valid before the caller runs the test.
                if ((mask & (ECrashTest)stat) == ECrashTest.None) return;

                if ((mValid & stat) != 0) mask &= ~(ECrashTest)stat;
                else { mStat &= ~stat; mValid |= stat; }
            }

            Update(EBStatus.PunchDieCrash);
            if ((mask & ECrashTest.BG) != 0)
            {
                // When the gauge crash results are still valid, BG is dropped. Otherwise every
                // status bit not named below is cleared, including the gauge crash bits the phase
                // walk sets, and the results are marked valid.
                if (IsValid(EBStatus.OldCrash)) mask &= ~ECrashTest.BG;
                else
                {
                    mStat &= EBStatus.PunchMissing | EBStatus.PunchCrash | EBStatus.PunchSpan | EBStatus.PunchDieCrash | EBStatus.PunchProcess | EBStatus.SensorOnEdge | EBStatus.SensorsTooClose | EBStatus.PunchOverload | EBStatus.PunchExcess | EBStatus.PunchOverhang | EBStatus.DieMissing | EBStatus.DieCrash | EBStatus.DieSpan | EBStatus.FlangeTooNarrow | EBStatus.HoleNearFlex | EBStatus.DieProcess | EBStatus.DieOverload | EBStatus.DieExcess | EBStatus.NoHemmingBar | EBStatus.DieOverhang | EBStatus.RamCrash | EBStatus.BedCrash | EBStatus.BendTooLong | EBStatus.BendTooAcute | EBStatus.ToolTooShort | EBStatus.MCOverload | EBStatus.BendGuardCrash | EBStatus.FloorCrash | EBStatus.FrameCrash | EBStatus.BGMissing | EBStatus.BGSingle | EBStatus.BGPunchCrash | EBStatus.BGDieCrash | EBStatus.BGDieWingCrash | EBStatus.BGStroke | EBStatus.BGPoor | EBStatus.BGVeryPoor | EBStatus.Skipped | EBStatus.OverbendCrash | EBStatus.TippingBack | EBStatus.Fractured | EBStatus.SelfCrash | EBStatus.NoACB | EBStatus.ACBFlange | EBStatus.ACBOffRange | EBStatus.ACBHole | EBStatus.ACBReference | EBStatus.BGACBCrash | EBStatus.ACBCrash | EBStatus.ACBLaserCrash | EBStatus.ACBLengthLow | EBStatus.ACBLengthVeryLow | EBStatus.ACBOneLaserUsed | EBStatus.ClampCrash | EBStatus.ToolNotClamped | EBStatus.AdapterGap | EBStatus.BACrash | EBStatus.BAMissing | EBStatus.BAPoor | EBStatus.SSCrash | EBStatus.SSBGCrash;
                    mValid |= EBStatus.OldCrash;
                }
            }

            return mask;
        }

        private void PrepareForCrashTests()
        {
            // NaN marks the bend lie, target, ram and I-axis values as unset before the next
            // CPhase assignment.
            _bendLie = _zBendTarget = _ramPosition = _simIAxisPosition = double.NaN;
            // The gauge position array is allocated once, with one entry per machine gauge.
            if (_simGaugePos == null) _simGaugePos = new Point3[Owner.BMachine.BGCount];
            _modelXfm = Matrix3.Identity;
        }

        /// <summary>
        /// Poses the part at each lie in sSelfTestLies. Each entity pair is tested if its grid cell
        /// has the bit for that lie class, and the method returns true on the first crash.
        /// </summary>
        private bool CrashTestSelfIntersect()
        {
            var sx = SelfCrashGrid;
            var entCount = Owner.Ents.Length;
            foreach (var lie in sSelfTestLies)
            {
                var ps = GetPoseSheet(lie);
                var mask = 2;
                if (lie.EQ(0.0, 1e-4)) mask = 1;
                else if (lie.EQ(1.0, 1e-4)) mask = 4;
                for (int i = 1; i < entCount; i++)
                {
                    for (int j = 0; j < i; j++)
                    {
                        if ((sx[i, j] & mask) != 0)
                        {
                            // Colliders are taken with the identity transform, so both lie in the
                            // pose sheet's own frame.
                            var a = ps.Entries[i].GetCollider(Matrix3.Identity);
                            var b = ps.Entries[j].GetCollider(Matrix3.Identity);
                            if (Collider.Crash(a, b)) return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The part posed at an overbend lie (beyond 1) crashing with itself: every pair of
        /// entities the self-crash grid marks is tested; crashing entities are flagged in
        /// modelColors when given.
        /// </summary>
        private bool CrashTestOverbend(double lie, bool[] modelColors = null)
        {
            var sx = SelfCrashGrid;
            var entCount = Owner.Ents.Length;
            var ps = GetPoseSheet(lie);
            bool crash = false;
            for (int i = 1; i < entCount; i++)
            {
                for (int j = 0; j < i; j++)
                {
                    // Unlike the lie-by-lie self test, any nonzero grid cell makes the pair
                    // eligible.
                    if (sx[i, j] == 0) continue;
                    var a = ps.Entries[i].GetCollider(Matrix3.Identity);
                    var b = ps.Entries[j].GetCollider(Matrix3.Identity);
                    if (!Collider.Crash(a, b)) continue;
                    // Without a color array the method stops at the first crash. With one, it
                    // keeps going so that every crashing pair gets flagged.
                    if (modelColors == null) return true;
                    crash = modelColors[i] = modelColors[j] = true;
                }
            }
            return crash;
        }

        /// <summary>
        /// Filled by GetBendTarget whenever the bend lie changes. It sets the punch height in the
        /// cross-section test.
        /// </summary>
        double _modelSink;
        /// <summary>
        /// Setter only. Each cached collider set is cleared just when the value it depends on
        /// changes, so repeat assignments at the same pose keep their colliders.
        /// </summary>
        CrashPhase CPhase
        {
            set
            {
                var bl = value.BendLie(this);
                if (value.Phase != _CPhase.Phase) _BGColliders.Clear();
                // While bumping, every new lie within Bending also drops the gauge colliders.
                if (IsBumping && value.Phase == EBPhase.Bending && value.Lie != _CPhase.Lie) _BGColliders.Clear();
                if (!_bendLie.EQ(bl))
                {
                    _bendLie = bl;
                    _zBendTarget = GetBendTarget(_bendLie, _simPoseSheet, out _modelSink);
                }

                var lie = value.Lie;
                var step = Steps.FirstOrDefault(a => a.Phase == value.Phase);
                // A phase with no step returns here, leaving the ram, I-axis, transform and gauge
                // caches, and _CPhase, unchanged.
                if (step == null) return;
                var ram = step.RamPos(lie);
                if (!_ramPosition.EQ(ram))
                {
                    _ramPosition = ram;
                    _punchColliders.Clear();
                    _unbiasedPunchColliders.Clear();
                }
                var ia = step.IAxisPos(lie);
                if (!_simIAxisPosition.EQ(ia))
                {
                    _simIAxisPosition = ia;
                    _dieColliders.Clear();
                }
                var mr = step.PartXfm(lie);
                // A robotic setup with a robot pose takes the part transform from that pose.
                if (Owner.Robotic && step.RobotPose(lie) is BRobotPose r) mr = r.PartXfm;
                if (!_modelXfm.EQ(mr))
                {
                    _modelXfm = mr;
                    _modelNonAdjacentColliders.Clear();
                    _modelColliders.Clear();
                    _bentFlexCollider.Clear();
                    _flexColliders0.Clear();
                    _flexColliders1.Clear();
                    _flatFlexColliders.Clear();
                }
                var gt = step.GaugePos(lie);
                // A length mismatch counts as a change. Otherwise the positions are compared one
                // by one, and any difference copies the new positions and drops the gauge
                // colliders.
                var gb = _simGaugePos == null || _simGaugePos.Length != gt.Length;
                if (!gb) for (int j = 0; j < gt.Length; j++) if (!gt[j].EQ(_simGaugePos[j])) gb = true;
                if (gb)
                {
                    _simGaugePos = gt.ToArray();
                    _BGColliders.Clear();
                }
                _CPhase = value;
            }
        }

        /// <summary>
        /// Flags planes that touch this bend's flexes and lie entirely on one side of Y = 0 in the
        /// zero pose. GridCrash skips those rows. The array is rebuilt only when it is missing or
        /// the entity count has changed.
        /// </summary>
        public bool[] AdjacentPlanes
        {
            get
            {
                // Get adjacent planes, which get special treatment
                if (_adjacentPlanes == null || _adjacentPlanes.Length != Owner.Ents.Length)
                {
                    _adjacentPlanes = new bool[Owner.Ents.Length];
                    foreach (var mount in PunchMounts)
                    {
                        var pat = IsPunchAcceptable(mount.Tool as BPunch, false);
                        // A punch or die with an angle, radius or process issue leaves every flag
                        // false, and that all-false array is kept as the cached result.
                        if (pat == EBATIssue.PunchAngle || pat == EBATIssue.PunchRadius || pat == EBATIssue.PunchProcess)
                            return _adjacentPlanes;
                    }

                    var ud = UsedDie;
                    if (ud != null)
                    {
                        var pat = IsDieAcceptable(ud, false);
                        if (pat == EBATIssue.DieAngle || pat == EBATIssue.DieProcess) return _adjacentPlanes;
                    }

                    var sh = ZeroPoseSheet;

                    foreach (var flex in _flexes)
                    {
                        foreach (var w in flex.Windward.Concat(flex.Leeward))
                        {
                            var bb = sh[w].Bound;
                            // A non-negative product means both Y bounds are on one side of zero
                            // or touch it. Example: YMin 0.5 and YMax 40 give 20, so the plane is
                            // flagged; YMin -1 and YMax 40 give -40, so it is not.
                            if (bb.YMin * bb.YMax >= 0)
                            {
                                var sw = Owner.Ents.IndexOf(w);
                                // Planes with bumps are never flagged, and neighbours not found in
                                // Ents (index -1) are skipped.
                                if (w is E3Plane f && f.Bumps != null) sw = -1;
                                if (sw != -1) _adjacentPlanes[sw] = true;
                            }
                        }
                    }
                }
                return _adjacentPlanes;
            }
        }
    }
}
