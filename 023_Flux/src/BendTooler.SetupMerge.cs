using System;
using System.Linq;
using System.Collections.Generic;
using static System.Math;
using static Flux.Debug;
using static Flux.Sheaf;

namespace Flux
{
	#region Class BendTooler

	/// <summary>
	/// The part-to-tools compiler. Assigns tools to BendOps and arranges them on one or more setups.
	/// </summary>
	public partial class BendTooler
	{
		#region --- Properties
		#endregion
		#region --- Construction
		#endregion
		#region --- Implementation

		// ..Heights of a top-punch and bottom-die are almost always equal. Used to have 1mm range but apparently the
		// ..machine tolerance is larger.
		private bool HeightAdjust(ref BendSetup sa, ref BendSetup sb)
		{
			// Snapshots of the incoming setups, compared by reference below to tell whether any
			// adjustment took place and restored if the clearance check fails.
			var sa0 = sa;
			var sb0 = sb;

			// Heights within 10 of each other count as equal. The lower die is first swapped for a
			// taller variant matching the higher one; the "?? x" keeps the old setup when no such
			// clone exists.
			if (!sa.DieTop.EQ(sb.DieTop, 10))
			{
				if (sa.DieTop > sb.DieTop)
					sb = sb.CloneWithNewDieHeight(sa.DieTop) ?? sb;
				else
					sa = sa.CloneWithNewDieHeight(sb.DieTop) ?? sa;
			}

			// Checked again because the die-height swap may not have produced a match; an adapter
			// then fills the remaining difference, e.g. DieTop 120 vs 100 puts a 20 adapter under
			// the lower die.
			if (!sa.DieTop.EQ(sb.DieTop, 10))
			{
				if (sa.DieTop > sb.DieTop)
					sb = sb.CloneWithDieAdapter(sa.DieTop - sb.DieTop) ?? sb;
				else
					sa = sa.CloneWithDieAdapter(sb.DieTop - sa.DieTop) ?? sa;
			}

			// ..We can hide differences in punch bottom easier... just hope this doesn't get messy. Since these operate on full setups,
			// ..punch-fitting code will do their job to reconstitute a valid adapter stack. The advantage here is that we can even go past
			// ..PunchBottom of our machine, whereas the punch-fitting code is limited by that.
			if (!sa.PunchBottom.EQ(sb.PunchBottom, 10))
			{
				// The setup whose punch sits higher (larger PunchBottom) gets an adapter equal to
				// the difference, bringing its punch down to the other one.
				if (sa.PunchBottom < sb.PunchBottom)
					sb = sb.CloneWithPunchAdapter(sb.PunchBottom - sa.PunchBottom) ?? sb;
				else
					sa = sa.CloneWithPunchAdapter(sa.PunchBottom - sb.PunchBottom) ?? sa;
			}

			// ..Sigh, nothing worked? Try pairs of punch adapters to see if their adjustments line the punches up.
			if (sa == sa0 && sb == sb0)
			{
				// Reached only when none of the steps above produced a new setup object.
				bool found = false;
				if (!sa.PunchBottom.EQ(sb.PunchBottom, 10))
				{
					// Only upper adapters with matching top and bottom valency are tried, so
					// either can sit under any punch that the other one fits. Sorting by height
					// means the first matching pair found is the one with the lowest heights.
					var useThese = sa.Owner.Inventory.Tools.OfType<BAdapter>()				// ..adapters...
									.Where(a => a.IsUpperAdapter && a.TopValency == a.BottomValency)		// ..adapters for a punch...
									.OrderBy(a => a.Height)
									.ToList();

					// Each ordered pair of different adapters is tried, so either setup can take
					// the taller one. The search stops at the first pair that really changes a
					// setup.
					for (int iA = 0; iA < useThese.Count && !found; iA++)
						for (int iB = 0; iB < useThese.Count && !found; iB++)
							if (iA != iB)
							{
								// Height each punch bottom would reach after its adapter; these
								// must agree within 5, a tighter tolerance than the 10 used above.
								var dMixA = sa.PunchBottom - useThese[iA].Height;
								var dMixB = sb.PunchBottom - useThese[iB].Height;

								if (dMixA.EQ(dMixB, 5))
								{
									sa = sa.CloneWithPunchAdapter(useThese[iA].Height) ?? sa;
									sb = sb.CloneWithPunchAdapter(useThese[iB].Height) ?? sb;
									// A clone can come back null and leave the setup unchanged, so
									// a match only counts if at least one setup was actually
									// replaced.
									found = sa != sa0 || sb != sb0;
								}
							}
				}

				if (!found)
					return false;
			}

			// ..Make sure both tool stacks keep enough clearance between punch and die.
			if (sa.PunchDieGap < 20 || sb.PunchDieGap < 20)
			{
				// Both references are put back before returning false, so a rejected adjustment
				// never leaves the caller with half-changed setups.
				sa = sa0;
				sb = sb0;
				return false;
			}

			return true;
		}

