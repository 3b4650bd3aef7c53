/*
 * Builds and caches the collision geometry and status flags used when a bend operation is checked
 * for crashes and ACB laser problems. Each collider getter allocates its array once and then fills
 * only the null slots. Those slots are filled from the current simulation state: `_simPoseSheet`,
 * `_modelXfm`, `_simGaugePos`, `_simIAxisPosition`, `_ramPosition` and `_CPhase`. Emptying a slot
 * forces it to be rebuilt on the next read, which is how the `SimPoseSheet` setter invalidates the
 * model-dependent caches. `SelfCrashGrid` marks plane and flex pairs by testing them at the zero,
 * mid and one poses. The ACB and error properties compute status bits once through `IsValid`/`Set`
 * and afterwards only read them with `IsSet`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static System.Math;

namespace Flux
{
#pragma warning disable CA1515

    ///<summary>Computes and Holds the routes representing all motion required to perform a bend</summary>
    public sealed partial class BendOp : ISheafSite, IBSimStage, DorlaNiaStage, INotifyPropChanged
    {
        #region Detect Collision
        ///<summary>BGs: Backgauge fingers and potentially costed system mechanism (wall or "mech")</summary>
        private Collider[] BGColliders
        {
            // The collider array is sized once to the machine's gauge count plus the system
            // mechanisms. Finger slots are built only while null. The system mechanism slots after
            // them are overwritten on every read.
            get
            {
                // `_BGMinder` is fetched from `Owner.CheckBGMinder` on first use and reused
                // afterwards, so later reads do not consult `Owner` again.
                Mechanism[] sysMechs = (_BGMinder ?? (_BGMinder = Owner.CheckBGMinder)).BGSystemMechs;
                if (_BGColliders is null)
                    _BGColliders = new Collider[Owner.BMachine.BGCount + sysMechs.Length];
                Mechanism[] fingers = _BGMinder.FingerMechanisms;
                // Offset of 0.5 in Y applied to finger colliders in the phases listed below.
                Vector3 upper = new(0, 0.5, 0);

                for (int i = 0; i < fingers.Length; i++)
                    if (_BGColliders[i] is null)
                    {
                        // The minder is moved to the simulated gauge position before a finger's
                        // collider is read, so the collider reflects `_simGaugePos` rather than
                        // whatever position the minder held before.
                        _BGMinder.Set(_simGaugePos);
                        // During Bending, PressHold and UpRelease the finger collider is shifted
                        // by `upper`; in every other phase the finger's own collider is stored
                        // unchanged.
                        if (_CPhase.Phase == EBPhase.Bending || _CPhase.Phase == EBPhase.PressHold || _CPhase.Phase == EBPhase.UpRelease)
                            _BGColliders[i] = fingers[i].Collider.Xformed(upper);
                        else
                            _BGColliders[i] = fingers[i].Collider;
                    }

                // System mechanisms occupy the slots right after the fingers, starting at index
                // `fingers.Length`.
                for (int i = 0; i < sysMechs.Length; i++)
                    _BGColliders[i + fingers.Length] = sysMechs[i].Collider;

                return _BGColliders;
            }
        }

        ///<summary>A Part Front, vs Punch and/or Die</summary>
        private Collider[] DieColliders
        {
            // Die colliders are the lower mounts of `MountsOfInterest`, selected on first access;
            // `_diesOfInterest[i]` and `_dieColliders[i]` always refer to the same mount.
            get {
                if (_dieColliders == null)
                {
                    // The die list is captured only together with the array allocation, so a later
                    // change to `MountsOfInterest` is not seen while `_dieColliders` is non-null.
                    _diesOfInterest = MountsOfInterest.Where(a => !a.IsUpper).ToArray();
                    _dieColliders = new Collider[_diesOfInterest.Length];
                }

                for (int i = 0; i < _dieColliders.Length; i++)
                {
                    if (_dieColliders[i] == null)
                    {
                        // The die is placed at its mount point, moved by the simulated I-axis
                        // position in Y and lowered in Z. The drop is 2.5 for Z-bends or when the
                        // internal angle is under PI/4, and 0.1 otherwise. Example: a mount at Z =
                        // 0 on a 90° bend ends at Z = -0.1; the same mount on a Z-bend ends at Z =
                        // -2.5.
                        Vector3 vPos = (Vector3)_diesOfInterest[i].MountPt;
                        vPos.Y += _simIAxisPosition;
                        vPos.Z -= IsZBend || IntAngle < PI / 4 ? 2.5 : 0.1;
                        _dieColliders[i] = _diesOfInterest[i].Collider.Xformed(vPos);
                    }
                }

                return _dieColliders;
            }
        }

        ///<summary>Model Part in current lie, composed of its planes</summary>
        public Collider[] ModelColliders
        {
            get
            {
                // One slot per entity in `Owner.Ents`, indexed the same as
                // `_simPoseSheet.Entries`, so the pose sheet must hold at least that many entries.
                if (_modelColliders is null)
                    _modelColliders = new Collider[Owner.Ents.Length];

                for (int i = 0; i < _modelColliders.Length; i++)
                    if (_modelColliders[i] is null)
                    {   //Flexes get an empty collider
                        // Flex entries get `Collider.Empty` so only the planar parts of the
                        // current lie take part in collisions; other entries are built from the
                        // pose entry composed with `_modelXfm`.
                        PoseSheet.Entry plane = _simPoseSheet.Entries[i];
                        _modelColliders[i] = (plane.Ent is E3Flex) 
                            ? Collider.Empty : plane.GetCollider(_modelXfm, true);
                    }

                return _modelColliders;
            }
        }

        ///<summary>Flat OR All Bent Flexes</summary>
        private Collider[] FlexColliders
        {
            get
            {
                // Flex colliders exist only at the two ends of the bend: lie equal to 0 uses
                // `_flexColliders0`, lie equal to 1 uses `_flexColliders1`, and any intermediate
                // lie returns null. Callers must handle the null.
                bool doFlats = _bendLie.EQ(0), doBends = _bendLie.EQ(1);
                if (!doFlats && !doBends) return null;
                // Both end caches are allocated together on first use and stay allocated. The
                // `SimPoseSheet` setter does not clear them, so their slots keep whatever pose
                // they were first built from.
                if (_flexColliders0 == null)
                {
                    _flexColliders0 = new Collider[Owner.Ents.Length];
                    _flexColliders1 = new Collider[Owner.Ents.Length];
                }

                PoseSheet sheet = _simPoseSheet;
                Collider[] colliders = doFlats ? _flexColliders0 : _flexColliders1;

                for (int i = 0; i < colliders.Length; i++)
                    if (colliders[i] == null)
                    {
                        PoseSheet.Entry plane = sheet.Entries[i];
                        // Every slot defaults to Empty. Only a flex whose `FlexLie` equals 1 and
                        // whose `mEntFlags` entry lacks `Deforming` gets a real collider. Non-flex
                        // entities therefore never collide through this array.
                        colliders[i] = Collider.Empty;

                        if ((plane.Ent is E3Flex) && plane.FlexLie.EQ(1) && (mEntFlags[i] & EntFlag.Deforming) == 0)
                            colliders[i] = plane.GetCollider(_modelXfm, true);

                    }

                return colliders;
            }
        }

        ///<summary>Model: ONLY Fully Deformed Flex Planes</summary>
        ///<remarks>This is used to visually limit crash detect to only real bendWipe</remarks>
        private Collider[] BentFlexCollider
        {
            // Uses the same selection rule as `FlexColliders`, a fully bent, non-deforming flex,
            // but keeps a single cache. That cache is cleared by the `SimPoseSheet` setter
            // whenever the pose rung changes.
            get
            {
                if (_bentFlexCollider == null)
                    _bentFlexCollider = new Collider[Owner.Ents.Length];

                for (int i = 0; i < _bentFlexCollider.Length; i++)
                    if (_bentFlexCollider[i] == null)
                    {
                        PoseSheet.Entry plane = _simPoseSheet.Entries[i];
                        _bentFlexCollider[i] = Collider.Empty;

                        if ((plane.Ent is E3Flex) && plane.FlexLie.EQ(1) && (mEntFlags[i] & EntFlag.Deforming) == 0)
                            _bentFlexCollider[i] = plane.GetCollider(_modelXfm, true);
                    }

                return _bentFlexCollider;
            }
        }

        ///<summary>ONLY Flat Deformed Flex Planes</summary>
        ///<remarks>Used to visually limit crash detect to real bendWipe</remarks>
        private Collider[] FlatFlexColliders
        {
            get
            {
                // Returns null unless the bend lie is exactly zero.
                if (!_bendLie.IsZero()) return null;

                // The whole array is built in one pass on first access, not slot by slot. Once
                // allocated it is never refilled, even if individual slots are later emptied.
                if (_flatFlexColliders == null)
                {
                    _flatFlexColliders = new Collider[Owner.Ents.Length];
                    PoseSheet sheet = _simPoseSheet;

                    for (int i = 0; i < _flatFlexColliders.Length; i++)
                    {
                        PoseSheet.Entry ent = sheet.Entries[i];
                        _flatFlexColliders[i] = Collider.Empty;

                        // Here the flex must be flat (`FlexLie` 0) and not deforming; every other
                        // entry stays Empty.
                        if ((ent.Ent is E3Flex) && ent.FlexLie.EQ(0) && (mEntFlags[i] & EntFlag.Deforming) == 0)
                            _flatFlexColliders[i] = ent.GetCollider(_modelXfm, true);

                    }
                }

                return _flatFlexColliders;
            }
        }

        private Collider[] ModelNonAdjacentColliders
        {
            get
            {
                // While bumping, the plain model colliders are returned as they are, so no
                // adjacent-plane substitution happens.
                if (IsBumping) return ModelColliders;

                if (_modelNonAdjacentColliders == null)
                    _modelNonAdjacentColliders = new Collider[Owner.Ents.Length];

                // `AdjacentPlanes` is indexed the same as `Owner.Ents`.
                bool[] adjacent = AdjacentPlanes;
                Collider[] colliders = ModelColliders;

                for (int i = 0; i < _modelNonAdjacentColliders.Length; i++)
                    if (_modelNonAdjacentColliders[i] == null)
                    {
                        PoseSheet.Entry plane = _simPoseSheet.Entries[i];

                        // An adjacent plane uses its `FormingCollider`, placed by its pose
                        // transform followed by `_modelXfm`. Every other slot shares the instance
                        // already held by `ModelColliders`, so both arrays then refer to the same
                        // collider objects.
                        if (adjacent[i] && plane.Ent is E3Plane planar)
                            _modelNonAdjacentColliders[i] = new Collider(planar.FormingCollider, plane.Xfm * _modelXfm);
                        else
                            _modelNonAdjacentColliders[i] = colliders[i];
                    }

                return _modelNonAdjacentColliders;
            }
        }
        private Collider[] PunchColliders
        {
            get
            {
                // Punch colliders are the upper mounts of `MountsOfInterest`. Their per-mount Z
                // bias is recorded in `_punchColliderBias` at the same index, and
                // `UnbiasedPunchColliders` relies on that array.
                if (_punchColliders == null)
                {
                    _punchesOfInterest = MountsOfInterest.Where(a => a.IsUpper).ToArray();
                    _punchColliders = new Collider[_punchesOfInterest.Length];
                    _punchColliderBias = new double[_punchesOfInterest.Length];
                }

                for (int i = 0; i < _punchColliders.Length; i++)
                    if (_punchColliders[i] == null)
                    {
                        Vector3 vPos = (Vector3)_punchesOfInterest[i].MountPt;
                        // The default lift is 0.5; a Z-bend uses 2.5.
                        double    bias = 0.5;

                        // A punch whose radius exceeds 1.1 times the bend radius gets an extra
                        // lift, but only when `EndTurnAngle` lies strictly between PI/3 and
                        // 0.9*PI. The formula is bias = 0.5 + (punchR - R) * (1/sin(beta) - 1),
                        // with beta = (PI - eta)/2. Example: eta = PI/2 gives beta = PI/4 and
                        // 1/sin(beta) ≈ 1.4142. With a punch radius of 3 and a bend radius of 1,
                        // bias ≈ 0.5 + 2 * 0.4142 ≈ 1.33.
                        if (IsZBend)
                            bias = 2.5;
                        else if (_punchesOfInterest[i].Tool is BPunch punch && punch.Radius > Radius * 1.1)
                        {   // Bias so back edge doesn't touch flange below line, if radius is large enough
                            double eta = EndTurnAngle;
                            if (eta > PI / 3 && eta < 0.9 * PI)
                            {
                                double beta = (PI - eta) / 2;
                                bias = 0.5 + (punch.Radius - Radius) * ((1 / Sin(beta)) - 1);
                            }
                        }
                        // The assignment inside the expression stores the bias for this slot
                        // before adding it, together with the ram position, to the Z of the mount
                        // point.
                        vPos.Z += _ramPosition + (_punchColliderBias[i] = bias);
                        _punchColliders[i] = _punchesOfInterest[i].Collider.Xformed(vPos);
                    }

                return _punchColliders;
            }
        }

        private Collider[] UnbiasedPunchColliders
        {
            get {
                // `PunchColliders` is read first so that `_punchColliderBias` exists and is filled
                // before it is indexed below.
                Collider[] colliders = PunchColliders;

                if (_unbiasedPunchColliders == null)
                    _unbiasedPunchColliders = new Collider[colliders.Length];

                for (int i = 0; i < colliders.Length; i++)
                    if (_unbiasedPunchColliders[i] == null)
                    {
                        // Each punch is moved back down by its stored bias plus the same 2.5 or
                        // 0.1 drop used for the dies. Example: a normal punch with bias 0.5 on a
                        // 90° bend is shifted by -0.6 in Z from its biased collider.
                        double bias = _punchColliderBias[i];
                        bias += IsZBend || IntAngle < PI / 4 ? 2.5 : 0.1;
                        _unbiasedPunchColliders[i] = colliders[i].Xformed(Geo.V3(0, 0, -bias));
                    }

                return _unbiasedPunchColliders;
            }
        }

        /// <summary>
        /// This is a grid of indices to what E3Planes must not collide with what E3Planes
        /// </summary>
        internal byte[,] SelfCrashGrid
        {
            // The grid is p by p over `Owner.Ents`, but only cells with the row above the column
            // are written, so callers must read with the larger index first. Bit 2 marks a pair to
            // check. Bit 1 means the two planes' thickness normals are not parallel at the zero
            // pose, and bit 4 means the same at the one pose. Flex pairs only ever get bit 2.
            get {
                // Returns 1 if any point lies on or behind the plane, 2 if any lies in front, and
                // 3 when the points straddle it. An empty point set yields 0.
                int GetSides(PlaneDef def, IEnumerable<Point3f> pts, Matrix3 xfm)
                {
                    int sides = 0;

                    foreach (Point3f point in pts)
                    {
                        double signed = def.SignedDist((Point3)(point * xfm));

                        if (signed <= 0) sides |= 1;
                        else sides |= 2;
                    }

                    return sides;
                }

                int p = Owner.Ents.Length;
                // The grid is rebuilt only when it is missing or the entity count has changed;
                // otherwise the cached grid is returned even if poses have changed.
                if (_selfCrashGrid == null || _selfCrashGrid.GetLength(0) != p)
                {
                    Model3 model = Owner.Model;
                    DRange[] xSpanTop = new DRange[p], ySpanLwd = new DRange[p];
                    _selfCrashGrid = new byte[p, p];
                    PoseSheet zero = ZeroPoseSheet, one = OnePoseSheet;
                    PoseSheet mid = GetPoseSheet(0.5);

                    for (int iA = 0; iA < p; iA++)
                        if (Owner.Ents[iA] is E3Plane planeA)
                        {   ///Init Top/Lwd XSpan as both will overlap
                            // The X span comes from the zero pose only. The Y span adds the zero-
                            // and one-pose Y spans using `DRange`'s + operator, so a pair must
                            // overlap in both to be considered.
                            xSpanTop[iA] = new Bound3(planeA.OuterPoints, zero[iA].XfmToMC).XSpan;
                            ySpanLwd[iA] = new Bound3(planeA.OuterPoints, zero[iA].XfmToMC).YSpan
                                         + new Bound3(planeA.OuterPoints, one[iA].XfmToMC).YSpan;

                            // Plane A's thickness normals and mid-plane definitions are taken at
                            // the zero, one and 0.5 poses once, then reused for every partner B.
                            bool fixedA = IsFixed(iA);
                            Matrix3 xfmZero = zero.Entries[iA].Xfm, xfmOne = one.Entries[iA].Xfm, xfmMid = mid.Entries[iA].Xfm;
                            Vector3 vTkNrmZero = (planeA.ThickVector * xfmZero).Normalized(), vTkNrmOne = (planeA.ThickVector * xfmOne).
                                Normalized();
                            PlaneDef pdefZero = planeA.GetMidPlaneDef(xfmZero), pdefOne = planeA.GetMidPlaneDef(xfmOne)
                                , pdefMid = planeA.GetMidPlaneDef(xfmMid);

                            for (int iB = 0; iB < iA; iB++)
                            {
                                // Only pairs in which exactly one side is fixed are examined;
                                // pairs that are both fixed or both moving are left at 0.
                                if (fixedA != IsFixed(iB))
                                    if (Owner.Ents[iB] is E3Flex flexB)
                                    {   //Flex vs Plane Crash
                                        // A flex qualifies only if it is not one of this
                                        // operation's `Flexes`, its `Leeward` is not plane A, it
                                        // passes the `Windward` test shown, and it is already
                                        // fully bent in the zero pose.
                                        if (!Flexes.Any(a => a.UID == flexB.UID) && (flexB.Leeward?.UID != planeA.UID)
                                         && !flexB.Windward.Any(a => a.UID == flexB.UID) && zero.GetLie(flexB).EQ(1))
                                        {   //Flat, bendWipe that is Aft of Plane
                                            Point3f[] pts = flexB.OuterPoints;
                                            Bound3 spanFlex = new Bound3(pts, zero[iA].XfmToMC);
                                            if (xSpanTop[iA].Overlaps(spanFlex.XSpan))        //X-overlap required
                                                if (ySpanLwd[iA].Overlaps(spanFlex.YSpan + new Bound3(flexB.OuterPoints, one[iA].XfmToMC).YSpan))   //Y-overlap required
                                                {   //Find the normal of both
                                                    // The flex axis is taken into plane A's one-pose
                                                    // frame and compared with A's one-pose thickness
                                                    // normal. A pair whose absolute cosine exceeds
                                                    // 0.7071, meaning the axis is within 45° of the
                                                    // normal, is skipped.
                                                    flexB.GetAxis(out Point3 end, out Point3 start);
                                                    Vector3 nrmFlex = (start - end) * one[iA].Xfm;
                                                    double cosine = Abs(vTkNrmOne.CosineTo(nrmFlex));
                                                    if (!(cosine > 0.7071))
                                                    {
                                                        Matrix3 xfmFlex = zero.Entries[iB].Xfm;
                                                        // The flex's zero-pose points are tested against A's
                                                        // mid-plane at the zero pose, then at the one pose,
                                                        // then at the mid pose. The tests stop as soon as
                                                        // the points straddle, and the pair is marked only
                                                        // if the model does not already report the two as
                                                        // colliding.
                                                        int sides = GetSides(pdefZero, pts, xfmFlex);
                                                        if (sides != 3) sides |= GetSides(pdefOne, pts, xfmFlex);
                                                        if (sides != 3) sides |= GetSides(pdefMid, pts, xfmFlex);
                                                        if (!model.AreCollidingNew(planeA, flexB) && sides == 3)
                                                            _selfCrashGrid[iA, iB] |= 2;
                                                    }
                                                }
                                        }
                                    }
                                    else if (Owner.Ents[iB] is E3Plane planeB)
                                        if (xSpanTop[iA].Overlaps(xSpanTop[iB]) && ySpanLwd[iA].Overlaps(ySpanLwd[iB])
                                            && !planeA.SeparatedByOneFlexFrom(planeB))
                                        {
                                            Matrix3 xfmZeroB  = zero.Entries[iB].Xfm, xfmOneB = one.Entries[iB].Xfm
                                                  , xfmMidB = mid.Entries[iB].Xfm;
                                            // A's mid-plane is tested against B's points at each
                                            // matching pose, and B's mid-plane against A's points.
                                            // The pair qualifies if either side is straddled at
                                            // any of the three poses and the model does not
                                            // already report a collision.
                                            int sidesA = GetSides(pdefZero, planeB.OuterPoints, xfmZeroB);
                                            if (sidesA != 3) sidesA |= GetSides(pdefOne, planeB.OuterPoints, xfmOneB);
                                            if (sidesA != 3) sidesA |= GetSides(pdefMid, planeB.OuterPoints, xfmMidB);
                                            bool sidesAValid = sidesA == 3;

                                            PlaneDef pdefB = planeB.GetMidPlaneDef(xfmZeroB), pdefNrmB = planeB.GetMidPlaneDef(xfmOneB), pdefTkB = planeB.GetMidPlaneDef(xfmMidB);
                                            int sidesB = GetSides(pdefB, planeA.OuterPoints, xfmZero);
                                            if (sidesB != 3) sidesB |= GetSides(pdefNrmB, planeA.OuterPoints, xfmOne);
                                            if (sidesB != 3) sidesB |= GetSides(pdefTkB, planeA.OuterPoints, xfmMid);
                                            bool sidesBValid = sidesB == 3;

                                            if (sidesAValid || sidesBValid)
                                                if (!model.AreCollidingNew(planeA, planeB))
                                                {
                                                    Vector3 vTkNrmB = (planeB.ThickVector * xfmZeroB).Normalized(), vTkNrmToneB = (planeB.ThickVector *
                                                    xfmOneB).Normalized();
                                                    // An absolute cosine below 0.99999 treats the two
                                                    // thickness normals as not parallel. The zero-pose
                                                    // result sets bit 1 and the one-pose result sets bit
                                                    // 4; bit 2 is always added for a qualifying pair.
                                                    double cosine = Abs(vTkNrmZero.CosineToAlreadyNormalized(vTkNrmB));
                                                    if (cosine < 0.99999)
                                                        _selfCrashGrid[iA, iB] |= 1;
                                                    cosine = Abs(vTkNrmOne.CosineToAlreadyNormalized(vTkNrmToneB));
                                                    if (cosine < 0.99999)
                                                        _selfCrashGrid[iA, iB] |= 4;
                                                    _selfCrashGrid[iA, iB] |= 2;
                                                }
                                        }
                            }
                        }
                }

                return _selfCrashGrid;
            }
        }

        /// <summary>
        /// This captures any model poses during crash detects that may not be the CBLie (current bendLie)
        /// </summary>
        private PoseSheet SimPoseSheet
        {
            // The setter has no getter, and a null value throws when its `Rung` is read. Setting a
            // sheet with the same rung as before is a no-op, so the cached colliders stay in
            // place.
            set
            {   //Store the rung to invalidate colliders that depend on it
                if (value.Rung != _simPoseSheetRung)
                {
                    _simPoseSheetRung = (_simPoseSheet = value).Rung;
                    // Model, non-adjacent and bent-flex caches are passed to
                    // `MiscExtensions1.Clear` so that their null-slot getters rebuild from the new
                    // sheet. Die, punch, backgauge and the two end-flex caches are not touched
                    // here.
                    MiscExtensions1.Clear(_modelColliders);
                    MiscExtensions1.Clear(_modelNonAdjacentColliders);
                    MiscExtensions1.Clear(_bentFlexCollider);
                }
            }
        }

        ///<summary>Planes outside the Bend Station or "user side", facing user</summary>
        private bool[] UserSidePlanes
        {
            get
            {
                // Rebuilt when missing or when the entity count changes. A plane counts as user
                // side when its zero-pose bound's YMax is below 0.001; non-plane entities stay
                // false.
                if (_userSidePlanes == null || _userSidePlanes.Length != Owner.Ents.Length)
                {
                    PoseSheet zero = ZeroPoseSheet;
                    _userSidePlanes = new bool[Owner.Ents.Length];
                    for (int i = 0; i < Owner.Ents.Length; i++)
                    {
                        E3Thick plane = Owner.Ents[i];
                        if (plane is E3Plane)
                            if (zero[i].Bound.YMax < 0.001)
                                _userSidePlanes[i] = true;
                    }
                }

                return _userSidePlanes;
            }
        }
        #endregion

        #region Detect Sim. Crash Phases
        /// <summary>
        /// The six unit axis directions, positive then negative, in X, Y, Z order.
        /// </summary>
        private static readonly Vector3[] sVecs =
        {
            Vector3.XAxis, Vector3.YAxis, Vector3.ZAxis,
            -Vector3.XAxis, -Vector3.YAxis, -Vector3.ZAxis
        };

        #region BG Crash
        /// <summary>
        /// Reports the same result as `ErrPunchOrDieCrash`.
        /// </summary>
        public bool AreCollidingToolsUsedForBending() => ErrPunchOrDieCrash;
        #endregion Crash

        #region State Stack
        /// <summary>
        /// Each push snapshots the whole operation as a `BOpState`; the stack is created on the
        /// first push.
        /// </summary>
        public void PushState()
        {
            (_savedState ?? (_savedState = new Stack<BOpState>())).Push(new BOpState(this));
        }

        /// <summary>
        /// Restores the most recent snapshot and removes it. This needs a matching earlier
        /// `PushState`: with no push ever made, `_savedState` is null, and with an empty stack
        /// `Pop` throws.
        /// </summary>
        public void PopState()
        {
            _savedState.Pop().Restore();
        }

        /// <summary>
        /// Discards the most recent snapshot without restoring it, under the same pairing rule as
        /// `PopState`.
        /// </summary>
        public void DropPushedState()
        {
            _savedState.Pop();
        }
        #endregion State Stack

        /// <summary>
        /// Nine bend lies from flat (0) to fully bent (1), denser toward the end of the bend.
        /// </summary>
        private static readonly double[] sSelfTestLies = new double[] { 0,.25,.35,.5, .75,.85,.9, .98, 1 };

        ///<summary>The order of routing phases for Generic Op.</summary>
        private static readonly Dictionary<EBPhase, int> sPhaseOrder = new()
        {
            { EBPhase.PreBendSafe, 1 },
            { EBPhase.FrontOfStation, 2 },
            { EBPhase.GripperSlide, 3 },
            { EBPhase.PartInsert, 4 },
            { EBPhase.LowerToDie, 5 },

            // Down Phases -- this is what would ultimately be simulated --
            { EBPhase.DownMute, 6 },
            { EBPhase.DownPinch, 7 },
            { EBPhase.GaugeRetract, 8 },
            { EBPhase.Bending, 9 },
            { EBPhase.OverBending, 10 },
            { EBPhase.Decompress, 11 },

            // Up Phases --
            { EBPhase.PressHold, 12 },
            { EBPhase.UpRelease, 13 },
            { EBPhase.UpOpen, 14 },
            { EBPhase.OutSlide, 15 },
            { EBPhase.SideSlide, 16 },
            { EBPhase.OutRotateInPlane, 17 },
            { EBPhase.OutLower, 18 },
            { EBPhase.PostBendSafe, 19 },

            // Post Op Phases --
            { EBPhase.PartExtract, 20 },
            { EBPhase.PartRotate, 21 },
        };

        ///<summary>Bends that have their own tonnage distribution.</summary>
        ///<remarks>That can overload some tools during the up stroke.</remarks>
        private static readonly EBendKind[] sToolOverloadChecks =
        {
            EBendKind.AirBend,
            EBendKind.Coining,
            EBendKind.OpenHemPrebend,
            EBendKind.ClosedHemPrebend,
        };

        ///<summary>The phases in which we must check for crash.</summary>
        private static readonly CrashPhase[] sPhases =
        {
            new CrashPhase(EBPhase.Bending, 1, ECrashTest.BG, false), // 0
            new CrashPhase(EBPhase.Bending, 0, ECrashTest.BG, false), // 1
            new CrashPhase(EBPhase.DownMute, 1, ECrashTest.BG, true), // 2
            new CrashPhase(EBPhase.DownMute, 0, ECrashTest.BG, true), // 3
            new CrashPhase(EBPhase.DownMute, .1, ECrashTest.BG, true), // 4
            new CrashPhase(EBPhase.DownMute, .2, ECrashTest.BG, true), // 5
            new CrashPhase(EBPhase.DownMute, .3, ECrashTest.BG, true), // 6
            new CrashPhase(EBPhase.DownMute, .4, ECrashTest.BG, true), // 7
            new CrashPhase(EBPhase.DownMute, .5, ECrashTest.BG, true), // 8
            new CrashPhase(EBPhase.DownMute, .6, ECrashTest.BG, true), // 9
            new CrashPhase(EBPhase.DownMute, .7, ECrashTest.BG, true), // 10
            new CrashPhase(EBPhase.DownMute, .8, ECrashTest.BG, true), // 11
            new CrashPhase(EBPhase.DownMute, .9, ECrashTest.BG, true), // 12
            new CrashPhase(EBPhase.GaugeRetract, 0, ECrashTest.BG, false), // 13
            new CrashPhase(EBPhase.GaugeRetract, .1, ECrashTest.BG, false), // 14
            new CrashPhase(EBPhase.GaugeRetract, .333333, ECrashTest.BG, false), // 15
            new CrashPhase(EBPhase.GaugeRetract, .5, ECrashTest.BG, false), // 16
            new CrashPhase(EBPhase.GaugeRetract, .666666, ECrashTest.BG, false), // 17
            new CrashPhase(EBPhase.GaugeRetract, 1, ECrashTest.BG, false), // 18
            new CrashPhase(EBPhase.Bending, .1, ECrashTest.BG, false), // 19
            new CrashPhase(EBPhase.Bending, .9, ECrashTest.BG, false), // 20
            new CrashPhase(EBPhase.Bending, .2, ECrashTest.BG, false), // 21
            new CrashPhase(EBPhase.Bending, .8, ECrashTest.BG, false), // 22
            new CrashPhase(EBPhase.Bending, .3, ECrashTest.BG, false), // 23
            new CrashPhase(EBPhase.Bending, .7, ECrashTest.BG, false), // 24
            new CrashPhase(EBPhase.Bending, .4, ECrashTest.BG, false), // 25
            new CrashPhase(EBPhase.Bending, .6, ECrashTest.BG, false), // 26
            new CrashPhase(EBPhase.Bending, .5, ECrashTest.BG, false), // 27
            new CrashPhase(EBPhase.Bending, .01, ECrashTest.BG, false), // 28
            new CrashPhase(EBPhase.Bending, .03, ECrashTest.BG, false), // 29
            new CrashPhase(EBPhase.Bending, .05, ECrashTest.BG, false), // 30
            new CrashPhase(EBPhase.Bending, .07, ECrashTest.BG, false), // 31
            new CrashPhase(EBPhase.UpOpen, 1, ECrashTest.BG, false), // 32
            new CrashPhase(EBPhase.UpOpen, .1, ECrashTest.BG, false), // 33
            new CrashPhase(EBPhase.UpOpen, .9, ECrashTest.BG, false), // 34
            new CrashPhase(EBPhase.UpOpen, .2, ECrashTest.BG, false), // 35
            new CrashPhase(EBPhase.UpOpen, .8, ECrashTest.BG, false), // 36
            new CrashPhase(EBPhase.UpOpen, .5, ECrashTest.BG, false), // 37
            new CrashPhase(EBPhase.UpOpen, .7, ECrashTest.BG, false), // 38
            new CrashPhase(EBPhase.PartInsert, .5, ECrashTest.BG, true), // 39
            new CrashPhase(EBPhase.PartInsert, .3, ECrashTest.BG, true), // 40
            new CrashPhase(EBPhase.PartInsert, .7, ECrashTest.BG, true), // 41
            new CrashPhase(EBPhase.PartInsert, .4, ECrashTest.BG, true), // 42
            new CrashPhase(EBPhase.PartInsert, .6, ECrashTest.BG, true), // 43
            new CrashPhase(EBPhase.PartInsert, .2, ECrashTest.BG, true), // 44
            new CrashPhase(EBPhase.PartInsert, .8, ECrashTest.BG, true), // 45
            new CrashPhase(EBPhase.PartInsert, .1, ECrashTest.BG, true), // 46
            new CrashPhase(EBPhase.PartInsert, .9, ECrashTest.BG, true), // 47
            new CrashPhase(EBPhase.LowerToDie, 1, ECrashTest.BG, true), // 48
            new CrashPhase(EBPhase.LowerToDie, .5, ECrashTest.BG, true), // 49
            new CrashPhase(EBPhase.OutRotateInPlane, .5, ECrashTest.BG, true), // 50
            new CrashPhase(EBPhase.OutRotateInPlane, .7, ECrashTest.BG, true), // 51
            new CrashPhase(EBPhase.OutRotateInPlane, 1, ECrashTest.BG, true), // 52
            new CrashPhase(EBPhase.OutLower, .25, ECrashTest.BG, true), // 53
            new CrashPhase(EBPhase.OutLower, .5, ECrashTest.BG, true), // 54
            new CrashPhase(EBPhase.OutLower, .75, ECrashTest.BG, true), // 55
            new CrashPhase(EBPhase.OutLower, 1, ECrashTest.BG, true), // 56
        };

        #endregion Sim Phases

        #region Initial And Input Validity
        /// <summary>
        /// Maps each changed input to the `EBInvalid` flags of the results it makes stale; an input
        /// not listed here invalidates nothing through this map.
        /// </summary>
        private static readonly Dictionary<EBInput, EBInvalid> InvalidateMap = new()
        {
            [EBInput.RGKind] = EBInvalid.RPath | EBInvalid.RGKind,
            [EBInput.RGStnCfg] = EBInvalid.RGRGCrash,
            [EBInput.Waypoint] = EBInvalid.RPath,
            [EBInput.GripCfg] = EBInvalid.CCrash | EBInvalid.GripXfm | EBInvalid.Steps,
            [EBInput.GripShape] = EBInvalid.GripArgs | EBInvalid.GripLeak | EBInvalid.GripCrash | EBInvalid.Steps | EBInvalid.GripShape,
            [EBInput.PartFlip] = EBInvalid.RPath,
            [EBInput.GripXfm] = EBInvalid.RPath | EBInvalid.GripXfm,
            [EBInput.GripPlane] = EBInvalid.RPath | EBInvalid.GripPlane | EBInvalid.ImpossibleIK,
            [EBInput.MappingPt] = EBInvalid.RPath | EBInvalid.CCrash,
        };

        /// <summary>
        /// Writes each crash phase's position into its `Idx`, so the index recorded in a
        /// `CrashPhase` always matches its slot in `sPhases` even though phases and lies are listed
        /// out of sequence.
        /// </summary>
        static BendOp()
        {
            for (int i = 0; i < sPhases.Length; i++)
                sPhases[i].Idx = i;
        }

        #endregion Invalidation
        #region WarningsErrors
        #region ACB
        ///<summary> Warn: ACB flange, only when ACB.Mode is Identify</summary>
        public bool WarnACBFlange
        {
            // A skipped bend reports no flange warning. Otherwise the ACB bits are evaluated once,
            // which also sets the off-range and hole bits read by the other ACB properties. The
            // flange bit is reported only in Identify mode.
            get
            {
                if (IsSkipped)
                    return false;

                if (!IsValid(EBStatus.ACBFlange))
                    SetACBFlangeBits();

                if (mACB?.Mode != EACBMode.Identify) return false;

                return IsSet(EBStatus.ACBFlange);
            }
        }

        ///<summary> auto-control bits, error and warning</summary>
        public EBStatus RawACBState
        {
            get
            {
                // The read is done only for its side effect of evaluating the ACB bits; the mask
                // then returns just the flange, off-range and hole bits.
                _ = WarnACBFlange;   //Make sure the bits are evaluated
                return mStat & (EBStatus.ACBFlange | EBStatus.ACBOffRange | EBStatus.ACBHole);
            }
        }
        /// <summary> No engaged backgauge although the bend needs gauges</summary>
        public bool ErrBGMissing
        {
            get
            {
                if (IsSkipped)
                    return false;

                // The check applies only when the bend needs gauges and a `Setup` exists; then it
                // is an error when none of the gauges is engaged.
                if (NeedsGauges && Setup != null)
                {
                    int Engaged = Gauges.Count(a => a.IsEngaged);
                    return Engaged == 0;
                }
                else return false;
            }
        }
        public bool ErrACBTraceLength
        {
            get
            {
                // With no ACB or no active laser, `traceLen` stays at 999, which is above both
                // default thresholds, so neither length bit is set. With an active laser,
                // `VeryLow` uses `MinLength` + 0.1 and `Low` uses `IdealLength` + 0.1. Example:
                // MinLength 30, IdealLength 50 and a trace of 40 give `VeryLow` false and `Low`
                // true.
                if (!IsValid(EBStatus.ACBLengthVeryLow))
                {
                    double traceLen = 999;
                    double warnThreshold = 10;
                    double errThreshold = 20;

                    if (mACB != null && mACB.IsLaserActive)
                    {
                        traceLen = mACB.GetTraceLength(-1);
                        BendMachine.ACBLaserConfig laser = Owner.BMachine.ACBLaser;
                        warnThreshold = laser.MinLength + .1;
                        errThreshold = laser.IdealLength + .1;
                    }
                    Set(EBStatus.ACBLengthVeryLow, traceLen < warnThreshold);
                    Set(EBStatus.ACBLengthLow, traceLen < errThreshold);
                    Set(EBStatus.ACBOneLaserUsed, mACB != null && mACB.IsOneLaserUser);
                }
                // This error reports only the `VeryLow` bit; the `Low` bit feeds
                // `WarnACBTraceLength`.
                return IsSet(EBStatus.ACBLengthVeryLow);

            }
        }

        public bool ErrACBDiskOverload
        {
            get
            {
                // Reading `WarnACBFlange` makes sure the ACB bits are evaluated before the
                // disk-overload bit is read.
                _ = WarnACBFlange;
                return IsSet(EBCStatus.ACBDiskOverload);
            }
        }

        /// <summary> bend is too short for ACB to register laser hitting the metal</summary> 
        public bool WarnACBTraceLength
        {
            get
            {
                // Evaluates the trace-length bits first, then reports the `Low` bit set there.
                _ = ErrACBTraceLength;
                return IsSet(EBStatus.ACBLengthLow);
            }
        }
        /// <summary>copy the bit to the Inst warning</summary> 
        public bool WarnACBOneLaserUsed
        {
            get
            {
                // The one-laser bit is set in the same pass as the trace-length bits.
                _ = ErrACBTraceLength;
                return IsSet(EBStatus.ACBOneLaserUsed);
            }
        }

        /// <summary> Warn: ACB laser is obstructed by idle gauge fingers</summary> 
        public bool WarnACBLaserShadowed
        {
            get
            {
                // The bit is cleared first, so a machine without an ACB laser, or a bend without
                // an active laser, reports no shadow. `mShadowedMeasurements` is then left
                // unchanged from any earlier evaluation.
                if (!IsValid(EBCStatus.ACBLaserShadowed))
                {
                    Set(EBCStatus.ACBLaserShadowed, false); //Clear by default
                    BendMachine bMachine = Owner.BMachine;


                    if (bMachine.HasACBLaser && ACB != null && ACB.IsLaserActive)
                    {
                        var measureks = new List<int>();

                        // Every shadow range is tested against every measurement k, which is
                        // reported as k + 1 (`ELCBPhase` k + 1). The front pair and the rear pair
                        // are checked separately, each only on its enabled side, so the same
                        // number can be added more than once.
                        foreach (DRange shadow in bMachine.ACBShadow)
                            for (byte k = 0; k < ACB.Measurements; k++)
                            {
                                ELCBPhase phase = (ELCBPhase)(k + 1);

                                bool IsShadowed(ELCBWhich which) => shadow.Contains(ACB.GetPosition(phase, which));

                                if (ACB.IsFrontOn)
                                    if (ACB.IsLeftLaserUsed && IsShadowed(ELCBWhich.Front) ||
                                            ACB.IsRightLaserUsed && IsShadowed(ELCBWhich.Front2))
                                        measureks.Add(k + 1);

                                if (ACB.IsRearOn)
                                    if (ACB.IsLeftLaserUsed && IsShadowed(ELCBWhich.Rear) ||
                                            ACB.IsRightLaserUsed && IsShadowed(ELCBWhich.Rear2))
                                        measureks.Add(k + 1);
                            }

                        mShadowedMeasurements = measureks.ToArray();
                        Set(EBCStatus.ACBLaserShadowed, measureks.Any());
                    }
                }

                return IsSet(EBCStatus.ACBLaserShadowed);
            }
        }

        /// <summary>
        /// Returns an empty array until shadowed measurements have been computed, so callers never
        /// receive null.
        /// </summary>
        public int[] ShadowedMeasurements => mShadowedMeasurements ?? (mShadowedMeasurements = Array.Empty<int>());

        /// <summary> Warn: ACB laser activity is unstable because the part has no support</summary> 
        public bool WarnACBLaserUnstable
        {
            get
            {
                // Only robotic setups with an active ACB laser can get this warning; it is raised
                // when the routing's bend support is `NoSupport`.
                if (!IsValid(EBCStatus.ACBLaserUnstable))
                {
                    Set(EBCStatus.ACBLaserUnstable, false); //Clear by default

                    BendMachine bMachine = Owner.BMachine;

                    if (Owner.Robotic && bMachine.HasACBLaser && ACB != null && ACB.IsLaserActive)
                    {
                        Set(EBCStatus.ACBLaserUnstable, Routing.Bend == BRouting.EBend.NoSupport);
                    }
                }

                return IsSet(EBCStatus.ACBLaserUnstable);
            }
        }

        /// <summary> ACB laser hits a hole in the metal</summary> 
        public bool ErrACBHole
        {
            get
            {
                // Reading `WarnACBFlange` evaluates the ACB bits first, including the hole bit.
                _ = WarnACBFlange;
                return IsSet(EBStatus.ACBHole);
            }
        }
        /// <summary>
        /// Checked only in Learned mode; any other mode never reports a reference error.
        /// </summary>
        public bool ErrACBReference => ACBMode == EACBMode.Learned && IsWrongRefBend();

        internal bool IsWrongRefBend()
        {
            // The reference bend must pass `Between(0, SeqNo)`. A reference outside that range is
            // an error without consulting the other operation. Otherwise the referenced operation
            // decides through `CanUseAsRefBendFor`.
            var refBend = ACB.RefBend;

            if (!refBend.Between(0, SeqNo))
                return true; //Out of range

            return !Owner.Ops[refBend].CanUseAsRefBendFor(this, false);
        }

        /// <summary>A gauge lies outside its stroke</summary>
        public bool ErrBGStroke
        {
            get
            {
                // Gauges are matched to machine gauge definitions by index. Each gauge centre is
                // `MappingPt` plus the gauge vector, and the first centre outside its stroke ends
                // the check with an error.
                BGPos[] gauges = Gauges;
                BackGaugeDef[] defs = Owner.BMachine.Gauges;

                for (int i = 0; i < gauges.Length; i++)
                {
                    Point3 center = MappingPt + gauges[i].Vec;
                    if (!defs[i].Stroke.Contains(center))
                        return true;
                }

                return false;
            }
        }
        /// <summary> bend is too short for ACB to identify most of the material</summary> 
        public bool WarnACBOffRange
        {
            get
            {
                // Evaluates the ACB bits, then reports off-range only in Identify mode.
                _ = WarnACBFlange;
                return mACB?.Mode == EACBMode.Identify && IsSet(EBStatus.ACBOffRange);
            }
        }
        #endregion ACB
        /// <summary>too long</summary>
        public bool ErrBendTooLong
        {
            get
            {
                // Skipped bends and half-tandem setups are exempt. Otherwise the full X span may
                // exceed the table length by up to 50; for example, a 3000 table flags spans
                // longer than 3050.
                if (IsSkipped || Owner.IsHalfTandem)
                    return false;

                return XFullSpan.Length > Owner.BMachine.TableLength + 50;
            }
        }
        /// <summary>no punch</summary>
        public bool ErrNoPunches => PunchMounts.Length == 0;
        /// <summary>no die</summary>
        public bool ErrNoDies => DieMounts.Length == 0;
        /// <summary>too acute</summary>
        public bool ErrBendTooAcute
        {
            get
            {
                // Hems, bumping and skipped bends are exempt. `IntAngle` is converted to degrees,
                // so 0.45 rad (about 25.8°) is an error while PI/6 (30°) is not.
                if (IsSkipped || IsHem || IsBumping) return false;

                return IntAngle.R2D() < 27;
            }
        }
        #endregion Errors
        #region ACB Laser Crash
        /// <summary>
        /// Delegates to `CrashTest` with the ACB laser crash status bit.
        /// </summary>
        public bool ErrACBLaserCrash => CrashTest(EBStatus.ACBLaserCrash);
        #endregion ACB Laser Crash
    }
}
