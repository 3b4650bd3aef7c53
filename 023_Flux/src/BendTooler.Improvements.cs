/*
 * Adjusts an existing bending plan to cut tool changes between bends. It merges setups, strips
 * unneeded punch adapters, drops prebends that add nothing, and moves ops to other stations or
 * setups. It also reorders bends and re-ranks candidate tools. Most edits follow one pattern: save
 * op state with PushState, try a change, then DropPushedState to keep it or PopState to undo it.
 * SetupBG places gauges and may flip an op to do so; TryFlipPunchesUsedBy and
 * TrySwitchingToThisSetup call it or follow the same save-and-undo pattern. The properties at the
 * end lazily compute values once and cache them in fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Windows;

using Flux.Internal;

namespace Flux
{
	//
	// this set of routines can improve a bare tech, modifying the setups,
	// relocating/resequencing bending ops and position gauges, within the
	// physical limits of the machine, to reduce the effort spent adjusting
	// the tooling, by the operator/robot, between bends
	//
	public partial class BendTooler
	{
		/// <summary>
		/// Looks for a two-station setup (src) whose two stations can be rebuilt from other setups.
		/// The final station of one setup (dst) and the first station of a third (setup3) must
		/// match src's punch radius and die V-width within 1, with equal punch-die gaps within 10.
		/// A matching pair is merged into a new setup and handed to MoveToNewSetup. Returns true at
		/// the first merge that MoveToNewSetup accepts.
		/// </summary>
		bool StraddleMergeSetups()
		{
			var setups = mTech.Setups.ToList();

			// A merge needs the source plus two other setups, so fewer than three can't work.
			if(setups.Count < 3)
				return false;
			
			double length = mTech.BMachine.TableLength;
			
			for(int n1=0; n1<setups.Count; ++n1)
			{
				BendSetup srcSetup = setups[n1];

				if(srcSetup.Stations.Count == 2)
				{
					List<BendMount> srcMount1 = srcSetup.Stations[0];
					List<BendMount> srcMount2 = srcSetup.Stations[1];

					DRange srcZone1 = new DRange(srcMount1.Select(a =>a.XSpan));
					DRange srcZone2 = new DRange(srcMount2.Select(a =>a.XSpan));
					
					var srcPunch = srcMount1.Select(a =>a.Tool as BPunch).NonNull().FirstOrDefault();

					if(srcPunch != null)
					{
						var srcDie = srcMount1.Select(a =>a.Tool as BDie).NonNull().FirstOrDefault();

						if(srcDie != null)
						{
							for(int n2=0; n2<setups.Count; ++n2)
							{
								if(n2 != n1)
								{
									BendSetup dstSetup = setups[n2];
									
									for(int n3=0; n3<setups.Count; ++n3)
									{
										if(n3 != n1 && n3 != n2)
										{
											BendSetup setup3 = setups[n3];
											
											if(dstSetup.Stations.Count != 0 && setup3.Stations.Count != 0)
											{
												// Keeps the original references, because
												// HeightAdjust takes both by ref and may replace
												// them before they are passed to MoveToNewSetup.
												BendSetup src = dstSetup, dst = setup3;
													
												HeightAdjust(ref dstSetup, ref setup3);

												if(dstSetup.PunchDieGap.EQ(setup3.PunchDieGap, 10))
												{
													var dstMount = dstSetup.Stations.Final();

													DRange dstZone = new DRange(dstMount.Select(a =>a.XSpan));

													// The candidate station may be up to 1 shorter than
													// the source station it replaces.
													if(dstZone.Length >= srcZone1.Length - 1)
													{
														var dstPunch = dstMount.Select(a =>a.Tool as BPunch).NonNull().FirstOrDefault();

														if(dstPunch != null)
														{
															var dstDie = dstMount.Select(a =>a.Tool as BDie).NonNull().FirstOrDefault();

															if(dstDie != null)
															{
																if(dstPunch.Radius.EQ(srcPunch.Radius, 1) && dstDie.VWidth.EQ(srcDie.VWidth, 1))
																{
																	// Aligns the right ends: if srcZone1 is [-500,-100]
																	// and dstZone is [200,600], offset1 is -100-600 =
																	// -700.
																	double offset1 = srcZone1.Max - dstZone.Max;

																	var dstMount2 = setup3.Stations[0];

																	DRange dstZone2 = new DRange(dstMount2.Select(a =>a.XSpan));
																	
																	if(dstZone2.Length >= srcZone2.Length - 1)
																	{
																		var dstPunch2 = dstMount2.Select(a =>a.Tool as BPunch).NonNull().FirstOrDefault();

																		if(dstPunch2 != null)
																		{
																			var dstDie2 = dstMount2.Select(a =>a.Tool as BDie).NonNull().FirstOrDefault();
																			
																			if(dstDie2 != null)																		
																			{
																				if(dstPunch2.Radius.EQ(srcPunch.Radius, 1) && dstDie2.VWidth.EQ(srcDie.VWidth, 1))
																				{
																					// Aligns the left ends of setup3's first station and
																					// the source's second station.
																					double offset2 = srcZone2.Min - dstZone2.Min;

																					dstZone = new DRange(from a in dstSetup.Mounts select a.XSpan).Translated(offset1);
																					dstZone2 = new DRange(from a in setup3.Mounts select a.XSpan).Translated(offset2);
																					
																					DRange dstZone3 = new DRange(new DRange[]{dstZone, dstZone2});
																					
																					// Centres the combined span on zero, rounded to a
																					// whole unit; a midpoint of 37.4 gives shift3 = -37,
																					// applied to both offsets.
																					double shift3 = -FloatExtensions.Round(dstZone3.Mid, 0);

																					offset1 += shift3;
																					offset2 += shift3;

																					// The merged setup must fit within the table length
																					// less 1.
																					if(!(dstZone3.Length > length - 1))
																					{
																						BendSetup setup4 = new BendSetup(dstSetup.Owner);

																						foreach (var mount in dstSetup.Mounts)
																						{
																							// Each mount is cloned into setup4 with its offset,
																							// so the setups it came from keep their own mounts.
																							setup4.Mounts.Add(mount.Clone(setup4, offset1, false));
																						}
																						
																						foreach (var mount in setup3.Mounts)
																						{
																							setup4.Mounts.Add(mount.Clone(setup4, offset2, false));
																						}
																						
																						if(MoveToNewSetup(srcSetup, src, dst, setup4, shift3, offset1, offset2))
																						{
																							return true;
																						}
																					}
																				}
																			}
																		}
																	}
																}
															}
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Swaps each setup for a version without punch adapters when every op using it stays well
		/// tooled without ram crash or short tool. Does nothing when setups are to be kept.
		/// </summary>
		void RemoveUnusedAdapters()
		{
			if(mKeepSetups)
				return;

			var setups = mTech.Setups.ToList();

			foreach(var setup in setups)
			{
				// A null result means there is no adapter-free version, so the setup is left
				// alone.
				BendSetup cleaned = setup.WithoutPunchAdapters();

				if(cleaned != null)
				{
					var ops = setup.OpsUsing.ToList();
					
					// Setups where any op carries a punch holder hint are skipped.
					if(!ops.Any(a =>a.PunchHolderHint != null))
					{
						ops.PushState();
					
						// Stays true only if every op passes on the cleaned setup; the first
						// failure stops the loop and all ops are restored.
						bool poor = true;
					
						foreach(var op in ops)
						{
							op.Setup = cleaned;
						
							if(!op.IsWellTooled || op.ErrRamCrash || op.ErrToolTooShort)
							{
								poor = false;
								break;
							}
						}
					
						if(poor)
						{
							ops.DropPushedState();
						}
						else
						{
							ops.PopState();
						}
					}
				}
			}
		}
	
		/// <summary>
		/// Scans adjacent op pairs for a stepwise prebend whose next step is its direct follow-on
		/// and removes it, then re-places gauges that are no longer well placed.
		/// </summary>
		void RemoveWastedPrebends(EDoFlags flags)
		{
			//
			// throw out stepwise prebends if they aren't really doing any good
			//			
			bool removedAPrebend = false;
			
			for(int n=1; n<mTech.Ops.Count; ++n)
			{
				BendOp op1 = mTech.Ops[n-1];
				BendOp op2 = mTech.Ops[n-0];
			
				if(op1.IsHemPrebend == false && op2.IsHem == false && op1.IsPrebendLocked == false)
				{
					// With KeepSequence set, the final pair is never touched.
					if(flags.Has(EDoFlags.KeepSequence) == false || n != mTech.Ops.Count-1)
					{
						// Matches sequence signs such as "3.0" followed by "3.1": replacing ".0"
						// with ".1" in op1's sign must give op2's sign exactly.
						if(op1.SequenceSign.Contains(".0") && op1.SequenceSign.Replace(".0", ".1") == op2.SequenceSign)
						{
							var op3 = mTech.RemovePreBend(op2);
						
							if(op3 != null)
							{
								// Only when RemovePreBend returns an op is it processed again and
								// the gauge pass at the end triggered.
								Process(op3, int.MaxValue, false); removedAPrebend = true;
							}
						}
					}
				}
			}
			
			if(removedAPrebend)
			{
				mTech.Ops.Where(a =>!a.IsBGWellPlaced).ForEach(a =>a.DoPositionGauges());
			}
		}
		
		/// <summary>
		/// Places back gauges for one op and returns a single severity code: 8 collision, 4 crash,
		/// 2 unstable, 1 unstable warning, 0 fine. Because each code is one bit and only one is
		/// returned, SetupBG can both test bits and compare codes by size.
		/// </summary>
		int SetupBGImp(BendOp op, bool checkStability)
		{
			if(Debug.GetBool(EDbg.GenesisLike))
				return 0;

			if(op.NeedsGauges == false)
			{
				// Ops that need no gauges get them rested and count as fine.
				op.RestGauges();
			
				return 0;
			}
			
			if(mBGPlacer == null)
			{
				// The placer is created once and reused for later ops by swapping its Op.
				mBGPlacer = new BGPlacer(mTech, false){Extended = false};
			}
			
			mBGPlacer.Op = op;

			if(mBGPlacer.AutoPlace(null, -1) == false)
			{
				return 8; // collision
			}
		
			// A crash counts only when the hint did not already record a punch (or die) collision.
			if(op.Hint.PunchCollided == false && op.ErrPunchCrash)
			{
				return 4; // crash
			}

			if(op.Hint.DieCollided == false && op.ErrDieCrash)
			{
				return 4; // crash
			}

			if(checkStability)
			{
				if(op.ErrUnstableBG)
				{
					return 2; // unstable
				}
				else if(op.WarnUnstableBG)
				{
					return 1; // unstable warning
				}
			}
			
			return 0;
		}
	
		/// <summary>
		/// Returns true if gauges are placed cleanly, or if a flip of the op gives a lower
		/// severity. Otherwise it undoes the flip and returns true unless the first attempt
		/// collided. For example, err1 = 2 and err2 = 0 keeps the flip, while err1 = 4 and err2 = 4
		/// restores the op and still returns true.
		/// </summary>
		bool SetupBG(BendOp op, bool checkStability, bool forceStation = false)
		{
			int err1 = SetupBGImp(op, checkStability);

			if(err1 == 0)
				return true;

			//
			// consider flipping the op to solve the issue
			//
			if(op.IsZBend)
				return false;

			if(op.CanFlip == false)
				return false;

			// Set before PushState; if the flip is kept or undone, later code such as
			// TryFlipPunchesUsedBy reads this flag.
			op.Hint.CantPlaceBGByFlipping = true; // assume try flipping will fail

			op.PushState();
			op.DoFlip(false);

			int err2 = SetupBGImp(op, checkStability);
					
			// A collision after flipping makes the flip useless, so no crash repair is tried.
			if((err2 & 8) == 0)
			{
				if((err2 & 4) != 0)
				{
					// A crash may be cleared by reassigning the setup; forceStation pins the
					// current station, otherwise -1 leaves the station open.
					if(op.DoAssignSetup(null, forceStation ? op.NStation : -1))
					{
						err2 &= ~4;
					}
				}
								
				if((err2 & 4) != 0 && op.ErrPunchCrash)
				{
					if(mTech.BMachine.CanAutoFlipTool)
					{
						// As a last resort, punch crashes may be cleared by flipping the punches,
						// if the machine allows it.
						if(TryFlipPunchesUsedBy(op))
						{
							err2 &= ~4;
						}
					}
				}

				if(err2 < err1)
				{
					op.DropPushedState(); return true;
				}
			}

			op.PopState(); return (err1 & 8) == 0;
		}
		
		/// <summary>
		/// For each op with a frame crash, tries every other station group of its setup until one
		/// assigns without a frame crash. If none works, only the mapping point is put back.
		/// </summary>
		void ShiftToAnotherStation()
		{
			foreach(var op in mTech.Ops)
			{
				if(op.ErrFrameCrash)
				{
					Point3 vec = op.MappingPt;

					BendSetup setup = op.Setup;

					if(setup != null)
					{
						int nStations = setup.StationGroups.Count;

						if(nStations >= 2)
						{
							int nStation = op.NStation;
							bool shifted = false;

							for(int n=0; n<nStations; ++n)
							{
								if(n != nStation)
								{
									shifted = op.DoAssignSetup(null, n) && !op.ErrFrameCrash;

									if(shifted)
									{
										break;
									}
								}
							}

							if(!shifted)
							{
								op.MappingPt = vec;
							}
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Walks the candidate mapping X values in order and stops at the first that has no tooling
		/// crash. If every value crashes, the op stays at the last one tried.
		/// </summary>
		static void ShiftOpToAlign(BendOp op)
		{
			//
			// shift bend to align with any tools being used..
			//
			var punches = op.Setup.Mounts.Where(a =>a.Tool is BPunch).ToList();
			var dies    = op.Setup.Mounts.Where(a =>a.Tool is BDie  ).ToList();
						
			var range = op.GetPossibleMappingXValues(punches, dies, false);
			
			foreach(double n in range)
			{
				op.SetMappingX(n);
					
				if(!op.ErrToolingCrash)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Moves each hem, preceded by its prebend, ahead of the other ops. Twigs are visited in
		/// the order they first appear. The upper bits of TwigLeaf name the twig and the low byte
		/// the leaf; the hem is leaf 1, so for twig 3 it is 0x301. The remaining ops follow in
		/// their original order, and ValidOrder then gets the result.
		/// </summary>
		static IEnumerable<BendOp> ShuffleHemsEarly(IEnumerable<BendOp> opsIn)
		{
			var ops = opsIn.ToList();
			var outSeq = new List<BendOp>();
			var twigSeen = new HashSet<int>();
			
			foreach(var op1 in ops)
			{
				int twig = op1.TwigLeaf >> 8;
			
				if(twigSeen.Add(twig))
				{
					var hem = ops.FirstOrDefault(a =>a.IsHem && a.TwigLeaf == (twig<<8)+1);	// leaf element is one-based, for hems (and 0 if not)!

					if(hem != null)
					{
						var prebend = ops.FirstOrDefault(a =>a == hem.Prebend);

						if(prebend != null)
						{
							if(!outSeq.Contains(prebend))
							{
								outSeq.Add(prebend);
							}
						}
					
						if(!outSeq.Contains(hem))
						{
							outSeq.Add(hem);
						}
					}
				}
			}
			
			foreach(var op2 in ops)
			{
				if(!outSeq.Contains(op2))
				{
					outSeq.Add(op2);
				}
			}
			
			return outSeq.ValidOrder();
		}
		
		/// <summary>
		/// A stable partition: z-bends first, then all other ops, each group in input order.
		/// </summary>
		static IEnumerable<BendOp> ShuffleZBendsEarly(IEnumerable<BendOp> opseq)
		{
			//
			// Likely the last z-bend but one closes over the first, preventing the second from occurring. So we try
			// instead shuffling the z-bends to the top of the ordering
			//
			
			var outSeq = opseq.Where(a =>a.IsZBend).ToList();
			
			outSeq.AddRange(opseq.Where(a =>!a.IsZBend));
			
			return outSeq.ValidOrder();
		}

		/// <summary>
		/// Within each run of consecutive ops on the same twig, finds neighbouring pairs that form
		/// a z-bend and orders each pair by side extent in the flat. The rest of the run keeps its
		/// order.
		/// </summary>
		static IEnumerable<BendOp> ShuffleZLikeBendsEarly(IEnumerable<BendOp> opseq)
		{
			List<BendOp> outSeq = new List<BendOp>();
			List<BendOp> opSeq0 = opseq.ToList();
			
			for(int n=0; n<opSeq0.Count; ++n)
			{
				// m ends up one past the last op in the run that shares opSeq0[n]'s twig.
				int m = n+1;
				
				int bid = opSeq0[n].TwigLeaf >> 8;
				
				for(; m<opSeq0.Count; ++m)
				{
					if((opSeq0[m].TwigLeaf >> 8) != bid)
						break;
				}
				
				//
				// determine if any of these bends is more like a z-bend than the others
				//
				
				for(int i1=n+1; i1<m-1; ++i1)
				{
					BendOp op1  = opSeq0[i1+0];
					BendOp op2  = opSeq0[i1+1];

					if(outSeq.Contains(op1) == false && outSeq.Contains(op2) == false)
					{
						if(op2.Flexes.Any(a =>a.IsFlangeInHole) == false)
						{
							if(op1.MakesZBendWith(op2, 50, 0.6108, false))
							{
								double min1, max1;
								double min2, max2;
								
								op1.GetSideExtentsInFlat(out min1, out max1);
								op2.GetSideExtentsInFlat(out min2, out max2);
								
								// The op whose nearer side extent is smaller goes first.
								if(Math.Min(min2, max2) < Math.Min(min1, max1))
								{
									outSeq.Add(op2); outSeq.Add(op1);
								}
								else
								{
									outSeq.Add(op1); outSeq.Add(op2);
								}
							}
						}
					}
				}
				
				//
				// add all the bends that we haven't dealt with yet
				//
				
				for(int i2=n; i2<m; ++i2)
				{
					if(outSeq.Contains(opSeq0[i2]) == false)
					{
						outSeq.Add(opSeq0[i2]);
					}
				}
			}
			
			foreach(var op in opSeq0)
			{
				if(outSeq.Contains(op) == false)
				{
					outSeq.Add(op);
				}
			}
			
			return outSeq.ValidOrder();
		}
		
		/// <summary>
		/// Shifts a short bend so that it lines up with the edge of the punch and die overlap it
		/// hangs over. The shift is undone if it causes a crash or a span error.
		/// </summary>
		void TryAlignShortBendWithTool(BendOp op, double overhang)
		{
			DRange mountRange = op.XFullSpan.Translated(op.MappingPt.X);

			BendMount punchMount = null;
			BendMount dieMount = null;
			
			foreach(var m in op.PunchMounts.Concat(op.DieMounts))
			{
				var toolRange = m.XSpan;
				
				if(toolRange.Overlaps(mountRange))
				{
					// A tool is a candidate only when it is at least 2 longer than the bend and
					// the bend sticks out past exactly one of its ends by more than 1.
					if(toolRange.Length >= mountRange.Length + 2)
					{
						bool p1 = mountRange.Min < toolRange.Min - 1;
						bool p2 = mountRange.Max > toolRange.Max + 1;
						
						if(p1 != p2)
						{
							if(m.Tool.Kind == BTool.EKind.Punch)
							{
								punchMount = m;
							}
							else if(m.Tool.Kind == BTool.EKind.Die)
							{
								dieMount = m;
							}
						}
					}
				}
			}
			
			if(punchMount == null || dieMount == null)
				return;
				
			DRange overlapRange = punchMount.XSpan * dieMount.XSpan;
			
			var p3 = mountRange.Min < overlapRange.Min - 1;
			var p4 = mountRange.Max > overlapRange.Max + 1;
			
			// If the bend sticks out both ends of the overlap, or neither, no single shift helps.
			if(p3 == p4)
				return;
			
			// For example, a bend at [95,145] over an overlap of [100,300] sticks out the low end,
			// so margin = 100-95 = 5 and the bend moves to [100,150].
			double margin = FloatExtensions.Round(p3 ? overlapRange.Min - mountRange.Min : overlapRange.Max - mountRange.Max, 1);
			
			op.SetMappingX(op.MappingPt.X + margin);

			if(op.ErrPunchOrDieCrash || op.ErrPunchSpan || op.ErrDieSpan)
			{
				op.SetMappingX(op.MappingPt.X - margin);	
			}
		}
		
		/// <summary>
		/// Flips the punches used by op, then re-checks every other op sharing those punches. Each
		/// op is flipped back or re-gauged as needed. Keeps the change only if all of them still
		/// place gauges without a higher flip penalty, otherwise restores punches and ops.
		/// </summary>
		bool TryFlipPunchesUsedBy(BendOp op)
		{
			if(mKeepSetups)
				return false;

			BendMount[] punches = op.PunchMounts;
			
			//
			// find all the other ops which use these same punches
			//

			List<BendOp> ops = Ops.Where(a =>a != op && a.PunchMounts.Intersects(punches)).ToList();

			//
			// and.. if any of these ops are hems, then we shouldn't alter the punches because
			// it may be the case that we're forcing an up punch up for a hem in, for example,
			// production				
			if(ops.Any(a => (a.Hint.FlipOpAndPunchTogether && a.Hint.CantPlaceBGByFlipping) || a.IsHem || a.IsHemPrebend))
				return false;
		
			//
			// if flipping the op would cause a punch to collide with a hem block, then we can't flip..
			//
			foreach(BendMount p in punches)
			{
				if(p.Tool.IsHemPunch || p.Tool.IsI0HemPunch)
				{
					// A hem or I0 hem punch overlapping a hem block or I0 hem die in X can't be
					// flipped.
					var blocks = op.Setup.Mounts.Where(a =>a.Tool.IsHemBlock || a.Tool.IsI0HemDie);
					
					if(blocks.Any(a =>a.XSpan.Overlaps(p.XSpan)))
					{
						return false;
					}
				}
			}
			
			ops.PushState();	// save op states, so we can restore if one of the other ops won't fit
			
			// The penalty before the change, compared afterwards to reject flips that make any op
			// worse.
			ops.ForEach(a =>a.Hint.TmpPenalty = a.PenaltyForFlipOp); // we store the current penalty
			
			//
			// flip punches before doing ops 
			//
			punches.Where(x => x.Tool.CanFlip(mTech.BMachine)).ForEach(a =>a.IsFlipped = !a.IsFlipped);
			
			bool allCanFit = true;
			
			foreach(BendOp test_op in ops)
			{
				bool op_flipped = false;
				
				if(test_op.Hint.FlipOpAndPunchTogether)
				{
					test_op.DoFlip(false); op_flipped = true;
				}
				else if(test_op.ErrPunchCrash)
				{
					// An op already known not to gain from flipping blocks the whole change.
					if(test_op.Hint.CantPlaceBGByFlipping)
					{
						allCanFit = false; break;
					}
					else
					{
						test_op.DoFlip(false); // flip it back after the change
						op_flipped = true;
					}
				}
				
				if(op_flipped)
				{
					if(test_op.DoPositionGauges() == false)
					{
						test_op.Hint.CantPlaceBGByFlipping = true;
						allCanFit = false; break;
					}
					else if(test_op.PenaltyForFlipOp > test_op.Hint.TmpPenalty)
					{
						allCanFit = false; break;
					}
				}
			}

			if(allCanFit)
			{
				ops.DropPushedState(); // changes are good, no need to push/pop
			
				//
				// need to flip 'flip together' punches ourselves..
				//
			
				foreach(var punch in punches)
				{
					if(punch.Tool.FlipTogether)
					{
						// Adapters of punches marked FlipTogether are set to the punch's new flip
						// state, as the flip above touches only the punches.
						op.Setup.GetAdapterMounts(punch).ForEach(a =>a.IsFlipped = punch.IsFlipped);
					}
				}
			
				return true;
			}
			else
			{
				//
				// undo all the flips..
				//
				
				punches.Where(x => x.Tool.CanFlip(mTech.BMachine)).ForEach(a =>a.IsFlipped = !a.IsFlipped);
				ops.PopState();
				
				return false;
			}
		}
		
		/// <summary>
		/// For each other setup in use, tries moving all of its ops onto refSetup. A setup's ops
		/// move together or not at all. Returns true if any setup's ops moved.
		/// </summary>
		bool TrySwitchingToThisSetup(BendSetup refSetup)
		{
			List<BendOp> ops = Ops.Where(a =>a.Setup != null && a.Setup != refSetup).ToList();
			HashSet<BendSetup> probed = new HashSet<BendSetup>(){refSetup};
			//
			// keeping changing ops until things are okay...
			//
			bool anySolution = false;
			
			foreach(var op1 in ops)
			{
				var oldSetup = op1.Setup;
				
				// Each old setup is tried once; refSetup is seeded so it is never probed.
				if(probed.Add(oldSetup))
				{
					bool allOkay = true;

					var opsWithThisSetup = ops.Where(a =>a.Setup == oldSetup).ToList();
				
					opsWithThisSetup.PushState();
					
					//
					// transfer all the ops to set up a new setup
					//
					foreach(var op1_ in opsWithThisSetup)
					{
						int oldBlocking = op1_.PenaltyPunchDieStatus;
						
						if(!CanUseSetup(op1_, refSetup, false, 4))
						{
							// Failing plain use, flipping the op is tried, with gauges placed
							// without a stability check. If that fails the flip is reversed.
							if(op1_.Hint.TryFlippingOp && op1_.CanFlip && op1_.Hint.CantPlaceBGByFlipping == false)
							{
								op1_.DoFlip();
							
								if(CanUseSetup(op1_, refSetup, false, 4) && SetupBG(op1_, false, false))
								{
									//
									// we did something, so continue
									//
									continue;
								}
							
								op1_.DoFlip();
							}
						
							// An op that already had punch/die blocking may use the setup in the
							// looser mode, provided its blocking penalty does not rise.
							if(oldBlocking > 0 && CanUseSetup(op1_, refSetup, true, 4))
							{
								int newBlocking = op1_.PenaltyPunchDieStatus;
							
								if(newBlocking <= oldBlocking)
								{
									continue; // make sure we don't increase the blocking!
								}
							}

							allOkay = false; break;
						}

					}
					
					if(allOkay)
					{
						anySolution = true;
						opsWithThisSetup.DropPushedState();
					}
					else
					{
						opsWithThisSetup.PopState();
					}
				}
			}
			
			return anySolution;
		}
		
		/// <summary>
		/// Re-ranks each op's candidate dies and punches by how well they match the tools of other
		/// ops that can share with it. The match lives in the top 4 bits of Score, above the low 28
		/// bits.
		/// </summary>
		void UpdateToolScores()
		{
			var hints = Ops.Where(a =>!a.IsSkipped && !a.IsHem).Select(a =>a.Hint).ToArray();

			// With one op or none there is nothing to share, so scores are left as they are.
			if(hints.Length > 1)
			{
				var penaltiesByTool = new HashSet<BTool>();
				
				foreach(var a1 in hints.SelectMany(a =>a.Punches))
				{
					if(a1.CrossSectionCrashing)
					{
						penaltiesByTool.Add(a1.Tool);
					}
				}
				
				foreach(var hint in hints)
				{
					foreach(var a2 in hint.Dies)
					{
						// Clears the top 4 bits (0xfffffff is 28 bits) so the previous sharing
						// rank is replaced, not added to.
						a2.Score &= 0xfffffff;
					
						// The smallest match code against the sharing ops sets the rank; a code of
						// 2 adds 0x20000000.
						a2.Score += (uint) (0x10000000 * hints.Where(a =>a != hint && a.Op.TrySharingTools(hint.Op)).Select(a =>a.ToolMatchCode(a2)).MinOrDefault());
					}

					foreach(var b2 in hint.Punches)
					{
						b2.Score &= 0xfffffff;
					
						int score = hints.Where(a =>a != hint && a.Op.TrySharingTools(hint.Op)).Select(a =>a.ToolMatchCode(b2)).MinOrDefault();
						
						if(penaltiesByTool.Contains(b2.Tool))
						{
							score = 0; // always rank penalised punches with edges poking out the front to the bottom of the list
						}
						
						b2.Score += (uint) (0x10000000 * score);
					}
					
					hint.Dies.Sort();
					hint.Punches.Sort();
				}
			}
		}
		
		
		
		/// <summary>
		/// Built once from the part model on first use, then cached.
		/// </summary>
		PoseSheet FlatPose => mFlatPose ?? (mFlatPose = new PoseSheet(mPart.Model, PoseSheet.ETech.Model, true));
		
		bool IsJawGripPart
		{
		get
		{
			// Worked out once on first read; parts that aren't robotic are never jaw-grip.
			if(_isJawGripPart == null)
			{
				_isJawGripPart = false;
				
				if(mRobotic)
				{
					mPart.DoUnfold(EDoFlags.Quiet);
				
					if(mPart.Dwg != null)
					{
						// After sorting sx is the smaller side, so a 280 by 200 blank becomes
						// sx=200, sy=280 and counts as jaw-grip.
						var (sx, sy) = mPart.Dwg.Bound.Size; BA.Sort(ref sx, ref sy);
					
						_isJawGripPart = (sx < 240 && sy < 300) || mPart.Info.Dict.SafeGet("JAWGRIPPER") == "1"; // jaw grips need to be placed in such a way that their timing is speedy!
					}
				}
			}
			
			return _isJawGripPart.Value;
		}
		}
		
		float MinSetupGap
		{
		get
		{
			// Zero marks it as not yet computed: jaw-grip parts get 750 on a BM150 cell and 650 on
			// others, all other parts 40.
			if(_minSetupGap == 0)
				_minSetupGap = IsJawGripPart ? (mTech.BMachine.ECell == Sheaf.EBendCell.BM150 ? 750 : 650) : 40;

			return _minSetupGap;
		}
		}
		
		List<BDie> HemBlockDies => mHemBlockDies ?? (mHemBlockDies = mTech.PossibleHemBlocks);
		bool KeepSequence => mFlags.Has(EDoFlags.KeepSequence);
		List<BendOp> Ops => mTech.Ops;
	}
}