		// ..Based on input setups, tries to create a wider setup that can handle both BendOp-s if we have dies and punches. Helps
		// ..us bypass the "no setup reconfiguration during packing".
		private BendSetup Merge(BendSetup sA, BendSetup sB, out double shiftA, out double shiftB, bool ignoreTouchStroke = false)
		{
			// The out values are zero on every early return, so callers never get stale shifts.
			shiftA = shiftB = 0;

			if (sA == null || sB == null)
				return null;

			// ..Minor height difference are okay, we deal with it in the calling code if needed. Them being too much different will obviously not allow both BendOp
			// ..to share a setup - the idea of shared setup is to use the same tool pieces in both situations.
			if (!sA.PunchDieGap.EQ(sB.PunchDieGap, 50))
			{
				// mMergeResult records why the merge failed, for callers to report; only this
				// overload and the two-setup MoveToNewSetup set it.
				mMergeResult = EResult.ToolHeightsDifferent;
				return null;
			}

			// ..Differences in touch stroke can lead to mark/no-mark circumstances if we don't make this check; they will still work in most geometric situations, but don't
			// ..produce a desired result.
			if (!ignoreTouchStroke && !sA.IsTouchStrokeSame(sB))
			{
				mMergeResult = EResult.TouchStrokesDifferent;
				return null;
			}

			// ..Big assumption is that BendOps belong to the right setups, but we couldn't do the Merge() call without it, so we'll just assume that.
			var tech = sA.Owner;
			// Ops are collected by setup reference, so each source setup must still be the Setup
			// of its ops when this is called.
			var opsA = tech.Ops.Where(a => a.Setup == sA).ToArray();
			var opsB = tech.Ops.Where(b => b.Setup == sB).ToArray();

			// ..These Length checks should always pass, but I've learned to check EVERYTHING, just in case.
			if (opsA.Length == 0 || opsB.Length == 0)
				return null;

			if (tech != sB.Owner)
				return null;

			var overlapA = new DRange(opsA.Select(a => a.SlimBound));
			var overlapB = new DRange(opsB.Select(a => a.SlimBound));

			double minGap = MinSetupGap;
			// Needed distance between the two setups: 20 more than the larger amount by which ops
			// stick out past the facing mount edges, and never below MinSetupGap.
			double minShiftA = Max(20f + Max(overlapA.Max - sA.MountSpan.Max, sB.MountSpan.Min - overlapB.Min), minGap);
			double minShiftB = Max(20f + Max(overlapB.Max - sB.MountSpan.Max, sA.MountSpan.Min - overlapA.Min), minGap);

			// ..Layout A: sA on the left, sB to its right.
			double shiftAT = sA.MountSpan.Max + minShiftA - sB.MountSpan.Min;
			// The span covers both mounts and op bounds, so parts hanging past the tools still
			// count toward table length.
			var spanA1 = new DRange(Min(overlapA.Min, sA.MountSpan.Min), Max(overlapB.Max, sB.MountSpan.Max) + shiftAT);

			// ..Layout B: sB on the left, sA to its right.
			var shiftBT = sB.MountSpan.Max + minShiftB - sA.MountSpan.Min;
			var spanB1 = new DRange(Min(overlapB.Min, sB.MountSpan.Min), Max(overlapA.Max, sA.MountSpan.Max) + shiftBT);

			// MinSetupGap is added to the allowance, so the table limit here is slightly looser
			// than the bare TableLength.
			double tableLength = tech.BMachine.TableLength + minGap;
			// Layout B is only chosen when it is more than 5 shorter; otherwise the original
			// left/right order is kept.
			bool useB = spanB1.Length < spanA1.Length - 5f;
			
			int bgCodeA = 0, bgCodeB = 0;
			// The OR combines the back-gauge overhang bits of all ops per setup. A code equal to
			// exactly Left or Right means every flagged op overhangs on that one side.
			opsA.ForEach(op => bgCodeA |= op.BGOverhangCode);
			opsB.ForEach(op => bgCodeB |= op.BGOverhangCode);
			
			// ..Back gauge overhang sides have the final say on which layout to use.
			if (bgCodeA == (int)EBGSide.Left  &&  bgCodeB != (int)EBGSide.Left)
				useB = false;

			if (bgCodeA == (int)EBGSide.Right  &&  bgCodeB != (int)EBGSide.Right)
				useB = true;
			
			if (bgCodeB == (int)EBGSide.Left  &&  bgCodeA != (int)EBGSide.Left)
				useB = true;

			if (bgCodeB == (int)EBGSide.Right  &&  bgCodeA != (int)EBGSide.Right)
				useB = false;

			// ..Center the chosen layout on the table.
			if (useB)
			{
				if (spanB1.Length > tableLength)
				{
					mMergeResult = EResult.SetupTooWide;
					return null;
				}
				// Moves the middle of the joined span to table zero; the setup on the right also
				// gets its layout shift.
				shiftB = -spanB1.Mid;
				shiftA = shiftBT - spanB1.Mid;
			}
			else
			{
				if (spanA1.Length > tableLength)
				{
					mMergeResult = EResult.SetupTooWide;
					return null;
				}
				shiftA = -spanA1.Mid;
				shiftB = shiftAT - spanA1.Mid;
			}

			// Shifts are rounded to whole units so that tool positions stay on integer
			// coordinates; the mounts and the ops moved later use the same rounded values.
			shiftA = Round(shiftA);
			shiftB = Round(shiftB);

			// ..Assemble our result.
			var result = new BendSetup(tech);

			foreach (var m in sA.Mounts)
				result.Mounts.Add(m.Clone(result, shiftA));

			foreach (var m in sB.Mounts)
				result.Mounts.Add(m.Clone(result, shiftB));

			return result;
		}

