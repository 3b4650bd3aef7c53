/*
 * Holds the robot routing choices for one bend operation: how the part leaves the tools after
 * bending (Out), how it is brought in (In), and the lift, lower, slide, swivel, shift and
 * ram-opening values that go with them. Most values are computed lazily from the owning BendOp's
 * geometry on first read; NaN, 0, -1 or Unknown means "not yet computed", and the value then stays
 * until a setter or Reset changes it. Reading Out runs the OutCheck methods in a fixed order, and
 * the first that succeeds picks the mode and may also fill the slide, lower, lift and
 * extract-height fields, so several getters depend on Out being resolved first. Setters go through
 * BA.Set with Dirty, which flags this op, the next stage and the generated code for recomputation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;

namespace Flux {
	public class BRouting {
		/// <summary>
		/// Clearance margin added to heights and offsets in several of the computations below.
		/// </summary>
		const double CLEAR = 25;
		BendOp mOp;
		/// <summary>
		/// Ram height needed to pull the part out after a slide; set by OutCheckSlide and used as a
		/// lower bound in RamOpening.
		/// </summary>
		float mYOpenExtract;

		BRouting() { }
		/// <summary>
		/// Reading Out discards its value but forces the withdrawal mode and its side values to be
		/// chosen at construction.
		/// </summary>
		public BRouting(BendOp op) {
			if (!op.Tech.Robotic) throw new NotImplementedException();
			mOp = op;
			_ = Out;
		}
		/// <summary>
		/// Left puts the part's right edge 100 left of the leftmost punch; Right puts its left edge
		/// 100 right of the rightmost punch. Example: punches spanning 0..500 and a part spanning
		/// 200..800 give 0 - 800 - 100 = -900 for Left.
		/// </summary>
		public double DXPartInsert {
			get {
				if (In == EIn.Normal) return 0.0;
				var xSpan = mOp.BoundAt0.XSpan;
				var punchSpan = new DRange(mOp.PunchMounts.Select(a => a.XSpan));
				if (In == EIn.Left) return punchSpan.Min - xSpan.Max - 100;
				if (In == EIn.Right) return punchSpan.Max - xSpan.Min + 100;
				return 0.0;
			}
		}

		public float OutSlide {
			get => mOutSlide;
			set => BA.Set(ref mOutSlide, (float)value.Round(1), Dirty);
		} float mOutSlide;

		public float OutSwivel {
			get => mOutSwivel;
			set => BA.Set(ref mOutSwivel, value, Dirty);
		} float mOutSwivel;

		/// <summary>
		/// The default is the fore bound's top above the mapping point plus 20, plus 30 more for
		/// HugPitchSlide. Stored and user-set values are both clamped to at least 5 and at most
		/// OutLift - 10, so 120 with an OutLift of 60 reads as 50.
		/// </summary>
		public float OutLower  {
			get {
				if (mOutLower.IsNaN()) {
					mOutLower = (float)(mOp.ForeBoundAt1.ZMax - mOp.MappingPt.Z + 20).Round();
					if (mOut == EOut.HugPitchSlide) {
						mOutLower += 30;
					}
				}
				return Math.Max(Math.Min(mOutLower, OutLift - 10), 5);
			}
			set => BA.Set(ref mOutLower, (float)value.Round(1), Dirty);
		} float mOutLower = float.NaN;

		public float OutPitch {
			get {
				if (mOutPitch.IsNaN()) {
					// Not cached here, so a later switch to Swivel still computes the default.
					if (mOut != EOut.Swivel) return 0;
					// Half the end turn angle in degrees minus 30; a 90 degree turn gives 15.
					mOutPitch = (float)(mOp.EndTurnAngle.R2D() / 2 - 30);
				}
				return mOutPitch;
			}
			set => BA.Set(ref mOutPitch, (float)value.Round(1), Dirty);
		} float mOutPitch = float.NaN;

		/// <summary>
		/// Hems and ram travel return fixed values without looking at mOutLift. The computed value
		/// is not cached, so it follows changes in the op's geometry.
		/// </summary>
		public float OutLift {
			get {
				if (mOp.IsHem) return 0;
				if (TravelWithRam) return (mOp.OpenStroke - mOp.BendTarget - 1).RoundN();
				if (!mOutLift.IsNaN()) return mOutLift;
				var fb = mOp.ForeBoundAt1;
				// At least 20, and enough for the fore bound's lowest point to clear the mapping
				// point by CLEAR.
				double a = Math.Max(20, (mOp.MappingPt.Z - fb.ZMin + CLEAR))
					.RoundN();
				// pin must clear die at min opening
				a = Math.Max(a, (10 - mOp.BendTarget + mOp.Owner.Thickness)
					.RoundN());
				// When bumping backward, the lift must also clear the next op's tool tip unless
				// that pose is wrist-down.
				if(mOut == EOut.BumpBackward) {
					var poseNext = new BRobotPose(mOp.NextOp, EGripStage.Bending) {
						PartXfm = mOp.ZeroPoseSheet.XfmToMC
					};
					if (!poseNext.WristDown) {
						a = Math.Max(a, mOp.MappingPt.Z - poseNext.TipCS.Org.Z + CLEAR);
					}
				}
				// Capped to the machine's open height minus punch, die and CLEAR, except on the
				// last op.
				if (!mOp.IsLastOp) {
					a = Math.Min(a, mOp.Owner.BMachine.OpenHeight - mOp.PunchHeight
						- mOp.DieHeight - CLEAR);
				}
				// Form bends add the support pin height plus 10 after the cap.
				return a.RoundN() + (mOp.IsFormBend ? mOp.SupportPinHeight + 10 : 0);
			}
			set => BA.Set(ref mOutLift, (float)value.Round(1), Dirty);
		} float mOutLift = float.NaN;
		/// <summary>
		/// True in exactly the cases where OutLift ignores mOutLift.
		/// </summary>
		public bool OutLiftFrozen => mOp.IsHem || TravelWithRam;
		

		/// <summary>
		/// OutLeft places the part's right edge 50 beyond the setup bound's left side; any other
		/// mode places its left edge 50 beyond the right side. OutChanged clears the cache on a
		/// switch to OutLeft or OutRight.
		/// </summary>
		public float OutXShift {
			get {
				if (mOutXShift.IsNaN()) {
					var xFullSpan = mOp.BoundAt1.XSpan;
					var ws = mOp.Setup.Bound.XSpan;
					mOutXShift = (Out == EOut.OutLeft
						? ws.Min - xFullSpan.Max - 50
						: ws.Max - xFullSpan.Min + 50).RoundN();
				}
				return mOutXShift;
			}
			set => BA.Set(ref mOutXShift, (float)value.Round(1), Dirty);
		} float mOutXShift = float.NaN;

		public EOut Out {
			get {
				if(mOut == EOut.Unknown) {
					// Each successful check sets mOut itself, so the order decides which mode
					// wins; Normal or HugSlide is the fallback.
					if (!OutCheckBump()
									&& !OutCheckSwivel()
									&& !OutCheckSlide()
									&& !OutCheckTallFlange()) {
						OutCheckNormal();
					}
					// Gauge pullback runs only when the mode is resolved here, not when Swivel is
					// assigned through the setter.
					if(mOut == EOut.Swivel) {
						//Suppress some LGs to prevent clashing with swivel motion
						foreach (var lg in mOp.Gauges) {
							var poLg = lg.Pullback;
							poLg.Y = Math.Max(poLg.Y, 200);
							lg.SetPullback(poLg);
						};

					}
				}
				return mOut;
			}
			set => BA.Set(ref mOut, value, OutChanged);
		} EOut mOut = EOut.Unknown;

		void Dirty() {
			mOp.Dirty(EBDirty.Steps | EBDirty.Crashes);
			mOp.NextStage.Dirty(EBDirty.Steps | EBDirty.Crashes);
			mOp.Tech.CodeDirty = true;
		}

		/// <summary>
		/// Recomputes side values for an assigned mode. Forced checks replace the _Generic values
		/// with a concrete mode; an unforced check that fails leaves the assigned mode and earlier
		/// side values in place. Unknown and unlisted values throw.
		/// </summary>
		void OutChanged() {
			switch(mOut) {
				case EOut.BumpForward:
				case EOut.BumpBackward:
				case EOut.HugBump:
				case EOut._GenericBump:
					OutCheckBump(mOut == EOut._GenericBump);
					break;
				case EOut.Swivel:
				case EOut.HugPitchSlide:
				case EOut._GenericSwivel:
					OutCheckSwivel(mOut == EOut._GenericSwivel);
					break;
				case EOut.Slide:
				case EOut._GenericSlide:
					OutCheckSlide(mOut == EOut._GenericSlide);
					break;
				case EOut.TallFlange:
				case EOut._GenericTallFlange:
					OutCheckTallFlange(mOut == EOut._GenericTallFlange);
					break;
				case EOut._GenericNormal:
					OutCheckNormal();
					break;
				case EOut.OutLeft:
				case EOut.OutRight:
					mOutXShift = float.NaN;
					break;
				case EOut.Normal:
				case EOut.HugSlide:
					break;
				default:
					throw new BadCaseException(mOut);
			}
			Dirty();
		}

		double mBumpTurnAngle;
		/// <summary>
		/// Bumps only when the next stage is not a station regrip, the flip is a bump, the op is
		/// not a hem prebend and both ops share punch mounts, unless forced. Once past those tests
		/// it always succeeds and chooses the bump direction.
		/// </summary>
		bool OutCheckBump(bool force = false) {
			var opNext = mOp.NextOp;
			mBumpTurnAngle = -mOp.EndTurnAngle / 2;
			if(!force) { 
				if (mOp.NextStage is BCRegrip rgNext && rgNext.AtStation) {
					return false;
				}
				if (mOp.PartFlip != EHandlingFlip.Bump
						|| mOp.IsHemPrebend
						//we can directly bump backwards between 2 ops that share the punch
						|| !mOp.PunchMounts.EQ(opNext.PunchMounts)) return false;
			}
			var csCurr = mOp.GripperCS0;
			var csNext = opNext.GripperCS0;
			// Gripper origins must lie within 200 in X.
			if (!force && !csCurr.Org.X.EQ(csNext.Org.X, 200)) return false;
			// If the next op bends a flex windward of this one, the part bumps backward, unless an
			// earlier windward flex is not lying flat and differs in mountain/valley from the next
			// op's first flex.
			var windward = mOp.Flexes.SelectMany(a => a.WindwardDescendants).ToList();
			if (windward.Intersects(opNext.Flexes)) {
				var poseNext = opNext.ZeroPoseSheet;
				var flexNext = opNext.Flexes.FirstOrDefault(a => windward.Contains(a))
					?? opNext.Flexes[0];
				var flexesToCheck = windward.Before(flexNext).OfType<E3Flex>().ToList();
				foreach(var f in flexesToCheck) {
					if(!poseNext[f].FlexLie.IsZero() && !force
							&& f.IsMountain != opNext.Flexes[0].IsMountain
							) return false;
				}
				// Backward bumps turn the other way, and the next op is told to insert before the
				// back gauge.
				mBumpTurnAngle = -mBumpTurnAngle;
				mOut = EOut.BumpBackward;
				mOp.NextOp.SetInsertBeforeBG(true, mOp.NextOp.BGSideThenFront);
				return true;
			} else {
				if (Computer.NeedsHugBump) {
					mOut = EOut.HugBump;
				} else {
					// Forward when the next gripper's Y is not more than CLEAR behind the current
					// one.
					if (csNext.Org.Y > csCurr.Org.Y - CLEAR) {
						mOut = EOut.BumpForward;
					} else {
						mOut = EOut.BumpBackward;
					}
				}
			}
			return true;
		}
		bool OutCheckNormal() {
			mOut = Computer.CanHugSlide ? EOut.HugSlide : EOut.Normal;
			return true;
		}
		/// <summary>
		/// Looks for planar faces that end up crossing the punch region and sizes a diagonal slide
		/// that clears them. Needs at least one punch mount, and blade punches are rejected unless
		/// forced.
		/// </summary>
		bool OutCheckSlide(bool force = false) {
			if (mOp.PunchMounts.Length == 0) return false;
			if(!force) {
				var punch = mOp.UsedPunch?.TopValency ?? EBValency.PValdano;
				if (punch.IsBlade()) return false;
			}
			// Which faces count depends on whether the op is flipped.
			bool IsChecked(int n) => mOp.IsFlipped
				? mOp.IsFixed(n) && !mOp.IsDeforming(n)
				: !mOp.IsFixed(n);
			var poseCurr = mOp.ZeroPoseSheet;
			var poseNext = mOp.OnePoseSheet;
			var xFullSpan = mOp.XFullSpan
				.Translated(mOp.MappingPt.X)
				.InflatedL(1000);
			double biggestOverlap = 0, biggestHeight = 0;
			var ptClosest = Geo.P3(0, 10000, 0);
			for(var n = 0; n < mOp.Owner.Ents.Length; n++) {
				if (mOp.Owner.Ents[n] is E3Plane fc
						&& IsChecked(n)
						&& !mOp.AdjacentPlanes[n]) {
					var entryCurr = poseCurr.Entries[n];
					var entryNext = poseNext.Entries[n];
					var normal = fc.ThickVector.Normalized();
					var normalTr = normal * entryNext.XfmToMC;
					// Only faces whose normal has no X component after bending; faces lying
					// horizontal before bending are skipped.
					if (normalTr.X.EQ(0, 0.01)) {
						normalTr = normal * entryCurr.XfmToMC;
						if (Math.Abs(normalTr.Z).EQ(1, 0.01)) continue;
						var boundTr = entryNext.Bound;
						if (boundTr.XMin > xFullSpan.Max || boundTr.XMax < xFullSpan.Min
								|| boundTr.YMin > 10 || boundTr.YMax < 0) {
							continue;
						}
						var xfmpThisFlap = entryNext.XfmToMC;
						// Points are measured relative to the mapping height and kept only inside
						// this box around the punch.
						var boundCut = new Bound3(xFullSpan.Min, -100, 5, xFullSpan.Max, 10, 195);
						foreach (var pt in fc.OuterPoints.Select(a => ((Point3)a * xfmpThisFlap
								).Move(0,0,-mOp.MappingPt.Z))) {
							if (boundCut.Contains(pt)) {
								if (pt.Y < ptClosest.Y) ptClosest = pt;
								// Dividing by the square root of 2 projects onto the 45 degree
								// diagonal along which the part slides.
								biggestOverlap = Math.Max(biggestOverlap, (pt.Z - pt.Y) / 1.4142135623730951);
								biggestHeight = Math.Max(biggestHeight, pt.Z / 1.4142135623730951);
							}
						}
					}
				}
			}
			bool success = false;
			if (biggestOverlap > 0) {
				biggestOverlap = 0;
				mBumpTurnAngle = -(float)(mOp.EndTurnAngle / 2);
				var mountHit = mOp.PunchMounts[0];
				// Overlap is how far punch profile points below the closest face point reach past
				// it in Y.
				foreach(var pt in mountHit.Tool.Shape[0].Discretize(0.2).Where(a => a.Y + mountHit.Tool.Height < ptClosest.Z)) {
					biggestOverlap = (float)Math.Max(biggestOverlap, pt.X * (mountHit.IsFlipped ? -1 : 1) - ptClosest.Y);
				}
				// Example: an overlap of 10 gives 10 x 1.414 + 15, about 29.1, before rounding.
				mOutSlide = (float)(biggestOverlap * 1.4142135623730951 + 15).Round();
				biggestHeight = biggestHeight * 1.4142135623730951 - mOutSlide / 1.4142135623730951;
				mOutLower = (biggestHeight + 15).RoundN();
				success = true;
			} else if (force) {
				mOutSlide = 25;
				mOutLower = 50;
				success = true;
			}
			if (success) {
				// Example: slide 29 and lower 40 give 20.5 + 40 + 50 = 110.5 before rounding.
				var height = ((mOutSlide / 1.4142135623730951 + mOutLower + 50)).Round();
				mYOpenExtract = (float)height;
				mOp.RetractGaugesTo(height);
				mOut = EOut.Slide;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Modes that always travel with the ram unless the op is a hem prebend. The frozen list
		/// omits HugSlide, which the TravelWithRam setter can turn off.
		/// </summary>
		static EOut[] sTravelWithRamOn = {
			EOut.Slide, EOut.HugPitchSlide, EOut.HugSlide, EOut.HugBump, EOut.Swivel
		};
		static EOut[] sTravelWithRamFrozen = {
			EOut.Slide, EOut.HugPitchSlide, EOut.HugBump, EOut.Swivel
		};

		/// <summary>
		/// Uses the ear notch depth from GetEarNotch; no notch fails unless forced, which uses 30
		/// deep and 50 high.
		/// </summary>
		bool OutCheckSwivel(bool force = false) {
			var a = GetEarNotch(out var height);
			if (a.IsZero()) {
				if(force) {
					a = 30;
					height = 50;
				} else {
					return false;
				}
			}
			// Without an inward flange the mode becomes HugPitchSlide unless Swivel is already
			// set.
			if (!mOp.Tech.Cell.Computer.HasInwardFlange && mOut != EOut.Swivel) {
				mOut = EOut.HugPitchSlide;
				return true;
			}
			var xFullAHalf = (float)mOp.XFullSpan.Length / 2;
			// Example: a half length of 500 and notch 30 give cos = 450 / 500 = 0.9, an angle near
			// 0.451 radians and a slide of about 500 x 0.436 + 30 = 248.
			var angle = (Math.Acos((xFullAHalf - a - 20) / xFullAHalf));
			mOutSlide = (float)((xFullAHalf * Math.Sin(angle) + 30)).Round();
			mOutSwivel = (float)angle;
			// Reads the OutLower getter, so the default and its OutLift clamp apply before the
			// notch height is taken in.
			mOutLower = Math.Max(OutLower, height).RoundN();
			if (mOut != EOut.HugPitchSlide)
				mOut = EOut.Swivel;
			return true;
		}

		/// <summary>
		/// Chosen when the part's extraction height plus 50 exceeds the usable opening; forcing
		/// raises the height past that opening so it always succeeds.
		/// </summary>
		bool OutCheckTallFlange(bool force = false) {
			double height = Computer.BoundForExtract.ZSpan.Length + 50;
			double maxOpening = mOp.Owner.BMachine.OpenHeight - mOp.PunchHeight
				- mOp.DieHeight - 5;
			if (force) {
				height = Math.Max(height, maxOpening + 50);
			}
			if (height > maxOpening) {
				mOutLift = 100;
				var maxSlide = (mOp.Tech.BMachine.OpenHeight - mOp.PunchHeight
					- mOp.DieHeight - 5);
				mOutLower = Math.Min(maxSlide / 2, 150).RoundN();
				// Example: height 400 against an opening of 300 gives (400 - 300 + 125) x 1.414,
				// about 318.
				mOutSlide = ((height - maxOpening + 125)
					* Math.Sqrt(2)).RoundN();
				mTravelWithRam = new BRobotPose(mOp, EGripStage.Bending).WristUp;
				mOut = EOut.TallFlange;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Clears only the mode; cached side values remain until the next checks overwrite some of
		/// them.
		/// </summary>
		public void Reset() {
			mOut = EOut.Unknown;
		}

		/// <summary>
		/// A UI override always wins. A station regrip opens nearly to the machine limit, and
		/// HugBump ignores the stroke passed in.
		/// </summary>
		public float GetRamOpening(float yOpenStroke) {
			if (!mRamOpeningUI.IsNaN()) return mRamOpeningUI;
			if (mOp.NextStage is BCRegrip rgNext && rgNext.Flavor == BCRegrip.EFlavor.Station) {
				return (float)Math.Max(yOpenStroke, mOp.Tech.BMachine.OpenHeight - mOp.PunchHeight
					- mOp.DieHeight - 10);
			}
			if (mOut == EOut.HugBump) return RamOpening;
			if (mOut == EOut.Normal && !TravelWithRam) {
				yOpenStroke = Math.Max(yOpenStroke, OutLift + 20);
			}
			if (mOut == EOut.BumpBackward && !TravelWithRam) {
				yOpenStroke = Math.Max(yOpenStroke, OutLift + 50);
			}
			return Math.Max(yOpenStroke, RamOpening);
		}

		public void SetRamOpeningUI(float value) {
			BA.Set(ref mRamOpeningUI, value, Dirty);
		}
		[AuDefault(float.NaN)]
		float mRamOpeningUI = float.NaN;

		[PostLoad]
		void PostLoad(Dictionary<string, object> data) {
			// Stored values are applied only when the loaded mode matches; the tall-flange slide
			// is multiplied by the square root of 2, matching OutCheckTallFlange.
			if (data != null) {
				foreach (var de in data) {
					switch (de.Key) {
						case "OutSlide1":
							if (mOut == EOut.Slide) {
								mOutSlide = (float)de.Value;
							}
							break;
						case "OutSwivel2":
							if (mOut == EOut.Swivel) {
								mOutSwivel = (float)de.Value;
							}
							break;
						case "OutLower3":
							if (mOut == EOut.Slide || mOut == EOut.Swivel) {
								mOutLower = (float)de.Value;
							}
							break;
						case "OutTallFlangeSlide":
							if (mOut == EOut.TallFlange) {
								mOutSlide = ((float)de.Value * Math.Sqrt(2)).RoundN();
							}
							break;
					}
				}
			}
		}

		public bool TravelWithRam {
			get {
				if (!mOp.IsHemPrebend && sTravelWithRamOn.Contains(mOut)) return true;
				return mTravelWithRam;
			}
			set {
				// Turning ram travel off falls back from HugSlide to Normal, though the getter
				// still reports true for modes in sTravelWithRamOn.
				if(BA.Set(ref mTravelWithRam, value)) {
					if (!value && mOut == EOut.HugSlide) {
						mOut = EOut.Normal;
					}
					Dirty();
				}
			}
		} bool mTravelWithRam;
		public bool TravelWithRamFrozen => sTravelWithRamFrozen.Contains(mOut);

		/// <summary>
		/// Zero means not computed, so setting 0 makes the next read recompute.
		/// </summary>
		public float RamOpening {
			get {
				if (mRamOpening == 0) {
					var value = mOp.ComputeRamOpening() + CLEAR;
					if (mOut == EOut.HugPitchSlide) value += 50;
					// Every later step only raises or caps this floor, except the HugBump
					// override.
					value = Math.Max(value, 100); // better not less than 100
					if (mOut == EOut.Swivel) {
						value = Math.Max(mOp.BoundAt0.ZSpan.Length + 250, value)
							.RoundN();
						value = Math.Min(value, mOp.Owner.BMachine.OpenHeight
							- (mOp.DieHeight + mOp.PunchHeight + 5));
					}
					if (!mOp.IsLastOp) {
						var fbNext = mOp.NextOp.ForeBoundAt0;
						value = Math.Max(value, fbNext.ZMax - fbNext.ZMin + 50);
					}
					value = Math.Max(value, mYOpenExtract);
					mRamOpening = (float)value.Round();
					// HugBump replaces the whole result with 70 percent of the computer's hug bump
					// opening.
					if (mOut == EOut.HugBump) {
						mRamOpening = (float)(Computer.ComputeHugBumpOpening() * .7);
					}
				}
				return mRamOpening;
			}
			set {
				if(mRamOpening.EQ(value)) return;
				mRamOpening = value;
				mOp.Dirty(EBDirty.UsedMounts | EBDirty.Steps | EBDirty.OpenStroke);
			}
		} float mRamOpening;

		/// <summary>
		/// Created on first use.
		/// </summary>
		BRoutingComputer Computer => _computer ?? (_computer = new BRoutingComputer(mOp));
		BRoutingComputer _computer;

		public double BumpTurnAngle => mBumpTurnAngle;

		/// <summary>
		/// -1 means not computed: 5 for hems and 8 otherwise, or 0 when the first phase is
		/// positive. A support pin forces and stores 0; inserting before the back gauge bypasses
		/// the stored value.
		/// </summary>
		public int BGSpringLoadMove {
			get {
				if (mBGSpringLoadMove < 0) {
					mBGSpringLoadMove = mOp.IsHem ? 5 : 8;
					if (mOp.Phases[0] > 0) {
						mBGSpringLoadMove = 0;
					}
				}
				if (mOp.SupportPinHeight > 0) {
					return mBGSpringLoadMove = 0;
				}
				if (mOp.InsertBeforeBG) {
					return mOp.CrashOnDieLower ? 0 : 8;
				}
				return mBGSpringLoadMove;
			}
			set {
				if (mBGSpringLoadMove == value) return;
				mBGSpringLoadMove = value;
				mOp.Dirty(EBDirty.Steps | EBDirty.Crashes);
			}
		}  int mBGSpringLoadMove = -1;

		/// <summary>
		/// Reads the previous op's Out, which may run that routing's checks. Without a bump the
		/// result is max(40, fore bound depth below the mapping point + 20).
		/// </summary>
		public int PartInsertLift {
			get {
				if (mOp.IsHem) return 10;
				if(!mInsertLift.IsNaN()) return (int) mInsertLift;
				var fb = mOp.ForeBoundAt0;
				double a = 40;
				double b = 20;
				switch(mOp.PrevOp.Routing.Out) {
					case EOut.BumpForward:
						a = CLEAR;
						b = 15;
						break;
					case EOut.BumpBackward:
						var poseCurr = new BRobotPose(mOp, EGripStage.Bending) {
							PartXfm = mOp.ZeroPoseSheet.XfmToMC,
						};
						a = poseCurr.WristDown ? CLEAR :
							mOp.MappingPt.Z - poseCurr.TipCS.Org.Z + CLEAR;
						break;
					case EOut.HugBump:
						return 10;
				}
				return Math.Max(a, mOp.MappingPt.Z - fb.ZMin + b).RoundN() + (mOp.IsFormBend ? (int)mOp.SupportPinHeight + 10 : 0);
			}
			set => BA.Set(ref mInsertLift, value, Dirty);
		} float mInsertLift = float.NaN;
		public bool InsertLiftFrozen => !mOp.IsFormBend;


		/// <summary>
		/// Measures how far flanges in the op's shadow reach into the 31-wide notch zone at either
		/// end of the tool, inside the quick-return inset, and reports their greatest height.
		/// Flexes wholly outside the span or touching the inner range are skipped. Example: span
		/// 0..1000, inset 5 and a flex over 0..20 give an overlap of 20 - 0 - 5 = 15.
		/// </summary>
		double GetEarNotch(out double height) {
			height = 0;
			if (!mOp.PunchMounts.Any(a => a.HasLeftEar || a.HasRightEar))
				return 0;
			var xFullSpan = mOp.XFullSpan;
			double quickreturnInset = mOp.Settings.BendToolShorterBy;
			double overlap = 0;
			var notch = 31;
			var xFlapInward = new DRange(xFullSpan.Min + quickreturnInset + notch - 0.25, xFullSpan.Max - quickreturnInset - notch + 0.25);
			foreach (var boundFlex in mOp.Y0Shadow) {
				if (boundFlex.XMax < xFullSpan.Min + 1)
					continue;
				if (boundFlex.XMin > xFullSpan.Max - 1)
					continue;
				if (new DRange(boundFlex.XMin, boundFlex.XMax).Overlaps(xFlapInward))
					continue;
				if (boundFlex.XMax < xFullSpan.Min + quickreturnInset + notch) {
					overlap = Math.Max(overlap, boundFlex.XMax - xFullSpan.Min - quickreturnInset);
					height = Math.Max(height, boundFlex.YMax);
				}
				if (boundFlex.XMin > xFullSpan.Max - quickreturnInset - notch) {
					overlap = Math.Max(overlap, xFullSpan.Max - quickreturnInset - boundFlex.XMin);
					height = Math.Max(height, boundFlex.YMax);
				}
			}
			return overlap;
		}

		public EBend Bend {
			get => mBend;
			set {
				if(mBend == value) return;
				mBend = value;
				mOp.Dirty(EBDirty.Steps);
				mOp.Tech.CodeDirty = true;
			}
		} EBend mBend = EBend.Normal;
		public enum EBend {
			Normal,
			NoVacuum,
			NoSupport,
			Simple,
			DoubleDown,
			Auto,
			TouchNoVacuum,
		}

		public enum EIn {
			Normal,
			Left,
			Right,
			Outside,
			Inside,
			Unknown = 99,
		}

		/// <summary>
		/// Defaults to Normal. When the insert lift plus 40 exceeds the die-to-punch opening, the
		/// first station inserts from the left and the last from the right; middle stations stay
		/// Normal.
		/// </summary>
		public EIn In {
			get {
				if (mIn == EIn.Unknown) {
					//default in
					mIn = EIn.Normal;
					//test for ins
					var z = PartInsertLift;
					var dopen = mOp.Tech.BMachine.OpenHeight
						- (mOp.PunchHeight + mOp.DieHeight);
					if (z + 40 > dopen) {
						var nstats = mOp.Setup.StationGroups.Count;
						var iStat = mOp.NStation;
						if (iStat == 0) mIn = EIn.Left;
						else if (iStat == nstats - 1) mIn = EIn.Right;
					}
				}
				return mIn;
			}
			set {
				if (mIn == value) return;
				mIn = value;
				mOp.Dirty(EBStatus.PunchCrash | EBStatus.DieCrash, EBDirty.Steps);
				mOp.PrevStage.Dirty(EBDirty.Steps | EBDirty.Crashes);
				mOp.Tech.CodeDirty = true;
			}
		} EIn mIn = EIn.Unknown;
		public enum EOut {
			Unknown = 0,
			Normal,

			BumpForward,
			BumpBackward,
			Slide,
			Swivel,
			TallFlange,

			HugSlide, //option: fixed slide/bump size working with hugging tool
			HugPitchSlide, //fixed slide/bump & pitch & lift for long flanges with rulers

			HugBump, //for when no space to travel with part within punch safety

			OutLeft,
			OutRight,

			_GenericBump, //used to preview custom routings for setup, do not set
			_GenericSwivel, //used to preview custom routings for setup, do not set
			_GenericSlide, //used to preview custom routings for setup, do not set
			_GenericTallFlange, //used to preview custom routings for setup, do not set
			_GenericNormal, //used to preview custom routings for setup, do not set
		}
	}
}
