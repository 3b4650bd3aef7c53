/*
 * Answers questions about one bend operation: which dies and punches it accepts, which entities
 * are fixed, deforming or ground, how far back gauges can travel, where the bend line lies in the
 * flat, and where the part sits during simulation. The tool checks are ordered chains: most
 * process rules return at once, while angle, V-width and radius checks merge their results into
 * the returned EBATIssue flags. GetPossibleMappingXValues turns bend spans and tool mount spans
 * into candidate X shifts, then sorts, merges and filters them. The simulation helpers pair this
 * op with PrevOp and NextOp, and GetSimPartShift sets _yInsert on its first insert-phase call so
 * that later calls reuse it.
 */
using Flux.Internal;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
    public sealed partial class BendOp : ISheafSite, IBSimStage, INotifyPropChanged
    {
        /// <summary>
        /// Returns the first tuple from the hint's die or punch list. Only when that list is empty
        /// and iForceNonNull is set does it fall back to the inventory: the first tool of the
        /// requested kind that the machine can use and whose Z-bend and coining flags match this
        /// op, wrapped in a new BToolTuple. If nothing matches, or the fallback is not requested,
        /// the result can be null.
        /// </summary>
        internal Flux.Internal.BToolTuple GetSuitableTool(BTool.EKind kind, bool iForceNonNull = false)
        {
            var tuple = (kind == BTool.EKind.Die ? Hint.Dies : Hint.Punches).FirstOrDefault();
            if (tuple == null && iForceNonNull)
            {
                switch (kind)
                {
                case BTool.EKind.Die:
                case BTool.EKind.Punch:
                    {
                        List<BTool> dies = Owner.Inventory.Tools.Where(
                            a => a.Kind == kind && Owner.BMachine.CanUse(a)
                        ).ToList();
                        // Keeps a tool only when it is a Z-bend tool exactly when this op is a
                        // Z-bend, so a plain die is dropped for a Z-bend op and a Z-bend die is
                        // dropped for a plain one.
                        dies.RemoveIf(a => (a.IsZBendDie || a.IsZBendPunch) != IsZBend);
                        dies.RemoveIf(a => a.IsCoining != IsCoining);
                        var die = dies.FirstOrDefault();
                        if (die != null)
                        {
                            return new BToolTuple(die);
                        }

                        break;
                    }
                }
            }

            return tuple;
        }

        /// <summary>
        /// Both IsDeforming and IsFixed read bits of mEntFlags as they stand, so the index must be
        /// a valid entity index.
        /// </summary>
        public bool IsDeforming(int index) => (mEntFlags[index] & EntFlag.Deforming) != EntFlag.None;

        public bool IsFixed(int nIndex) => (mEntFlags[nIndex] & EntFlag.Fixed) != EntFlag.None;

        /// <summary>
        /// Looks up the entity's position in Owner.Ents and uses it as the flag index.
        /// </summary>
        public bool IsFixed(E3Thick ent) => IsFixed(Owner.Ents.IndexOf(ent));

        public bool IsGround(int index)
        {
            // Refreshes the ground flags before reading them, which the other flag queries do not
            // do.
            UpdateGround();
            return (mEntFlags[index] & EntFlag.Ground) != EntFlag.None;
        }

        /// <summary>
        /// Hems never tip back. When the centroid of the one-pose sheet lies within 10.1 of Y = 0,
        /// the sign cannot decide, so the result is whether the baseplane's fixed state equals
        /// IsFlipped. Otherwise a positive centroid Y means tipping back: Y = 40 gives true and Y =
        /// -40 gives false.
        /// </summary>
        public bool IsTippingBack
        {
            get {
                if (this.IsHem) {
                    return false;
                }

                var centroidY = OnePoseSheet.Centroid.Y;
                if (Math.Abs(centroidY) < 10.1)
                {
                    var theModel = this.Tech.Model;
                    var baseplane = theModel.Baseplane;
                    return this.IsFixed((E3Thick)baseplane) == this.IsFlipped;
                }

                return centroidY > 0;
            }
        }

        /// <summary>
        /// Process rules run first and return DieProcess on the first failure. Some cases return OK
        /// early: form bends, hems with a suitable die, and dies whose name matches SuggestedDie. A
        /// fixed drawing with a technology mismatch returns BendRadiusFixed. Only a die that gets
        /// past all of these has its angle and V width checked, and those results are combined as
        /// flags.
        /// </summary>
        public EBATIssue IsDieAcceptable(BDie die, bool interactive = false, bool hasHemHolder = false)
        {
            EBATIssue eBATIssue = EBATIssue.OK;

            // process tool enforcements first
            if ((IsCoining && !die.IsCoining)
                || (IsFormBend && (
                    SuggestedDie == null ? die.SplFlavor != BTool.ESplFlavor.FormDie : !die.NameMatch(SuggestedDie)
                        )) || (!IsFormBend && die.SplFlavor == BTool.ESplFlavor.FormDie)) {
               return EBATIssue.DieProcess;
            }

            // Form bends that passed the form-die check above are accepted here, so none of the
            // later rules apply to them.
            if (!IsFormBend) {
                if (Owner.BMachine.Settings.Cell.EBCell != 0 && (die.IsSpringHemDie || (die.IsWingDie && Owner.IsAutotooling))) {
                    return EBATIssue.DieProcess;
                }
            } else {
                return EBATIssue.OK;
            }

            if (IsZBend) {
                if (!die.IsZBendDie) {
                    return EBATIssue.DieProcess;
                }

                // Each flex spine angle is converted to degrees and subtracted from 180, so a
                // 90-degree spine gives 90. The die's Z-bend data must match the range only when
                // the angles spread by more than 0.5 degrees.
                DRange zBendAngles = new DRange(_flexes.Select(a => 180 - a.Spine.Angle.R2D()));
                if (zBendAngles.Length > 0.5 && !die.GetZBendData().AngleMatch(zBendAngles.Min, zBendAngles.Max)) {
                    return EBATIssue.DieProcess;
                }
            } else if (die.IsZBendDie) {
                return EBATIssue.DieProcess;
            }

            if (IsZBend != die.IsZBendDie) {
                return EBATIssue.DieProcess;
            }

            if (BA.Testing && die.Group == "VLM") {
                return EBATIssue.DieProcess;
            }

            

            // Any positive pneumatic hem DZ rules out spring-hem, self-hem and I0-hem dies and hem
            // blocks.
            if (PneumaticHemDZ > 0f && (die.IsSpringHemDie || die.IsSelfHemDie || die.IsI0HemDie || die.IsHemBlock)) {
                return EBATIssue.DieProcess;
            }
            // For a hem without pneumatic DZ, I0-hem, spring-hem and flat dies are accepted at
            // once, and hem blocks and self-hem dies only when IAxisType is above 0. Any other hem
            // die needs a hem holder and then goes on to the later checks.
            if (IsHem) {
                if (PneumaticHemDZ.IsZero()) {
                    if (die.IsI0HemDie || die.IsSpringHemDie || die.IsFlatDie) {
                        return EBATIssue.OK;
                    }

                    if ((die.IsHemBlock || die.IsSelfHemDie) && Owner.BMachine.IAxisType > 0) {
                        return EBATIssue.OK;
                    }
                }

                if (!hasHemHolder) {
                    return EBATIssue.DieProcess;
                }

            }

            if (IsHemPrebend && die.IsFlatDie) {
                return EBATIssue.DieProcess;
            }

            // A hem prebend on a machine with IAxisType 0 needs a hem holder, an I0-hem die or a
            // spring-hem die.
            if (IsHemPrebend && Owner.BMachine.IAxisType == 0 && !hasHemHolder && !die.IsI0HemDie && !die.IsSpringHemDie) {
                return EBATIssue.DieProcess;
            }

            if (die.IsFolding) {
                return EBATIssue.DieProcess;
            }

            // Unless bumping, only air-bend or flat-bend spines are supported, and only the first
            // flex is examined.
            if (!IsBumping && !(_flexes[0].Spine is AirBendSpine) && !(_flexes[0].Spine is FlatBendSpine)) {
                return EBATIssue.DieProcess;
            }

            // A die matching the suggested name is accepted without the angle and V-width checks
            // below.
            if (die.NameMatch(SuggestedDie)) {
                return EBATIssue.OK;
            }

            if (Owner.DwgFixed && !SuggestedDie.IsBlank() && !die.TechnologyMatch(SuggestedDie)) {
                return EBATIssue.BendRadiusFixed;
            }

            double thickness = Owner.Thickness;
            // The bend angle in degrees is 180 minus the end turn angle, so an end turn of PI/2
            // gives 90. The effective radius is never below the sheet thickness.
            double bendAngle = DoubleExtensions.R2D(Math.PI - EndTurnAngle);
            double effectiveRadius = Math.Max(Radius, Owner.Thickness);
            if (IsCoining) {
                if (!MiscExtensions1.EQ(bendAngle, (double)die.Angle, 1.0)) {
                    eBATIssue |= EBATIssue.DieAngle;
                }
            } else if (IsAirBend && !IsBumping) {
                // The allowed excess shrinks from 0.1 at a 30-degree bend to -1.9 at a 90-degree
                // bend. So for a 90-degree air bend the die angle may be at most 88.1 degrees.
                double a = DoubleExtensions.Clamp(DoubleExtensions.LieOn(bendAngle, 30.0, 90.0));
                double angleTolerance = DoubleExtensions.Along(a, 0.1, -1.9);
                // In interactive use a coining die gets the loosest tolerance of 0.1 whatever the
                // bend angle.
                if (interactive && die.IsCoining) {
                    angleTolerance = 0.1;
                }

                if (die.Angle > bendAngle + angleTolerance) {
                    eBATIssue |= EBATIssue.DieAngle;
                }
            }

            if (IsAirBend) {
                bool vWidthFits = false;
                // For large radii the V width must lie between 1.99 and 3.01 times the effective
                // radius. For a radius of 10 that is 19.9 to 30.1. A second pass divides the
                // radius by the BendCalc radius factor, so a match on either radius is enough.
                if (IsLargeR && !IsBumping) {
                    for (int i = 0; i < 2; i++) {
                        if (die.VWidth >= 1.99 * effectiveRadius && die.VWidth <= 3.01 * effectiveRadius) {
                            vWidthFits = true;
                        }

                        effectiveRadius /= Owner.BendCalc.GetBendRadiusFactor(thickness, IntAngle);
                    }
                } else {
                    // Otherwise BendCalc gives the V range for the thickness. When bumping, the
                    // maximum is narrowed to 1.5 times the minimum, truncated, so a minimum of 8
                    // gives a maximum of 12. Both ends get 0.1 of slack.
                    Owner.BendCalc.GetDieVRange(thickness, out var minVWidth, out var maxVWidth);
                    if (IsBumping) {
                        maxVWidth = (int)(minVWidth * 1.5);
                    }

                    if (FloatExtensions.Between(die.VWidth, minVWidth - 0.1, maxVWidth + 0.1) || die.NameMatch(SuggestedDie)) {
                        vWidthFits = true;
                    }
                }

                if (!vWidthFits) {
                    eBATIssue |= EBATIssue.DieVWidth;
                }
            }

            return eBATIssue;
        }

        /// <summary>
        /// Follows the same order as IsDieAcceptable but uses punch flags, checks radius as well as
        /// angle, and has its own hem rules. A folding punch sets PunchProcess but does not return,
        /// so later early returns can still replace it.
        /// </summary>
        public EBATIssue IsPunchAcceptable(BPunch punch, bool interactive = false)
        {
            EBATIssue eBATIssue = EBATIssue.OK;

            // process tool enforcements first
            if ((IsCoining && !punch.IsCoining)
                || (IsFormBend && (
                    SuggestedPunch == null ? punch.SplFlavor != BTool.ESplFlavor.FormPunch : !punch.NameMatch(SuggestedPunch)
                        )) || (!IsFormBend && punch.SplFlavor == BTool.ESplFlavor.FormPunch)) {
                return EBATIssue.PunchProcess;
            }

            if (IsFormBend) {
                return EBATIssue.OK;
            }

            if (IsZBend) {
                if (!punch.IsZBendPunch) {
                    return EBATIssue.PunchProcess;
                }

                DRange zBendAngles = new DRange(_flexes.Select(a => 180 - a.Spine.Angle.R2D()));
                if (zBendAngles.Length > 0.5 && !punch.GetZBendData().AngleMatch(zBendAngles.Min, zBendAngles.Max)) {
                    return EBATIssue.PunchProcess;
                }
            } else if (punch.IsZBendPunch) {
                return EBATIssue.PunchProcess;
            }

            // For hems and hem prebends, a punch that is not a hem punch is allowed only as a
            // swivel-hem punch on a machine with a swivel-hem unit and thickness up to 6.01, or
            // when the hint dies include a spring-hem die or an adapter that is a pneumatic hem
            // holder.
            if (IsHem || IsHemPrebend) {
                if (!punch.IsHemPunch) {
                    if (punch.SplFlavor == BTool.ESplFlavor.SwivelHem) {
                        if (!Owner.BMachine.HasSwivelHemUnit || Owner.Thickness > 6.01) {
                            return EBATIssue.PunchProcess;
                        }
                    } else {
                        if (!Hint.Dies.Any(a => a.Tool.IsSpringHemDie) &&
                            !Hint.Dies.Where(a => a.Adapters != null).SelectMany(a1 => a1.Adapters).Any(a2 => a2.IsPneumaticHemHolder)) {
                            return EBATIssue.PunchProcess;
                        }
                    }
                }

                // HemPunch-flavored punches are not allowed with IAxisType 0.
                if (punch.SplFlavor == BTool.ESplFlavor.HemPunch && Owner.BMachine.IAxisType == 0) {
                    return EBATIssue.PunchProcess;
                }

                // A flat punch cannot do a hem prebend, and it needs a flat die among the hints.
                if (punch.SplFlavor == BTool.ESplFlavor.FlatPunch) {
                    if (IsHemPrebend || !Hint.HasAnyFlatDie) {
                        return EBATIssue.PunchProcess;
                    }
                }
            }

            if (punch.IsFolding) {
                eBATIssue |= EBATIssue.PunchProcess;
            }

            if (!IsBumping && !(_flexes[0].Spine is AirBendSpine) && !(_flexes[0].Spine is FlatBendSpine)) {
                return EBATIssue.PunchProcess;
            }

            if (punch.NameMatch(SuggestedPunch)) {
                return EBATIssue.OK;
            }

            if (Owner.DwgFixed && !SuggestedPunch.IsBlank() && !punch.TechnologyMatch(SuggestedPunch)) {
                return EBATIssue.BendRadiusFixed;
            }

            // When a boost command or the OpMapNoRule debug flag is active, a punch whose radius
            // differs by more than 0.1 from the punch already in the first mount is rejected,
            // which keeps one punch radius across the setup.
            if ((!BA.BoostCmd.IsBlank() || Debug.GetBool(EDbg.OpMapNoRule)) &&
                PunchMounts.Length > 0 && PunchMounts[0].Tool is BPunch punch1 &&
                !MiscExtensions1.EQ(punch1.Radius, punch.Radius, 0.1) && !punch.NameMatch(SuggestedPunch)) {
                return EBATIssue.PunchRadius;
            }

            double bendRadius = Radius;
            double bendAngle = DoubleExtensions.R2D(Math.PI - EndTurnAngle);
            // For large radii the punch radius must lie between 0.65 R and R + 0.5. For R = 10
            // that is 6.5 to 10.5. From 135 degrees on only the upper limit applies, so a 4 mm
            // punch passes at 150 degrees.
            if (IsLargeR && !IsBumping) {
                bool radiusFits = (punch.Radius >= bendRadius * 0.65 && punch.Radius <= bendRadius + 0.5);
                if (bendAngle >= 135.0 && punch.Radius <= bendRadius + 0.5) {
                    radiusFits = true;
                }

                if (!radiusFits) {
                    eBATIssue |= EBATIssue.PunchRadius;
                }
            } else if (IsAirBend) {
                // The radius limit for a prebend is 2.5 R with a floor of 1. Otherwise it is the
                // largest of R, the thickness and MinPunchRadius, and bumping fixes it at 5. With
                // R = 1, thickness 2 and a minimum of 0.5 the limit is 2, so a 2.5 punch is
                // flagged. Punches up to 1.1 are allowed anyway when PreferDiskACB is set.
                double radiusLimit = IsHemPrebend ? Math.Max(bendRadius * 2.5, 1.0) : Math.Max(Math.Max(bendRadius, (double)Owner.Thickness), Owner.MinPunchRadius);
                if (IsBumping) {
                    radiusLimit = 5;
                }
                if (punch.Radius > radiusLimit + 0.1) {
                    if (punch.Radius > 1.1 || !Owner.PreferDiskACB) {
                        eBATIssue |= EBATIssue.PunchRadius;
                    }
                }
            }

            if (IsCoining) {
                if (!MiscExtensions1.EQ(bendAngle, (double)punch.Angle, 1.0)) {
                    eBATIssue |= EBATIssue.PunchAngle;
                }
            } else if (IsAirBend && !IsBumping) {
                double angleFraction = DoubleExtensions.Clamp(DoubleExtensions.LieOn(bendAngle, 30.0, 90.0));
                double angleTolerance = DoubleExtensions.Along(angleFraction, 0.1, -1.9);
                if (interactive && punch.IsCoining) {
                    angleTolerance = 0.1;
                }

                if (punch.Angle > bendAngle + angleTolerance) {
                    eBATIssue |= EBATIssue.PunchAngle;
                }
            }

            return eBATIssue;
        }

        /// <summary>
        /// True when any flex of this op borders any flex of the other op.
        /// </summary>
        public bool IsNeighborOf(BendOp other)
            => _flexes.Any(a => other.Flexes.Any(b => b.IsNeighborOf(a)));

        #region Gauge positions in the abs machine space
        /// <summary>
        /// Starts from gauge nbg's machine stroke and narrows its X range using its neighbours. A
        /// neighbour's position is MappingPt plus that gauge's vector, clamped to its own stroke.
        /// If the previous gauge is at X 100 with a GapToNext of 30, XMin becomes at least 130. The
        /// result is shifted by -MappingPt, so it is relative to the mapping point.
        /// </summary>
        public Bound3 GetBGStrokeV(int nbg)
        {
            BendMachine machine = this.Owner.BMachine;
            Bound3 stroke = machine.Gauges[nbg].Stroke;

            Point3 neighbourPos;
            if (nbg > 0) {
                Point3 vec = this.MappingPt + this.Gauges[nbg - 1].Vec;
                neighbourPos = vec.Clamp(this.Owner.BMachine.Gauges[nbg - 1].Stroke);
                stroke.XMin = Math.Max(stroke.XMin, (float)(neighbourPos.X + this.Owner.BMachine.Gauges[nbg - 1].GapToNext));
            }
            if (nbg < this.Owner.BMachine.Gauges.Length - 1) {
                Point3 vec = this.MappingPt + this.Gauges[nbg + 1].Vec;
                neighbourPos = vec.Clamp(this.Owner.BMachine.Gauges[nbg + 1].Stroke);
                stroke.XMax = Math.Min(stroke.XMax, (float)(neighbourPos.X - this.Owner.BMachine.Gauges[nbg].GapToNext));
            }

            return stroke + -(Vector3)this.MappingPt;
        }

        /// <summary>
        /// The key is "CMFunc" followed by the index. A MiscData entry wins when present and counts
        /// only if it equals boolean true. Otherwise the machine's Extra string must start with
        /// "1", and an absent key falls back to "0", which gives false.
        /// </summary>
        public bool GetCMFValue(int index) {
            string key = $"CMFunc{index}";
            if (MiscData != null && MiscData.ContainsKey(key)) {
                return object.Equals(MiscData[key], true);
            }

            string value = Tech.BMachine.Extra.SafeGet(key, "0");
            return value.StartsWith("1");
        }

        #endregion

        /// <summary>
        /// Projects the first flex's full X span onto the flat sheet. The socket frame is combined
        /// with the leeward entity's transform from the first op's zero pose, the span ends are
        /// taken along its X axis, and Z is dropped. Endpoints whose Z differ by more than 0.01 are
        /// reported as suspicious. The valley flag comes from the Z sign of VecX * VecY and flips
        /// for down bends of air or bump spines.
        /// </summary>
        public void GetProjectionInFlat(out Point2 pa, out Point2 pb, out bool iValley)
        {
            E3Flex flex = Flexes[0];
            DRange xFullSpan = XFullSpan;
            PoseSheet aLeft = Owner.Ops[0].ZeroPoseSheet;
            CoordSystem aLeft2 = flex.Socket * aLeft[flex.Leeward].XfmToMC;
            Point3 org = aLeft2.Org;
            Point3 org2 = aLeft2.Org;
            org = org + aLeft2.VecX * xFullSpan.Min;
            org2 = org2 + aLeft2.VecX * xFullSpan.Max;

            if (!MiscExtensions1.EQ(org.Z, org2.Z, 0.01))
            {
                Debug.Suspicious((int)EDbg.OpMapBadProjection);
            }

            pa = (Point2)org;
            pb = (Point2)org2;
            iValley = (aLeft2.VecX * aLeft2.VecY).Z < 0.0;
            if (flex.Spine is AirBendSpine { IsDownBend: var isDownBend } && isDownBend)
            {
                iValley = !iValley;
            }

            if (flex.Spine is BumpBendSpine { IsDownBend: var value } && value)
            {
                iValley = !iValley;
            }
        }

        /// <summary>
        /// With a spring-hem DZ the ram goes to the negative V depth of the first mounted die.
        /// Without a flat hem die, hem table or swivel-hem unit it goes to -30. Otherwise it uses
        /// the previous op's open stroke.
        /// </summary>
        public double GetRamPosForHemInsert()
        {
            if (!SpringHemDZ.IsZero()) {
                return -(DieMounts[0].Tool as BDie).VDepth;
            }

            if (!IsHemAndUsingFlatDie && !Owner.BMachine.HasHemTable && !Owner.BMachine.HasSwivelHemUnit) {
                return -30.0;
            }

            return PrevOp.OpenStroke;
        }

        /// <summary>
        /// Finds the largest distance of the flat sheet's outer points on each side of the
        /// projected bend line. Both values start at 0, so a side with no points reports 0.
        /// </summary>
        public void GetSideExtentsInFlat(out double left, out double right)
        {
            GetProjectionInFlat(out var pa, out var pb, out var _);
            PoseSheet zeroPoseSheet = Owner.Ops[0].ZeroPoseSheet;
            left = (right = 0.0);
            foreach (Point3f outerPoint in zeroPoseSheet.GetOuterPoints(false))
            {
                Point2 point = new Point2(outerPoint.X, outerPoint.Y);
                double dist = point.DistToLine(pa, pb);
                if (point.LeftOf(pa, pb)) {
                    left = Math.Max(left, dist);
                } else {
                    right = Math.Max(right, dist);
                }
            }
        }

        #region Functions to compute suitable mapping rules
        /// <summary>
        /// For each bend span and each mount span, candidate shifts are produced: mid to mid,
        /// tagged -1 in the merged pass and 0 otherwise, and edge to edge with an overhang offset
        /// of overhang - 1, tagged 1. Mounts 9 to 19 longer than the span also get plain edge
        /// shifts. Example: a span of 0..100 (mid 50) and a mount of 10..120 (mid 65) give a mid
        /// shift of 15.
        /// </summary>
        public IList<double> GetPossibleMappingXValues(IList<BendMount> punches, IList<BendMount> dies, bool iForceFit = false)
        {
            double overhang = this.Settings.BendToolShorterBy;
            List<DRange> mountSpans = punches.Select(a => a.XSpan).ToList();
            mountSpans.AddRange(dies.Select(a => a.XSpan));
            List<DRange> bendSpans = null;
            List<Tuple<double, int>> shifts = new List<Tuple<double, int>>();
            // Pass 0 treats every XSpan as one merged range from the first Min to the last Max and
            // is skipped when there is only one span. Pass 1 uses the individual spans, and those
            // are what bendSpans holds for the fit check below.
            for (int k = 0; k < 2; k++) {
                bendSpans = this.XSpans.ToList<DRange>();
                if (k == 0) {
                    if (bendSpans.Count == 1)
                        continue;
                    DRange mergedSpan = new DRange(bendSpans[0].Min, bendSpans.Final<DRange>().Max);
                    bendSpans.Clear();
                    bendSpans.Add(mergedSpan);
                }

                foreach (DRange span in bendSpans) {
                    foreach (DRange mountSpan in mountSpans) {
                        // Unless forced, a mount shorter than the span minus twice the overhang is
                        // skipped. With an overhang of 5 and a span of 100, the mount must be at
                        // least 90 long.
                        if (!iForceFit && mountSpan.Length < span.Length - 2.0 * overhang - 0.001) {
                            continue;
                        }
                        double candidate = Math.Round((double)(mountSpan.Mid - span.Mid), 1);
                        shifts.Add(Tuple.Create(candidate, (k == 0) ? -1 : 0));
                        candidate = Math.Round(mountSpan.Min - span.Min - (overhang - 1.0), 1);
                        shifts.Add(Tuple.Create(candidate, 1));
                        candidate = Math.Round(mountSpan.Max - span.Max + (overhang - 1.0), 1);
                        shifts.Add(Tuple.Create(candidate, 1));
                        if (mountSpan.Length.Between((double)(span.Length + 9f), (double)(span.Length + 19f))) {
                            shifts.Add(Tuple.Create(Math.Round((double)(mountSpan.Min - span.Min)), 1));
                            shifts.Add(Tuple.Create(Math.Round((double)(mountSpan.Max - span.Max)), 1));
                        }
                    }
                }
            }
            // Sorting by value and then tag puts the lowest tag first among close values. Any
            // entry within 0.1 of its sorted predecessor is then dropped. Walking backwards keeps
            // the indices valid during removal.
            shifts = shifts.OrderBy((Tuple<double, int> a) => a.Item1).ThenBy(a => a.Item2).ToList<Tuple<double, int>>();
            for (int i = shifts.Count - 1; i > 0; i--) {
                if (MiscExtensions1.EQ(shifts[i].Item1, shifts[i - 1].Item1, 0.1)) {
                    shifts.RemoveAt(i);
                }
            }
            // OrderBy is a stable sort, so after regrouping by tag the shifts stay in ascending
            // value within each tag, and mid shifts come before edge shifts.
            shifts = shifts.OrderBy(a => a.Item2).ToList<Tuple<double, int>>();
            if (!iForceFit) {
                // Unless forced, a shift is kept only if every individual bend span is covered by
                // at least one punch and at least one die at that shift.
                for (int i = shifts.Count - 1; i >= 0; i--) {
                    double shift = shifts[i].Item1;
                    bool fits = true;

                    foreach (DRange xp in bendSpans) {
                        if (!punches.Any(a => MountCoversSpan(a, xp, shift, overhang)) ||
                            !dies.Any(a => MountCoversSpan(a, xp, shift, overhang))) {
                            fits = false;
                            break;
                        }
                    }

                    if (!fits) {
                        shifts.RemoveAt(i);
                    }
                }
            }
            return shifts.Select((Tuple<double, int> a) => a.Item1).ToList<double>();
        }

        #endregion

        /// <summary>
        /// Walks from SeqNo in steps of dir, wrapping with Mod through up to Ops.Count ops,
        /// including this op itself on the final step. If every op is skipped, the adjacent op is
        /// returned anyway.
        /// </summary>
        public BendOp GetNextNonSkippedBend(int dir)
        {
            for (int i = 1, n = Owner.Ops.Count; i <= n; ++ i) {
                BendOp op = Owner.Ops.Mod(SeqNo + i * dir);
                if (!op.IsSkipped) {
                    return op;
                }
            }
            return Owner.Ops.Mod(SeqNo + dir);
        }

        #region Bend Simulation specific functions
        /// <summary>
        /// As lie goes from 0 to 1, the baseplane centre moves in a straight line from its extract
        /// position in this op to its insert position in NextOp. The rotation between the two poses
        /// becomes a quaternion whose angle is scaled by lie. The translation then moves the
        /// rotated centre onto the interpolated point.
        /// </summary>
        public Matrix3 GetSimPartRotateXfm(double lie)
        {
            E3Plane baseplane = Owner.Model.Baseplane;
            PoseSheet poseSheet = OnePoseSheet;
            PoseSheet poseSheet2 = NextOp.ZeroPoseSheet;
            Point3 centerPoint = baseplane.CenterPoint;
            Matrix3 xfmToMC = poseSheet[(E3Thick)baseplane].XfmToMC;
            Vector3 simPartShift = GetSimPartShift(EBPhase.PartExtract, 0.9999999999, 0.0);
            Matrix3 xfmToMC2 = poseSheet2[(E3Thick)baseplane].XfmToMC;
            Vector3 simPartShift2 = NextOp.GetSimPartShift(EBPhase.PartInsert, 0.0, 0.0);
            Point3 model = centerPoint * xfmToMC + simPartShift;
            Point3 model2 = centerPoint * xfmToMC2 + simPartShift2;
            Point3 v = MiscExtensions1.Along(lie, model, model2);
            Matrix3 m = xfmToMC.ExtractRotation();
            Matrix3 m2 = xfmToMC2.ExtractRotation();
            Matrix3 inverse = m.GetInverse() * m2;
            Quaternion4 quaternion = inverse.ToQuaternion();
            Matrix3 m3 = Matrix3.Rotation(quaternion.Axis, quaternion.Angle * lie);
            Point3 point = centerPoint * xfmToMC * m3;
            Vector3 a = v - point;
            BendOp nextOp = NextOp;
            // When the next op is a hem prebent by this op, the path arcs back and up. The weight
            // is 0 at both ends and 1 at lie 0.5, where the offset is -100 in Y and +50 in Z. At
            // lie 0.25 the weight is 0.5, giving -50 and +25.
            if (nextOp != null && nextOp.IsHem && NextOp.Prebend == this) {
                double weight = 1.0 - 2.0 * Math.Abs(0.5 - lie);
                a.Y -= weight * 100.0;
                a.Z += weight * 50.0;
            }
            return m3 * Matrix3.Translation(a);
        }

        /// <summary>
        /// Returns the part offset for a simulation phase at progress lie. A skipped op is parked
        /// at a fixed offset. The spring-hem sink does not apply to the hem op itself, and any
        /// phase not listed throws.
        /// </summary>
        public Vector3 GetSimPartShift(EBPhase Phase, double lie, double zModelSink)
        {
            Vector3 shift = Vector3.Zero;
            double lieLeft = 1.0 - lie;
            double springHemSink = IsHem ? 0f : SpringHemDZ;

            if (IsSkipped) {
                return new Vector3(0, -300, 25);
            }

            switch (Phase)
            {
            case EBPhase.PartInsert:
            case EBPhase.PreBendSafe0:
            case EBPhase.PreBendSafe:
            case EBPhase.FrontOfStation:
            case EBPhase.GripperSlide:
                bool prevBumpFlip = PrevOp.PartFlip == EHandlingFlip.Bump;
                if (DoubleExtensions.IsNaN(_yInsert))
                {
                    // The insert Y is fixed on first use: 0 after a bump flip, otherwise YMax + 50
                    // behind the origin. Scaling by lieLeft gives the full offset at lie 0 and
                    // none at lie 1. With YMax 200 the offset is -250 at lie 0 and -125 at lie
                    // 0.5.
                    _yInsert = (prevBumpFlip ? 0f : (- (Bound.YMax + 50f)));
                }

                shift.Y = lieLeft * _yInsert;
                double lift = 25.0;
                double downZ = 0.0;
                if (prevBumpFlip)
                {
                    lift = 5.0;
                }

                if (IsHem && !SpringHemDZ.IsZero())
                {
                    lift = 0.0;
                }

                if (IsFlatBend)
                {
                    lift = 5.0;
                    downZ = zModelSink;
                }

                // Cubic ease: at lie 0 the part is lifted by the full lift, and at lie 1 it is
                // down at downZ. For example, lie 0.5 with lift 25 gives 0.875 * 25 = 21.875 above
                // downZ.
                shift.Z = downZ + (1.0 - lie * lie * lie) * lift;
                break;
            case EBPhase.PartExtract:
            case EBPhase.PartRotate:
            case EBPhase.PostBendSafe:
            case EBPhase.RegripStnMove:
                // PartRotate and RegripStnMove are handled separately: they are moved as if fully extracted
                if (Phase == EBPhase.PartRotate || Phase == EBPhase.RegripStnMove)
                {
                    // Forcing lie to 1 and lieLeft to 0 makes these phases use the fully extracted
                    // offset.
                    lie = 1.0;
                    lieLeft = 0.0;
                }
               
                bool bumpFlip;
                bumpFlip = PartFlip == EHandlingFlip.Bump;
                shift.Y = (bumpFlip ? 0.0 : (lie * -(Bound.YMax + 50f)));
                shift.Y = lie * -(Bound.YMax + 250f); // When extracting the part, shift along Y more
                // lieLeft is 1 - lie, so the lift follows a cubic ease. It is 0 at lie 0 and reaches
                // the full 5 (bump flip) or 25 at lie 1.
                shift.Z = (1.0 - lieLeft * lieLeft * lieLeft) * (bumpFlip ? 5 : 25);

                if (IsHem)
                {
                    // A hem is pulled a further 50 back in Y when extracted.
                    shift.Y -= 50.0;
                }

                if (IsFlatBend)
                {
                    shift.Z += Owner.Thickness;
                }

                break;
            case EBPhase.DownMute:
            case EBPhase.DownPinch:
            case EBPhase.GaugeRetract:
            case EBPhase.PartInsertLateral:
            case EBPhase.PartZCenterLateral:
            case EBPhase.RegripRetract:
            case EBPhase.RegripSwivel1:
            case EBPhase.RegripSwivel2:
                // During these phases the part sits at the model sink with no lateral shift.
                shift.Z = zModelSink;
                break;
            case EBPhase.Bending:
            case EBPhase.PressHold:
            case EBPhase.OverBending:
            case EBPhase.Decompress:
            case EBPhase.LowerToDie:
            case EBPhase.CatchAfterBend:
            case EBPhase.RegripSwivel3:
            case EBPhase.RegripSwivel4:
            case EBPhase.RegripSwivel5:
            case EBPhase.RegripSwivel6:
            case EBPhase.RegripSwivel7:
            case EBPhase.RegripSwivel8:
            case EBPhase.RegripSwivel9:
                // While bending, the part sinks by zModelSink less the spring-hem sink. SpringDown
                // ramps the spring-hem part in with lie, and UpRelease ramps both back to 0 at lie
                // 1.
                shift.Z = zModelSink - springHemSink;
                break;
            case EBPhase.SpringDown:
                shift.Z = zModelSink - springHemSink * lie;
                break;
            case EBPhase.UpRelease:
                shift.Z = zModelSink * (1.0 - lie) - springHemSink * (1.0 - lie);

                if (IsHem) {
                    shift.Y -= 50.0 * lie;
                }

                if (IsFlatBend) {
                    shift.Z = Owner.Thickness;
                }
                break;
            case EBPhase.UpOpen:
            case EBPhase.BAReturn:
            case EBPhase.BATilt:
                if (IsHem) {
                    shift.Y -= 50.0;
                }

                if (Owner.Robotic) {
                    // A robotic cell lifts the part from zModelSink at lie 0 to the routing
                    // out-lift at lie 1.
                    shift.Z = DoubleExtensions.Along(lie, zModelSink, (double)Routing.OutLift);
                }

                if (IsFlatBend) {
                    shift.Z += Owner.Thickness;
                }

                break;
            case EBPhase.PostBendSafe0:
            case EBPhase.PostBendSafe2:
            case EBPhase.OutSlide:
            case EBPhase.OutRotateToFlat:
            case EBPhase.OutRotateInPlane:
            case EBPhase.OutLower:
            case EBPhase.OutTallFlangeBack:
            case EBPhase.OutTallFlangeDown:
            case EBPhase.SideSlide:
            case EBPhase.PostBendSafe3:
                // In the outgoing phases the only offset is the thickness lift for flat bends.
                if (IsFlatBend) {
                    shift.Z += Owner.Thickness;
                }

                return shift;
            default:
                throw new BadCaseException(Phase);
            }

            return shift;
        }

        /// <summary>
        /// Lie 0 and 1 use the stored pose sheets. Lie values on a hundredth step share a cached
        /// sheet in slot lie * 100, rounded, which is built on first request, so 0.37 uses slot 37.
        /// Values that match no slot, or lie outside 0..1, get a new sheet on every call.
        /// </summary>
        public PoseSheet GetPoseSheet(double lie)
        {
            PoseSheet poseSheet;
            if (DoubleExtensions.IsZero(lie))
            {
                poseSheet = ZeroPoseSheet;
            }
            else if (MiscExtensions1.EQ(lie, 1.0))
            {
                poseSheet = OnePoseSheet;
            }
            else
            {
                int slot = (int)(lie * 100.0 + 0.5);
                if (MiscExtensions1.EQ(lie, (double)slot / 100.0) && slot >= 0 && slot <= 100)
                {
                    PoseSheet cached = _centPoses[slot];
                    if (cached == null)
                    {
                        poseSheet = (_centPoses[slot] = Owner.CreatePoseSheet(SeqNo, lie, false));
                    }
                    else
                    {
                        poseSheet = cached;
                    }
                }
                else
                {
                    poseSheet = Owner.CreatePoseSheet(SeqNo, lie, false);
                }
            }

            return poseSheet;
        }
        #endregion
    }
}