		// ..Simpler variant of Merge(): puts sB to the right of sA with the given gap and centers the result on the table.
		private static BendSetup Merge(BendSetup sA, BendSetup sB, double fGap, out double shiftA, out double shiftB)
		{
			shiftA = shiftB = 0;

			if (sA == null || sB == null)
				return null;

			// ..Minor height difference are okay, we deal with it in the calling code if needed. Them being too much different will obviously not allow both BendOp
			// ..to share a setup - the idea of shared setup is to use the same tool pieces in both situations.
			if (!sA.PunchDieGap.EQ(sB.PunchDieGap, 50))
				return null;
			
			// ..Differences in touch stroke can lead to mark/no-mark circumstances if we don't make this check.
			if (!sA.IsTouchStrokeSame(sB))
				return null;

			// ..Set up span of A and B with the gap, compute shiftB.
			shiftB = sA.MountSpan.Max - sB.MountSpan.Min + fGap;
			// sA keeps its position; the span runs from sA's left mount edge to sB's shifted right
			// edge. Unlike the other overload, op bounds are ignored.
			var spanA1 = new DRange(sA.MountSpan.Min, sB.MountSpan.Max + shiftB);
			double lengthA1 = spanA1.Length;

			// ..Give up if the joined setups don't fit on the table.
			double tableLength = sA.Owner.BMachine.TableLength;
			if (lengthA1 > tableLength)
				return null;
			
			shiftA = -spanA1.Mid;
			// Worked example: sA 0..100, sB 0..50, gap 10 gives shiftB 110 and span 0..160 with
			// middle 80, so shiftA = -80 and shiftB = 30.
			shiftB = shiftB + shiftA;

			shiftA = Round(shiftA);
			shiftB = Round(shiftB);

			// ..Assemble our result.
			var result = new BendSetup(sA.Owner);

			foreach (var m in sA.Mounts)
				result.Mounts.Add(m.Clone(result, shiftA));

			foreach (var m in sB.Mounts)
				result.Mounts.Add(m.Clone(result, shiftB));

			return result;
		}

