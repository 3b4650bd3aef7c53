/*
 * Places automatic bend-control (ACB) sensors and fills the bend sequence for a tooler that shares
 * mTech, Ops, mKeepSetups and the cost fields across calls. SetupACB chooses the order in which
 * the disk and laser methods run. TryDiskACB picks punch mounts, puts sensors in them through
 * ApplyACBSensor, aligns narrow parts through AlignNarrowPartInWideMount, and then removes sensors
 * from mounts whose ops still report hole or crash errors. DoToolerCore fills sequence slots from
 * the back: Process turns each try into EPenalty flags, and GetCost turns those flags into an
 * integer cost. The remaining methods adjust the finished setups for ears, hems, tandem machines,
 * manual gauges and laser sensors.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
	public partial class BendTooler
	{
		/// <summary>
		/// Returns true only if the mount gets sensor pieces and at least one op in ops then has
		/// neither ACBFlange nor ACBOffRange set. On failure the old pieces are restored and
		/// SensorPair is cleared.
		/// </summary>
		private bool ApplyACBSensor(BendMount pm, List<BendOp> ops)
		{
			var count = pm.MaxSensorCount;
			// Counts down from MaxSensorCount and stops at the first count that has a sensor pair.
			// For example, if the maximum is 3 and only 2 yields pairs, count ends at 2. It
			// reaches 0 when no count yields a pair.
			for (; count > 0; count--)
			{
				var pair = pm.GetPossibleSensorPairs(true, count);
				if (!pair.IsBlank())
				{
					break;
				}
			}

			if (count == 0)
			{
				return false;
			}

			List<BTool.Piece> oldPieces = pm.Pieces.ToList();
			// The pieces for other affected mounts come back through the out parameter and are
			// written to those mounts only on success.
			var resensored = pm.Resensored(count, out var otherMountPieces, null, false);
			if (resensored == null)
			{
				return false;
			}

			pm.Pieces = resensored;
			pm.SensorPair = pm.GetPossibleSensorPairs(true, count)[0];
			// Every op in this mount's setup recomputes its ACB mode once, after the new pieces
			// are set. The gauging shifts tried below do not recompute it.
			List<BendOp> setupOps = mTech.Ops.Where(delegate(BendOp a)
			{
				return a.Setup == pm.Setup;
			}).ToList();
			// ReSharper disable once ConvertClosureToMethodGroup
			setupOps.ForEach(delegate(BendOp a) { a.ComputeACBMode(); });
			// Offsets are tried in the order 0, -1, +1, -2, +2 and so on up to ±9. Nonzero offsets
			// are tried only for a single sensor when no other mount was changed; otherwise only
			// offset 0 is checked.
			for (var i = 0; i < 10; i++)
			{
				if ((count != 1 || otherMountPieces.Count > 0) && i > 0)
				{
					continue;
				}

				for (var sign = -1; sign <= 1; sign += 2)
				{
					if (i == 0 && sign == 1)
					{
						continue;
					}

					var offset = i * sign;
					if (offset != 0)
					{
						// Each shift starts again from the resensored list, so shifts do not add
						// up.
						var shifted = resensored.ToList();
						var idx = shifted.IndexOf((BTool.Piece a) => a.Kind == BTool.EPiece.Gauging);
						var move = idx + offset;
						// The gauging piece may not land on the first or last position. For
						// example, with 6 pieces and the gauging piece at index 2, offset -2 gives
						// 0 and is skipped, and offset +4 gives 6 and is skipped too.
						if (move < 1 || move >= shifted.Count - 1)
						{
							continue;
						}

						shifted.ShiftItem(idx, offset);
						pm.Pieces = shifted;
					}

					// Success requires that no op in the setup has a hole error and that at least
					// one of the given ops is neither flange-blocked nor off range.
					if (!setupOps.Any(delegate(BendOp a) { return a.ErrACBHole; }))
					{
						var anyOpInRange = false;
						foreach (var op in ops)
						{
							if ((op.RawACBState & (EBStatus.ACBFlange | EBStatus.ACBOffRange)) == 0)
							{
								anyOpInRange = true;
								break;
							}
						}

						if (anyOpInRange)
						{
							foreach (var kvp in otherMountPieces)
							{
								kvp.Key.Pieces = kvp.Value;
							}

							return true;
						}
					}
				}
			}

			pm.Pieces = oldPieces;
			pm.SensorPair = null;
			return false;
		}

		/// <summary>
		/// Does nothing while existing setups are being kept. With the NoACB flag, it turns off the
		/// system on every op that has ACB settings. Otherwise both systems are tried, with the
		/// preferred one first.
		/// </summary>
		private void SetupACB()
		{
			if (mKeepSetups)
			{
				return;
			}

			if (EnumExtensions.Has(mFlags, EDoFlags.NoACB))
			{
				foreach (var op in mTech.Ops)
				{
					if (op.ACB != null)
					{
						op.ACB.System = EACBSystem.None;
					}
				}
			}
			else if (mTech.PreferLaserACB)
			{
				TryLaserACB();
				TryDiskACB();
			}
			else
			{
				TryDiskACB();
				TryLaserACB();
			}
		}

		/// <summary>
		/// One extended placer is created lazily and reused to place gauges for each op flagged
		/// BGSingle. None is created if no op has that flag.
		/// </summary>
		private void TryUsingTwoGauges()
		{
			BGPlacer bgplacer = null;
			foreach (var op in from a in mTech.Ops
				where (a.State & EBStatus.BGSingle) != 0L
				select a)
			{
				if (bgplacer == null)
				{
					bgplacer = new BGPlacer(mTech, false)
					{
						Extended = true
					};
				}

				bgplacer.AutoPlace(op, -1);
			}
		}

		/// <summary>
		/// Handles only mounts with two sensor X positions. For each op that has ACB mode Off and
		/// lies at least 25 inside both mount ends, it tries four X shifts of the mapping point. It
		/// keeps the first shift that clears every error in errorMask and switches ACB on.
		/// </summary>
		private void AlignNarrowPartInWideMount(BendMount pm, List<BendOp> ops)
		{
			if (pm.SensorXPos.Length != 2)
			{
				return;
			}

			var xspan = pm.XSpan;
			var errorMask = EBStatus.PunchCrash | EBStatus.PunchSpan | EBStatus.DieCrash | EBStatus.DieSpan | EBStatus.BGStroke | EBStatus.ACBHole;
			foreach (var op in ops)
			{
				var opSpan = op.XFullSpan.Translated(op.MappingPt.X);
				// Example: with a mount span of [0,1000] and a part span of [30,500], 30 is not
				// below 25 and 500 is not above 975, so the op is considered.
				if (!(opSpan.Min < xspan.Min + 25f) && !(opSpan.Max > xspan.Max - 25f) && op.ACBMode == EACBMode.Off)
				{
					var mappingPt = op.MappingPt;
					var offsets = new float[4];
					// The first two shifts put the part's left edge 5 inside the mount's left end,
					// or its right edge 5 inside the mount's right end. With the example above,
					// offsets[0] = 0 - 30 + 5 = -25.
					offsets[0] = xspan.Min - opSpan.Min + 5f;
					offsets[1] = xspan.Max - opSpan.Max - 5f;
					var pieces = pm.Pieces;
					var idx = pieces.IndexOf((BTool.Piece a) => a.Kind == BTool.EPiece.Gauging);
					// Distance from the mount's left end to the centre of the first gauging piece.
					// For example, pieces of 100 and 50 (gauging) give 100 + 25 = 125.
					var gaugeOffset = pieces.Take(idx).Sum((BTool.Piece a) => a.Length) + pieces[idx].Length / 2f;
					var longestSpan = op.UnmergedXSpans.MaxBy((DRange a) => a.Length).Translated(op.MappingPt.X);
					offsets[2] = xspan.Min + gaugeOffset - longestSpan.Mid;
					idx = pieces.LastIndexOf((BTool.Piece a) => a.Kind == BTool.EPiece.Gauging);
					gaugeOffset = pieces.Skip(idx + 1).Sum((BTool.Piece a) => a.Length) + pieces[idx].Length / 2f;
					offsets[3] = xspan.Max - gaugeOffset - longestSpan.Mid;
					// For mounts whose centre lies left of -5, the right-hand options are tried
					// before the left-hand ones.
					if (xspan.Mid < -5f)
					{
						BA.Swap(ref offsets[0], ref offsets[1]);
						BA.Swap(ref offsets[2], ref offsets[3]);
					}

					var improved = false;
					for (var i = 0; i < 4; i++)
					{
						// Each try moves from the saved mapping point, so shifts do not add up.
						op.MappingPt = mappingPt.Move(offsets[i], 0.0, 0.0);
						if ((op.State & errorMask) == 0L && op.ACBMode != EACBMode.Off)
						{
							improved = true;
							break;
						}
					}

					// A result in Learned mode is not kept. The mapping point goes back to its
					// saved value, as it does when no shift helped.
					if (!improved || op.ACBMode == EACBMode.Learned)
					{
						op.MappingPt = mappingPt;
					}
				}
			}
		}

		private void TryDiskACB()
		{
			var sensoredMounts = new List<BendMount>();
			var op_MappingPt = new Dictionary<BendOp, double>();
			foreach (var op in Ops)
			{
				op_MappingPt[op] = op.MappingPt.X;
			}

			using (var enumerator = mTech.Setups.SelectMany(delegate(BendSetup a) { return a.Mounts; }).GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					var pm = enumerator.Current;
					// A mount qualifies when it holds a punch, is at least 84.99 long, has at
					// least one single-sensor pair, and its pieces other than ears total at least
					// 25.
					if (pm.Tool is BPunch &&
					    !(pm.Length < 84.99) &&
					    pm.GetPossibleSensorPairs(true, 1).Length != 0 &&
					    !((from a in pm.Pieces
						 where a.Kind != BTool.EPiece.LeftEar && a.Kind != BTool.EPiece.RightEar
						 select a).Sum(delegate(BTool.Piece a) { return a.Length; }) < 25f))
					{
						var overlappingOps = new List<BendOp>();
						foreach (var op2 in mTech.Ops)
						{
							if (op2.Setup == pm.Setup && op2.CanUseACB)
							{
								// Ops already on the laser system are left out. An op counts if
								// any of its X spans, moved to its mapping X, overlaps the mount.
								if ((op2.ACB == null || op2.ACB.System != EACBSystem.Laser) &&
								    (from a in op2.XSpans select a.Translated(op2.MappingPt.X)).Any(delegate(DRange s) { return s.Overlaps(pm.XSpan); }))
								{
									overlappingOps.Add(op2);
								}
							}
						}

						if (overlappingOps.Count != 0 && ApplyACBSensor(pm, overlappingOps))
						{
							// Mounts with PValdano valency are still aligned but are not passed to
							// AdjustLockedMount at the end.
							if (pm.Tool.TopValency != EBValency.PValdano)
							{
								sensoredMounts.Add(pm);
							}

							AlignNarrowPartInWideMount(pm, overlappingOps);
						}
					}
				}
			}

			var source = from a in Ops
				where a.ErrACBCrash || a.ErrACBHole
				select a;
			foreach (var op3 in source)
			{
				foreach (var pm2 in op3.PunchMounts.Concat(op3.DieMounts))
				{
					if (pm2.Pieces.Any(delegate(BTool.Piece a) { return a.Kind == BTool.EPiece.Gauging; }))
					{
						// Rebuilds the mount without sensor pieces. It keeps the same tool and
						// setup, rounds the length to the nearest integer (849.6 becomes 850) and
						// copies the ears.
						var mountFor = BendMount.Compose(pm2.Tool, pm2.Setup, pm2, (int)(pm2.Length + 0.5), EMountFlags.CopyEars);
						if (mountFor != null)
						{
							pm2.Pieces = mountFor.Pieces;
							pm2.SensorPair = null;
						}
					}
				}
			}

			source.ForEach(delegate(BendOp a) { a.Dirty(EBStatus.ACBHole | EBStatus.ACBCrash); });
			foreach (var pm3 in sensoredMounts)
			{
				pm3.Setup.AdjustLockedMount(pm3);
			}
		}

		private void TryLaserACB()
		{
			// Only when the laser system is usable does every op recompute its ACB mode.
			if (!mTech.CanUseLaserACB(false))
			{
				return;
			}

			// ReSharper disable once ConvertClosureToMethodGroup
			mTech.Ops.ForEach(delegate(BendOp a) { a.ComputeACBMode(); });
		}

		/// <summary>
		/// For each slot from the last one down, each op at or before that slot is moved into it.
		/// The first try with zero cost is accepted, and any try is accepted when KeepSequence is
		/// set; otherwise the lowest cost wins. If tool-related cost remains, a prebend may be
		/// added, after which the scan starts again from the end.
		/// </summary>
		private void DoToolerCore()
		{
			var ops = Ops.ToList();
			// A nonzero debug limit processes only the last maxOps slots. For example, 10 ops with
			// a limit of 3 process slots 9, 8 and 7.
			var maxOps = Debug.GetInt(EDbg.ToolerMaxOps);
			for (var slot = Ops.Count - 1; slot >= 0; slot--)
			{
				if (maxOps != 0 && slot < Ops.Count - maxOps)
				{
					continue;
				}

				var code = ECode.Failed;
				var bestCost = int.MaxValue;
				var bestPenalty = EPenalty.Priority1;
				BendOp bestOp = null;
				// Fills the sequence from the back. Each op at or before the slot is tried in that
				// slot, and orders that are not valid are skipped.
				for (var candidateSlot = slot; candidateSlot >= 0; candidateSlot--)
				{
					var candidate = Ops[candidateSlot];
					if (slot != candidateSlot)
					{
						var reordered = Ops.ToList();
						reordered.RemoveAt(candidateSlot);
						reordered.Insert(slot, candidate);
						if (!BendExtensions.IsValidOrder(reordered, candidateSlot, slot))
						{
							continue;
						}

						mTech.SetSequence(reordered);
					}

					// bestCost is passed as the budget, so Process can return Fail early when a
					// new setup would cost at least as much as the best so far.
					var penalty = Process(candidate, bestCost);
					// Punch or die errors are ignored for the last slot.
					if (slot == Ops.Count - 1 && (penalty & EPenalty.PunchDieError) != 0)
					{
						penalty &= ~EPenalty.PunchDieError;
					}

					var cost = GetCost(penalty);
					if (cost == 0 || KeepSequence)
					{
						code = ECode.Good;
						// When a hem that was the best op is replaced, its prebend's setup is
						// cleared.
						if (bestOp?.Prebend != null && bestOp.IsHem)
						{
							bestOp.Prebend.Setup = null;
						}

						bestPenalty = penalty;
						bestOp = candidate;
						break;
					}

					if (cost < bestCost)
					{
						if (bestOp?.Prebend != null && bestOp.IsHem)
						{
							bestOp.Prebend.Setup = null;
						}

						bestCost = cost;
						bestPenalty = penalty;
						bestOp = candidate;
					}

					// After each try that is not accepted, the candidate's setup is cleared and
					// the saved order is restored, so the next candidate starts from the same
					// sequence. The retry hint records whether collisions should be tolerated
					// later.
					candidate.Hint.CollisionOKDuringRetry = !candidate.IsWellTooled || candidate.ErrRamCrash || candidate.ErrBedCrash;
					candidate.Setup = null;
					mTech.SetSequence(ops);
					// A prebend is considered only while the best cost so far includes a
					// tool-related part.
					if (GetCost(bestPenalty & EPenalty.ToolRelated) <= 0)
					{
						continue;
					}

					// A prebend slot is slot 1, or any slot whose op two places earlier is a leaf
					// hem.
					var prebendSlot = slot == 1;
					if (slot >= 2 && Ops[slot - 2].IsLeafHem)
					{
						prebendSlot = true;
					}

					if (!prebendSlot)
					{
						continue;
					}

					var op = Ops[slot - 1];
					var op2 = Ops[slot];
					if (op.SequenceSign.Contains('.') || !op2.MakesZBendWith(op, 100.0, 1.3, false))
					{
						continue;
					}

					// The op with the lower TwigLeaf gets the prebend. When that is the later op,
					// the two ops are swapped first.
					if (op2.TwigLeaf < op.TwigLeaf)
					{
						ops.ShiftItem(slot, -1);
						mTech.SetSequence(ops);
						mTech.AddPreBend(op2);
					}
					else
					{
						mTech.AddPreBend(op);
					}

					code = ECode.AddedPrebend;
					break;
				}

				ops = Ops.ToList();
				if (code == ECode.AddedPrebend)
				{
					// Set to Ops.Count so that the decrement restarts the scan at the last slot of
					// the longer sequence.
					slot = Ops.Count;
				}

				if (code == ECode.Failed)
				{
					// With no acceptable candidate, the best op is placed in the slot and
					// processed again. It is processed as a retry when its serious cost is not
					// zero.
					if (bestOp != null)
					{
						var reordered = Ops.ToList();
						reordered.Remove(bestOp);
						reordered.Insert(slot, bestOp);
						mTech.SetSequence(reordered);
						var seriousCost = GetCost(bestPenalty & EPenalty.Serious);
						if (seriousCost != 0)
						{
							Process(bestOp, int.MaxValue, true);
						}
						else
						{
							Process(bestOp, int.MaxValue);
						}

						ops = reordered;
					}
				}

				if (bestOp == null)
				{
					bestOp = Ops[slot];
				}

				// Remembers the punch set of a placement that has no tool-related penalty, for use
				// in later setups.
				if ((bestPenalty & EPenalty.ToolRelated) == 0 && bestOp.Hint.PunchSetUsed != null)
				{
					mPreferedPunch = bestOp.Hint.PunchSetUsed;
				}
			}
		}

		/// <summary>
		/// Builds the penalty flags for one op. The low three bits hold the tool penalty relative
		/// to mMinToolPenalty. Pre-bent ops return Fail, and bends that are too long or too acute
		/// return only Priority1.
		/// </summary>
		private EPenalty Process(BendOp op, int maxPenalty, bool retrying = false)
		{
			if (op.IsPreBent)
			{
				return EPenalty.Fail;
			}

			if (op.ErrBendTooLong || op.ErrBendTooAcute)
			{
				return EPenalty.Priority1;
			}

			if (op.IsHem)
			{
				// A hem's prebend is processed first, without a budget.
				Process(op.Prebend, int.MaxValue, retrying);
			}

			var penalty = EPenalty.Priority1;
			var toolPenalty = mMinToolPenalty;
			if (!mIncremental && op.IsTippingBack)
			{
				op.DoFlip(false);
			}

			if (!op.IsWellTooled)
			{
				if (mKeepSetups && op.Setup != null)
				{
					op.TrySetup(null, -1, false, false);
				}
				else
				{
					op.Hint.PunchSetUsed = null;
					if (mIncremental)
					{
						op.Setup = null;
					}

					// A new setup is made only when no existing setup fits the op.
					if (!CanUseAnyExistingSetup(op, retrying && op.Hint.CollisionOKDuringRetry))
					{
						if (!op.IsHem || !mRobotic)
						{
							penalty |= EPenalty.MadeNewSetup;
						}

						// Gives up when the caller's budget is not above the cost of a new setup.
						if (maxPenalty <= mCostNewSetup)
						{
							return EPenalty.Fail;
						}

						// Stops keeping setups when there are no auxiliary setups and no op has a
						// setup.
						if (mKeepSetups)
						{
							if (mAuxSetups is null || mAuxSetups.Count == 0)
							{
								if (Ops.All(delegate(BendOp a) { return a.Setup == null; }))
								{
									mKeepSetups = false;
								}
							}
						}

						if (AssignPunchAndDie(op))
						{
							// The tools count as clear if neither one collided, or if they
							// collided but no crash error is left.
							var toolsClear = !op.Hint.PunchCollided && !op.Hint.DieCollided;
							if (!toolsClear && !op.ErrPunchCrash && !op.ErrDieCrash)
							{
								toolsClear = true;
							}

							if (op.SuggestedPunch != null && op.PunchMounts.Length != 0)
							{
								BTool tool = op.PunchMounts[0].Tool;
								if (!tool.NameMatch(op.SuggestedPunch))
								{
									penalty |= EPenalty.IgnoredToolHint;
								}
							}

							if (toolsClear)
							{
								// ReSharper disable once ConvertClosureToMethodGroup
								toolPenalty = op.Setup.Mounts.MaxOrDefault(delegate(BendMount a) { return a.Tool.NPenalty; });
								if (TrySwitchingToThisSetup(op.Setup))
								{
									penalty &= ~(EPenalty.Priority6 | EPenalty.MadeNewSetup);
								}
							}
						}
						else
						{
							// When assignment fails, an identical setup already used by another op
							// is reused instead of the op's own setup.
							HashSet<BendSetup> hashSet = (from a in Ops select a.Setup).Where(delegate(BendSetup s) { return s != null && s != op.Setup; }).ToHashSet();
							foreach (var bendSetup in hashSet)
							{
								if (bendSetup.IdenticalTo(op.Setup))
								{
									op.Setup = bendSetup;
									break;
								}
							}
						}
					}
				}
			}

			if (op.DieMounts.Length != 0 && !op.IsBGWellPlaced)
			{
				SetupBG(op, true, false);
			}

			// A punch set taller than 350 raises the tool penalty to at least 3.
			if (op.Hint.PunchSetUsed != null && op.Hint.PunchSetUsed.TotalHeight > 350f)
			{
				toolPenalty = Math.Max(toolPenalty, 3);
			}

			if (!op.IsBGWellPlaced)
			{
				penalty |= EPenalty.BGError;
			}

			if (op.ErrBedCrash || op.ErrRamCrash || op.ErrFloorCrash)
			{
				penalty |= EPenalty.BedRamError;
			}

			if (!op.IsWellTooled)
			{
				penalty |= EPenalty.PunchDieError;
			}

			if (op.ErrOverbendCrash)
			{
				penalty |= EPenalty.OverbendCrash;
			}

			if (op.ErrSelfCrash)
			{
				penalty |= EPenalty.SelfCrash;
			}

			if (op.WarnUnstableBG)
			{
				penalty |= EPenalty.UnstableBG;
			}

			if (op.ErrUnstableBG)
			{
				penalty |= EPenalty.VeryUnstableBG;
			}

			if (!op.Hint.BumpSequence && op.WarnTippingBack)
			{
				penalty |= EPenalty.TippingBack;
			}

			// Part flip and rotate penalties apply only to bends that are not Z-bends.
			if (!op.IsZBend)
			{
				var eHandlingFlip = op.PartFlip;
				switch (eHandlingFlip)
				{
					case EHandlingFlip.TiltAndSlideRight:
					case EHandlingFlip.TiltAndSlideLeft:
					case EHandlingFlip.TiltRight:
						penalty |= EPenalty.PartRotate;
						break;
					case EHandlingFlip.Flip:
						penalty |= EPenalty.PartFlip;
						break;
				}
			}

			// The tool penalty is relative to the minimum and fits the low three bits. For
			// example, toolPenalty 5 with a minimum of 2 gives 3.
			penalty |= (EPenalty)Math.Clamp(toolPenalty - mMinToolPenalty, 0, 7);
			return penalty;
		}

		/// <summary>
		/// Combines costs with bitwise OR. If any hard error (gauge, bed or ram, punch or die,
		/// fail, self crash) is set, the cost is returned before soft costs are added. For example,
		/// BGError together with MadeNewSetup yields mCostBGErr alone.
		/// </summary>
		private int GetCost(EPenalty penalty)
		{
			var cost = 0;
			if ((penalty & EPenalty.BGError) != 0)
			{
				cost |= mCostBGErr;
			}

			if ((penalty & EPenalty.BedRamError) != 0)
			{
				cost |= mCostBedRamErr;
			}

			if ((penalty & EPenalty.PunchDieError) != 0)
			{
				cost |= mCostPunchDieErr;
			}

			if ((penalty & EPenalty.Fail) != 0)
			{
				cost |= mCostFail;
			}

			if ((penalty & EPenalty.SelfCrash) != 0)
			{
				cost |= mCostSelfCrash;
			}

			if (cost > 0)
			{
				return cost;
			}

			if ((penalty & EPenalty.VeryUnstableBG) != 0)
			{
				cost |= mCostBGStable;
			}

			if ((penalty & EPenalty.IgnoredToolHint) != 0)
			{
				cost |= mCostIgnoreToolHint;
			}

			if ((penalty & EPenalty.MadeNewSetup) != 0)
			{
				cost |= mCostNewSetup;
			}

			// The relative tool penalty from the low three bits is multiplied by mCostToolPenalty.
			cost |= mCostToolPenalty * ((int)penalty & 7);
			if ((penalty & EPenalty.OverbendCrash) != 0)
			{
				cost |= mCostOverbend;
			}

			if ((penalty & EPenalty.TippingBack) != 0)
			{
				cost |= mCostTipBack;
			}

			if ((penalty & EPenalty.PartFlip) != 0)
			{
				cost |= mCostPartFlip;
			}

			if ((penalty & EPenalty.PartRotate) != 0)
			{
				cost |= mCostPartRotate;
			}

			return cost;
		}

		/// <summary>
		/// For ops with a punch crash and a single punch mount without ears, the mount is rebuilt
		/// with both ears forced. The new pieces are kept only if the crash clears.
		/// </summary>
		private void AddEarsToPunches()
		{
			foreach (var bendOp in Ops)
			{
				if (bendOp.ErrPunchCrash && bendOp.PunchMounts.Length == 1)
				{
					var pm = bendOp.PunchMounts[0];
					if (!pm.HasLeftEar && !pm.HasRightEar)
					{
						BendMount bendMount = BendMount.Compose(pm.Tool, pm.Setup, pm,
							(int)(pm.Length + 0.5), EMountFlags.ForceLeftEar | EMountFlags.ForceRightEar);
						if (bendMount != null)
						{
							var oldPieces = pm.Pieces.ToList();
							pm.Pieces = bendMount.Pieces;
							if (bendOp.ErrPunchCrash)
							{
								pm.Pieces = oldPieces;
							}
						}
					}
				}
			}
		}

		private void FixHemCrashes()
		{
			// Flipped hem punches that overlap a hem block in the same setup are unflipped.
			foreach (var pm in mTech.Setups.SelectMany((BendSetup a) => a.Mounts))
			{
				if (!pm.IsFlipped || !pm.Tool.IsHemPunch || !pm.Setup.Mounts.Any(a => a.Tool.IsHemBlock && a.XSpan.Overlaps(pm.XSpan)))
					continue;
				pm.IsFlipped = false;
			}
			foreach (var op in Ops.Where(a => a.IsHem))
			{
				if (op.ErrPunchCrash)
				{
					// If the crash persists after the first DoFlip, DoFlip is called a second
					// time.
					op.DoFlip(false);
					if (op.ErrPunchCrash)
					{
						op.DoFlip(false);
					}
				}
			}

			foreach (var op2 in Ops.Where(a => a.IsHemPrebend))
			{
				if (op2.ErrFrameCrash || op2.ErrRamCrash)
				{
					var prebendAngle = op2.PrebendAngle;
					// A crashing prebend below 36 degrees is raised to 40 degrees. The old angle
					// is restored if the crash remains.
					if (prebendAngle < IntExtensions.D2R(36))
					{
						op2.PrebendAngle = IntExtensions.D2R(40);
					}

					if (op2.ErrFrameCrash || op2.ErrRamCrash)
					{
						op2.PrebendAngle = prebendAngle;
					}
				}
			}
		}

		private void AdjustForBGXManual()
		{
			if (!mTech.BMachine.BGXManual)
			{
				return;
			}

			// Runs only on machines whose gauge X is manual.
			new BGPlacer2X(mTech).DoPlace();
		}

		/// <summary>
		/// An op whose full span is at most a quarter of the table is moved so that its left edge
		/// meets the left end of its first punch mount, if that mount is at least a quarter long.
		/// For example, a 4000 table gives a limit of 1000. The move is undone if the penalty
		/// status gets worse.
		/// </summary>
		private void AdjustForTandem()
		{
			if (mTech.BMachine.IsTandem == false)
				return;
			var tableLength = mTech.BMachine.TableLength;
			foreach (var op in mTech.Ops)
			{
				var length = op.XFullSpan.Length;
				if (length <= tableLength / 4.0)
				{
					if (op.PunchMounts.Length != 0)
					{
						var xspan = op.PunchMounts[0].XSpan;
						if (!(xspan.Length < tableLength / 4.0))
						{
							var penaltyPunchDieBGStatus = op.PenaltyPunchDieBGStatus;
							var oldMappingX = op.MappingPt.X;
							op.SetMappingX(xspan.Min - op.XFullSpan.Min);
							if (op.PenaltyPunchDieBGStatus > penaltyPunchDieBGStatus)
							{
								op.SetMappingX(oldMappingX);
							}

							op.Dirty(EBDirty.LaserACBReset);
						}
					}
				}
			}
			// ReSharper disable once ConvertClosureToMethodGroup
			mTech.Setups.ForEach(delegate(BendSetup a) { a.AdjustForTandem(); });
			// After the setups adjust, gauges are positioned again for every op, and each gauge
			// position is set again with NaN as its second value.
			BGPlacer bgplacer = new BGPlacer(mTech, false);
			BackGaugeDef[] gauges = mTech.BMachine.Gauges;
			foreach (var op2 in mTech.Ops)
			{
				op2.DoPositionGauges(bgplacer);
				foreach (var bgpos in op2.Gauges)
				{
					bgpos.Set(bgpos.Vec, double.NaN, true);
				}
			}
		}

		private void ACBLaserSetModes()
		{
			// ReSharper disable once NotAccessedVariable
			mTech.Ops.ForEach(delegate(BendOp a) { var acbsystem = a.ACBSystem; });
			// The last op with an active laser gets the removal strategy Park, or Keep if it has a
			// laser crash. Machines with LCB variants use SetPrepStratAndParkLCB instead.
			var bendOp = mTech.Ops.LastOrDefault((BendOp op) => op.ACBSystem == EACBSystem.Laser && op.ACB.IsLaserActive);
			if (bendOp == null)
			{
				return;
			}

			if (mTech.BMachine.HasLCBVariants)
			{
				SetPrepStratAndParkLCB(bendOp);
				return;
			}

			bendOp.ACB.RmvStrategy = ACBSettings.ERmvStrategy.Park;
			if (bendOp.ErrACBLaserCrash)
			{
				bendOp.ACB.RmvStrategy = ACBSettings.ERmvStrategy.Keep;
			}
		}

		/// <summary>
		/// For active laser ops with a trace length error or warning, each gauge's Y pullback is
		/// raised to at least 100. The old pullbacks are restored if the flag remains.
		/// </summary>
		private void ACBLaserRetractGauges()
		{
			var source = from a in mTech.Ops
				where !a.IsSkipped
				select a;
			foreach (var t in source)
			{
				var t2 = t;
				if (t2.ACBSystem == EACBSystem.Laser)
				{
					if (!t2.ACB.IsLaserActive)
					{
						continue;
					}

					if (!t2.ErrACBTraceLength && !t2.WarnACBTraceLength)
					{
						continue;
					}

					var pullbacks = t2.Gauges.Select((BGPos a) => a.Pullback).ToList();
					SetPullbacks(pullbacks.Select((Vector3f a) => new Vector3f((double)a.X, (double)Math.Max(a.Y, 100f), (double)a.Z)).ToList(), ref t2);
					if (t2.ErrACBTraceLength || t2.WarnACBTraceLength)
					{
						SetPullbacks(pullbacks, ref t2);
					}
				}
			}

			// Sets each gauge's pullback from the list, in gauge order.
			static void SetPullbacks(List<Vector3f> pulls, ref BendOp op)
			{
				// pulls must not hold more entries than the op has gauges, because index i selects
				// both.
				for (int i = 0; i < pulls.Count; i++)
					op.Gauges[i].SetPullback(pulls[i]);
			}
		}

		/// <summary>
		/// Skips tandem machines. For each active laser op with a trace penalty, sensor positions
		/// are shifted sideways to lower that penalty.
		/// </summary>
		private void ACBLaserLateralShift()
		{
			if (mTech.BMachine.IsTandem)
			{
				return;
			}

			foreach (var op in from a in mTech.Ops
				where !a.IsSkipped
				select a)
			{
				var acb = op.ACB;
				void TryAdjusting(int idx, int[] adjusts)
				{
					// The phase equals idx. For example, idx 2 gives phase 2.
					var phase = (ELCBPhase)(1 + (idx - 1));
					var tracePenalty = acb.GetTracePenalty(idx);
					var frontRange = op.XFullSpan.InflatedL(-24.0);
					if (tracePenalty <= 0)
					{
						return;
					}

					double bestAdjust = double.NaN;
					// Front and rear positions are taken relative to the mapping X. Each
					// adjustment moves both together, and only when the front stays inside the
					// full span narrowed by 24.
					var frontPos = acb.GetPosition(phase, ELCBWhich.Front) - op.MappingPt.X;
					var rearPos = acb.GetPosition(phase, ELCBWhich.Rear2) - op.MappingPt.X;
					foreach (var adjust in adjusts)
					{
						if (!frontRange.Contains(frontPos + adjust))
						{
							continue;
						}

						acb.SetPosition(phase, ELCBWhich.Both, frontPos + adjust, LCBPos.ECoord.Relative);
						var tracePenalty2 = acb.GetTracePenalty(idx);
						if (tracePenalty2 < tracePenalty)
						{
							tracePenalty = tracePenalty2;
							bestAdjust = adjust;
						}
					}

					// When no adjustment lowered the penalty, front and rear are restored
					// separately to their original relative positions.
					if (bestAdjust.IsNaN())
					{
						acb.SetPosition(phase, ELCBWhich.Front, frontPos, LCBPos.ECoord.Relative);
						acb.SetPosition(phase, ELCBWhich.Rear, rearPos, LCBPos.ECoord.Relative);
						return;
					}

					acb.SetPosition(phase, ELCBWhich.Both, frontPos + bestAdjust, LCBPos.ECoord.Relative);
				}

				if (op.ACBSystem != EACBSystem.Laser || !acb.IsLaserActive || acb.GetTracePenalty(-1) == 0)
				{
					continue;
				}

				// With two or more measurements, the first is tried with mostly positive shifts
				// and the last with mostly negative ones. An odd count also adjusts measurement 1
				// when there is one, or 2 otherwise. For example, 3 measurements adjust 1, 2 and
				// 3.
				if (acb.Measurements >= 2)
				{
					TryAdjusting(1, new[]
					{
						-50,
						50,
						100,
						150
					});
				}

				if ((acb.Measurements & 1) == 1)
				{
					TryAdjusting(acb.Measurements == 1 ? 1 : 2, new[]
					{
						-50,
						50,
						-100,
						100,
						-150,
						150
					});
				}

				if (acb.Measurements >= 2)
				{
					TryAdjusting(acb.Measurements, new[]
					{
						50,
						-50,
						-100,
						-150
					});
				}
			}
		}
	}
}
