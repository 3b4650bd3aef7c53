/*
 * Picks and places the upper tools (punch sets, with optional adapters) for one bend op, and
 * nudges finished setups along X. AssignPunchAndDie builds a fresh setup centred on the op, gets a
 * die through AssignDie's fallbacks, then calls AssignPunch first without and then with collisions
 * allowed, flipping the op between tries. It may re-assign the die afterwards when the chosen
 * punch is extended or multi-piece. AssignPunch and AssignPunchWithReversedEars add mounts to
 * op.Setup, read the op's error flags, and take the mounts back out when they are rejected.
 * Results are passed back through op.Hint flags and set vetoes. CanUseAnyExistingSetup tries
 * setups of later ops, and AvoidFrameCollisions shifts setups to lower frame or bendguard crash
 * counts.
 */
#pragma warning disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using static Flux.Geo;

namespace Flux
{
    public partial class BendTooler
    {
        /// <summary>
        /// Returns true once mounts stay in op.Setup and are accepted. It also returns true with
        /// nothing placed for a hem op that has no flat die. It returns false when no candidate
        /// fits, and at once when any span's capacity exceeds TableLength + 50. allowCollisions
        /// forces cross-section code 3 and accepts crash errors, and ignoreExtruded turns off the
        /// extruded capacity widening.
        /// </summary>
        bool AssignPunch(BendOp op, bool allowCollisions = false, bool ignoreExtruded = false)
        {
            var h = op.Hint;

            var mountsToAdd = new List<BendMount>();
            var machine = mTech.BMachine;
            var minimumEarWidth = op.Settings.BendToolShorterBy;

            // Allowed total punch height runs from ClosedHeight - DieHeight, clamped at 0, to
            // OpenHeight - DieHeight - MinAirgap. Example: open 500, closed 200, die 100, airgap
            // 30 gives [100, 370]. When no set is below 370, the next line caps the airgap at 20
            // and the max becomes 380.
            var heightLimit = new DRange(Math.Max(0, machine.ClosedHeight - h.DieHeight), machine.OpenHeight - h.DieHeight - op.Settings.MinAirgap);
            if (h.Punches.None((a) => a.TotalHeight < heightLimit.Max))
                heightLimit.Max = (float)(machine.OpenHeight - h.DieHeight - Math.Min(op.Settings.MinAirgap, 20f));
            if (mAnyHem && !mTech.BMachine.HasSwivelHemUnit)
            {
                // OrderBy is stable, so sets are ranked by priority, then by fewer adapters, then
                // sets taller than 200 first. Equal keys keep their earlier order.
                h.Punches = h.Punches.OrderBy((a) => a.Priority).ThenBy((a) => a.Adapters?.Length ?? 0).ThenBy((a) => a.TotalHeight > 200 ? 0 : 1).ToList();
                heightLimit.Max = heightLimit.Max + 10f;
            }
            if (mAnyZBend)
            {
                // Sets below 150 move first, and the stable sort keeps any earlier hem ordering as
                // the tie-break inside each group.
                h.Punches = h.Punches.OrderBy((a) => a.TotalHeight < 150f ? 0 : 1).ToList();
            }

            if (op.IsHem)
            {
                if (op.DieMounts.None((a) => a.Tool.IsFlatDie))
                    return true;
            }

            h.PreferPunchHeight(mPreferedPunch, heightLimit.Max);

            // These flags are cleared before each attempt so nothing carries over from a previous
            // call on the same hint. Only an accepted placement sets them again.
            h.ExtendedPunch = h.FlipOpAndPunchTogether = h.PunchCollided = false;
            var otherSetups = mTech.Setups.Where((a) => a != op.Setup).ToList();
            var isZBendOp = op.IsZBend;
            // merged is the longest full X span among the ops sequenced before this one, and
            // forced-extend placements use it as their length.
            double merged = 0;
            List<int> nums = new List<int>();
            // nums lists the placement patterns in the order they are tried: bit 1 inverts the
            // flip, bit 2 forces multi-piece and bit 4 forces extend. Example: an extended die, an
            // earlier op more than 1 longer and two X spans give 4, 5, 0, 1, 2, 3.
            if (op.SeqNo > 0)
            {
                merged = Ops.Take(op.SeqNo).Max((a) => a.XFullSpan.Length);
                if (merged > (op.XFullSpan.Length + 1) && h.ExtendedDie)
                    nums.AddM(4, 5);
            }
            nums.AddM(0, 1);
            if (op.XSpans.Length > 1)
                nums.AddM(2, 3);

            var extruded = mTech.Model.IsExtrudedB && !ignoreExtruded;
            BendMount[] mounts = op.DieMounts;

            // If any die mount is an I0 hem die, hem runs keep only I0 hem punches, and other runs
            // just try them first. Without such a die, hem runs drop I0 hem punches.
            if (mounts.Any((a) => a.Tool.IsI0HemDie))
            {
                if (mAnyHem)
                    h.Punches.RemoveIf((a) => !a.Tool.IsI0HemPunch);
                else
                {
                    h.Punches = h.Punches.OrderBy((a) => a.Tool.IsI0HemPunch ? 0 : 1).ToList();
                }
            }
            else if (mAnyHem)
                h.Punches.RemoveIf((a) => a.Tool.IsI0HemPunch);

            // The loop runs by index because the retry at the end steps i back to run the same set
            // again.
            for (int i = 0; i < h.Punches.Count; i++)
            {
                var set = h.Punches[i];
                if (op.IsHemPrebend || op.IsHem)
                {
                    // For hem and hem prebend ops, a set without a hem or I0 hem punch is skipped
                    // unless a spring or pneumatic hem DZ is set. A set whose angle exceeds the
                    // first die's non-zero angle is skipped too.
                    if (!set.Tool.IsHemPunch && !set.Tool.IsI0HemPunch && op.SpringHemDZ.IsZero() && op.PneumaticHemDZ.IsZero())
                        continue;
                    if (op.DieMounts.Any())
                    {
                        double dieAngle = op.DieMounts[0].Tool.GetAngle();
                        if (!dieAngle.IsZero() && set.Tool.GetAngle() > dieAngle)
                            continue;
                    }
                }
                // heightLimit.Min can rise during this loop after a ram or clamp crash, so later
                // sets no taller than the crashing one are skipped.
                if (heightLimit.Contains(set.TotalHeight))
                {
                    if (!set.Veto || allowCollisions)
                    {
                        if (isZBendOp)
                        {
                            var zBendDie = mounts.FirstOrDefault((a) => a.Tool.IsZBendDie);
                            // A Z punch whose first SPL parameter is not EQ within 0.2 of the Z
                            // die's is skipped. Any set whose height plus die height is below the
                            // closed height is also skipped.
                            if ((zBendDie != null && set.Tool.IsZBendPunch && !zBendDie.Tool.SplParams[0].EQ(set.Tool.SplParams[0], 0.2)) || (set.TotalHeight + op.DieHeight) < machine.ClosedHeight)
                                continue;
                        }
                        bool punchForPrebend = false;
                        if (set.Tool.SplFlavor == BTool.ESplFlavor.HemPunch)
                        {
                            // A hem punch counts as serving a prebend when some op names this op
                            // as its Prebend. It then needs height + die height + 2 * thickness -
                            // SplParams[2] to reach at least the closed height, and flipping is
                            // disabled for it.
                            var hemOp = Ops.FirstOrDefault((a) => a.Prebend == op);
                            if (hemOp != null)
                            {
                                punchForPrebend = true;
                                double pz0 = machine.ClosedHeight;
                                if (((set.TotalHeight + op.DieHeight + 2f * mTech.Thickness) - (set.Tool.SplParams[2])) < pz0)
                                    continue;
                            }
                        }

                        // Codes as used below: 0 vetoes every set with this tool (except hem
                        // punches in hem runs), 1 rules out inverted-flip placements for
                        // non-blades, 2 rules out non-inverted ones, and 3 allows both.
                        int crossSectionCheck = allowCollisions ? 3 : op.CrossSectionCrashCodePunch((BPunch)set.Tool);
                        if (crossSectionCheck == 0)
                        {
                            if (!mAnyHem || !set.Tool.IsHemPunch)
                                h.Punches.Where((a) => a.Tool == set.Tool).ForEach((a) => a.Veto = true);
                            continue;
                        }

                        bool flippable = false;
                        if (BToolExtensions.CanFlip(set.Tool, mTech.BMachine) && !punchForPrebend)
                        {
                            // When another setup already mounts this tool flipped, flippable is
                            // true, so every pattern's flip bit is inverted to match that
                            // orientation first.
                            flippable = otherSetups.SelectMany((a) => a.Mounts).Where((a) => a.Tool == set.Tool).Any((a) => a.IsFlipped);
                          
                        }
                        if (set.Tool.IsHemPunch && mAnyHem)
                            flippable = false;


                        bool gooseNeck = set.Tool.Group.EqualsIC("GOOSENECK");

                        bool hadGripErrorOnRegularPlacement = false;

                        foreach (var usePunchBits in nums)
                        {
                            mountsToAdd.Clear();
                            bool invertFlip = (usePunchBits & 1) != 0;
                            bool forceMultiPiece = (usePunchBits & 2) != 0;
                            bool forceExtend = (usePunchBits & 4) != 0;

                            // else-if: a gooseneck on a jaw-grip part inverts the flip even when
                            // flippable is false, and flippable is not applied a second time.
                            if (gooseNeck && IsJawGripPart)
                                invertFlip = !invertFlip;
                            else if (flippable)
                                invertFlip = !invertFlip;

                            if (invertFlip && crossSectionCheck == 1 && !set.Tool.IsBlade)
                                continue;

                            if (!set.Tool.IsI0HemPunch || !mAnyHem)
                            {
                                if (!invertFlip && crossSectionCheck == 2)
                                    continue;
                            }

                            // With a multi-piece die the multi-piece bit is inverted unless
                            // extending, and any pattern left without it is skipped. Patterns 0
                            // and 1 become multi-piece tries, while 2, 3, 4 and 5 are skipped.
                            if (h.MultiPieceDie && !forceExtend)
                                forceMultiPiece = !forceMultiPiece;
                            if (h.MultiPieceDie && !forceMultiPiece)
                                continue;


                            List<DRange> spans = op.XSpans.ToList();
                            // Unless forcing multi-piece, several spans collapse into one from the
                            // first Min to the last Max. Example: [0,100] and [200,300] give
                            // [0,300]. Forced extend then replaces it with a span of length merged
                            // around the same middle, so merged 500 gives [-100,400].
                            if (!forceMultiPiece && spans.Count > 1)
                            {
                                DRange span = new DRange(spans[0].Min, spans.Final().Max);
                                spans.Clear();
                                spans.Add(span);
                            }
                            if (forceExtend)
                            {
                                float mid = (spans[0].Min + spans.Final().Max) / 2f;
                                spans.Clear();
                                spans.Add(new DRange(mid - merged / 2f, mid + merged / 2f));
                            }

                            h.ExtendedPunch = forceExtend;
                            int formed = 0;
                            for (int u = 1; u <= spans.Count; u++)
                            {
                                // u % Count visits spans[1], spans[2] and so on, then spans[0]
                                // last. For three spans the order is 1, 2, 0, and a single span is
                                // index 0.
                                var span = spans[u % spans.Count];
                                // Example: span 300 and minimum ear width 5 give 300 - 10 + 3 =
                                // 293. The cast truncates any fraction.
                                int capacity = (int)(span.Length - 2f * minimumEarWidth + (minimumEarWidth > 1 ? 3 : 0));//to prevent open/closed ears at least 3 mm is needed for margin

                                if (h.TryShrinkingPunch && spans.Count == 1)
                                    capacity -= 5;

                                // Extruded single-piece placements get a capacity of span length +
                                // 10 whenever capacity is below the table length. Example: span
                                // 300 makes it 310 instead of 293.
                                if (extruded && !forceMultiPiece && capacity < machine.TableLength)
                                    capacity = (int)(span.Length + 10);

                                // This returns from AssignPunch as a whole, so any later sets are
                                // not tried.
                                if (capacity > machine.TableLength + 50)
                                    return false;

                                EMountFlags flags = EMountFlags.NoGauging | EMountFlags.Longer;

                                // Ears are forced only when the needed notch is above 0.1 but
                                // narrower than the punch's ear notch. A capacity below two ear
                                // widths minus two minimum ear widths takes the sides from
                                // mEarNotchMask (bit 1 left, bit 2 right). Otherwise both ears are
                                // forced.
                                if (h.NeedsEarNotch > 0.1)
                                {
                                    if(h.NeedsEarNotch < ((BPunch)set.Tool).EarNotchWidth)
                                    {
                                        if (capacity < ((BPunch)set.Tool).EarWidth * 2 - 2 * minimumEarWidth)
                                        {
                                            if ((mEarNotchMask & 1) != 0)
                                                flags |= EMountFlags.ForceLeftEar;
                                            if ((mEarNotchMask & 2) != 0)
                                                flags |= EMountFlags.ForceRightEar;
                                        }
                                        else
                                        {
                                            flags |= EMountFlags.ForceLeftEar | EMountFlags.ForceRightEar;
                                        }
                                    }
                                }

                                BendMount mount2 = BendMount.Compose(set.Tool, op.Setup, null, capacity, flags);
                                // Breaking leaves formed below spans.Count, so this pattern is not
                                // accepted.
                                if (mount2 == null)
                                    break;

                                // The inversion toggles whatever orientation Compose produced
                                // instead of setting it outright.
                                if (invertFlip)
                                    mount2.IsFlipped = !mount2.IsFlipped;

                                // X is the span middle shifted by the op's mapping and rounded to
                                // 0.1. Z is minus the set's adapter height, while the adapter
                                // itself is placed at Z 0.
                                Point3 pt = P3(Math.Round(span.Mid + op.MappingPt.X, 1), 0, -set.AdapterHeight);
                                mount2.MountPt = pt;
                                mountsToAdd.Add(mount2);
                                formed++;
                                if (set.Adapters != null)
                                {
                                    // The adapter covers the punch's X span, less the ear notch
                                    // width at each end that is an ear piece.
                                    var first = mount2.Pieces[0];
                                    DRange free = mount2.XSpan;
                                    BPunch alt = (BPunch)set.Tool;
                                    if (first.Kind == BTool.EPiece.LeftEar)
                                        free.Min += alt.EarNotchWidth;
                                    first = mount2.Pieces.Final();
                                    if (first.Kind == BTool.EPiece.RightEar)
                                        free.Max -= alt.EarNotchWidth;

                                    // A Longer compose is tried first, then Shorter. If both fail,
                                    // the attempt's list is cleared. That empty list is what
                                    // rejects the pattern even when this was the last span and
                                    // formed already equals spans.Count.
                                    var adapter = BendMount.Compose(set.Adapters[0], op.Setup, null, free.Length, EMountFlags.NoLeftEar | EMountFlags.NoRightEar | EMountFlags.NoGauging | EMountFlags.Longer);
                                    if (adapter == null)
                                        adapter = BendMount.Compose(set.Adapters[0], op.Setup, null, free.Length, EMountFlags.NoLeftEar | EMountFlags.NoRightEar | EMountFlags.NoGauging | EMountFlags.Shorter);
                                    if (adapter == null)
                                    {
                                        mountsToAdd.Clear();
                                        break;
                                    }

                                    // The adapter follows the punch's flip only for FlipTogether
                                    // sets or blades.
                                    if (set.Tool.FlipTogether || mount2.Tool.IsBlade)
                                        adapter.IsFlipped = mount2.IsFlipped;

                                    adapter.MountPt = P3(free.Mid, 0, 0);
                                    mountsToAdd.Add(adapter);
                                }
                            }
                            if (formed == spans.Count && mountsToAdd.Count > 0)
                            {
                                // Mounts must be in the setup before the op's error properties are
                                // read, since those errors are evaluated against them.
                                op.Setup.Mounts.AddRange(mountsToAdd);

                                h.MultiPiecePunch = forceMultiPiece;

                                if (!op.ErrToolTooShort)
                                {
                                    // Success needs the tool not to be too short, and either
                                    // collisions allowed or no punch, ram or clamp crash.
                                    // PunchSetUsed is recorded only when neither die nor punch
                                    // collided.
                                    if (allowCollisions || (!op.ErrPunchOrRamCrash && !op.ErrClampCrash))
                                    {
                                        h.PunchCollided = allowCollisions;
                                        if (invertFlip ^ flippable)
                                            h.FlipOpAndPunchTogether = true;
                                        if (!h.DieCollided && !h.PunchCollided)
                                            h.PunchSetUsed = set;
                                        return true;
                                    }
                                }
                                // A ram or clamp crash lifts the minimum height to one above this
                                // set's height for the rest of the search.
                                if (op.ErrRamCrash || op.ErrClampCrash)
                                    heightLimit.Min = (float)Math.Max(heightLimit.Min, set.TotalHeight + 1);
                                // Only the last rejected pattern's punch-crash state survives to
                                // the veto check after the loop.
                                hadGripErrorOnRegularPlacement = op.ErrPunchCrash;

                                op.Setup.Mounts.RemoveOrdered(mountsToAdd);
                            }
                        }
                        if (hadGripErrorOnRegularPlacement)
                            h.Punches.Where((a) => a.Tool == set.Tool).ForEach((a) => a.Veto = true);
                        // When every pattern fails, placement with reversed ears around the shadow
                        // is tried as a last option for this set.
                        if (AssignPunchWithReversedEars(op, set))
                        {
                            h.PunchSetUsed = set;
                            return true;
                        }

                        // The same set is tried again with its veto cleared. The loop only ends
                        // once CheckIfNeedsEar returns false on a later call.
                        if (CheckIfNeedsEar(op))
                        {
                            set.Veto = false;
                            i--;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false straight away when setups are kept. The mapping centres the op's full span
        /// on X 0, so spans [100,400] give mid 250 and a mapping X of -250.
        /// </summary>
        bool AssignPunchAndDie(BendOp op)
        {
            var h = op.Hint;
            if (mKeepSetups)
                return false;

            op.Setup = new BendSetup(mTech);
            var spans = op.XSpans;

            float mid = (spans[0].Min + spans.Final().Max) / 2f;
            h.DieCollided = h.PunchCollided = false;
            op.SetMappingX(-mid);

            bool ok = false;
            if (!AssignDie(op))
            {
                bool ok2 = false;
                // Die fallbacks run in order: a reset hint with an extra flag when merged spans
                // hide a wing (third or fourth wing length) wider than the first die's V width,
                // then an extruded-specific call, and finally a call with collisions allowed that
                // also marks DieCollided.
                if (!op.IsDoubleSheet && !op.IsZBend && op.UnmergedXSpans.Length > op.XSpans.Length)
                {
                    double maxspan = op.Flexes.SelectMany((a) => a.WingLengths.Skip(2).Take(2)).Max();
                    if (op.Hint.Dies.Count > 0 && maxspan > ((BDie)op.Hint.Dies[0].Tool).VWidth)
                    {
                        h.Reset();
                        ok2 = AssignDie(op, false, false, false, true);
                    }
                }
                if (!ok2 && mTech.Model.IsExtrudedB)
                    ok2 = AssignDie(op, false, false, false, false, true);
                if (!ok2)
                {
                    h.DieCollided = true;
                    ok2 = AssignDie(op, true);
                }
            }

            ok = false;

            // Pass 0 forbids punch collisions and pass 1 allows them. A collided die skips pass 0,
            // so the punch is then always placed with collisions. Within a pass the order is: as
            // is, then ignoring extrusion (pass 0 only), then flipped.
            for (int allowCollisions = 0; allowCollisions < 2; allowCollisions++)
            {
                if (h.DieCollided && allowCollisions == 0)
                    continue;
                h.PunchCollided = allowCollisions == 1;
                if (AssignPunch(op, allowCollisions == 1))
                {
                    ok = true;
                    break;
                }
                if (mTech.Model.IsExtrudedB && allowCollisions != 1 && AssignPunch(op, false, true))
                {
                    ok = true;
                    break;
                }
                if (op.DoFlip())
                {
                    if (AssignPunch(op, allowCollisions == 1))
                    {
                        // After a flipped success with a multi-piece die, lower mounts are removed
                        // and the die is assigned again so it matches the new orientation.
                        if (h.MultiPieceDie)
                        {
                            op.Setup.Mounts.RemoveIf((a) => !a.Tool.IsUpper);
                            AssignDie(op, h.DieCollided, true, false);
                        }
                        ok = true;
                        break;
                    }
                    // A failed flipped try sets PunchCollided and flips the op back. The next pass
                    // overwrites that flag at its start.
                    h.PunchCollided = true;
                    op.DoFlip();
                }
            }
            // An extended die is only kept with an extended punch. Otherwise lower mounts are
            // dropped and a flagged die assignment is tried, falling back to a plain AssignDie.
            if (ok && h.ExtendedDie && !h.ExtendedPunch)
            {
                op.Setup.Mounts.RemoveIf((a) => !a.Tool.IsUpper);
                if (!AssignDie(op, false, false, true))
                {
                    op.Setup.Mounts.RemoveIf((a) => !a.Tool.IsUpper);
                    AssignDie(op);
                }
            }
            // A multi-piece punch over a single-piece die gets the die re-assigned in multi-piece
            // mode, falling back to a plain assignment.
            if (ok && h.MultiPiecePunch && !h.MultiPieceDie)
            {
                op.Setup.Mounts.RemoveIf((a) => !a.Tool.IsUpper);
                if (!AssignDie(op, false, true))
                {
                    op.Setup.Mounts.RemoveIf((a) => !a.Tool.IsUpper);
                    AssignDie(op);
                }
            }
            return ok;
        }

        /// <summary>
        /// The shadow is taken at the op's mapping. Its width must be at least twice the thickness
        /// and lie between one and two ear notch widths of the punch, or the method returns false
        /// without changing the setup.
        /// </summary>
        private bool AssignPunchWithReversedEars(BendOp op, Flux.Internal.BToolTuple set)
        {
            var h = op.Hint;
            var shadow = h.Y0ShadowUnion.Translated(op.MappingPt.X, 0);
            if (shadow.Width < mTech.Thickness * 2)
                return false;
            var punch = (BPunch)set.Tool;
            var earNotchWidthMin = punch.EarNotchWidth;
            if (shadow.Width > 2 * earNotchWidthMin)
                return false;
            if (shadow.Width < earNotchWidthMin)
                return false;
            var minimumEarWidth = op.Settings.BendToolShorterBy;
            DRange spans = new DRange(op.XSpans);
            // The left half runs from the span start to the shadow midpoint less the minimum ear
            // width and has a forced right ear. The right half mirrors it, with a forced left ear.
            BendMount mount = BendMount.Compose(set.Tool, op.Setup, null, shadow.Midpoint.X - spans.Min - minimumEarWidth, EMountFlags.NoLeftEar | EMountFlags.ForceRightEar | EMountFlags.Longer);
            BendMount mount2 = BendMount.Compose(set.Tool, op.Setup, null, spans.Max - shadow.Midpoint.X - minimumEarWidth, EMountFlags.NoRightEar | EMountFlags.ForceLeftEar | EMountFlags.Longer);
            if (mount == null || mount2 == null)
                return false;
            var mounts = new List<BendMount>();
            // The pieces join into one mount centred at mid + (L2 - L1)/2, which puts the seam at
            // the shadow midpoint. Example: mid 100, L1 60, L2 40 gives centre 90, span 40..140
            // and the seam at 100.
            BendMount bigMount = new BendMount(op.Setup, set.Tool, mount.Pieces.Concat(mount2.Pieces), P3(shadow.Midpoint.X - mount.Length / 2 + mount2.Length / 2, 0, -set.AdapterHeight), false) { DontUseForHem = true };
            mounts.Add(bigMount);
            if (set.Adapters != null)
            {
                // The adapter is 2 shorter than the combined punch and shares its X.
                var adapter = BendMount.Compose(set.Adapters[0], op.Setup, null, bigMount.Length - 2, EMountFlags.Longer);
                if (adapter == null)
                    return false;
                adapter.MountPt = P3(bigMount.MountPt.X, 0, 0);
                mounts.Add(adapter);
            }
            op.Setup.Mounts.AddRange(mounts);

            // The mounts stay only when there is no punch or ram crash, and they are removed
            // otherwise.
            if (!op.ErrPunchOrRamCrash)
                return true;
            op.Setup.Mounts.RemoveOrdered(mounts);
            return false;
        }

        private bool CanUseAnyExistingSetup(BendOp op, bool allowCollision = false)
        {
            // Candidates are mAuxSetups when present. Otherwise they are the distinct setups of
            // later ops, excluding this op's own.
            if (mFlags.Has(EDoFlags.DontUseExistingSetups))
                return false;

            var list = new List<BendSetup>();
            if (mAuxSetups != null)
                list.AddRange(mAuxSetups);
            else
            {
                for (int i = op.SeqNo + 1; i < Ops.Count; i++)
                {
                    var setup = Ops[i].Setup;
                    if (setup != null && setup != op.Setup && !list.Contains(setup))
                        list.Add(setup);
                }
            }

            if (list.Count == 0)
                return false;

            // The hint flag is cleared here, so a flipped pass runs only if it becomes true during
            // the pass before and DoFlip succeeds. Each phase flips the op at most once and leaves
            // it in whatever orientation it ends in.
            op.Hint.TryFlippingOp = false;

            for (int flip = 0; flip < 2; flip++)
            {
                foreach (var setup in list)
                {
                    if (CanUseSetup(op, setup, allowCollision, 2))
                        return true;
                }
                if (!op.Hint.TryFlippingOp || !op.DoFlip())
                    break;
            }

            for (int flip = 0; flip < 2; flip++)
            {
                // The merged try covers ordered pairs of distinct setups where the first's last
                // die and the second's first die have V widths EQ within 0.5. It runs only for
                // multi-span ops with at least two candidate setups.
                if (op.XSpans.Length > 1 && list.Count > 1)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        for (int j = 0; j < list.Count; j++)
                        {
                            if (i != j)
                            {
                                var last = list[i].Mounts.LastOrDefault((a) => a.Tool is BDie);
                                var first = list[j].Mounts.FirstOrDefault((a) => a.Tool is BDie);
                                if (last != null && first != null)
                                {
                                    double wid1 = ((BDie)last.Tool).VWidth;
                                    double wid2 = ((BDie)first.Tool).VWidth;
                                    if (wid1.EQ(wid2, 0.5) && CanUseMergedSetup(op, list[i], list[j], allowCollision))
                                        return true;
                                }
                            }
                        }
                    }
                }
                if (!op.Hint.TryFlippingOp || !op.DoFlip())
                    break;
            }

            return false;

        }

        /// <summary>
        /// Each setup with a frame or bendguard crash is shifted only when the X middle of its ops'
        /// bounds lies outside -100..100. Shifts of about a quarter, half, three quarters and all
        /// of that offset, in the opposite direction, are tried in turn. Each shift is applied to
        /// the original positions, not added to the last one.
        /// </summary>
        private void AvoidFrameCollisions()
        {
            foreach (var setup in mTech.Setups)
            {
                var ops = setup.OpsUsing.ToList();
                if (ops.Any((a) => a.ErrFrameCrash || a.ErrBendguardCrash))
                {
                    var origErrors = ops.Select((a) => a.ErrorCount).ToList();
                    ops.PushState();
                    bool foundone = false;
                    var origMountPoses = setup.Mounts.Select((a) => a.MountPt).ToList();
                    var origMappngXs = ops.Select((a) => a.MappingPt.X).ToList();
                    float slotCenter = new Bound3(ops.Select((a) => a.Bound)).XSpan.Mid;
                    if (!slotCenter.Between(-100, 100))
                    {
                        var span = setup.Bound.XSpan;
                        double table = setup.BMachine.TableLength / 2.0 + 1.0;
                        var limits = new DRange(-table, table);
                        for (int u = 1; u <= 4; u++)
                        {
                            double shift = -(u * slotCenter / 4.0).Round(10);
                            // The shifted setup span must stay inside half the table length plus 1
                            // on each side.
                            if (limits.Contains(span.Translated(shift)))
                            {
                                for (int k = 0; k < setup.Mounts.Count; k++)
                                    setup.Mounts[k].MountPt = origMountPoses[k].Move(shift, 0, 0);
                                for (int j = 0; j < ops.Count; j++)
                                {
                                    ops[j].SetMappingX(origMappngXs[j] + shift);

                                    // Gauges are re-positioned only when an op has a backgauge
                                    // stroke error or exactly one engaged gauge.
                                    if (!ops[j].ErrBGStroke)
                                    {
                                        if (ops[j].Gauges.Count((a) => a.IsEngaged) != 1)
                                            continue;
                                    }

                                    ops[j].DoPositionGauges();
                                }
                                // A shift is kept only if the crashes are gone, no op's error
                                // count rose, and at least one op's count fell.
                                if (!ops.Any((a) => a.ErrFrameCrash || a.ErrBendguardCrash))
                                {
                                    var diffs = origErrors.Zip(ops.Select((a) => a.ErrorCount), (a, b) => a - b).ToList(); //error count should be bigger or equal
                                    //and we say, we need at least one crash less
                                    if (diffs.All((a) => a >= 0))
                                    {
                                        if (diffs.Any((a) => a > 0))
                                        {
                                            foundone = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        // On failure the op state is popped and every mount is put back at its
                        // recorded point.
                        if (foundone)
                            ops.DropPushedState();
                        else
                        {
                            // revert tool moves
                            ops.PopState();
                            for (int k = 0; k < setup.Mounts.Count; k++)
                                setup.Mounts[k].MountPt = origMountPoses[k];
                        }
                    }

                }
            }
        }
    }
}