		// ..Yes, it does not try to recycle tools; that should happen before this piece of stuff (the previous step)
		bool MoveToNewSetup(BendSetup sA, BendSetup sB, BendSetup sC, BendSetup sNew, double shiftA, double shiftB, double shiftC)
		{
			// A setup that cannot be built from the inventory, even after recomposing, rejects the
			// move before any op is touched.
			if (!sNew.IsInventoryAdequate() && !sNew.RecomposeForInventory())
				return false;

			var success = true;
			var opsAffected = Ops.Where(a => a.Setup == sA || a.Setup == sB || a.Setup == sC).ToList();
			// Op state is saved so that a single failing op can undo the whole move.
			opsAffected.PushState();

			foreach (var op in opsAffected)
			{
				// Penalty is compared before and after the move; any increase must be removed by
				// flipping, or the whole move fails.
				int po = op.PenaltyPunchDieStatus;
				var mappingShift = shiftA;
				if (op.Setup == sB)
					mappingShift = shiftB;
				if (op.Setup == sC)
					mappingShift = shiftC;

				var newX = op.MappingPt.X + mappingShift;

				op.Setup = sNew;
				op.SetMappingX(newX);
				int pn = op.PenaltyPunchDieStatus;
				if (pn > po)
				{
					// Flipping is only tried when the tools causing the collision are not the ones
					// used for the bend itself.
					if (!op.AreCollidingToolsUsedForBending() && op.DoFlip(false))
					{
						if (op.ErrToolingCrash)
							ShiftOpToAlign(op);

						pn = op.PenaltyPunchDieStatus;
						if (pn <= po)
						{
							if (op.Gauges.Any(a => a.IsEngaged))
								op.DoPositionGauges();
							continue;
						}
					}

					success = false;
					break;
				}
			}

			if (success)
			{
				// On success the saved state is dropped and back gauges are recomputed for the new
				// mapping positions.
				opsAffected.ForEach(a => a.DropPushedState());
				opsAffected.ForEach(a => SetupBG(a, false, false));
			}
			else
			{
				opsAffected.ForEach(a => a.PopState());
			}

			return success;
		}

		// ..Moves the ops of sA and sB onto sNew, shifting their mapping points; rolls everything back if an op gets worse
		// ..and that can't be tolerated.
		bool MoveToNewSetup(BendSetup sA, BendSetup sB, BendSetup sNew, double shiftA, double shiftB, bool iOverlapMerge, bool ignoreCrashes)
		{
			if (sNew == null)
				return false;

			if (!sNew.IsInventoryAdequate() && !sNew.RecomposeForInventory())
			{
				mMergeResult = EResult.ToolInventoryInsufficient;
				return false;
			}

			// ..Pick BendOp-s and shift them over
			var opsAffected = Ops.Where(a => a.Setup == sA || a.Setup == sB).ToList();
			var success = true;
			opsAffected.PushState();

			foreach (var op in opsAffected)
			{
				int po = op.PenaltyPunchDieStatus;
				// Ops not on sA are on sB here, because only those two setups were selected.
				var newX = op.MappingPt.X + (op.Setup == sA ? shiftA : shiftB);

				op.Setup = sNew;
				op.SetMappingX(newX);
				int pn = op.PenaltyPunchDieStatus;
				if (pn > po)
				{
					// In a plain merge any worse penalty aborts the move; only overlap merges or
					// crash-tolerant calls try to recover.
					if (!iOverlapMerge && !ignoreCrashes)
					{
						success = false;
						break;
					}
					else
					{
						if (!op.AreCollidingToolsUsedForBending() && op.DoFlip(false))
						{
							if (op.ErrToolingCrash)
								ShiftOpToAlign(op);
							pn = op.PenaltyPunchDieStatus;
							if (pn <= po)
							{
								if (!op.DoPositionGauges())
								{
									// The flip is undone before failing, although PopState
									// restores the op either way.
									op.DoFlip(false);
									success = false;
									break;
								}
								continue;
							}
						}

						// With ignoreCrashes the worse state is accepted and the loop goes on.
						if (!ignoreCrashes)
						{
							mMergeResult = EResult.PartToolCollision;
							success = false;
							break;
						}
					}
				}
			}

			if (success)
			{
				opsAffected.DropPushedState();
				opsAffected.ForEach(a => SetupBG(a, false, true));
			}
			else
				opsAffected.PopState();

			return success;
		}

