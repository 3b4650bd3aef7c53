using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
	public partial class BendTooler
	{
		private bool ApplyACBSensor(BendMount pm, List<BendOp> ops)
		{
			// Counts down from the maximum to the largest sensor count that has a possible pair.
			// If there is none, count ends at 0.
			var count = pm.MaxSensorCount;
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

			List<BTool.Piece> list = pm.Pieces.ToList();
			var list2 = pm.Resensored(count, out var dictionary, null, false);
			if (list2 == null)
			{
				return false;
			}

			pm.Pieces = list2;
			pm.SensorPair = pm.GetPossibleSensorPairs(true, count)[0];
			List<BendOp> list3 = mTech.Ops.Where(delegate(BendOp a)
			{
				var setup = a.Setup;
				BendSetup setup2 = pm.Setup;
				return setup == setup2;
			}).ToList();
			// ReSharper disable once ConvertClosureToMethodGroup
			list3.ForEach(delegate(BendOp a) { a.ComputeACBMode(); });
			// With exactly one sensor and no other mounts changed, the gauging piece is also
			// shifted by up to nine positions. The order tried is 0, -1, +1, -2, +2 and so on. In
			// every other case only the unshifted layout (i == 0) is tested.
			for (var i = 0; i < 10; i++)
			{
				if ((count != 1 || dictionary.Count > 0) && i > 0)
				{
					continue;
				}

				for (var sign = -1; sign <= 1; sign += 2)
				{
					if (i == 0 && sign == 1)
					{
						continue;
					}

					var num = i * sign;
					if (num != 0)
					{
						var shift = list2.ToList();
						var idx = shift.IndexOf((BTool.Piece a) => a.Kind == BTool.EPiece.Gauging);
						var move = idx + num;
						// Moves that would put the gauging piece at the first or last slot are
						// skipped, so it always keeps a piece on each side.
						if (move < 1 || move >= shift.Count - 1)
						{
							continue;
						}

						shift.ShiftItem(idx, num);
						pm.Pieces = shift;
					}

					if (!list3.Any(delegate(BendOp a) { return a.ErrACBHole; }))
					{
						var flag = false;
						foreach (var op in ops)
						{
							if ((op.RawACBState & (EBStatus.ACBFlange | EBStatus.ACBOffRange)) == 0)
							{
								flag = true;
								break;
							}
						}

						// Success needs no ACB hole on this setup's ops and at least one given op
						// with neither ACBFlange nor ACBOffRange set. Only then are the resensored
						// pieces for the other mounts committed.
						if (flag)
						{
							foreach (var kvp in dictionary)
							{
								kvp.Key.Pieces = kvp.Value;
							}

							return true;
						}
					}
				}
			}

			// Nothing worked, so the pieces and sensor pair from before the attempt are restored.
			pm.Pieces = list;
			pm.SensorPair = null;
			return false;
		}

		private void SetupACB()
		{
			// Kept setups are never resensored.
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

		private void AlignNarrowPartInWideMount(BendMount pm, List<BendOp> ops)
		{
			if (pm.SensorXPos.Length != 2)
			{
				return;
			}

			var xspan = pm.XSpan;
			var num = EBStatus.PunchCrash | EBStatus.PunchSpan | EBStatus.DieCrash | EBStatus.DieSpan | EBStatus.BGStroke | EBStatus.ACBHole;
			foreach (var op in ops)
			{
				var drange = op.XFullSpan.Translated(op.MappingPt.X);
				// Only ops at least 25 from both mount ends with ACB off are moved. The four
				// candidate offsets are tried in turn and the first one that turns ACB on without
				// a crash or span error is kept.
				if (!(drange.Min < xspan.Min + 25f) && !(drange.Max > xspan.Max - 25f) && op.ACBMode == EACBMode.Off)
				{
					var mappingPt = op.MappingPt;
					var array = new float[4];
					array[0] = xspan.Min - drange.Min + 5f;
					array[1] = xspan.Max - drange.Max - 5f;
					var pieces = pm.Pieces;
					var idx = pieces.IndexOf((BTool.Piece a) => a.Kind == BTool.EPiece.Gauging);
					var num2 = pieces.Take(idx).Sum((BTool.Piece a) => a.Length) + pieces[idx].Length / 2f;
					var drange2 = op.UnmergedXSpans.MaxBy((DRange a) => a.Length).Translated(op.MappingPt.X);
					array[2] = xspan.Min + num2 - drange2.Mid;
					idx = pieces.LastIndexOf((BTool.Piece a) => a.Kind == BTool.EPiece.Gauging);
					num2 = pieces.Skip(idx + 1).Sum((BTool.Piece a) => a.Length) + pieces[idx].Length / 2f;
					array[3] = xspan.Max - num2 - drange2.Mid;
					// For a mount whose middle is left of -5, each pair of candidates is tried in
					// swapped order.
					if (xspan.Mid < -5f)
					{
						BA.Swap(ref array[0], ref array[1]);
						BA.Swap(ref array[2], ref array[3]);
					}

					var flag = false;
					for (var num3 = 0; num3 < 4; num3++)
					{
						op.MappingPt = mappingPt.Move(array[num3], 0.0, 0.0);
						if ((op.State & num) == 0L && op.ACBMode != EACBMode.Off)
						{
							flag = true;
							break;
						}
					}

					// The mapping is reset when no offset helped, or when ACB ended up learned.
					if (!flag || op.ACBMode == EACBMode.Learned)
					{
						op.MappingPt = mappingPt;
					}
				}
			}
		}

		private void TryDiskACB()
		{
			var list = new List<BendMount>();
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
					// A disk sensor needs a punch mount of at least about 85 that has a one-sensor
					// pair, and at least 25 of non-ear pieces.
					if (pm.Tool is BPunch &&
					    !(pm.Length < 84.99) &&
					    pm.GetPossibleSensorPairs(true, 1).Length != 0 &&
					    !((from a in pm.Pieces
						 where a.Kind != BTool.EPiece.LeftEar && a.Kind != BTool.EPiece.RightEar
						 select a).Sum(delegate(BTool.Piece a) { return a.Length; }) < 25f))
					{
						var list2 = new List<BendOp>();
						foreach (var op2 in mTech.Ops)
						{
							if (op2.Setup == pm.Setup && op2.CanUseACB)
							{
								if ((op2.ACB == null || op2.ACB.System != EACBSystem.Laser) &&
								    (from a in op2.XSpans select a.Translated(op2.MappingPt.X)).Any(delegate(DRange s) { return s.Overlaps(pm.XSpan); }))
								{
									list2.Add(op2);
								}
							}
						}

						if (list2.Count != 0 && ApplyACBSensor(pm, list2))
						{
							if (pm.Tool.TopValency != EBValency.PValdano)
							{
								list.Add(pm);
							}

							AlignNarrowPartInWideMount(pm, list2);
						}
					}
				}
			}

			// The query is deferred. It is evaluated here and again at the Dirty call below, after
			// the gauging mounts were recomposed.
			var source = from a in Ops
				where a.ErrACBCrash || a.ErrACBHole
				select a;
			foreach (var op3 in source)
			{
				foreach (var pm2 in op3.PunchMounts.Concat(op3.DieMounts))
				{
					if (pm2.Pieces.Any(delegate(BTool.Piece a) { return a.Kind == BTool.EPiece.Gauging; }))
					{
						// Mounts with a gauging piece on ops with an ACB crash or hole are rebuilt
						// without it. The rounding takes the length to the nearest integer.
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
			foreach (var pm3 in list)
			{
				pm3.Setup.AdjustLockedMount(pm3);
			}
		}

		private void TryLaserACB()
		{
			if (!mTech.CanUseLaserACB(false))
			{
				return;
			}

			// ReSharper disable once ConvertClosureToMethodGroup
			mTech.Ops.ForEach(delegate(BendOp a) { a.ComputeACBMode(); });
		}

		private void DoToolerCore()
		{
			var ops = Ops.ToList();
			var @int = Debug.GetInt(EDbg.ToolerMaxOps);
			for (var num = Ops.Count - 1; num >= 0; num--)
			{
				if (@int != 0 && num < Ops.Count - @int)
				{
					continue;
				}

				var code = ECode.Failed;
				var num2 = int.MaxValue;
				var eppenalty = EPenalty.Priority1;
				BendOp bendOp = null;
				// Fills the sequence from the back. Each op at or before slot num is tried in slot
				// num, and orders that are not valid are skipped.
				for (var num3 = num; num3 >= 0; num3--)
				{
					var bendOp2 = Ops[num3];
					if (num != num3)
					{
						var list = Ops.ToList();
						list.RemoveAt(num3);
						list.Insert(num, bendOp2);
						if (!BendExtensions.IsValidOrder(list, num3, num))
						{
							continue;
						}

						mTech.SetSequence(list);
					}

					var eppenalty2 = Process(bendOp2, num2);
					// Conflicts between punch and die are not counted for the last slot.
					if (num == Ops.Count - 1 && (eppenalty2 & EPenalty.PunchDieError) != 0)
					{
						eppenalty2 &= ~EPenalty.PunchDieError;
					}

					var cost = GetCost(eppenalty2);
					// A zero-cost candidate, or a sequence that must be kept, is taken at once.
					// Otherwise the cheapest candidate so far is remembered.
					if (cost == 0 || KeepSequence)
					{
						code = ECode.Good;
						if (bendOp?.Prebend != null && bendOp.IsHem)
						{
							bendOp.Prebend.Setup = null;
						}

						eppenalty = eppenalty2;
						bendOp = bendOp2;
						break;
					}

					if (cost < num2)
					{
						if (bendOp?.Prebend != null && bendOp.IsHem)
						{
							bendOp.Prebend.Setup = null;
						}

						num2 = cost;
						eppenalty = eppenalty2;
						bendOp = bendOp2;
					}

					bendOp2.Hint.CollisionOKDuringRetry = !bendOp2.IsWellTooled || bendOp2.ErrRamCrash || bendOp2.ErrBedCrash;
					bendOp2.Setup = null;
					mTech.SetSequence(ops);
					// A prebend is considered only while the best penalty found still has a
					// tool-related cost. It also requires a Z-bend with the previous op in slot 1,
					// or right after a leaf hem.
					if (GetCost(eppenalty & EPenalty.ToolRelated) <= 0)
					{
						continue;
					}

					var flag = num == 1;
					if (num >= 2 && Ops[num - 2].IsLeafHem)
					{
						flag = true;
					}

					if (!flag)
					{
						continue;
					}

					var op = Ops[num - 1];
					var op2 = Ops[num];
					if (op.SequenceSign.Contains('.') || !op2.MakesZBendWith(op, 100.0, 1.3, false))
					{
						continue;
					}

					if (op2.TwigLeaf < op.TwigLeaf)
					{
						ops.ShiftItem(num, -1);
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
					// After a prebend is added the sequence is longer. The loop decrement makes
					// the search restart from the new last slot.
					num = Ops.Count;
				}

				if (code == ECode.Failed)
				{
					if (bendOp != null)
					{
						var list2 = Ops.ToList();
						list2.Remove(bendOp);
						list2.Insert(num, bendOp);
						mTech.SetSequence(list2);
						// A best candidate with a serious penalty is processed again in retry
						// mode, where a collision may be allowed.
						var cost2 = GetCost(eppenalty & EPenalty.Serious);
						if (cost2 != 0)
						{
							Process(bendOp, int.MaxValue, true);
						}
						else
						{
							Process(bendOp, int.MaxValue);
						}

						ops = list2;
					}
				}

				if (bendOp == null)
				{
					bendOp = Ops[num];
				}

				if ((eppenalty & EPenalty.ToolRelated) == 0 && bendOp.Hint.PunchSetUsed != null)
				{
					mPreferedPunch = bendOp.Hint.PunchSetUsed;
				}
			}
		}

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
				// A hem's prebend is processed first so that its setup exists before the hem is
				// tooled.
				Process(op.Prebend, int.MaxValue, retrying);
			}

			var eppenalty = EPenalty.Priority1;
			var num = mMinToolPenalty;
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

					if (!CanUseAnyExistingSetup(op, retrying && op.Hint.CollisionOKDuringRetry))
					{
						if (!op.IsHem || !mRobotic)
						{
							eppenalty |= EPenalty.MadeNewSetup;
						}

						// A new setup costs at least mCostNewSetup, so it cannot beat a candidate
						// already found below that limit.
						if (maxPenalty <= mCostNewSetup)
						{
							return EPenalty.Fail;
						}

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
							var flag = !op.Hint.PunchCollided && !op.Hint.DieCollided;
							if (!flag && !op.ErrPunchCrash && !op.ErrDieCrash)
							{
								flag = true;
							}

							if (op.SuggestedPunch != null && op.PunchMounts.Length != 0)
							{
								BTool tool = op.PunchMounts[0].Tool;
								if (!tool.NameMatch(op.SuggestedPunch))
								{
									eppenalty |= EPenalty.IgnoredToolHint;
								}
							}

							if (flag)
							{
								// ReSharper disable once ConvertClosureToMethodGroup
								num = op.Setup.Mounts.MaxOrDefault(delegate(BendMount a) { return a.Tool.NPenalty; });
								if (TrySwitchingToThisSetup(op.Setup))
								{
									eppenalty &= ~(EPenalty.Priority6 | EPenalty.MadeNewSetup);
								}
							}
						}
						else
						{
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

			// Punch sets taller than 350 raise the tool penalty to at least 3.
			if (op.Hint.PunchSetUsed != null && op.Hint.PunchSetUsed.TotalHeight > 350f)
			{
				num = Math.Max(num, 3);
			}

			if (!op.IsBGWellPlaced)
			{
				eppenalty |= EPenalty.BGError;
			}

			if (op.ErrBedCrash || op.ErrRamCrash || op.ErrFloorCrash)
			{
				eppenalty |= EPenalty.BedRamError;
			}

			if (!op.IsWellTooled)
			{
				eppenalty |= EPenalty.PunchDieError;
			}

			if (op.ErrOverbendCrash)
			{
				eppenalty |= EPenalty.OverbendCrash;
			}

			if (op.ErrSelfCrash)
			{
				eppenalty |= EPenalty.SelfCrash;
			}

			if (op.WarnUnstableBG)
			{
				eppenalty |= EPenalty.UnstableBG;
			}

			if (op.ErrUnstableBG)
			{
				eppenalty |= EPenalty.VeryUnstableBG;
			}

			if (!op.Hint.BumpSequence && op.WarnTippingBack)
			{
				eppenalty |= EPenalty.TippingBack;
			}

			if (!op.IsZBend)
			{
				var eHandlingFlip = op.PartFlip;
				switch (eHandlingFlip)
				{
					case EHandlingFlip.TiltAndSlideRight:
					case EHandlingFlip.TiltAndSlideLeft:
					case EHandlingFlip.TiltRight:
						eppenalty |= EPenalty.PartRotate;
						break;
					case EHandlingFlip.Flip:
						eppenalty |= EPenalty.PartFlip;
						break;
				}
			}

			// The tool penalty is relative to the minimum and fits the low three bits. For
			// example, num 5 with a minimum of 2 gives 3.
			eppenalty |= (EPenalty)Math.Clamp(num - mMinToolPenalty, 0, 7);
			return eppenalty;
		}

		private int GetCost(EPenalty penalty)
		{
			var num = 0;
			if ((penalty & EPenalty.BGError) != 0)
			{
				num |= mCostBGErr;
			}

			if ((penalty & EPenalty.BedRamError) != 0)
			{
				num |= mCostBedRamErr;
			}

			if ((penalty & EPenalty.PunchDieError) != 0)
			{
				num |= mCostPunchDieErr;
			}

			if ((penalty & EPenalty.Fail) != 0)
			{
				num |= mCostFail;
			}

			if ((penalty & EPenalty.SelfCrash) != 0)
			{
				num |= mCostSelfCrash;
			}

			// Any serious error returns early, so the lesser handling costs below are ignored.
			if (num > 0)
			{
				return num;
			}

			if ((penalty & EPenalty.VeryUnstableBG) != 0)
			{
				num |= mCostBGStable;
			}

			if ((penalty & EPenalty.IgnoredToolHint) != 0)
			{
				num |= mCostIgnoreToolHint;
			}

			if ((penalty & EPenalty.MadeNewSetup) != 0)
			{
				num |= mCostNewSetup;
			}

			// The low three penalty bits scale mCostToolPenalty, giving 0 to 7 times that cost.
			num |= mCostToolPenalty * ((int)penalty & 7);
			if ((penalty & EPenalty.OverbendCrash) != 0)
			{
				num |= mCostOverbend;
			}

			if ((penalty & EPenalty.TippingBack) != 0)
			{
				num |= mCostTipBack;
			}

			if ((penalty & EPenalty.PartFlip) != 0)
			{
				num |= mCostPartFlip;
			}

			if ((penalty & EPenalty.PartRotate) != 0)
			{
				num |= mCostPartRotate;
			}

			return num;
		}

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
							var list = pm.Pieces.ToList();
							pm.Pieces = bendMount.Pieces;
							// The eared layout is kept only if it clears the punch crash.
							// Otherwise the old pieces return.
							if (bendOp.ErrPunchCrash)
							{
								pm.Pieces = list;
							}
						}
					}
				}
			}
		}

		private void FixHemCrashes()
		{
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
					// A second flip is made only when the first did not clear the crash.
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
					// Prebends under 36 degrees are opened to 40, and the old angle comes back if
					// the crash remains.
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

			new BGPlacer2X(mTech).DoPlace();
		}

		private void AdjustForTandem()
		{
			if (mTech.BMachine.IsTandem == false)
				return;
			var tableLength = mTech.BMachine.TableLength;
			foreach (var op in mTech.Ops)
			{
				var length = op.XFullSpan.Length;
				// Parts at most a quarter of the table long are aligned to the start of their
				// punch. The move is undone if it raises the penalty status.
				if (length <= tableLength / 4.0)
				{
					if (op.PunchMounts.Length != 0)
					{
						var xspan = op.PunchMounts[0].XSpan;
						if (!(xspan.Length < tableLength / 4.0))
						{
							var penaltyPunchDieBGStatus = op.PenaltyPunchDieBGStatus;
							var num = op.MappingPt.X;
							op.SetMappingX(xspan.Min - op.XFullSpan.Min);
							if (op.PenaltyPunchDieBGStatus > penaltyPunchDieBGStatus)
							{
								op.SetMappingX(num);
							}

							op.Dirty(EBDirty.LaserACBReset);
						}
					}
				}
			}
			// ReSharper disable once ConvertClosureToMethodGroup
			mTech.Setups.ForEach(delegate(BendSetup a) { a.AdjustForTandem(); });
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

			// The last active laser op is parked unless it reports a laser crash, in which case it
			// is kept.
			bendOp.ACB.RmvStrategy = ACBSettings.ERmvStrategy.Park;
			if (bendOp.ErrACBLaserCrash)
			{
				bendOp.ACB.RmvStrategy = ACBSettings.ERmvStrategy.Keep;
			}
		}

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

					var list = t2.Gauges.Select((BGPos a) => a.Pullback).ToList();
					// Pullback Y is raised to at least 100. The original gauges are restored if
					// the trace length problem remains.
					csg(list.Select((Vector3f a) => new Vector3f((double)a.X, (double)Math.Max(a.Y, 100f), (double)a.Z)).ToList(), ref t2);
					if (t2.ErrACBTraceLength || t2.WarnACBTraceLength)
					{
						csg(list, ref t2);
					}
				}
			}

			// Sets each gauge's pullback from the list, in gauge order.
			static void csg(List<Vector3f> pulls, ref BendOp op)
			{
				for (int i = 0; i < pulls.Count; i++)
					op.Gauges[i].SetPullback(pulls[i]);
			}
		}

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
					var eelcbphase = (ELCBPhase)(1 + (idx - 1));
					var tracePenalty = acb.GetTracePenalty(idx);
					// Shifts are accepted only while the front position stays inside the range
					// produced by InflatedL(-24.0). The shift with the lowest trace penalty wins.
					var drange = op.XFullSpan.InflatedL(-24.0);
					if (tracePenalty <= 0)
					{
						return;
					}

					double num = double.NaN;
					var num2 = acb.GetPosition(eelcbphase, ELCBWhich.Front) - op.MappingPt.X;
					var num3 = acb.GetPosition(eelcbphase, ELCBWhich.Rear2) - op.MappingPt.X;
					foreach (var num4 in adjusts)
					{
						if (!drange.Contains(num2 + num4))
						{
							continue;
						}

						acb.SetPosition(eelcbphase, ELCBWhich.Both, num2 + num4, LCBPos.ECoord.Relative);
						var tracePenalty2 = acb.GetTracePenalty(idx);
						if (tracePenalty2 < tracePenalty)
						{
							tracePenalty = tracePenalty2;
							num = num4;
						}
					}

					// When no shift lowered the penalty, the front and rear positions are restored
					// separately.
					if (num.IsNaN())
					{
						acb.SetPosition(eelcbphase, ELCBWhich.Front, num2, LCBPos.ECoord.Relative);
						acb.SetPosition(eelcbphase, ELCBWhich.Rear, num3, LCBPos.ECoord.Relative);
						return;
					}

					acb.SetPosition(eelcbphase, ELCBWhich.Both, num2 + num, LCBPos.ECoord.Relative);
				}

				if (op.ACBSystem != EACBSystem.Laser || !acb.IsLaserActive || acb.GetTracePenalty(-1) == 0)
				{
					continue;
				}

				// With two or more measurements the first one is adjusted here. The middle one is
				// adjusted for odd counts, and the last one in the final block.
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