		// ..Tries to reorder the bends so that bends sharing a setup come together, as long as the order stays valid and
		// ..no new bad states show up.
		private void OrderBendsBySetup()
		{
			if (KeepSequence || mTech.IsSequenceLocked)
				return;

			var setups = mTech.Setups.ToList();

			if (setups.Count < 2)
				return;

			// ..No point if bends already pivot around setup changes.
			int nBreaks = 0;
			// Counts places where the setup changes between consecutive ops. The minimum possible
			// is setups.Count - 1, meaning the bends are already grouped.
			for (int i = 1; i < mTech.Ops.Count; i++)
			{
				if (mTech.Ops[i - 1].Setup != mTech.Ops[i].Setup)
					nBreaks++;
			}
			if (nBreaks == setups.Count - 1)
				return;

			var seqOrig = mTech.Ops.ToList();
			// Only the current setup order is tried, plus its reverse when there are exactly two
			// setups.
			var permutations = new List<List<BendSetup>>{ setups };
			if (setups.Count == 2)
				permutations.Add(setups.Reversed().ToList());

			var states = new Dictionary<BendOp, EBStatus>();
			// The states masked with ShufflingSetup are the baseline; a new order is rejected only
			// when it adds a bad bit that was not already set.
			foreach (var op in mTech.Ops)
				states[op] = op.State & EBStatus.ShufflingSetup;

			foreach (var permutation in permutations)
			{
				// Groups ops by setup order while keeping their relative order within each group.
				var seq = mTech.Ops.OrderBy(a => permutation.IndexOf(a.Setup)).ThenBy(a => mTech.Ops.IndexOf(a)).ToList();
				if (seq.EQ(seqOrig))
					continue;

				if (seq.IsValidOrder())
				{
					bool success = true;
					mTech.SetSequence(seq);
					foreach (var op in Ops)
					{
						if (!op.IsBGWellPlaced)
							SetupBG(op, false, false);
						var tbase = op.State & ~states[op] & EBStatus.AllActuallyBad;
						if (tbase != 0)
						{
							success = false;
							break;
						}
					}
					if (success)
						return;
				}
			}

			// Nothing was accepted, so the original sequence and its back gauges are restored.
			mTech.SetSequence(seqOrig);
			foreach (var op in Ops)
			{
				if (!op.IsBGWellPlaced)
					SetupBG(op, false, false);
			}

		}

		// ..Based on input setups, tries to create one setup that can be used to bend both n-th and (n+1)-th bends in each of the
		// ..setups, because they can now both share punch and die, varying their positions. This is quite hackish and hard-coded,
		// ..as this is the only way to get such cases solved.
		BendSetup OverlappedMerge(BendSetup sA, BendSetup sB, out double shiftA, out double shiftB, bool tryEvenWithOneStation = false)
		{
			shiftA = shiftB = 0;

			if (sA == null || sB == null || sA == sB || IsJawGripPart)
				return null;

			int minStationCount = 2;
			if (tryEvenWithOneStation)
				minStationCount = 1;
			// ..We need enough stations to overlap one another.
			if (sA.Stations.Count < minStationCount && sB.Stations.Count < minStationCount)
				return null;

			// ..Empty setups can't be merged, I'm afraid.
			if (sA.Stations.Count == 0 || sB.Stations.Count == 0)
				return null;

			// ..Minor height difference are okay, we deal with it in the calling code if needed. Them being too much different will obviously not allow both BendOp
			// ..to share a setup - the idea of shared setup is to use the same tool pieces in both situations.
			if (!sA.PunchDieGap.EQ(sB.PunchDieGap, 50))
				return null;

			// ..Differences in touch stroke can lead to mark/no-mark circumstances if we don't make this check.
			if (!sA.IsTouchStrokeSame(sB))
				return null;

			// The last station of sA and the first station of sB are the ones laid over each
			// other.
			var stA = sA.Stations.Final();
			var stB = sB.Stations[0];
			var spanA2 = new DRange(stA.Select(a => a.XSpan));
			var spanB2 = new DRange(stB.Select(a => a.XSpan));
			
			var tpA = stA.FirstOrDefault(a => a.Tool.Kind == BTool.EKind.Punch);
			if (tpA == null)
				return null;
			var tpB = stB.FirstOrDefault(a => a.Tool.Kind == BTool.EKind.Punch);
			if (tpB == null)
				return null;
			var thA = stA.FirstOrDefault(a => a.Tool.Kind == BTool.EKind.Die);
			if (thA == null)
				return null;
			var thB = stB.FirstOrDefault(a => a.Tool.Kind == BTool.EKind.Die);
			if (thB == null)
				return null;
			var punchA = (BPunch)tpA.Tool;
			var punchB = (BPunch)tpB.Tool;
			// ..Punches only need to match in height and radius; they are typically stored with mm precision at most.
			if (!punchA.Height.EQ(punchB.Height, 0.1) || !punchA.Radius.EQ(punchB.Radius, 0.1))
				return null;
			// Punch and die mount heights must be equal as well, and the die must be the very same
			// tool, because one tool piece will serve both.
			if (!tpA.MountPt.Z.EQ(tpB.MountPt.Z))
				return null;
			if (thA.Tool != thB.Tool || !thA.MountPt.Z.EQ(thB.MountPt.Z))
				return null;

			var tech = sA.Owner;
			// The wider station is kept. When sA's is wider, sB's first station is aligned to its
			// right edge and dropped below; otherwise sA's last station is dropped and sB's is
			// aligned to its left edge.
			bool useA = spanA2.Length > spanB2.Length;
			if (useA)
				shiftB = spanA2.Max - spanB2.Max;
			else
				shiftB = spanA2.Min - spanB2.Min;

			var boundA2 = new Bound3(tech.Ops.Where(a => a.Setup == sA).Select(a => a.Bound));
			var boundB2 = new Bound3(tech.Ops.Where(b => b.Setup == sB).Select(b => b.Bound));
			var spanA1 = new DRange(Min(sA.MountSpan.Min, boundA2.XMin), Max(sA.MountSpan.Max, boundA2.XMax));
			var spanB1 = new DRange(Min(sB.MountSpan.Min, boundB2.XMin), Max(sB.MountSpan.Max, boundB2.XMax));

			var joinSpan = new DRange(Min((double)spanA1.Min, shiftB + spanB1.Min), Max((double)spanA1.Max, shiftB + spanB1.Max));
			shiftA = -joinSpan.Mid;
			shiftB = shiftB + shiftA;

			shiftA = Round(shiftA);
			shiftB = Round(shiftB);

			var allStations = sA.MountSpan.Translated(shiftA) + sB.MountSpan.Translated(shiftB);
			// Allows 1 over TableLength to absorb the rounding of shifts.
			if (allStations.Length > sA.BMachine.TableLength + 1)
				return null;

			var m = new BendSetup(sA.Owner);
			for (int i = 0; i < sA.Stations.Count; i++)
			{
				if (!useA && i == sA.Stations.Count - 1)
					continue;
				foreach (var tool in sA.Stations[i])
					m.Mounts.Add(tool.Clone(m, shiftA));
			}
			for (int i = 0; i < sB.Stations.Count; i++)
			{
				if (useA && i == 0)
					continue;
				foreach (var tool in sB.Stations[i])
					m.Mounts.Add(tool.Clone(m, shiftB));
			}

			return m;
		}

		// ..typically called after FXTTool() because it figures out adapter assignments from FXT-* codes.
		private void PackSetupsEtc()
		{
			if (mTech.BMachine.HasBendGuard)
			{
				foreach (var op in mTech.Ops)
				{
					if (!op.IsSkipped)
					{
						if (mTech.BMachine.Settings.OpDefault.BendSafetyMethod == EBendSafety.NormalStop)
							op.Settings.BendSafetyMethod = op.BoxHeight > 0.1 ? EBendSafety.GuardStop : EBendSafety.NormalStop;
						else
							op.Settings.BendSafetyMethod = op.BoxHeight > 0.1 ? EBendSafety.Guard : EBendSafety.None;
						// The override replaces the value chosen above, and any Cell then forces
						// None over both.
						if (mTech.Settings.BGModeOverride != default(EBendSafety))
							op.Settings.BendSafetyMethod = mTech.Settings.BGModeOverride;
						if (mTech.Cell != null)
							op.Settings.BendSafetyMethod = EBendSafety.None;
					}
				}
			}
			else
				mTech.BMachine.Settings.OpDefault.BendSafetyMethod = EBendSafety.None;

			mTech.Setups.ForEach(s => s.RecomposeSinglePieceMount());

			// Short bends are aligned with a backoff of 0.5 more than the configured shortfall.
			var backoff = mTech.Settings.OpDefault.BendToolShorterBy + 0.5;
			foreach (var op in mTech.Ops)
				TryAlignShortBendWithTool(op, backoff);

			bool keepSetups = mIncremental || mKeepSetups;

			foreach (var s in mTech.Setups)
			{
				if (!keepSetups)
				{
					s.DoCenterAndSnap();
					s.DoSnapStationsToClamps();
				}

				s.SortMounts();

				foreach (var m in s.Mounts)
					if (m.Tool.TopValency.IsBlade())
						s.AdjustLockedMount(m);
				
				// ..Copies the pieces of a hem block into the die mount below it.
				foreach (var b in s.Mounts.Where(a => a.Tool.IsHemBlock))
				{
					var bt = b.Setup.GetAdapterMounts(b).FirstOrDefault(a => a.Tool is BDie);
					if (bt != null)
						b.CopyPiecesTo(bt);
				}
			}

			foreach (var op in mTech.Ops)
				op.Hint = null;

			var sLast = mTech.Setups.FirstOrDefault();

			// ..Update the bend states wrt. tools assigned to them, so that IsBendOK can use the information
			if ((Debug.GetInt(EDbg.ToolWub) == 0))
			{
				foreach (var op in mTech.Ops)
				{
					if (!op.IsSkipped)
					{
						// Ops still without a setup fall back to the first setup. If TrySetup
						// rejects it, the setup is assigned anyway so that state checks can report
						// the errors.
						if (op.Setup == null && sLast != null)
							if (!op.TrySetup(sLast))
								op.Setup = sLast;
					}
				}
			}

			if (!keepSetups)
			{
				// Setups are removed again from ops that fit neither die nor punch span but have
				// no crash.
				foreach (var op in mTech.Ops)
					if (op.ErrDieSpan && op.ErrPunchSpan && !op.ErrPunchCrash && !op.ErrDieCrash)
						op.DoAssignSetup(null);
			}
		}

		private bool PickY0ShadowBasedBend(int nPos)
		{
			var sequence = new List<BendOp>();
			var result = mTech.Ops.ToList();
			// Each earlier op from nPos down to 0 is tried at position nPos, keeping the rest in
			// order, until a valid sequence with no Y0 shadow crash is found. A failed try leaves
			// the last valid sequence set.
			for (int nSrc = nPos; nSrc >= 0; nSrc--)
			{
				sequence.Clear();
				for (int i = 0; i <= nPos; i++)			// ..first half
					if (i != nSrc)
						sequence.Add(result[i]);
				sequence.Add(result[nSrc]);				// ..has to be between first and second half
				for (int i = nPos + 1; i < mTech.Ops.Count; i++)		// ..second half
					sequence.Add(result[i]);

				if (sequence.IsValidOrder())
				{
					Debug.Assert(sequence[nPos] == mTech.Ops[nSrc]);
					mTech.SetSequence(sequence);
					if (!IsY0ShadowCrashing(mTech.Ops[nPos]))
						return true;
				}
			}

			return false;
		}

		private void PrepareForTooling(BendSetup[] auxSetups)
		{
			mTech.IsAutotooling = true;
			mMinToolPenalty = mTech.LoadToolPenalties();

			if (mFlags.Has(EDoFlags.NoGAPAdjust))
				mTech.Owner.Flags |= Part.EFlags.GAPNoAdjust;

			mKeepSetups = mFlags.Has(EDoFlags.KeepSetups) || mFlags.Has(EDoFlags.Incremental);
			mIncremental = mFlags.Has(EDoFlags.Incremental);

			if (mFlags.Has(EDoFlags.IgnoreOverbendCrash))
				mCostOverbend = 0;

			if (mFlags.Has(EDoFlags.IgnoreToolHints))
				mTech.Settings.IgnoreBToolHints = true;

			if (mIncremental)
				mFlags |= EDoFlags.KeepSetups | EDoFlags.KeepSequence;

			// Without KeepSetups all setups are cleared. With it, the existing setups are kept as
			// aux setups, unless auxSetups is supplied, which replaces them and clears the ops
			// anyway.
			if (!mKeepSetups)
				Ops.ForEach(a => a.Setup = null);
			else
				mAuxSetups = Ops.Select(a => a.Setup).NonNull().ToHashSet();

			if (auxSetups != null)
			{
				mAuxSetups = auxSetups.ToHashSet();
				Ops.ForEach(a => a.Setup = null);
			}

			if (!mFlags.Has(EDoFlags.KeepSequence))
			{
				BendOp op;
				do
				{
					// Removes unlocked, non-hem prebends one at a time until none are left. The
					// search starts again after each removal because RemovePreBend changes Ops.
					op = Ops.FirstOrDefault(a => a.IsPrebend && !a.IsHemPrebend && !a.IsPrebendLocked);
					if (op != null)
						op = mTech.RemovePreBend(op);
				}
				while (op != null);
			}

			if (!mFlags.Has(EDoFlags.Incremental))
				Ops.Where(a => a.IsTippingBack).ForEach(a => a.DoFlip(false));

			// ..Inventory management section
			string dieName = "";
			foreach (var op in Ops)
			{
				if (op.Kind == EBendKind.AirBend)
				{
					var odieName = op.SuggestedDie;
					if (odieName != null && !odieName.ContainsIC("EVZ"))
					{
						// Dies containing "EVZ" are ignored; any two different suggested air-bend
						// dies set mVaryingDies.
						if (dieName == "")
							dieName = odieName;
						if (dieName != odieName)
						{
							mVaryingDies = true;
							break;
						}
					}
				}
			}

			if (mTech.Settings.IgnoreBToolHints)
				mVaryingDies = false;

			mAnyHem = Ops.Any(a => !a.IsSkipped && a.IsHem);
			mAnyZBend = Ops.Any(a => !a.IsSkipped && a.IsZBend);
		}

		private void SetupBasicSequence()
		{
			if (KeepSequence)
				return;

			var okay = KeepSequenceFromMemo();
			int nMessage = 0;

			// ..If the user has arranged bending sequence via UI, follow it.
			if (okay == null && mTech.Owner.FoldTech == null)
			{
				okay = MakeUserDefinedSequence();
				// Message 371 is only printed for a sequence defined by the user.
				nMessage = 371;
			}

			if (okay == null)
			{
				// ..Make sure the sequence is valid and dead-reckoning is set.
				okay = DeadReckoning().ToList();

				if (!KeepSequence)
				{
					if (mRobotic)
						okay = ShuffleZBendsEarly(ShuffleZLikeBendsEarly(okay)).ToList();
					else
						okay = ShuffleZBendsEarly(ShuffleHemsEarly(ShuffleZLikeBendsEarly(okay))).ToList();
				}
				mTech.SetSequence(okay);

				// ..If we have tool penalties, try if that can buy us this sequence. Particularly important for two skips before bends & similar.
				if (!KeepSequence)
					DoY0ShadowSequence();
			}
			else
			{
				mTech.SetSequence(okay);

				if (!mFlags.Has(EDoFlags.Quiet) && nMessage != 0)
					FX.Out(EOut.Warning, nMessage);

				// ..After being set once, this will keep it set forever to true - most stuff in EDoFlags are like this. "Preventing sequence changes from outside" is what this does.
				mFlags |= EDoFlags.KeepSequence;
			}
			
			// ..Debug switch: freeze the sequence.
			if (Debug.GetBool(EDbg.NoReckoning))
				mFlags |= EDoFlags.KeepSequence;
		}
		#endregion
	}

	#endregion
}
