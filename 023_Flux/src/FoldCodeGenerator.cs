/*
 * Builds the XML program for a folding machine from a FoldTech: a header with material, jaw, ZBW
 * and ENW tooling, then one Lato element of numbered FZ commands per unskipped section, then
 * geometry, FZ4 trajectory tables, images, unloading and pallet data. Output is nested through
 * Push, Add and Pop on mStack, so each Push needs a matching Pop. For each op, GenSide calls
 * GenSideStart, GenOp and GenSideEnd, which share tool-state fields so that a command is emitted
 * only when that state changes. GenRoot must run first because it resets ENW state and the
 * starting jaw composition. FZ4 tables and the grip-quota override come last because ops register
 * them during generation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using System.Windows;
using Flux.Internal;
using static Flux.Sheaf;

namespace Flux
{
	public class FoldCodeGenerator
	{
		/// <summary>
		/// Default jaw split gap, taken from the tech's UpperJawSplit. GenSplitOrPack uses it for
		/// both sides when no op is given or the machine has a centered jaw, and it is also the gap
		/// of the emergency pack.
		/// </summary>
		readonly double mGap;
		/// <summary>
		/// Most recent FZ element written by AddFZ. It is kept so that a later ZBW withdrawal can
		/// zero Par6 of a Bend that was emitted just before it.
		/// </summary>
		XElement mLastFZ;
		/// <summary>
		/// Running side counter. It is incremented for every Lato written, including the bypassed
		/// centering side, and copied into the section's FZIndex.
		/// </summary>
		int mnSideIndex;
		/// <summary>
		/// Extraction clearance remembered from the last op that used the ZBW tool. It is reused
		/// when the ZBW is withdrawn later, because the op that triggers the withdrawal may not be
		/// a ZBW op itself.
		/// </summary>
		double mZBWExtractClearance;
		/// <summary>
		/// Deferred blade lift. When a down-fold's lift after bending is postponed, the amount is
		/// stored here, sent as Par6 of the next Bend, and then reset to 0, so it applies only
		/// once.
		/// </summary>
		double mFZ1Par6;
		/// <summary>
		/// Element written by GenRoot for rear-plier or invalid-gauging centering. Generate sets it
		/// to true after all sides have been written, if any side overrode its edge distance.
		/// </summary>
		XElement mGripQuotaOverrideElem;
		/// <summary>
		/// FZ23 offset sent with the last NewCore command. It is compared with each op's offset so
		/// that an unchanged offset and composition emit nothing.
		/// </summary>
		float mFZ23Offset;
		/// <summary>
		/// Accumulated with |= from every GenLatoProps call, so one side that overrides its edge
		/// distance is enough to set it.
		/// </summary>
		bool mDistOverridden;
		readonly FoldTech mTech;
		readonly FoldMachine mMC;
		readonly bool mRotary;
		readonly bool mCTypeRotar;
		readonly bool m7020;
		/// <summary>
		/// Whether the commands emitted so far leave the ENW tool engaged. Every EngageENW with 1
		/// or 0 must update it, because many later decisions (split/pack, horn moves, disengage)
		/// depend on it.
		/// </summary>
		bool mENWEngaged;
		/// <summary>
		/// Set when the ZBW for the next op was already engaged inside the previous op's disengage
		/// sequence. While it is set and mZBW matches the op's code, GenOp skips its own EngageZBW.
		/// </summary>
		bool mZBWPreEngaged;
		/// <summary>
		/// Jaw composition as last commanded: signed piece lengths, with negative values on the
		/// left side and positive values on the right. The value ±199 marks a horn piece and ±160 a
		/// standard piece.
		/// </summary>
		int[] mComposition;
		/// <summary>
		/// ZBW code currently engaged, or None after a withdrawal. GenOp compares it with each op's
		/// ZBWCode to decide whether to emit EngageZBW.
		/// </summary>
		FZCode.EZBW mZBW;
		/// <summary>
		/// Element nesting stack. Its top is the parent that receives Add and Push. It starts with
		/// mRoot, which is never popped.
		/// </summary>
		readonly Stack<XElement> mStack = new();

		/// <summary>
		/// Copies machine flags and the starting composition, then clears every op's pre-bend FZ
		/// list so the AddPreBendFZ calls made during generation start from empty. EmbedImages is
		/// initialised before this body runs, so the testing override below wins, although a caller
		/// can still change it afterwards.
		/// </summary>
		public FoldCodeGenerator(FoldTech ft)
		{
			mMC = (mTech = ft).FMachine;
			mRotary = mMC.Rotary;
			mCTypeRotar = mMC.HasCTypeRotor;
			m7020 = (mMC.Kind == FoldMachine.EKind.T7020);
			mComposition = mTech.JawComposition;
			mGap = mTech.UpperJawSplit;
			ft.Ops.ForEach(a => a.ResetPreBendFZs());

			if (BA.Testing)
			{
				if (BA.BoostFlavor)
				{
					EmbedImages = false;
				}
			}
		}

		/// <summary>
		/// Runs the whole generation in a fixed order. Sides are written between the header and the
		/// tables, because GetFZ4Table registers tables and GenLatoProps sets mDistOverridden while
		/// the sides are being generated.
		/// </summary>
		public System.Xml.Linq.XDocument Generate()
		{
			var doc = new XDocument();
			doc.Add(mRoot = new XElement("Modello"));
			mStack.Push(mRoot);
			mRoot.Add(new XAttribute(XNamespace.Xmlns + "xsi", "http://www.w3.org/2001/XMLSchema-instance"));
			mRoot.Add(new XAttribute(XNamespace.Xmlns + "xsd", "http://www.w3.org/2001/XMLSchema"));

			GenRoot();
			GenerateErgoCentering();
			// Lati is left open across the loop and GenerateBypassedCentering, so the extra bypass
			// Lato ends up beside the real sections.
			Push("Lati");

			foreach (var sec in mTech.Sections)
			{
				if (sec.IsSkipped)
					continue;
				GenSide(sec);
			}

			GenerateBypassedCentering();
			Pop();

			// Geometry is written only when the machine supports model geometry and either
			// embedding flag is on.
			if (mMC.ModelGeometry && (EmbedImages || EmbedModelGeometry))
			{
				new FoldCodeGeometryGenerator(mTech, mRoot).Generate();
			}

			GenerateFZ4Tables();

			// Applied here, not in GenRoot, because mDistOverridden is known only after
			// GenLatoProps has run for every side.
			if(mGripQuotaOverrideElem!=null && mDistOverridden)
            {
				mGripQuotaOverrideElem.SetValue(true);
            }
			
			
			if (EmbedImages)
			{
				// The thumbnail is rendered at 1280×960 and then scaled to 640×480 before being
				// PNG-encoded and stored as base64 text.
				var thumb = mTech.Owner.Model.GetThumbnail(Color32.Transparent, 1280, 960, -60, 45).Bitmap;
				var img = thumb.Resize(640, 480).ToPNG();
				var imgstr = System.Convert.ToBase64String(img);
				Add("Image", imgstr);
			}

			GenUnloadPhase();
			GeneratePartStack(doc);

			return doc;
		}

		/// <summary>
		/// Appends a leaf element under the current top of mStack without changing the nesting. The
		/// element is returned so that a caller can change its value later, as GenRoot does for the
		/// grip-quota override.
		/// </summary>
		XElement Add(string key, object value)
		{
			var elem = new XElement(key, value);
			mStack.Peek().Add(elem);
			return elem;
		}

		/// <summary>
		/// Writes one FZ element: Progressivo is the pre-incremented mnFZ, so the first FZ of a
		/// side is 1, and callers use mnFZ + 1 beforehand to refer to the FZ they are about to
		/// emit. Parameters are padded with 0.0 up to Par10; a longer list is written in full as
		/// Par11 and beyond.
		/// </summary>
		void AddFZ(EFZ code, params object[] pars)
		{
			// The pattern "is 0" matches only a boxed int zero, so only a withdrawal passed as a
			// literal int 0 (not 0.0 or an empty list) zeroes Par6 of a directly preceding Bend.
			if (EFZ.EngageZBW == code && System.Linq.Enumerable.FirstOrDefault<object>(pars) is 0 && mLastFZ?.ElemValueN("NumeroFz") == (int)EFZ.Bend)
			{
				mLastFZ.SetElementValue("Par6", 0.0);
			}

			mLastFZ = Push("FZ");
			Add("Progressivo", ++mnFZ);
			Add("NumeroFz", (int)code);
			var list = pars.ToList();
			while (list.Count < 10)
				list.Add(0.0);
			for (var ff = 0; ff < list.Count; ff++)
				Add("Par" + (ff + 1), list[ff]);

			if (!mRotary)
				Add("FineInserimento", false);

			Pop();
		}
		/// <summary>
		/// FZ counter for the current side. GenSide resets it to 0, so Progressivo restarts in each
		/// Lato.
		/// </summary>
		int mnFZ;

		/// <summary>
		/// Piece lengths recognised in jaw and ENW compositions; a negative sign marks the left
		/// side. MaxJawGap caps the gap values sent by the extra split/pack commands.
		/// </summary>
		const int HornPiece = 199, StdPiece = 160, MaxJawGap = 380;

		/// <summary>
		/// Emits the FZ sequence for one op, in this order: R-axis lift, post-bend manual steps
		/// (which return early), ENW engagement, split/pack, recenter, ZBW engagement, the bend
		/// itself, hemming, ZBW clearing, ENW release and lift before push-in. The order matters
		/// because later steps read and update the tool-state fields set by earlier ones.
		/// </summary>
		void GenOp(FoldOp op)
		{
			/// <summary>(left, right, zbw code)</summary>
			(double, double, FZCode.EZBW) ComputeZBWDist(FoldOp es)
			{
				// Left and right start as NaN so that a side the code does not use can be told
				// apart, and at the end it becomes 0. topMount is the left mount (TopLeft or
				// BotLeft, chosen by code.IsTop()) and botMount is the right one.
				var left = double.NaN;
				var right = double.NaN;
				var code = es.ZBWCode;
				var xexts = new DRange(es.XSpans).Translated(es.MappingPt.X);
				var topMount = mTech.ZBWMounts.FirstOrDefault(a => a.Kind == (code.IsTop() ? ZBWMount.EKind.TopLeft : ZBWMount.EKind.BotLeft));
				var botMount = mTech.ZBWMounts.FirstOrDefault(a => a.Kind == (code.IsTop() ? ZBWMount.EKind.TopRight : ZBWMount.EKind.BotRight));
				var bgl = es.Section.BGLeft.X;
				var bgr = es.Section.BGRight.X;
				// On a rotary machine both distances are measured from the hub X, not from the
				// back-gauge X positions.
				if (mRotary)
				{
					bgl = bgr = FoldUtil7K.HubX(es.Section);
				}
				if (code.UsesLeft())
				{
					// Example: bgl 100 and ZBWLeft 40 give 60. With BladeLimitFlags 1 on a
					// single-side code, the code is raised by 6 and a 200 mm mount is added,
					// giving 260. Adding a first-span Min of 5 then gives 265.
					left = bgl - es.ZBWLeft;
					if (es.BladeLimitFlags == 1 && !code.UsesBoth())
					{
						var len = topMount?.Length ?? xexts.Length;
						code += 6;
						left = bgl - es.ZBWLeft + len;
					}
					left += topMount?.Spans[0].Min ?? 0;
				}
				if (code.UsesRight())
				{
					right = es.ZBWRight - bgr;
					if (es.BladeLimitFlags == 2 && !code.UsesBoth())
					{
						var len = botMount?.Length ?? xexts.Length;
						code += 6;
						right = es.ZBWRight + len - bgr;
					}
					right += botMount?.Spans[0].Min ?? 0;
				}
				// With a finger back gauge on a non-rotary machine, each distance in use is
				// reduced by 14; unused sides are still NaN here and are left alone.
				if (es.Section.BGFinger && !mRotary)
				{
					if (!left.IsNaN())
						left -= 14;
					if (!right.IsNaN())
						right -= 14;
				}
				if (left.IsNaN()) left = 0;
				if (right.IsNaN()) right = 0;

				return (left, right, code);
			}

			if (op.NeedsRAxisLift)
			{
				// Delta is the gripper Z rise from the previous op, capped at 80: a rise of 120
				// gives 80. The blade move is then (80 + thickness + 5), negated unless the
				// previous op folded down, minus BladeGapZ.
				var delta = Math.Min(op.GripperPos.Z - op.PrevOp.GripperPos.Z, 80);
				//Lift blade by delta + thickness
				AddFZ(EFZ.AxisMove, 3, (delta + mTech.Thickness + 5) * (op.PrevOp.IsDownFold ? 1 : -1) - mMC.BladeGapZ, 1, 1);
				//Then lift jaw 10mm before prev gripper to avoid I2BM collision:
				AddFZ(EFZ.AxisMove, 6, -mTech.Thickness, 1, 0);
				//Lift jaw below next gripper
				AddFZ(EFZ.AxisMove, 7, op.PrevOp.GripperPos.Z + delta + 5, 1, 1);
				//Fully lift jaw
				AddFZ(EFZ.AxisMove, 6, op.PrevOp.GripperPos.Y - op.GripperPos.Y, 1, 0, 1);
				AddFZ(EFZ.SetVar, 91, delta.RoundN());
			}

			// Post-bends replay the op's manual steps as axis moves and return, so none of the
			// ENW, ZBW or bend logic below applies to them.
			if (op.IsPostBend)
			{
				var fzvals = op.Flexes[0].PhaseSplits;
				var psval = fzvals[0];
				var end = op.EndTurnAngle;
				var beforeHD = false;
				// Last() throws if no op before this one in the section is a non-post-bend, so a
				// post-bend needs a regular op ahead of it.
				var basey = FoldUtil7K.HubYAtLie((op.Section.Ops.Before(op).Where(a => !a.IsPostBend).Last()), 1);
				var lie0 = 0.0;
				for (var ii = 0; ii < op.ManualSteps.Count; ++ii)
				{
					var step = op.ManualSteps[ii];
					var mstep = op.Steps[ii] as FSGeneric;
					// A pre-bend FZ is registered each time the fold lie changes to a value other
					// than 0 or 1. Its angle is EndTurnAngle × lie in degrees, to one decimal. The
					// first step that reaches lie 1 instead sets op.FZIndex.
					if (!step.FoldLie.EQ(lie0) && !step.FoldLie.EQ(1.0))
					{
						op.PreBend.AddPreBendFZ(mnFZ + 1, (end * step.FoldLie).R2D().Round(1));
						lie0 = step.FoldLie;
					}
					else if (!beforeHD && step.FoldLie.EQ(1))
					{
						op.FZIndex = mnFZ + 1;
						beforeHD = true;
					}

					var axval = (int)step.Axis;
					var posval = step.Axis switch
					{
						FZCode.EAxis.X or FZCode.EAxis.X2 => basey - mstep.Hub1.Org.Y, //Lift Inverse
						FZCode.EAxis.Y => mstep.Jaw1, // Lift value
						FZCode.EAxis.BY => mstep.Blade1.Z,
						FZCode.EAxis.BX => -mstep.Blade1.Y,
						FZCode.EAxis.R => mstep.Hub1.Org.Z,
						FZCode.EAxis.Ycorr => 0.0, // read-only
						FZCode.EAxis.Xcorr => 0.0, // read-only
						_ => 0.0,
					};
					// X and X2 steps send Par4 = 0 and Par5 = 1; every other axis sends Par4 = 1
					// and Par5 = 0.
					AddFZ(EFZ.AxisMove, axval, posval.Round(2), 1, (step.Axis is FZCode.EAxis.X or FZCode.EAxis.X2) ? 0 : 1, (step.Axis is FZCode.EAxis.X or FZCode.EAxis.X2) ? 1 : 0);
					if (step.WaitTime > 0)
						AddFZ(EFZ.Delay, step.WaitTime);
				}
				return;
			}

			//PRE BEND
			if (op.UsesENWTool && !op.UsesENWForPreBend || op.ENWDownRadius)
			{
				//Process preceding bend:
				if (!mENWEngaged)
				{
					var ydy = op.DYBeforeENWInsert;
					// A down radius adds 9.5 to the pre-insert move.
					if (op.ENWDownRadius)
						ydy += 9.5f;
					// B27 controls get a separate blade back-off move followed by a bare engage.
					// Other controls pass the move inside EngageENW, with a flag that is 1 only
					// when the move exceeds 0.1: a move of 0.05 sends flag 0.
					if (mMC.ControlType == "B27")
					{
						if (ydy > 0.1)
						{
							//Back off blade axis first:
							AddFZ(EFZ.AxisMove, 6, -ydy, 1, 0, 1);
						}
						AddFZ(EFZ.EngageENW, 1);
					}
					else
					{
						AddFZ(EFZ.EngageENW, 1, 0, ydy, !ydy.EQ(0, 0.1) ? 1 : 0);
					}
					mENWEngaged = true;
				}
			}


			// Section starts are split or packed in GenSideStart, which runs before GenOp for that
			// op.
			if (!op.IsSectionStart)
			{
				GenSplitOrPack(op);
			}

			if (op.IsSectionStart && op.Section.DoRecenter && !op.Section.IsBGMIssing)
			{
				var side = op.Section;
				// GetFZ38Params also writes mDXBGRef, which GenSide later emits as machine
				// variable 38.
				side.GetFZ38Params(out var p1, out var p2, out var no, out mDXBGRef, out int ang0inc, out int upperjaw);
				// When the horn insert must follow the recenter, the upper-jaw parameter is sent
				// as 0 and the horn contraction is emitted here; otherwise GenSideStart has
				// already emitted it.
				var elimate = OutputHornInsertAfterRecenter(op) && (side.UseLeftHorn || side.UseRightHorn);
				AddFZ(EFZ.Recenter, 2, p1.X, p1.Y, p2.X, p2.Y, no, 4, 0.2, ang0inc, elimate ? 0 : upperjaw, side.UsePusher ? 1 : 0);
				if (elimate)
				{
					GenHornContraction(op);
				}
			}


			if (op.UsesENWForPreBend && !mENWEngaged)
			{
				GenEngageENW(op, preClose: true);
			}

			// ZBW is (re)engaged when the code changes, or when a ZBW op has not been pre-engaged
			// by the previous op's disengage sequence.
			if (mZBW != op.ZBWCode || op.UsesZBWTool && !mZBWPreEngaged)
			{
				(var left, var right, var zbwcode) = ComputeZBWDist(op);
				(double clearance, var abdlift, var abdyoff) = (op.ZBWInsertClearance, 0.0, 0.0);
				// A withdrawal (None) uses the clearance remembered from the last ZBW op, while a
				// ZBW op records its own extraction clearance for the withdrawal that will follow.
				if (zbwcode == FZCode.EZBW.None)
					clearance = mZBWExtractClearance;
				if (op.UsesZBWTool)
				{
					(abdlift, abdyoff) = (op.ZBWAvoidEngage.Z, -op.ZBWAvoidEngage.Y);
					mZBWExtractClearance = op.ZBWExtractClearance;
				}

				if (zbwcode != FZCode.EZBW.None)
				{
					// Before the first ZBW op of a section on a non-rotary machine, variable 35 is
					// set to 1.
					if (op == (op.Section.Ops.FirstOrDefault(a => a.UsesZBWTool)) && !mRotary)
						AddFZ(EFZ.SetVar, 35, 1);
				}

				// Par7 is 0 for a side-branch op and 1 otherwise. The code stored in mZBW may be
				// the +6 variant from ComputeZBWDist.
				AddFZ(EFZ.EngageZBW, (int)zbwcode, left.Round(2), right.Round(2), clearance.ToS(1), abdlift, abdyoff, op.IsSideBranch ? 0 : 1, op.DistToPrevBend.ToS(2));
				mZBW = zbwcode;
			}

			if (op.UsesENWForPreBend)
			{
				AddFZ(EFZ.ExtendENWtoBend, 1);
				const double ENWPreBendOvershoot = 3.0; //This is how much we push past the bend angle
				// The jaw is pushed 3 past the bend less the sheet thickness: thickness 1.5 gives
				// −1.5. The matching pre-bend FZ is registered at 45°.
				var ydy = -(ENWPreBendOvershoot - op.Thickness);
				op.AddPreBendFZ(mnFZ + 1, 45.0);
				AddFZ(EFZ.JawDown, ydy.ToS(2), 0, 500, 0, 0, 0, 0, 0, 0, 2);
				AddFZ(EFZ.AxisMove, 1, 6, 1, 1);
				AddFZ(EFZ.ExtendENWtoBend, 0);
			}

			// Computed before the bend because it also suppresses the blade lift after the bend.
			// It is true for a ZBW op that is last, ends its section, or is followed by a
			// different ZBW code.
			var clearZBW = op.UsesZBWTool && (op.NextOp == null || op.NextOp.ZBWCode != op.ZBWCode || op.IsSectionEnd);

			// A custom air gap is set before a non-radius bend and sent back to 0 right after the
			// Bend.
			if (op.HasCustomAirGap && !op.IsRadiusBend)
			{
				AddFZ(EFZ.AdjustAirGap, op.AirGap.Round(2));
			}

			// Variable 7 is set just for a small down Z-bend and reset to 0 after the Bend.
			if (op.IsSmallZBend2 && op.IsDownFold)
			{
				AddFZ(EFZ.SetVar, 7, op.MCSideBound0.ZMax.Round(0) + 5);
			}

			if (op.IsRadiusBend)
			{
				var angle = op.Angle.R2D() * (op.IsDownFold ? -1 : 1);
				// Step size is flat width divided by bump steps, clamped to 1..10: 45/6 gives 7.5,
				// while 120/6 = 20 becomes 10. It is sent plus 0.001 to three decimals.
				var passo = op.FlatWidth / op.BumpStepCount;
				passo = passo.Clamp(1, 10);
				var spineradius = op.Flexes[0].Spine.Radius;

				if (op.ENWDownRadius)
				{
					// before bump: insert enw (because of ZBW blades)
					AddFZ(EFZ.ExtendENWtoBend, 1);
					// before bump: lift to clear part
					var ydymove = (op.FoldedBound.ZMin - 10 - op.ZBWHeight).RoundN();

					AddFZ(EFZ.AxisMove, 3, ydymove, 1, 1);
					AddFZ(EFZ.NegativeBendWithENW, op.FlangeHeight.ToS(2), 0, angle.ToS(2), spineradius.ToS(2), (passo + 0.001).ToS(3));
					// Unlike the other bend paths, FZIndex here is the FZ just emitted (mnFZ), not
					// mnFZ + 1.
					op.FZIndex = mnFZ;
					// after bump
					AddFZ(EFZ.ExtendENWtoBend, 0);
				}
				else
				{
					// For an up radius bend with blade avoidance, the blade is lifted clear,
					// shifted by the avoidance Y, lowered by 1 and shifted back before the
					// RadiusBend.
					if (!op.BladeAvoidance.IsZero && !op.IsDownFold)
					{
						var ydymove = (op.FlatBoundNearMC.ZMin - 10 - op.ZBWHeight).RoundN();
						AddFZ(EFZ.AxisMove, 3, ydymove, 1, 1); //First lift blade to clear the part
						AddFZ(EFZ.AxisMove, op.GetFZ31AxisX(), -op.BladeAvoidance.Y, 1, 0, 1);
						AddFZ(EFZ.AxisMove, 3, -1, 1, 1);
						AddFZ(EFZ.AxisMove, op.GetFZ31AxisX(), +op.BladeAvoidance.Y, 1, 0, 1);
					}

					// The last parameter is the 1-based FZ4 table id, shared by radius bends with
					// matching shape.
					AddFZ(EFZ.RadiusBend, op.FlangeHeight.ToS(2), 0, angle.ToS(2), spineradius.ToS(2), 0, (passo + 0.001).ToS(3), GetFZ4Table(op));
					op.FZIndex = mnFZ;
				}
			}
			else
			{
				var optype = FZCode.EAcute.None;
				var angle = op.Angle.R2D();
				double alimit = mMC.TwoBladeFoldAngle;
				// A ZBW-tool op uses a fixed angle limit in place of the machine's two-blade
				// angle. Only bends above the limit are treated as acute.
				if (op.UsesZBWTool)
					alimit = 1.745503785;
				if (op.Angle > alimit)
				{
					optype = op.IsTwoBladeFold ? FZCode.EAcute.TwoBlades : FZCode.EAcute.GripperIn;
				}
				if (op.AcuteUsing135Blade)
				{
					optype = FZCode.EAcute.AirGap;
				}
				// The angle is clamped to ±135° before the sign is applied, so a 150° down-fold is
				// sent as −135.
				angle = angle.Clamp(-135, 135) * (op.IsDownFold ? -1 : 1);

				double par6, y0corr = 0.0;
				if (!op.BladeAvoidance.IsZero && !op.UsesZBWTool)
				{
					// Blade avoidance sets Par6 and the Y correction directly. Otherwise Par6
					// takes the lift deferred by the previous op, and mFZ1Par6 is cleared right
					// after so the lift is sent only once.
					par6 = op.BladeAvoidance.Z.Round(1);
					y0corr = -op.BladeAvoidance.Y.Round(1);
				}
				else
				{
					par6 = mFZ1Par6.Round(1);
				}

				mFZ1Par6 = 0;
				// 2 is sent when PressureMultiplier is unset; otherwise true gives 1 and false
				// gives 0.
				var newcore = 2;
				if (op.PressureMultiplier != null)
				{
					newcore = op.PressureMultiplier.Value ? 1 : 0;
				}
				var flangeheight = op.FlangeHeight;
				if (flangeheight.IsZero() && op.UsesZBWTool)
					flangeheight = op.AltFlangeHeight;
				// Only gripper-in acute bends send an air gap of −0.1.
				double airgap2 = (optype == FZCode.EAcute.GripperIn) ? -0.1 : 0.0;
				if (!op.UseTwoStrokesForAirGap && op.UsesACB)
				{
					AddFZ(EFZ.ACBMeasure);
				}
				op.FZIndex = mnFZ + 1;
				var bendangle = angle.Round(2);
				// Two-stroke bends first bend to 30° with the sign of the angle (−90 gives −30)
				// and no acute type, then bend again to the full angle. The ACB measure moves to
				// just before the second stroke.
				if (op.UseTwoStrokesForAirGap)
				{
					bendangle = 30 * Math.Sign(angle);
				}
				if (op.IsPreBend)
				{
					op.AddPreBendFZ(mnFZ + 1, op.EndTurnAngle.R2D().Round(1));
				}

				AddFZ(EFZ.Bend, Math.Max(flangeheight, 0.01).ToS(2), 0, bendangle, 0, airgap2, par6, y0corr, (int)(op.UseTwoStrokesForAirGap ? FZCode.EAcute.None : optype), 1, newcore);
				if (op.IsSmallZBend2 && op.IsDownFold)
				{
					AddFZ(EFZ.SetVar, 7, 0);
				}
				if (op.HasCustomAirGap)
				{
					AddFZ(EFZ.AdjustAirGap, 0);
				}
				if (op.UseTwoStrokesForAirGap)
				{
					if (op.UsesACB)
					{
						AddFZ(EFZ.ACBMeasure);
					}
					// The pre-bend at 30° is tied to the first stroke's index before FZIndex moves
					// on to the second stroke.
					op.AddPreBendFZ(op.FZIndex, 30.0);
					op.FZIndex = mnFZ + 1;
					AddFZ(EFZ.Bend, 0, 0, angle.ToS(3), 0, airgap2, 0, 0, (int)optype, 1, newcore);
				}
				if (!op.BladeLiftAfterBend.IsZero())
				{
					// The lift is skipped when the ZBW is cleared right after this bend, unless
					// the op still needs flattening.
					if (!clearZBW || op.NeedsFlattening)
					{
						var dy = op.BladeLiftAfterBend;

						//make sure gap is clear
						if (dy > 0)
						{
							// Example: a lift of 20 with BladeGapZ 2 and ZBWHeight 5 gives 23. A
							// lowering of −20 gives −25.
							dy -= mMC.BladeGapZ;
							dy += op.ZBWHeight;//the zbw blades don't lift with this command so need to increase the lift by the zbw blade height
						}
						else if (dy < 0)
						{
							dy -= op.ZBWHeight;//the zbw blades don't lift with this command so need to increase the lift by the zbw blade height
						}
						// A down-fold followed, within the same side, by a non-down, non-radius
						// bend keeps its lift and sends it later as Par6 of that bend. The stored
						// value leaves out the ZBW height.
						var delayLift = op.IsDownFold && !op.IsSectionEnd && !op.NextOp.IsDownFold && !op.NextOp.IsRadiusBend;
						if (!delayLift)
						{
							AddFZ(EFZ.AxisMove, 3, dy.ToS(1), 1, 1);
						}
						else if (delayLift)
						{
							mFZ1Par6 = (op.BladeLiftAfterBend - mMC.BladeGapZ);
						}
					}
				}

				if (op.NeedsFlattening)
				{
					// Flattening registers a 135° pre-bend at the bend's index. A heel-hem path
					// with more than one point goes through GenHeelHem; otherwise a single Hem FZ
					// is sent.
					op.AddPreBendFZ(op.FZIndex, 135.0);
					if (op.HeelHemPath != null && op.HeelHemPath.Length > 1)
					{
						GenHeelHem(op);
					}
					else
					{
						var data = op.HemData;
						op.FZIndex = mnFZ + 1;
						// Sheets thinner than 1.001 mm on a down-fold get 20 added to the jaw
						// opening and to the grip Z.
						double jdy = op.IsDownFold && mTech.Thickness < 1.001 ? 20 : 0;
						AddFZ(EFZ.Hem, data.GripYIn, data.JawZOpen + jdy, data.BladeZ - data.JawZOpen, data.GripZ + jdy, 0, 0, data.GripDYHem, op.CustomJawZHem, 1, 0);
					}

					if (op.RecenterAfter)
					{
						PoseSheet ps = op.OnePoseSheet;
						// The recenter uses the pose bound of this op's flexes, widened by
						// BGXSlack on X and placed at −(radius + thickness) on Y. The lift and jaw
						// flags come from machine settings.
						var tb = new Bound3(op.Flexes.Select(a => ps[a].Bound));
						var xoff = op.Settings.BGXSlack;
						var y0off = op.Radius + op.Tech.Thickness;

						var lift = mTech.FMachine.Settings.KeepRAxisHighFZ38 ? 1 : 0;
						var jaw = mTech.FMachine.Settings.LowerJawFZ38 ? 1 : 0;
						AddFZ(EFZ.Recenter, 2, -tb.XMin + xoff, -y0off, tb.XMax + xoff, -y0off, 0, 4, 0.2, lift, jaw, op.Section.UsePusher ? 1 : 0);
					}
				}
			}

			if (clearZBW)
			{
				// Example: a YMin of −12.3 makes ypmin −12.3, so a part that retracts on disengage
				// is first moved by −17.3.
				var ypmin = System.Math.Round(System.Math.Min(0, op.FoldedBoundAboveBP.YMin), 2);
				if (ypmin < 0 && op.PartRetractZBWDisengage)//If the blades are over-retracted the sheet doesn't lift with the blades
				{
					AddFZ(EFZ.AxisMove, op.GetFZ31AxisX(), -5.0 + ypmin, 1, 0, 1);
				}

				if (!op.IsSectionEnd)
				{
					var abdyoff = -op.ZBWAvoidDisengage.Y;
					AddFZ(EFZ.EngageZBW, 0, 0, 0, mZBWExtractClearance.ToS(1), op.ZBWAvoidDisengage.Z, abdyoff);
					mZBW = FZCode.EZBW.None;
					mZBWPreEngaged = false;

					// When the next op also uses ZBW and the part moves with the blades, the next
					// engagement is done now: widen by the clearance, offset, then lower 5 to
					// close. Afterwards mZBW equals the next op's raw code and mZBWPreEngaged is
					// set, so that op's GenOp emits no second EngageZBW.
					if (op.NextOp.UsesZBWTool && (op.PartRetractZBWDisengage || op.NextOp.PartRetractZBWEngage))
					{
						var zbwtowidd = 0f.ToS();
						(var l, var r, mZBW) = ComputeZBWDist(op.NextOp);
						l = l.Round(2);
						r = r.Round(2);
						var abdlift = 0.0;
						if (op.NextOp.PartRetractZBWEngage && (!op.PartRetractZBWDisengage))
						{
							zbwtowidd = op.NextOp.ZBWInsertClearance.ToS(1);
							abdlift = Math.Max(op.NextOp.ZBWAvoidEngage.Z, op.ZBWAvoidDisengage.Z);
							abdyoff = -op.NextOp.ZBWAvoidEngage.Y;
						}
						else if (op.PartRetractZBWDisengage)
						{
							zbwtowidd = op.ZBWExtractClearance.ToS(1);
							abdlift = op.ZBWAvoidDisengage.Z;
						}

						// ENW state is brought in line with the next op before the blades
						// re-engage, engaging or releasing it only when the flag disagrees.
						if (op.NextOp.UsesENWTool)
						{
							if (!mENWEngaged)
							{
								GenEngageENW(op.NextOp, preClose: false);
								mENWEngaged = true;
							}
						}
						else
						{
							if (mENWEngaged)
							{
								AddFZ(EFZ.EngageENW, 0);
								mENWEngaged = false;
							}
						}

						//Widen the gap by zbwtowidd
						AddFZ(EFZ.EngageZBW, (int)mZBW, l, r, zbwtowidd, abdlift, abdyoff, op.NextOp.IsSideBranch ? 0 : 1, op.NextOp.DistToPrevBend.ToS(2));
						AddFZ(EFZ.EngageZBW, (int)mZBW, l, r, zbwtowidd, abdlift, -5.0 + ypmin);
						//Lower the extra towidd inside the gap, to insert/close
						AddFZ(EFZ.EngageZBW, (int)mZBW, l, r, zbwtowidd, 5.0, 0);

						mZBW = op.NextOp.ZBWCode;
						mZBWPreEngaged = true;
						mZBWExtractClearance = op.NextOp.ZBWExtractClearance;
					}
				}
				else
				{
					AddFZ(EFZ.EngageZBW, 0, 0, 0, mZBWExtractClearance.ToS(1), op.ZBWAvoidDisengage.Z, -op.ZBWAvoidDisengage.Y);
					mZBW = FZCode.EZBW.None;
					mZBWPreEngaged = false;
				}
			}

			if (mENWEngaged)
			{
				// For the last op, the first op of the tech decides whether the ENW is still
				// needed.
				var nop = op.NextOp ?? mTech.Ops[0];
				if (!nop.UsesENWTool && (!op.IsSectionEnd || !op.Section.NeedsManualExtract))
				{
					// At a section end with an extraction route, the ENW stays engaged here and
					// GenSideEnd releases it after the route.
					if (!op.IsSectionEnd || op.Section.ExtractRoute.Count == 0)
					{
						if (op.FoldedBoundAboveBP.YMin < -mTech.Thickness && !op.IsSectionEnd)
						{
							AddFZ(EFZ.AxisMove, op.GetFZ31AxisX(), op.FoldedBoundAboveBP.YMin - 5, 1, 0, 1);
						}
						AddFZ(EFZ.EngageENW, 0);
						mENWEngaged = false;

						var isLast = op.Section.Ops.Last() == op;
						// With horns and more ops in the section, the part is moved by the gripper
						// Y change, then the horns are cycled around a lift of thickness + 5.
						if ((op.Section.UseLeftHorn || op.Section.UseRightHorn) && !isLast)
						{
							var lhorn = op.Section.UseLeftHorn ? 50 : 0;
							var rhorn = op.Section.UseRightHorn ? 50 : 0;

							AddFZ(EFZ.AxisMove, op.GetFZ31AxisX(), op.GripperPos.Y - op.NextOp.GripperPos.Y, 1, 0, 1);
							AddFZ(EFZ.HornMove, lhorn, rhorn, 1);
							AddFZ(EFZ.AxisMove, 1, (op.Thickness + 5).Round(0), 1, 1);
							AddFZ(EFZ.HornMove, lhorn, rhorn, 0);
						}
					}
				}

				else if (op.NextOp != null && op.NextOp.UsesENWForPreBend)
				{
					GenEngageENW(op.NextOp);
				}
			}
			else
			{
				if (op.Section.UseLeftHorn || op.Section.UseRightHorn)
				{
					var fp = op.Section.Ops.Last() == op;
					// The last-op check keeps NextOp inside the section before the ENW is engaged
					// ahead of the horn extraction.
					if (!fp && op.NextOp.UsesENWTool) // Try to forsee ENW insertion before horn extraction
					{
						GenEngageENW(op.NextOp);
					}
				}
			}

			if (!op.IsSectionEnd && op.LiftBeforePushIn)
			{
				// Example: ZMax 60 and thickness 2 give 72. This is capped at open height minus
				// ENW height minus plate height minus 5: 300, 100 and 20 give 175, so 72 is sent.
				var z = Math.Round(op.FullFoldedBound.ZMax + 10 + mTech.Thickness, 0);
				z = Math.Min(z, mMC.OpenHeight - op.ENWHeight - mMC.ENWPlateHeight - 5);
				AddFZ(EFZ.AxisMove, 1, z, 1, 1);
			}
		}

		/// <summary>
		/// Moves the part by the gripper Y change between ops. With no previous op, it uses the
		/// flange height plus twice the thickness. With a DYBeforeENWInsert, the part is first moved
		/// by it, and the rest of the move is applied after engaging.
		/// </summary>
		void GenEngageENW(FoldOp op, bool preClose = true)
		{
			var ydy = -op.FlangeHeight;
			double postmove = 0.0;
			if (op.PrevOp != null)
			{
				var prevy = op.PrevOp[EFPhase.Fold].GripperPos(1).Y;
				var thisy = op[EFPhase.Fold].GripperPos(0).Y;
				ydy = prevy - thisy;
			}
			else
			{
				ydy -= 2 * op.Thickness;
			}

			ydy = ydy.Round(2);
			if (op.DYBeforeENWInsert > 0.1) //above the part by remaining amount
			{
				// Example: ydy -30 and DYBeforeENWInsert 20 give a first move of -20 and a final
				// move of -30 + 20 = -10; ydy -10 gives a first move of -20 and a final move of 10.
				postmove = op.DYBeforeENWInsert + ydy;
				ydy = -op.DYBeforeENWInsert;
			}

			AddFZ(EFZ.AxisMove, op.GetFZ31AxisX(), ydy.ToString(), 1, 0, 1);
			// Already-engaged calls (such as the early call when the next op pre-bends with ENW)
			// skip the horn cycle and the engage, and only issue the moves.
			if (!mENWEngaged)
			{
				var lhorn = op.Section.UseLeftHorn;
				var rhorn = op.Section.UseRightHorn;
				if (lhorn || rhorn)
				{
					// Horns go out, axis 1 moves to 70, and the horns return before the ENW
					// engages.
					AddFZ(EFZ.HornMove, lhorn ? 50 : 0, rhorn ? 50 : 0, 1);
					AddFZ(EFZ.AxisMove, 1, 70, 1, 1);

					AddFZ(EFZ.HornMove, lhorn ? 50 : 0, rhorn ? 50 : 0, 0);
				}
				AddFZ(EFZ.EngageENW, 1);
				mENWEngaged = true;
			}
			if (preClose)
			{
				AddFZ(EFZ.AxisMove, 1, 6, 1, 1);
			}

			if (postmove != 0.0)
			{
				AddFZ(EFZ.AxisMove, op.GetFZ31AxisX(), postmove.Round(3), 1, 0, 1);
			}
		}

		void GenHeelHem(FoldOp op)
		{
			var path = op.HeelHemPath;
			// The special branch reads path points 0 to 5, and point 6 when the op does not end
			// its section. X values come from the even indices and Y values from the odd ones.
			if (op.SpecialHeelHem)
			{
				var lhorn = op.Section.UseLeftHorn;
				var rhorn = op.Section.UseRightHorn;
				var anyhorn = lhorn || rhorn;
				var emburn = op.HemWithENW300;

				AddFZ(EFZ.AxisMove, op.GetFZ31AxisX(), -path[0].X, 1, 0, 1);
				if (anyhorn)
				{
					AddFZ(EFZ.HornMove, lhorn ? 50 : 0, rhorn ? 50 : 0, 1);
				}
				// With horns and no ENW300, the Y moves are raised by 50.
				AddFZ(EFZ.AxisMove, 1, path[1].Y + ((anyhorn && !emburn) ? 50 : 0), 1, 1);
				AddFZ(EFZ.AxisMove, op.GetFZ31AxisX(), -path[2].X, 1, 0, 1);
				if (op.UsesENWTool)
				{
					AddFZ(EFZ.EngageENW, 0);
					mENWEngaged = false;
				}
				if (anyhorn)
				{
					AddFZ(EFZ.HornMove, lhorn ? 50 : 0, rhorn ? 50 : 0, 0);
				}
				if (emburn)
				{
					AddFZ(EFZ.EngageENW, 1);
					mENWEngaged = true;
					AddFZ(EFZ.ExtendENWtoBend, 1);
				}

				// A wider hem jaw is set just for the hem and restored right after it, through the
				// composition overload of GenSplitOrPack.
				if (op.HemWithWiderJaw && !emburn)
				{
					GenSplitOrPack(op.JawComposition, op.JawCompositionForHem, false, null);
				}
				var enwheight = emburn ? mTech.ENWHeight : 0.0;
				AddFZ(EFZ.AxisMove, 1, (path[3].Y - enwheight).Round(2), 1, 1);
				AddFZ(EFZ.AxisMove, op.GetFZ31AxisX(), -path[4].X, 1, 0, 1);
				var glim = op.FlatteningHeight;
				// ENW300 hemming lowers the flattening limit by 4, and the ENW height is
				// subtracted from the Y moves.
				if (op.HemWithENW300) glim -= 4;
				// FZIndex points at the JawDown that does the flattening.
				op.FZIndex = mnFZ + 1;
				AddFZ(EFZ.JawDown, glim.Round(3), 0, 500, 0, 0, 0, 0, 0, 1, 2);
				AddFZ(EFZ.AxisMove, 1, (path[5].Y + ((anyhorn && !emburn) ? 50 : 0) - enwheight).Round(2), 1, 1);

				if (op.HemWithWiderJaw && !emburn)
				{
					GenSplitOrPack(op.JawCompositionForHem, op.JawComposition, false, null);
				}
				if (op.UsesENWTool && op.NextOp != null && op.NextOp.UsesENWTool)
				{
					AddFZ(EFZ.EngageENW, 1);
					mENWEngaged = true;
				}
				if (emburn)
				{
					AddFZ(EFZ.ExtendENWtoBend, 0);
					AddFZ(EFZ.EngageENW, 0);
					mENWEngaged = false;
				}
				// If the side continues, the part is moved back by path point 6 and lifted by
				// thickness + 5, with horns cycled around the lift.
				if (!op.IsSectionEnd)
				{
					//Undo transfer to next part position
					AddFZ(EFZ.AxisMove, op.GetFZ31AxisX(), -path[6].X, 1, 0, 1);
					if (anyhorn)
					{
						AddFZ(EFZ.HornMove, lhorn ? 50 : 0, rhorn ? 50 : 0, 1);
					}
					AddFZ(EFZ.AxisMove, 1, op.Thickness + 5, 1, 1);
					if (anyhorn)
					{
						AddFZ(EFZ.HornMove, lhorn ? 50 : 0, rhorn ? 50 : 0, 0);
					}
				}
			}
			else
			{
				//Very simple version of the heel hem move
				var x1 = path[0].X;
				var y1 = path[1].Y;
				var x2 = -path[2].X;
				var y2 = path[3].Y;
				var x3 = -path[4].X;
				if (!op.IsSectionEnd)
				{
					// Variable 13 gets the first Y only when another op follows in the side.
					AddFZ(EFZ.SetVar, 13, y1);
				}

				op.AddPreBendFZ(op.FZIndex, 135.0);
				op.FZIndex = mnFZ + 1;
				var data = op.HemData;
				var bz = data.BladeZ - data.JawZOpen;

				var jz = op.CustomJawZHem.Round(3);

				// The same thin-sheet down-fold adjustment of 20 as in the plain Hem applies to
				// the Y and grip values.
				var jdy = op.IsDownFold && mTech.Thickness < 1.001 ? 20 : 0; //if thick then the jaw is not lowered for startup bend by 20, so no need for this

				AddFZ(EFZ.Hem, x1, y1 + jdy, bz, jdy, x2, y2, x3, jz, 1);
				if (!op.IsSectionEnd)
				{
					AddFZ(EFZ.AxisMove, op.GetFZ31AxisX(), -path[6].X, 1, 0, 1);
				}
			}
		}


		/// <summary>
		/// On rotary machines other than the 7020, when no section gauges the part (index −1), an
		/// extra empty Lato rotates to the gauging angle plus 180°.
		/// </summary>
		void GenerateBypassedCentering()
		{
			if (mRotary && !m7020)
			{
				var pstk = mTech.Centering.GaugingSectionIndex;
				const double Threshold = 0.001;
				if (pstk is -1)
				{
					var ctheta = Geo.NormalizeAngle(mTech.Centering.GaugingTheta + Math.PI);
					var sec = new FoldSection(mTech, Array.Empty<FoldOp>(), mTech.Model.Baseplane);
					var firstSec = mTech.Sections.FirstOrDefault(a => a.Name == "L1");
					var ftheta = firstSec?.Centering.Theta ?? ctheta;
					var diff = (ctheta - ftheta).R2D();
					// The difference is made non-negative: −90 becomes 270 and names the side C2.
					// Differences of 0, 180 and 90 give L1, L2 and C1.
					if (diff < -Threshold) diff += 360.0;
					if (diff.EQ(0, Threshold))
						sec.Name = "L1";
					else if (diff.EQ(180, Threshold))
						sec.Name = "L2";
					else if (diff.EQ(90, Threshold))
						sec.Name = "C1";
					else if (diff.EQ(270, Threshold))
						sec.Name = "C2";
					else
					{
						// Other angles get the next L number after the highest one among unskipped
						// sections, and at least L3: with L1 to L3 present, 45° gives L4.
						var ind = 2;
						foreach (var sec2 in mTech.UnskippedSections)
						{
							if (sec2.Name0 == 'L')
								ind = Math.Max(ind, sec2.Name[1..].ToInt());
						}
						sec.Name = $"L{ind + 1}";
					}
					sec.Centering.Theta = ctheta;

					Push("Lato");
					Add("NomeLato", sec.Name);
					sec.FZIndex = ++mnSideIndex;
					GenSideRotation(sec);
					Pop();
				}
			}
		}

		/// <summary>
		/// Names of non-empty sides that have no back gauge, collected by GenSideRotation so the
		/// caller can report them.
		/// </summary>
		public List<string> CantCenter = new();
		public bool EmbedImages = true;
		public bool EmbedModelGeometry = BA.Testing;

		/// <summary>
		/// Reuses an existing table when radius and angle are within 0.1, the step count is equal
		/// and the deforming length is within 200. Otherwise the table is appended, and ids run 1,
		/// 2, 3 in registration order.
		/// </summary>
		int GetFZ4Table(FoldOp op)
		{
			foreach (var (a, b) in mFZ4Tables)
			{
				if (a.Radius.EQ(op.Radius, 0.1) && a.Angle.EQ(op.Angle, 0.1) && a.BumpStepCount == op.BumpStepCount && a.DeformingLength.EQ(op.DeformingLength, 200.0))
					return b;
			}
			var rv = mFZ4Tables.Count + 1;
			mFZ4Tables.Add((op, rv));
			return rv;
		}

		void GenerateFZ4Tables()
		{
			if (mFZ4Tables.Count == 0)
				return;
			Push("TraiettorieFz4");
			foreach (var (op, id) in mFZ4Tables)
			{
				Push("TraiettoriaFz4");
				Add("Codice", id);
				var angle = Math.Round((op.Angle * (op.IsDownFold ? -1 : 1)).R2D(), 2);
				Add("Angolo", angle);
				Add("RaggioInterno", op.Radius);
				var passo = op.FlatWidth / op.BumpStepCount;
				// The step is clamped to 1..10 and then raised by 0.001, the same value sent with
				// the RadiusBend itself.
				passo = Math.Round(passo.Clamp(1, 10) + 0.001, 3);
				Add("PassoManipolatore", passo);
				Add("FibraNeutra", (mTech.KFactor * mTech.Thickness).ToS(3));

				Push("ListaPunti");
				// Points cover the neutral-fibre arc: 90° with radius 10, K-factor 0.4 and
				// thickness 2 gives 1.5708 × 10.8 ≈ 16.96. With a step of 7.501 that is three
				// points, each 30° further on with a commanded increment of 30.
				var steptrace = Math.Abs(angle.D2R() * (op.Radius + mTech.KFactor * op.Thickness));
				var routsize = (int)Math.Ceiling(steptrace / passo);
				var lasta = 0.0;
				for (var ii = 0; ii < routsize; ii++)
				{
					Push("PuntoFz4");
					Add("Index", ii + 1);
					Add("Passo", 0);
					// Point angles use the unsigned op angle, while the table header angle carries
					// the down-fold sign.
					var a = op.Angle.R2D() / routsize * (ii + 1);
					Add("Angolo", Math.Round(a, 2));
					Add("AngoloComandato", Math.Round(a - lasta, 2));
					lasta = a;
					Add("CorrezioneAngoloComandato", 0);
					Add("Traferro", op.AirGap);
					Pop();
				}
				Pop();
				Pop();
			}
			Pop();
		}

		/// <summary>
		/// Written only for a 7020 with ergonomic centering enabled.
		/// </summary>
		void GenerateErgoCentering()
		{
			if (mMC.Kind != FoldMachine.EKind.T7020)
				return;
			var ec = mTech.ErgoCentering;
			if (!ec.Enabled)
				return;
			Push("ErgonomicCenteringData");

			// The ? in each name is replaced by Z for the point's X and by X for its Y, so each
			// position becomes two elements.
			void Set(string name, Point2 pt) { Add(name.Replace('?', 'Z'), pt.X.ToS(2)); Add(name.Replace('?', 'X'), pt.Y.ToS(2)); }

			Add("ZPanelCenter", ec.PCenterX.ToS(1));
			Add("Cycle", $"{ec.Plier}Grip");
			// Left positions are mirrored. Regripping writes the position of the plier opposite
			// the one used.
			if (ec.Plier != FErgoCentering.EPlier.Right)
				Set("LeftGauge?Position", ec.GripL.HMirror());
			if (ec.Plier != FErgoCentering.EPlier.Left)
				Set("RightGauge?Position", ec.GripR);
			if (ec.Regrip)
			{
				Add("EnableDoublePliersReGripping", true);
				if (ec.Plier == FErgoCentering.EPlier.Left)
					Set("Zbw2?ReGrippingPosition", ec.GripR);
				if (ec.Plier == FErgoCentering.EPlier.Right)
					Set("Zbw1?ReGrippingPosition", ec.GripL.HMirror());
			}
			Pop();
		}

		/// <summary>
		/// Nothing is written without a QPallet. Each stack marked for output (OutputXML 1, or −1
		/// without error) temporarily switches the shared centering to that stack's angle, mode and
		/// flip before adding its part data to the root.
		/// </summary>
		void GeneratePartStack(XDocument doc)
		{
			var qpal = mTech.QPallet; if (qpal is null) return;
			var b = new KB40Pallet();

			var centering = mTech.Centering;

			var oldangle = centering.KB40StackTheta;
			var oldmode = centering.KB40LoadMode;
			var oldflip = mTech.Loading.KB40Flipped;

			var stks = mTech.Centering.KB40Stacks.Prioritized(a => BA.AngleEQ(oldangle, a.StackTheta) && oldflip == a.Flipped).Prioritized(a => oldmode == a.Mode);

			foreach(var memo in stks)
			{
				var outputFZ60 = memo.OutputXML == 1 || (memo.OutputXML == -1 && !memo.Error);
				if (outputFZ60)
				{
					mTech.Centering.SwitchToKB40StackTheta(memo.StackTheta, memo.Mode, memo.Flipped);
					b.AddPartForNCCode(mTech, doc.Root, memo);
				}
			}
			Push("LoadingInfo");
			b.SaveImp(mStack.Peek());
			Pop();
			// Restores the centering settings captured before the loop, since the switches above
			// change shared state.
			mTech.Centering.SwitchToKB40StackTheta(oldangle, oldmode, oldflip);
		}

		/// <summary>
		/// Only rotary machines with non-default unloading get this block.
		/// </summary>
		void GenUnloadPhase()
		{
			if (!mRotary)
				return;
			var lsec = mTech.LastSection;
			var ulInfo = mTech.Unloading;

			var pcenter = mTech.Centering;
			var is7030V2 = mTech.FMachine.Kind == FoldMachine.EKind.T7030;
			if (ulInfo.IsDefault)
				return;
			Push("UnloadingPhaseInformation");
			Add("UnloadingMode", "CustomRotation");
			// Adds the last section's rotation, less its centering angle, plus 180° for the T7030
			// kind. The result is normalised and made non-negative: −30° becomes 330.
			var extrarot = mTech.GetRotazione(lsec).D2R() - lsec.Centering.Theta + (is7030V2 ? Math.PI : 0.0);
			var baseyoff = -ulInfo.HubThree.Org.Y.Round(2);
			var clockang = Geo.NormalizeAngle(ulInfo.Theta + extrarot).R2D();
			if (clockang < 0)
				clockang += 360;
			Add("CustomRotation", clockang.Round(3));
			var shift = ulInfo.FinalCenterShift;
			if (ulInfo.UsingRotation)
			{
				// The rotation center is overridden when the final shift is non-zero or differs
				// from the last section's shift.
				if (!shift.EQ(Vector2.Zero) || !shift.EQ(lsec.CenterShift))
				{
					Add("OverrideRotationCenter", true);
					Add("RotationCenterZ", shift.X.ToS(1));
					Add("RotationCenterX", shift.Y.ToS(1));
				}
			}
			if (is7030V2)
				Add("DisableBackUnloading", !ulInfo.UsingPushback);
			if (mTech.UsingKB40)
			{
				var lane = ulInfo.Lane;
				Add("DisableUnloadingUnit", lane == FZCode.EUnloadLane.Disabled ? true : false);
				Add("ForceUnloadingWithUz1Uz2", lane == FZCode.EUnloadLane.Both ? false : true);
				var laneStr = lane switch
				{
					FZCode.EUnloadLane.UZ1 => "Uz1Lane",
					FZCode.EUnloadLane.UZ2 => "Uz2Lane",
					_ => "BothLanes",
				};
				Add("SelectedUnloadingLane", laneStr);
			}
			if (ulInfo.ManualMode)
			{
				Add("ManualMode", true);
				Add("XBaseCenterPosition", -ulInfo.HubThree.Org.Y.RoundN());
			}
			// With a fold robot, the final offsets and dimensions come from the last valid op's
			// pose sheet, combined with the final part shift of the last stage.
			if (mTech.Settings.HasFoldRobot)
			{
				//must duplicate code from GetBoundForKB40 because characteristics aren't known yet
				var endop = mTech.LastValidOp;
				var ps = endop.OnePoseSheet;
				var ps2 = mTech.Stages[^1].Steps[^1].PartShiftEx(1.0);
				var pt = pcenter.Center.Org * ps[mTech.Model.Baseplane].XfmToMC * ps2;
				var ubound = ps.GetBound(ps.XfmToMC * ps2);
				Add("FinalXOffset", baseyoff.Round(1));
				Add("FinalZOffset", pt.X.Round(1));
				Add("FinalXDimension", (ubound.YMax - ubound.YMin).Round(1));
				Add("FinalZDimension", (ubound.XMax - ubound.XMin).Round(1));
			}
			Pop();
		}

		void GenRoot()
		{
			Add("Version", "V3");

			var mc = mTech.FMachine;
			var info = mTech.Owner; var pinfo = info.Info;

			if (!string.IsNullOrWhiteSpace(pinfo.Name))
				Add("Codice", pinfo.Name);

			Add("Autore", BA.Testing ? "Flux" : $"Flux {FX.Version}");
			Add("LastModificationAuthor", "Flux");

			var machinetype = mc.Kind switch
			{
				FoldMachine.EKind.T7020 => "7020",
				FoldMachine.EKind.T7030 or FoldMachine.EKind.T7030V2 => "7030",
				_ => "5030"
			};
			Add("MachineTypeName", $"TruBend Center {machinetype}");
			Add("MachineVersion", $"V{mc.MCVersion}");

			if (BA.BoostFlavor && pinfo.Dict.TryGetValue("NCMaterialName", out var cms))
			{
				Add("Materiale", cms);
			}
			else
			{
				Add("Materiale", mTech.TechMatl);
			}
			Add("Spessore", pinfo.Thickness.ToS(2));

			Push("MaterialData");
			{
				var matl = info.Info.Material;
				Add("Name", info.Info.MatlName);
				Add("Density", matl.Density.ToS(2));
				Add("TensileStrength", matl.FoldTensile);
				Add("SpringBackFactor", matl.SpringbackFactor);
			}
			Pop();

			// Resets ENW state so that engagement tracking starts fresh for the sides.
			mENWEngaged = false;

			var (a, b) = mTech.PartSize;
			BA.Sort(ref b, ref a);
			Add("LunghezzaFinito", a.ToS(2));
			Add("LarghezzaFinito", b.ToS(2));

			// mtr collects the text that becomes NoteModello: ZBW blade lines, warnings and
			// gripper info, then test crash flags or user comments. It is written trimmed, and
			// only if it is not blank.
			var mtr = "";

			if (BA.Testing)
			{
				// Test only: write formatted tech
				mtr += string.Join(" | ", mTech.Sections.Where(a => !a.IsSkipped).Select(sec => string.Join(" ", sec.Ops.Select(a => string.Join("+", a.Flexes.Select(f => f.UID))))));
				mtr += "\r\n";
			}

			Add("PresenzaLameSa", mTech.UsesZBWBlades);
			GenZBWDetails();

			var pser = mTech.UsesENWTool ? mTech.ENWTool : null;
			var pserid = pser?.GetID(mc) ?? 1;

			if (mTech.UsesZBWBlades)
			{
				mtr += "ZBW Blades:\r\n";
				var allmounts = mTech.Ops.Where(a => !a.IsSkipped).SelectMany(a => a.ZBWMounts).ToHashSet();
				ZBWMount.EKind[] kinds = { ZBWMount.EKind.BotLeft, ZBWMount.EKind.TopLeft, ZBWMount.EKind.BotRight, ZBWMount.EKind.TopRight };
				string[] names = { "LamaInfSx", "LamaSupSx", "LamaInfDx", "LamaSupDx" };
				for (var i = 0; i < 4; ++i)
				{
					var mnt = allmounts.FirstOrDefault(a => a.Kind == kinds[i]);
					if (mnt is not null)
					{
						// Tags run 1 to 4 in the order of kinds. A right mount is tagged like its
						// left partner (3 to 1, 4 to 2) when any op uses the matching Both code.
						var tagval = i + 1;
						if (tagval is 3)
						{
							if (mTech.Ops.Any(a => a.ZBWCode == FZCode.EZBW.BotBoth))
								tagval = 1;
						}
						if (tagval is 4)
						{
							if (mTech.Ops.Any(a => a.ZBWCode == FZCode.EZBW.TopBoth))
								tagval = 2;
						}
						Add(names[i], tagval);

						var stdinfo = "";
						// Spans are listed by length, with the gap to the previous span written as
						// previous Max minus current Min. Spans 10..110 and 130..230 give
						// −10,100,−20,100, where the leading −10 is written because the first Min
						// exceeds 0.1.
						for (var ss = 0; ss < mnt.Spans.Length; ss++)
						{
							var span = mnt.Spans[ss];
							if (ss > 0)
							{
								stdinfo += $",{(mnt.Spans[ss - 1].Max - span.Min).ToS(0)},";
							}
							else if (span.Min > 0.1)
							{//For backwards compatibility:
								stdinfo += $"{(-span.Min).ToS(0)},";
							}
							stdinfo += $"{span.Length.ToS(0)}";
						}

						mtr += $"[{tagval}] / {mnt.Blade} / {kinds[i].XL()} / L={stdinfo}";
						var att = mTech.ZBWCarriers[(int)mnt.Kind];
						// A carrier counts as manual on B33 or newer machines when it is not
						// forward and not at the standard backward position.
						var isMan = mc.B33orNewer && !att.Forward && att.Position != mc.ZBW.ZBWLBackwardPos;
						if (mRotary || !mnt.IsBottom)
						{
							if (!isMan)
							{
								mtr += $" / {(att.Forward ? 925 : 926).XL()}";
							}
						}
						var offset = att.Position;
						if(mnt.IsBottom && isMan)
						{
							mtr += $" / {EZBWPosition.Custom.XL()}, Offset={offset}";
						}
						if (mnt.HasExcess)
						{
							mtr += " / Excess";
						}
						mtr += "\r\n";
					}
				}

				for (var i = 0; i < 4; ++i)
				{
					if (!mTech.ZBWCarriers[i].Installed)
					{
						mtr += $"Caution: {((ZBWMount.EKind)i).XL()} carrier removed\r\n";
					}
				}
			}

			if(pser != null) 
				mtr += $"ENW: {pser.Name}\r\n";

			var skips = mTech.Ops.Count(a => a.IsSkipped);
			if (skips > 0)
				mtr += $"Warning: {skips} bend{(skips != 1 ? "s" : "")} skipped\r\n";

			var jcrash = mTech.Ops.Count(a => a.WarnJawCrashOverbend && !a.ErrJawCrash);
			if (jcrash > 0)
				mtr += $"Warning: {jcrash} bend{(jcrash != 1 ? "s" : "")} collide{(jcrash != 1 ? "" : "s")} during overbend\r\n";

			var bgy = mTech.Sections.Count(a => a.NeedsManualExtract);
			if (bgy > 0)
				mtr += $"Caution: {bgy} side{(bgy != 1 ? "s" : "")} need{(bgy != 1 ? "" : "s")} manual extraction\r\n";

			if (mTech.SmallRadii.Count > 0)
				mtr += $"Caution: Bend radius adjusted\r\n";

			var reverseWarnings = mTech.Ops.Count(a => a.WarnReverseMove);
			if(reverseWarnings > 0)
				mtr += $"Caution: Reverse manipulator moves for {reverseWarnings} bend{(reverseWarnings!=1?"s":"")}\r\n";

			if (mTech.Sections.First().IsFlipped)
				mtr += "Note: " + 4595.XL() + "\r\n";

			if (!mTech.HasTwoStations)
			{
				var sec = mTech.Sections.First();
				var grip1 = sec.GripperKind;
				if (grip1 != EFGripper.LongTBF)
					mtr += "Gripper: " + grip1.XL() + "\r\n";
			}
			else
			{
				var grips = mTech.UnskippedSections.Select(a => a.GripperKind).Distinct().ToArray();
				mtr += "Grippers: " + string.Join(", ", grips.Select(a => a.XL())) + "\r\n";
			}

			if (BA.Testing)
			{
				foreach (var stage in mTech.Stages)
				{
					var op = stage as FoldOp;
					var flags = stage.State & (EFStatus.PartPartCrash | EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.BladeCrash | EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash | EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash | EFStatus.HornCrash | EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow | EFStatus.ReverseMove | EFStatus.ZBWOverrun | EFStatus.ENWCrashOverbend | EFStatus.ENWPlateCrashOverbend | EFStatus.UJawCrashOverbend | EFStatus.LJawCrashOverbend | EFStatus.GripperCrash | EFStatus.GripLJCrash | EFStatus.GripUJCrash | EFStatus.GripENWCrash | EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.WeakPlier | EFStatus.NoPlier | EFStatus.WeakErgoPlier | EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn | EFStatus.BGMissing | EFStatus.GripperOverrun | EFStatus.BGDisengaged | EFStatus.FGDisengaged | EFStatus.AirHemming | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload | EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke | EFStatus.KB40Load | EFStatus.ZBWExcess | EFStatus.StepList | EFStatus.SpanShort | EFStatus.SpanTooShort | EFStatus.ZBWShort | EFStatus.ZBWTooShort);
					if (flags != 0 || op?.IsSkipped == true)
					{
						var tag = op != null ? string.Join("+", op.Flexes.Select(a => a.UID).OrderBy(u => u)) : stage.NavTag;
						mtr += $"({tag}) ";

						if (op?.IsSkipped == true)
						{
							mtr += $"Skipped: {op.SkipReason}";
						}
						else
						{
							mtr += flags.ToString().Replace(" ", "");
						}
						mtr += "\r\n";
					}
				}
			}
			else
			{
				var usercomm = info.Info.Comments;
				if (!usercomm.IsBlank())
					mtr += "--------\r\n" + usercomm;
			}

			int gsinded = -1;

			if (mRotary)
			{
				var pcenter = mTech.Centering;
				var load = mTech.Loading;

				var invalidata = load.InvalidGaugingData;
				var rptinz = load.UseRearPliers();
				// 5 when holding with the rotor, 6 with rear pliers or invalid gauging data, else
				// 0. The four zero deltas are written only when neither rear pliers nor invalid
				// data apply.
				Add("TipoPresaInCentraggio", pcenter.HoldWithRotor ? 5 : ((rptinz || invalidata) ? 6 : 0));
				if (!(rptinz || invalidata))
				{
					Add("DeltaManipulatorGripUpperSuctionCups", 0);
					Add("DeltaSvincoloManipolatorePerScarico", 0);
					Add("DeltaRipresaManipolatorePerScaricoConTacco", 0);
					Add("DeltaX3RegrippingFromYclaGripType", 0);
				}
				Add("Traferro", mTech.StdAirGap);

				//note: one may do this in SideRot for diagonal
				var gauge = mCTypeRotar ? load.BackGauge : load.FrontGauge;
				gsinded = pcenter.GaugingSectionIndex;
				// With invalid gauging data, the gauges and index come from the front gauging
				// section when one exists.
				var svflip = invalidata ? mTech.UnskippedSections.ElementAtOrDefault(pcenter.FrontGaugingSectionIndex) : null;
				if (svflip != null)
				{
					gauge = svflip.Gauges;
					gsinded = mTech.UnskippedSections.IndexOf(svflip);
				}
				var (lt, rt) = gauge.NCPos;
				Add("XSx", lt.X);
				Add("YSx", lt.Y);
				Add("XDx", rt.X);
				Add("YDx", rt.Y);
				Add("Scant", (int)gauge.Kind);

				if (mCTypeRotar)
				{
					Push("CenteringData");

					if (m7020)
					{
						Add("CycleType", (int)FoldGaugePos.EKind.Corner);
						var backsec = mTech.FindSection(pcenter.BackGaugingTheta);
						Add("ZbwSequenceZx", backsec?.BGReverseRetract == true ? "1" : "0");
					}
					if (mTech.Settings.TBCPusher)
					{
						Add("ActivatePusher", mTech.FirstSide.UsePusher);
					}
					Push("GeometricalData");
					Add("LeftBackGaugeZPosition", lt.X);
					Add("LeftBackGaugeXPosition", lt.Y);
					Add("RightBackGaugeZPosition", rt.X);
					Add("RightBackGaugeXPosition", rt.Y);
					Add("CenteringType", (int)(m7020 ? (gauge.Kind == FoldGaugePos.EKind.Finger ? FoldGaugePos.EKind.Corner : gauge.Kind) : gauge.Kind));
					Pop();
					Pop();
				}

				var or = mCTypeRotar ? (Point2)mTech.FirstSide.CenterShift : pcenter.ROffset;
				Add("OffsetX", or.Y.ToS(3));
				Add("OffsetZ", or.X.ToS(3));
				if (rptinz || invalidata)
				{
					var back = invalidata ? pcenter.FrontGaugingOutline.Bound : pcenter.GaugingOutline.Bound;
					var edge = invalidata ? back.YMax : load.RearPlierEdge;
					Add("QuotaPresaPinze", (edge - back.YMin).ToS(3));
					// Kept in mGripQuotaOverrideElem so Generate can force it true once all sides
					// are known.
					mGripQuotaOverrideElem = Add("OverrideQuotaPresaPinze", !edge.EQ(back.YMax, 1.0) || mTech.NonRectangular);
					Add("SvincoloPinze", (40.0f + back.YMax - edge).Round(0));
				}
			}

			// Split/pack comparisons start from the tech's starting composition.
			mComposition = mTech.JawCompositionStart;
			static int Ccount(IEnumerable<int> seq, int val) => seq.Count(a => a == val);
			var jawcomp = mTech.JawCompositionHeader;
			Push("Composizione");
			{
				Add("es_sx", Ccount(jawcomp, -199));
				Add("es_dx", Ccount(jawcomp, 199));
				Add("incr1", Ccount(jawcomp, 10));
				Add("incr2", Ccount(jawcomp, 15));
				Add("incr3", Ccount(jawcomp, 20));
				// Pieces of 40 are reported as up to three flags: two pieces give 1, 1, 0.
				// Standard piece counts are capped at 8 per side.
				var n40 = Ccount(jawcomp, 40);
				Add("incr4", n40 >= 1 ? 1 : 0);
				Add("incr5", n40 >= 2 ? 1 : 0);
				Add("incr6", n40 >= 3 ? 1 : 0);
				Add("nAddizSx", Math.Min(Ccount(jawcomp, -160), 8));
				Add("nAddizDx", Math.Min(Ccount(jawcomp, 160), 8));

				//Pressure Recovery: both 7030 and 7030V2 support this, including 7030V2 w/o RRY axes, but not 7020:
				if (!mTech.Ops[0].FZ23Offset.IsZero() && mTech.FMachine.B33orNewer)
					Add("OffsetCpCmCorrectionPredisposition", mTech.Ops[0].FZ23Offset);
			}
			Pop();

			Add("PresenzaPSA", mTech.UsesENWTool);
			Push("ComposizionePsa");
			{
				var ewcomp = mTech.ENWComposition;
				// Pass 0 writes left (negative) pieces and pass 1 right pieces. Each piece is one
				// element typed by length: 160, 199 or other.
				for (var ll = 0; ll < 2; ll++)
				{
					var lr = ll == 0 ? "Sinistra" : "Destra";
					Push($"UtensiliPsaMontatiA{lr}");
					if (mTech.UsesENWTool)
						for (var ii = 0; ii < ewcomp.Length; ii++)
						{
							var ctag = ewcomp[ii];
							if ((ctag < 0) == (ll == 0))
							{
								if (ctag < 0)
									ctag = -ctag;
								Push("UtensilePsa");
								Add("Lunghezza", ctag);
								if (ctag == StdPiece)
									Add("Tipo", "Addizionale");
								else if (ctag == HornPiece)
									Add("Tipo", "Estremita");
								else
									Add("Tipo", "Incrementale");
								Add("Quantita", 1);
								Add("IdMagazzino", pserid);
								Pop();
							}
						}
					Pop();
				}
			}

			var earack = mMC.ENWUnpinned;
			Add("PresenzaBattutaUtensili", !earack);
			var gap1 = 0.0;
			var gap2 = 0.0;
			var dend = 0.0;
			if (earack)
			{
				if (mTech.ENWSingleSpan)
				{
					// Unpinned single span: half table length minus (offset + half the total piece
					// length). A 4000 table with 1200 of pieces and offset 100 gives 2000 − 700 =
					// 1300.
					var ygap = mTech.ENWComposition.Sum(Math.Abs);
					var rgap = mTech.ENWOffset + ygap / 2.0;
					dend = mMC.TableLength / 2f - rgap;
				}
				else
				{
					var rgap = mTech.ENWRightGap + mTech.ENWComposition.Where(a => a > 0).Sum();
					dend = mc.TableLength / 2f - rgap;
					gap1 = mTech.ENWLeftGap + mTech.ENWRightGap;
				}
			}
			else
			{
				gap1 = mTech.ENWLeftGap;
				gap2 = mTech.ENWRightGap;
			}
			Add("DistanzaDaDestraSenzaCentroMacchina", dend);
			Add("SpaccoSinistro", gap1);
			Add("SpaccoDestro", gap2);
			// Closes ComposizionePsa, so the distance and gap elements above are its children.
			Pop();

			if (!string.IsNullOrWhiteSpace(mtr))
				Add("NoteModello", mtr.Trim());

			if (mRotary)
			{
				var gaugsecind = gsinded;
				// A C-type rotor uses the section facing the back gauge. When no section is found,
				// the index is the unskipped section count.
				if (mCTypeRotar)
					gaugsecind = mTech.UnskippedSections.IndexOf(a => BA.AngleEQ(a.Centering.Theta, mTech.Loading.BackGauge.Theta));
				if (gaugsecind == -1)
					gaugsecind = mTech.UnskippedSections.Count;
				Add("IndiceLatoCentraggio", gaugsecind);

				Add("OverridePanelMass", true);
				Add("PanelMass", mTech.Sections.First().MassProps.Mass.Round(3));
			}
			Add("NumeroPezziControlloQualitaAcbLaser", mTech.Settings.ZBWConfig.ACBCheckFrequency);
			Add("EnableRotatorBending", false);
		}

		/// <summary>
		/// Runs before GenOp for a section's first op. It engages the ENW once when every op uses
		/// it, regrips for non-standard grips on non-rotary machines, sets the jaw, and contracts
		/// the horns unless that is deferred to after the recenter.
		/// </summary>
		void GenSideStart(FoldOp op)
		{
			var side = op.Section;
			var gt = side.GripType;

			if (op.SeqNo == 0 && mTech.AllOpsUseENW && !mENWEngaged)
			{
				AddFZ(EFZ.EngageENW, 1);
				mENWEngaged = true;
			}

			if (gt.NonStd() && !mRotary)
			{
				var gripPos = op.GripperPos;
				var g = side.Gripper;
				// The Y offset starts from the first bend's unfolded length; radius bends start
				// from the side's start depth. The Z offset and extra Y depend on the grip type.
				var yoff = side.FirstBendUnfoldedLength - mMC.JawRadius - gripPos.Y - side.BGLeft.Y;
				if (op.IsRadiusBend)
					yoff = side.StartYDepth - side.BGLeft.Y - gripPos.Y;
				var zoff = 0.0;
				switch (gt)
				{
					case FZCode.EGrip.Front:
						zoff = Math.Max(gripPos.Z - mMC.Grip.ZFrontGrip, 0).Round(1);
						break;
					case FZCode.EGrip.Bottom:
						zoff = (gripPos.Z - mMC.Grip.Height - mTech.Thickness).Round(2);
						break;
					case FZCode.EGrip.Horizontal:
						zoff = (gripPos.Z + g.GripPoint.Y).Round(2);
						yoff += g.FrontY - g.GripPoint.X;
						if (mTech.Rotary)
						{
							//Use y hub here
							var ypos = FoldUtil7K.HubYAtFirstBend(side);
							var ymin = side.Ops[0].ZeroPoseSheet.Bound.YMin;
							yoff = ypos - ymin;
						}
						break;
					case FZCode.EGrip.Vertical:
						yoff += g.FrontY - g.GripPoint.X;
						zoff = (gripPos.Z + g.GripPoint.Y - 6).Round(2);
						break;
				}
				AddFZ(EFZ.Regrip, yoff.ToS(2), 0, (int)gt, side.GripRetractBeforeLift.Round(1), zoff, 1);
			}

			GenSplitOrPack(op);

			var side0 = op.Section;
			if (!OutputHornInsertAfterRecenter(op))
			{
				GenHornContraction(op);
			}

			// Controls other than B33 and B34 get the side's profile bound, with YMin and ZMin
			// negated, when the bound is not empty.
			if (mMC.ControlType is not "B34" and not "B33")
			{
				Bound3 fz50bound = side0.FZ50Bound;
				if (!fz50bound.IsEmpty)
				{
					AddFZ(EFZ.ProfileDesc, 0, -fz50bound.YMin, fz50bound.YMax, fz50bound.ZMax, -fz50bound.ZMin);
				}
			}
		}

		/// <summary>
		/// Returns the composition being commanded, or null when nothing changes. With onlyChecking
		/// it emits nothing and leaves state alone, which is how GenSideReferencing predicts the
		/// first op's composition.
		/// </summary>
		int[] GenSplitOrPack(FoldOp op, bool onlyChecking = false)
		{
			void GenExtraFZ12(FoldOp h)
			{
				ChangeJawGap(h);
				GenExtraSplitPack(h);
			}

			var new1 = op.JawComposition;
			// While the ENW is engaged, an ENW op gets no jaw change at all.
			if (op.UsesENWTool && mENWEngaged)
			{
				return null;
			}

			if (op.NewCore)
			{
				// Counts pieces of 10, 15, 20, 40, −160 and 160 into slots 1 to 6. Slot 7 is 2
				// plus 2 for a left horn plus 1 for a right horn, so both horns give 5.
				var incrs = new int[8];
				var kinds = new[] { 0, 10, 15, 20, 40, -160, 160 };
				for (var zz = 1; zz <= 6; zz++)
				{
					incrs[zz] = new1.Count(a => a == kinds[zz]);
				}

				var composesize = 0;
				if (new1.Contains(-199))
					composesize += 2;  //10
				if (new1.Contains(199))
					composesize += 1;  //01
				incrs[7] = composesize + 2;

				if (new1.EQ(mComposition) && mFZ23Offset.EQ(op.FZ23Offset))
					return null;

				if (!onlyChecking)
				{
					AddFZ(EFZ.NewCore, incrs[1], incrs[2], incrs[3], incrs[4], incrs[5], incrs[6], incrs[7], 0.0, op.FZ23Offset);
					mFZ23Offset = op.FZ23Offset;
				}

				if (!onlyChecking)
				{
					mComposition = new1;
					GenExtraFZ12(op);
				}

				return new1;
			}

			if (new1.EQ(mComposition))
			{
				// Same composition on the first op with a new offset: machines before B33 resend
				// NewCore with zero counts. Either way the method returns null.
				if (op == mTech.Ops[0] && !mFZ23Offset.EQ(op.FZ23Offset))
				{
					if (!onlyChecking && !mTech.FMachine.B33orNewer)
					{
						AddFZ(EFZ.NewCore, 0, 0, 0, 0, 0, 0, 0, 0.0, op.FZ23Offset); //0 here to change pressure with new FZ 23 offset value
						mFZ23Offset = op.FZ23Offset;

						GenExtraFZ12(op);
					}
					return null;
				}
				if (onlyChecking)
					return null;
				// When the extra gap indices match the previous op, only the new extras are
				// applied; otherwise the previous extras are undone first.
				if (op.LeftGapIdx == op.PrevOp?.LeftGapIdx && op.RightGapIdx == op.PrevOp?.RightGapIdx)
				{
					GenExtraFZ12(op);
				}
				else
				{
					//Undo extra gaps of previous op
					UndoExtraSplitPack(op.PrevOp);
					GenExtraFZ12(op);
				}
				return null;
			}

			//Undo extra gaps of previous op
			if (!onlyChecking)
				UndoExtraSplitPack(op.PrevOp);

			var newcomp = GenSplitOrPack(mComposition, new1, onlyChecking, op);

			if (!onlyChecking)
			{
				mComposition = new1;
				GenExtraSplitPack(op);
			}


			return newcomp;
		}

		/// <summary>returns the composition after split/pack (affected by FullPacked)</summary>
		int[] GenSplitOrPack(int[] curComposition, int[] newComposition, bool onlyChecking = false, FoldOp op = null)
		{
			var splitCentered = mTech.FMachine.CenteredJaw;
			var useLeftOverride = op?.SeqNo == 0;

			var lgap = mGap;
			var rgap = mGap;
			if (op != null)
			{
				if (!splitCentered)
				{
					lgap = op.LeftGap;
					rgap = op.RightGap;
				}
			}

			// On the first op, machines that pack first (or CCLL techs) compare against a fully
			// packed current composition. With TotalPackFirst an emergency pack is sent and the
			// fully packed new composition is returned.
			if (useLeftOverride)
			{
				if (mMC.TotalPackFirst || mTech.IsCCLL)
					curComposition = mTech.FullPacked(curComposition);
			}

			var comm0cnt = curComposition.Where(a => a < 0).ToList();
			var comm1cnt = newComposition.Where(a => a < 0).ToList();

			//Prepare working variables
			var mdact = FZCode.ETMAction.None;
			var twin = FZCode.ETMTool.Horn;
			var mdtype = splitCentered ? FZCode.ETMGapType.SpreadCenter : FZCode.ETMGapType.AsymSafeFirst;
			if (comm1cnt.Count < comm0cnt.Count)
			{
				mdact = FZCode.ETMAction.OpenSplit;
				// Example: current left [−199, −160, −160, −20] and new [−160, −20] give index 1,
				// which holds −160 and not the horn, so the tool is 1 + one standard piece in the
				// new list, which is 2.
				var a = comm0cnt.Count - comm1cnt.Count - 1;
				if (comm0cnt[a] == -HornPiece)
				{
					twin = FZCode.ETMTool.Horn;
				}
				else
				{
					twin = (FZCode.ETMTool)(1 + comm1cnt.Count(b => b == -StdPiece));
				}
			}
			else if (comm1cnt.Count > comm0cnt.Count)
			{
				mdact = FZCode.ETMAction.Pack;
				if (comm1cnt[0] == -StdPiece)
				{
					twin = twin + comm1cnt.Count(b => b == -StdPiece);
				}
			}

			var comm2cnt = curComposition.Where(a => a > 0).Reverse().ToList();
			var comm3cnt = newComposition.Where(a => a > 0).Reverse().ToList();

			var msact = FZCode.ETMAction.None;
			var taux = FZCode.ETMTool.Horn;
			var msype = splitCentered ? FZCode.ETMGapType.SpreadCenter : FZCode.ETMGapType.AsymSafeFirst;
			if (comm3cnt.Count < comm2cnt.Count)
			{
				msact = FZCode.ETMAction.OpenSplit;
				var i = comm2cnt.Count - comm3cnt.Count - 1;
				if (comm2cnt[i] == HornPiece)
				{
					taux = FZCode.ETMTool.Horn;
				}
				else
				{
					taux = (FZCode.ETMTool)(1 + comm3cnt.Count(a => a == StdPiece));
				}
			}
			else if (comm3cnt.Count > comm2cnt.Count)
			{
				msact = FZCode.ETMAction.Pack;
				if (comm3cnt[0] == StdPiece)
				{
					taux = taux + comm3cnt.Count(a => a == StdPiece);
				}
			}

			if (mdact is FZCode.ETMAction.None && msact is FZCode.ETMAction.None)
				return null;

			var s1 = newComposition;
			if (useLeftOverride)
			{
				if (mMC.TotalPackFirst)
				{
					var pkvar = 4;      //right pack
					var snvar = 0;
					if (!onlyChecking)
						AddFZ(EFZ.SplitPack, pkvar, pkvar, snvar, snvar, mGap, mGap);//emergency pack
					s1 = mTech.FullPacked(newComposition);
				}
			}

			if (op != null)
			{
				if (!useLeftOverride)
				{
					if (op.LeftGapChanges || op.RightGapChanges)
					{
						//Need to always send sp/pk cmd to update which split/pack controls are enabled
						var curcnt = op.JawComposition.Contains(-199) ? 0 : mTech.FMachine.JawStdPieces;
						var aftcnt = op.JawComposition.Contains(199) ? 0 : mTech.FMachine.JawStdPieces;
						AddFZ(EFZ.SplitPack, 2, 2, curcnt, aftcnt, 0, 0, 1, 1);
					}
				}
			}

			if (!onlyChecking)
				AddFZ(EFZ.SplitPack, (int)mdact, (int)msact, (int)twin, (int)taux, lgap, rgap, (int)mdtype, (int)msype);

			return s1;
		}

		/// <summary>
		/// Reverses the previous op's extra gaps on any side whose gap index differs from the next
		/// op's. Nothing happens without a previous op, an extra split, or when a custom gap was
		/// used.
		/// </summary>
		void UndoExtraSplitPack(FoldOp prev)
		{
			if (prev == null || !prev.HasExtraSplit || prev.HasCustomJawGap)
				return;
			var undoGapLeft = FZCode.ETMAction.None;
			var undoGapRight = FZCode.ETMAction.None;
			var numLeftStdPieces = 0;
			var numRightStdPieces = 0;
			JawMinder.GetAdjustments(prev, out _, out _, out var lidx, out var ridx);
			if (prev.LeftGapIdx != -1 && prev.LeftGapIdx != prev.NextOp.LeftGapIdx)
			{
				var left = prev.JawComposition.Where(a => a < 0);
				// An index at or past JawMinder's side index is undone by OpenSplit, counting
				// standard pieces plus one when a horn is present; a lower index is undone by
				// Pack.
				if (prev.LeftGapIdx >= lidx)
				{
					numLeftStdPieces = left.Contains(-HornPiece) ? (left.Count(a => a == -StdPiece) + 1) : 0;
					undoGapLeft = FZCode.ETMAction.OpenSplit;
				}
				else
				{
					numLeftStdPieces = left.First() == -HornPiece ? left.Count(a => a == -StdPiece) : 0;
					undoGapLeft = FZCode.ETMAction.Pack;
				}
			}
			//else nothing to undo! already standard


			if (prev.RightGapIdx != -1 && prev.RightGapIdx != prev.NextOp.RightGapIdx)
			{
				// The right side counts only pieces of at least 160, so standard and horn pieces.
				var right = prev.JawComposition.Where(a => a >= StdPiece);
				if (prev.RightGapIdx >= ridx)
				{
					numRightStdPieces = right.Contains(HornPiece) ? (right.Count(a => a == StdPiece) + 1) : 0;
					undoGapRight = FZCode.ETMAction.OpenSplit;
				}
				else
				{
					numRightStdPieces = right.Last() == HornPiece ? right.Count(a => a == StdPiece) : 0;
					undoGapRight = FZCode.ETMAction.Pack;
				}
			}

			if (undoGapLeft != FZCode.ETMAction.None || undoGapRight != FZCode.ETMAction.None)
				AddFZ(EFZ.SplitPack, (int)undoGapLeft, (int)undoGapRight, numLeftStdPieces, numRightStdPieces, prev.LeftGap1.Clamp(0, MaxJawGap), prev.RightGap1.Clamp(0, MaxJawGap), 0, 0);
		}

		/// <summary>
		/// Applies the op's extra gaps on each side whose gap index or extra gap changed.
		/// </summary>
		void GenExtraSplitPack(FoldOp op)
		{
			if (!op.HasExtraSplit)
				return;
			var gapLeft = FZCode.ETMAction.None;
			var gapRight = FZCode.ETMAction.None;
			var numLeftStdPieces = 0;
			var numRightStdPieces = 0;
			float leftGap = 0;
			float rightGap = 0;
			JawMinder.GetAdjustments(op, out var leftAdj, out var rightAdj, out _, out _);

			if (op.LeftGapIdx != -1)
			{
				if (op.LeftGapIdx != op.PrevOp?.LeftGapIdx || op.LeftExtraGapChanges)
				{
					if (Math.Abs(leftAdj[op.LeftGapIdx]) == HornPiece)
					{
						numLeftStdPieces = 0;
					}
					else
					{
						var cnt = 0;
						// Counts non-zero, non-horn adjustments up to and including the gap index.
						// The count is 0 when the piece at the index is a horn.
						for (var ii = 0; ii <= op.LeftGapIdx; ii++)
						{
							if (leftAdj[ii] != 0 && Math.Abs(leftAdj[ii]) != HornPiece)
								cnt++;
						}
						numLeftStdPieces = cnt;
					}
					gapLeft = op.LeftGapIdx < op.JawComposition.Count(a => a < 0) ? FZCode.ETMAction.OpenSplit : FZCode.ETMAction.Pack;
					leftGap = op.LeftGap1;
					// Same index with a changed gap sends only the difference, and flips the
					// action when the gap shrinks: an open split going from 30 to 20 becomes Pack
					// with 10.
					if (op.LeftGapIdx == op.PrevOp?.LeftGapIdx && op.LeftExtraGapChanges)
					{
						var shrinks = op.LeftGap1 < op.PrevOp?.LeftGap1;
						if (gapLeft != FZCode.ETMAction.OpenSplit)
							gapLeft = shrinks ? FZCode.ETMAction.OpenSplit : FZCode.ETMAction.Pack;
						else
							gapLeft = shrinks ? FZCode.ETMAction.Pack : FZCode.ETMAction.OpenSplit;
						leftGap = Math.Abs(op.LeftGap1 - op.PrevOp.LeftGap1);
					}
				}
			}

			if (op.RightGapIdx != -1)
			{
				if (op.RightGapIdx != op.PrevOp?.RightGapIdx || op.RightExtraGapChanges)
				{
					if (Math.Abs(rightAdj[op.RightGapIdx]) == HornPiece)
					{
						numRightStdPieces = 0;
					}
					else
					{
						var cnt = 0;
						for (var ii = 0; ii <= op.RightGapIdx; ii++)
						{
							if (rightAdj[ii] != 0 && Math.Abs(rightAdj[ii]) != HornPiece)
								cnt++;
						}
						numRightStdPieces = cnt;
					}
					gapRight = op.RightGapIdx < op.JawComposition.Count(a => a > 0) ? FZCode.ETMAction.OpenSplit : FZCode.ETMAction.Pack;
					rightGap = op.RightGap1;
					if (op.RightGapIdx == op.PrevOp?.RightGapIdx && op.RightExtraGapChanges)
					{
						var shrinks = op.RightGap1 < op.PrevOp?.RightGap1;
						if (gapRight != FZCode.ETMAction.OpenSplit)
							gapRight = shrinks ? FZCode.ETMAction.OpenSplit : FZCode.ETMAction.Pack;
						else
							gapRight = shrinks ? FZCode.ETMAction.Pack : FZCode.ETMAction.OpenSplit;
						rightGap = Math.Abs(op.RightGap1 - op.PrevOp.RightGap1);
					}
				}
			}

			if (gapLeft != FZCode.ETMAction.None || gapRight != FZCode.ETMAction.None)
				AddFZ(EFZ.SplitPack, (int)gapLeft, (int)gapRight, numLeftStdPieces, numRightStdPieces, leftGap.Clamp(0, MaxJawGap), rightGap.Clamp(0, MaxJawGap), 0, 0);
		}

		void ChangeJawGap(FoldOp op)
		{
			// At a new core or on the first op, a custom gap is sent as a 3,3 command.
			if (op.NewCore || op.PrevOp == null) //start
			{
				if (op.HasCustomJawGap)
				{
					AddFZ(EFZ.SplitPack, 3, 3, op.JawComposition.Contains(-HornPiece) ? (op.JawComposition.Count(a => a == -StdPiece) + 1) : 0,
											op.JawComposition.Contains(HornPiece) ? (op.JawComposition.Count(a => a == StdPiece) + 1) : 0, op.LeftGap, op.RightGap);
				}
			}
			else if (op.PrevOp.JawComposition == op.JawComposition)
			{
				if (!op.LeftGapChanges && !op.RightGapChanges)
					return;

				var fwd = FZCode.ETMAction.None;
				var bck = FZCode.ETMAction.None;
				var numLeftSplit = 0;
				var numRightSplit = 0;

				// A wider gap opens by the difference and a narrower one packs: left 20 to 35
				// sends OpenSplit with a stroke of 15.
				if (op.LeftGap > op.PrevOp.LeftGap)
				{
					fwd = FZCode.ETMAction.OpenSplit;
					numLeftSplit = (op.JawComposition.Contains(-HornPiece) ? (op.JawComposition.Count(a => a == -StdPiece) + 1) : 0);

				}
				else if (op.LeftGap < op.PrevOp.LeftGap)
				{
					fwd = FZCode.ETMAction.Pack;
					numLeftSplit = mTech.FMachine.JawStdPieces;
				}
				if (op.RightGap > op.PrevOp.RightGap)
				{
					bck = FZCode.ETMAction.OpenSplit;
					numRightSplit = (op.JawComposition.Contains(HornPiece) ? (op.JawComposition.Count(a => a == StdPiece) + 1) : 0);

				}
				else if (op.RightGap < op.PrevOp.RightGap)
				{
					bck = FZCode.ETMAction.Pack;
					numRightSplit = mTech.FMachine.JawStdPieces;
				}

				float fwstrk = Math.Abs(op.LeftGap - op.PrevOp.LeftGap);
				float bckstrk = Math.Abs(op.RightGap - op.PrevOp.RightGap);


				AddFZ(EFZ.SplitPack, (int)fwd, (int)bck, numLeftSplit, numRightSplit, fwstrk, bckstrk, 0, 0);
			}
		}

		/// <summary>
		/// Ends a side: follows the extraction route, withdraws the ZBW, handles manual extraction,
		/// releases the ENW, and sends EndOfSide with horn lift modes. Post-bends send a bare
		/// EndOfSide and return.
		/// </summary>
		void GenSideEnd(FoldOp op)
		{
			var side = op.Section;
			double z01 = op.Thickness;
			var extrapush = side.ExtraPushInAtEnd;
			//When the side has pressure multiplier disabled, this is when we transition to standard:
			var transitionToStd = mENWEngaged && !op.ValidNextOp.UsesENWTool;
			var hornTransition = false;
			var manualag = side.NeedsManualExtract || op.IsHem || op.IsHeelHem ? 1 : 0;

			if (op.IsPostBend)
			{
				AddFZ(EFZ.EndOfSide, extrapush.ToS(1), 0, 0, 0, 50, 0, 1);
				return;
			}

			// The route is used when it has more than one point, or any point when leaving ENW,
			// and the section's last op does not retract the part on ZBW disengage.
			if (side.ExtractRoute.Count > (transitionToStd ? 0 : 1) && !op.Section.Ops.Last().PartRetractZBWDisengage)
			{
				for (var i = 0; i < side.ExtractRoute.Count; i++)
				{
					if (i == 0)
					{
						if (side.UseLeftHorn || side.UseRightHorn)
						{
							if (!transitionToStd)
							{
								AddFZ(EFZ.HornMove, side.UseLeftHorn ? 50 : 0, side.UseRightHorn ? 50 : 0, 1);
								hornTransition = true;
							}
						}
					}

					var seed = side.ExtractRoute[i];
					if (seed.Y > 0.1)
					{
						if (i == side.ExtractRoute.Count - 1 && transitionToStd)
						{
							continue;
						}
						// Y moves build up from the thickness: thickness 2 with route Y 10 then 15
						// moves to 12 then 27. When switching off the ENW, the last Y move is
						// skipped.
						AddFZ(EFZ.AxisMove, 1, (z01 += seed.Y).ToS(2), 1, 1, 0, 0);
					}

					if (!seed.X.IsZero())
					{
						AddFZ(EFZ.AxisMove, op.GetFZ31AxisX(), -seed.X, 1, 0, 1);
						// Any X move in the route cancels the extra push-in.
						extrapush = 0;
					}
				}
			}

			if (hornTransition)
			{
				AddFZ(EFZ.HornMove, side.UseLeftHorn ? 50 : 0, side.UseRightHorn ? 50 : 0, 0);
			}

			if ((int)mZBW != 0)
			{
				AddFZ(EFZ.EngageZBW, 0, 0, 0, mZBWExtractClearance.ToS(1));
				mZBW = FZCode.EZBW.None;
			}

			if (side.NeedsManualExtract)
			{
				// Manual extraction sets variable 61, lifts to open height minus ENW height minus
				// 5, lifts the blade when exactly one of down-fold and two-blade applies, then
				// waits on input 387.
				AddFZ(EFZ.SetVar, 61, 1);
				AddFZ(EFZ.AxisMove, 1, mMC.OpenHeight - op.ENWHeight - 5, 1, 1);
				//Lift up obstructing bend:
				if ((op.IsDownFold ^ op.IsTwoBladeFold))
				{
					AddFZ(EFZ.AxisMove, 3, (100f - mMC.BladeGapZ), 1, 1);
				}
				AddFZ(EFZ.WaitForInput, 387, 1);
			}
			if (mENWEngaged && !op.ValidNextOp.UsesENWTool)
			{
				AddFZ(EFZ.EngageENW, 0);
				mENWEngaged = false;
			}

			// Each horn defaults to InAndOut, or In when the next op's section keeps that horn
			// with the same split-jaw need and no new core. A horn transition above turns InAndOut
			// into Nothing.
			var hornlift = FZCode.EHornLift.Nothing;
			if (side.UseLeftHorn)
			{
				hornlift = FZCode.EHornLift.InAndOut;
				if (op.NextOp != null && op.NextOp.Section.UseLeftHorn && op.NeedsSplitJaw == op.NextOp.NeedsSplitJaw && !op.NextOp.NewCore)
				{
					// We don't need to move out, next side will have
					// it insert
					hornlift = FZCode.EHornLift.In;
				}
			}
			var nhornlift = FZCode.EHornLift.Nothing;
			if (side.UseRightHorn)
			{
				nhornlift = FZCode.EHornLift.InAndOut;
				if (op.NextOp != null && op.NextOp.Section.UseRightHorn && op.NeedsSplitJaw == op.NextOp.NeedsSplitJaw && !op.NextOp.NewCore)
				{
					// We don't need to move out, next side will have
					// it insert
					nhornlift = FZCode.EHornLift.In;
				}
			}

			if (hornTransition)
			{
				if (hornlift == FZCode.EHornLift.InAndOut)
					hornlift = FZCode.EHornLift.Nothing;
				if (nhornlift == FZCode.EHornLift.InAndOut)
					nhornlift = FZCode.EHornLift.Nothing;
			}

			if (hornlift == FZCode.EHornLift.In || (nhornlift == FZCode.EHornLift.In && hornlift != nhornlift))
			{
				var nextside = side.NextSide;
				if (nextside != null && nextside.UseLeftHorn && nextside.UseRightHorn && !nextside.Ops[0].UsesENWTool)
				{
					var final = side.Ops.Last();
					//standard programm available: both horns on
					var twojawcomp = final.JawComposition;
					// When the next side uses both horns without ENW, a final composition that
					// starts and ends with horn pieces sets both horns to InAndOut. Otherwise each
					// In becomes InAndOut.
					if (twojawcomp[0] == -HornPiece && twojawcomp[^1] == HornPiece)//standard programm
					{
						const int fhlift = (int)FZCode.EHornLift.InAndOut;
						nhornlift = hornlift = (FZCode.EHornLift)fhlift;
					}
					else
					{
						if (hornlift == FZCode.EHornLift.In)
							hornlift = FZCode.EHornLift.InAndOut;
						if (nhornlift == FZCode.EHornLift.In)
							nhornlift = FZCode.EHornLift.InAndOut;
					}
				}
			}

			AddFZ(EFZ.EndOfSide, extrapush.ToS(1), 0, (int)hornlift, (int)nhornlift, 50, 0, manualag);
		}

		/// <summary>
		/// Writes the non-rotary side header: back-gauge positions, gauge type, grip data and flip
		/// state. It also sets mDXBGRef, which GenSide later emits as variable 38.
		/// </summary>
		void GenSideReferencing(FoldSection sec)
		{
			mDXBGRef = 0;
			FoldOp firstOp = sec.Ops[0];
			float slack = firstOp.Settings.BGXSlack;
			(Point3 gl, Point3 gr) = sec.BGPosNC;

			if (mMC.ModelGeometry)
				GenLatoProps(sec);

			// Gauge X positions are shifted by the change in jaw center from the tech's
			// composition to the first op's (or its predicted pack). This is skipped when the
			// first op uses an ENW that is already engaged.
			if (!firstOp.UsesENWTool || !mENWEngaged)
			{
				//position of refp depends on jaw comp orientation
				var refp1 = Center(mTech.JawComposition);
				if (mMC.CenteredJaw)
					refp1 = 0.0;
				var refp2 = Center(firstOp.JawComposition);
				if (mMC.CenteredJaw)
					refp2 = firstOp.FZ23Offset;
				if (firstOp == mTech.Ops[0])
				{
					var pcomp2 = GenSplitOrPack(firstOp, onlyChecking: true);
					if (pcomp2 != null)
					{
						refp2 = Center(pcomp2);
						if (mMC.CenteredJaw)
							refp2 = firstOp.FZ23Offset;
					}

				}

				gl.X += refp1 - refp2;
				gr.X += refp1 - refp2;
			}


			// When the left gauge X is above −1 or the right one below 1, the midpoint is
			// subtracted from both sides and kept as mDXBGRef.
			if (gl.X > -1 || gr.X < 1)
				mDXBGRef = (gl.X + gr.X) / 2;

			// Scant is 1 for a non-corner gauge, 0 for a corner and 2 for a finger.
			int ts = !sec.BGCorner ? 1 : 0;
			if (sec.BGFinger) ts = 2;

			Add("XSx", (-gl.X + mDXBGRef + slack).ToS(2));
			Add("YSx", Math.Max(gl.Y, 0).ToS(2));
			Add("XDx", (+gr.X - mDXBGRef + slack).ToS(2));
			Add("YDx", Math.Max(gr.Y, 0).ToS(2));
			Add("Scant", ts);

			double dy = sec.GripType == FZCode.EGrip.Front ? sec.GripperModulate : 0;
			if (mTech.Ops.Any(a => a.IsHeelHem) && !mMC.B33orNewer)
				dy += mTech.FMachine.LSupport.GripperRestrict;

			// Half the signed sum of the pieces: [−199, −160, 160, 199, 10] gives 5.
			static double Center(int[] comp)
			{
				int a = 0, b = 0;
				foreach (var i in comp)
					if (i < 0) a += i;
					else b += i;
				return (a + b) / 2.0;
			}

			Add("DY", dy.ToS(1));
			Add("DRRY", 0);

			int tc = 0;
			if (sec.GripType.NonStd())
			{
				tc = 1;
				// A non-standard grip with ENW reports type 2 and marks the ENW as engaged, so
				// GenSideStart does not engage it again.
				if (firstOp.UsesENWTool)
				{
					tc = 2;
					mENWEngaged = true;
				}
			}
			Add("TipoPresa", tc);

			var isFlipped = sec.IsFlipped != mTech.Sections.First().IsFlipped;
			if (mMC.ModelGeometry)
			{
				isFlipped = sec.IsFlipped != mTech.MGRefSide.IsFlipped;
			}
			Add("IsCapovolto", isFlipped ? "true" : "false");
		}

		/// <summary>
		/// Writes a rotary side's rotation, edge distance, center offset and length. Each override
		/// flag is set when the value differs from what the side's name or shape implies.
		/// </summary>
		void GenLatoProps(FoldSection sec)
		{
			var sc = sec.Centering;
			var rot = mTech.GetRotazione(sec);
			var recrot = -1.0;
			switch (sec.Name)
			{
				case "L1":
					recrot = 0;
					break;
				case "L2":
					recrot = 180;
					break;
				case "C1":
					recrot = 90;
					break;
				case "C2":
					recrot = 270;
					break;
			}

			Add("Rotazione", rot.ToS(3));

			// Names L1, L2, C1 and C2 expect 0, 180, 90 and 270. Any other name leaves −1, so its
			// rotation is always overridden.
			var forot = !rot.EQ(recrot, 0.01);
			var forbbr = forot;
			// The edge distance is also overridden when the final op's flexes do not include the
			// baseplane as leeward, when the part is non-rectangular, or when the side is empty.
			if (sec.Ops.Count > 0 && sec.Ops.Final().Flexes.None(a => a.Leeward == mTech.Model.Baseplane))
				forbbr = true;
			if (!forbbr && mTech.NonRectangular)
				forbbr = true;

			var isempty = sec.Ops.Count == 0;
			double dbbedge = isempty ? 100 : -(FoldUtil7K.HubYAtLastBend(sec) + mMC.JawRadius);
			var dpbcenter = 0.0;
			if (!isempty)
			{
				dpbcenter = FoldUtil7K.HubX(sec) is var xnet ? sec.Ops.Final().XSpanMC.Mid - xnet : 0;
			}

			if (isempty)
			{
				// An empty side takes its edge distance from the gauging outline and reports a
				// length of 100.
				dbbedge = -mTech.Centering.GaugingOutline.Bound.YMin;
				forbbr = true;
			}
			Add("DistanzaBordoDaCentroPannello", dbbedge.ToS(3));
			Add("ZDistancePanelCenterSideCenter", dpbcenter.ToS(3));
			Add("LunghezzaLato", isempty ? "100" : sec.Ops.MaxOrDefault(a => a.XSpanMC.Length).ToS(3));

			Add("OverrideRotazione", forot);
			Add("OverrideDistanzaBordoDaCentroPannello", forbbr);
			Add("OverrideZDistancePanelCenterSideCenter", !dpbcenter.IsZero(0.001));
			Add("OverrideLunghezzaLato", !isempty);
			if (mMC.ControlType == "B33")
			{
				Add("FlatBasePositionZAxis", FoldUtil7K.HubX(sec).ToS(3));
			}

			mDistOverridden |= forbbr;
			Add("OffsetZ", sc.CenterShift.X.ToS(3));
			Add("OffsetX", sc.CenterShift.Y.ToS(3));

		}

		/// <summary>
		/// Writes the rotation data for a rotary side, then the grip, mass and centering data.
		/// </summary>
		void GenSideRotation(FoldSection sec)
		{
			var centering = sec.Centering;
			GenLatoProps(sec);
			var useShift = centering.CenterShift.Length > 0.01;
			var prevsec = sec.PrevSide;
			var isempty = sec.Ops.Count == 0;

			Vector2 oldcs;
			double oldangle;
			if (prevsec != null)
			{
				oldangle = prevsec.Centering.Theta;
				oldcs = prevsec.CenterShift;
			}
			else
			{
				oldangle = mTech.Centering.GaugingTheta;
				oldcs = (Vector2)mTech.Centering.ROffset;
			}

			// The new center shift is turned into the previous side's frame. The center is
			// overridden when either component differs from the previous shift by more than 0.01,
			// and never for an empty side.
			var rcs = centering.CenterShift.Rotated(oldangle - centering.Theta);
			useShift = !rcs.X.EQ(oldcs.X, 0.01) || !rcs.Y.EQ(oldcs.Y, 0.01);
			Add("OverrideCentroRotazione", useShift && !isempty);

			Add("RotationSpeedPercentage", centering.Speed);

			double dy = sec.GripType == FZCode.EGrip.Front ? sec.GripperModulate : 0;
			if (mTech.Ops.Any(a => a.IsHeelHem) && !mMC.B33orNewer)
				dy += mTech.FMachine.LSupport.GripperRestrict;

			Add("DY", Math.Max(dy, 0.0).ToS(1));

			var firstop = sec.Ops.FirstOrDefault();
			int ptype = 0;
			double gripperz = 0;
			double gripout = 0;
			double preback = 0;
			// Grip details are written only for grips other than Front. An unknown grip type
			// throws BadCaseException.
			if (sec.GripType != FZCode.EGrip.Front)
			{
				var g = sec.Gripper;
				preback = sec.GripRetractBeforeLift;
				gripout = -FoldUtil7K.GripperYRelativeToHub(sec);
				gripperz = firstop.GripperPos.Z;
				switch (sec.GripType)
				{
					case FZCode.EGrip.Front:
						ptype = 1;
						gripperz -= mMC.Grip.Height;
						preback = Math.Max(preback, 20);
						break;
					case FZCode.EGrip.Bottom:
						ptype = 2;
						gripperz -= mMC.Grip.Height + mTech.Thickness;
						break;
					case FZCode.EGrip.Horizontal:
						ptype = 3;
						gripperz += g.GripPoint.Y;
						gripout += g.FrontY - g.GripPoint.X;
						preback = Math.Max(preback, 20);
						break;
					case FZCode.EGrip.Vertical:
						ptype = 4;
						gripperz += g.GripPoint.Y - 6;
						preback = Math.Max(preback, 20);
						break;
					case FZCode.EGrip.Rotor:
						ptype = 5;
						break;
					default:
						throw new BadCaseException(sec.GripType);
				}
			}
			Add("OrganoDiPresa", ptype);
			Add("QuotaPresaPezzo", gripout.Round(3));
			Add("AltezzaPresaPezzo", gripperz.Round(3));
			Add("Svincolo", preback.Round(0));
			Add("BypassLato", isempty);

			var mp = sec.MassProps;
			Add("OverrideRotationalInertia", true);
			Add("ZPanelCenterOfMass", mp.CM.X.Round(3));
			Add("XPanelCenterOfMass", mp.CM.Y.Round(3));
			Add("SheetMetalRotationalInertia", mp.ZZ.Round(3));

			if (sec.UseInterCenter)
			{
				Add("OverrideIntermediateRotation", true);
				Add("IntermediateRotationCenterZ", centering.InterCenter.X);
				Add("IntermediateRotationCenterX", centering.InterCenter.Y);
			}

			if (!sec.IsBGMIssing)
			{
				Push("CenteringData");
				sec.GetFZ38Params(out var prb, out var plb, out var ncentering, out _, out _, out _);
				Add("LeftBackGaugeZPosition", prb.X.ToS(2));
				Add("LeftBackGaugeXPosition", prb.Y.ToS(2));
				Add("RightBackGaugeZPosition", plb.X.ToS(2));
				Add("RightBackGaugeXPosition", plb.Y.ToS(2));

				// On a 7020, centering type 2 is written as the first name in sCenterings.
				Add("CenteringType", m7020 && ncentering == 2 ? sCenterings[0] : sCenterings[ncentering]);

				if (mTech.Settings.TBCPusher)
				{
					Add("ActivatePusher", sec.UsePusher);
				}
				if (m7020)
				{
					Add("ZbwSequenceZx", sec.BGReverseRetract ? 1 : 0);
				}
				Pop();
			}
			else if (!isempty)
				CantCenter.Add(sec.Name);
		}

		/// <summary>
		/// True only for a section start on a C-type rotor with a pusher, not held by the rotor,
		/// recentering with a back gauge, whose opposing section ends earlier in sequence with an
		/// up-fold, and whose last op's first flex has all wings shorter than 1000.
		/// </summary>
		bool OutputHornInsertAfterRecenter(FoldOp op)
		{
			if (!op.IsSectionStart)
				return false;
			var sect = op.Section;
			if (mCTypeRotar && sect.UsePusher && !op.HoldWithRotor && sect.DoRecenter && !sect.IsBGMIssing)
			{
				var opposing = op.Tech.Sections.FirstOrDefault(a => a.Opposing(sect));
				var lastop = opposing?.Ops.LastOrDefault();
				if (lastop != null && lastop.SeqNo < op.SeqNo) // We know about the other side
				{
					if (!lastop.IsDownFold)
					{
						const double FoldYhubMax = 1000;
						if (sect.Ops.Last().Flexes.First().WingLengths.Max() < FoldYhubMax)
						{
							return true;
						}
					}
				}
			}

			return false;

		}

		/// <summary>
		/// Horns are contracted only for non-ENW ops, and only on the sides that use them.
		/// </summary>
		void GenHornContraction(FoldOp op)
		{
			var useleft = op.Section.UseLeftHorn;
			var useright = op.Section.UseRightHorn;

			if (useleft || useright)
			{
				if (!op.UsesENWTool)
				{
					AddFZ(EFZ.HornInsert, 5, useleft ? 1 : 0, useright ? 1 : 0, 50);
				}
			}
		}

		/// <summary>
		/// Filled by GetFZ4Table during GenOp and written by GenerateFZ4Tables.
		/// </summary>
		readonly List<(FoldOp op, int id)> mFZ4Tables = new();

		/// <summary>
		/// Writes one Lato: header, the Fz list of this section's ops in tech order, then machine
		/// variables and an optional centering image.
		/// </summary>
		void GenSide(FoldSection sec)
		{
			Push("Lato");
			Add("NomeLato", sec.Name);
			sec.FZIndex = ++mnSideIndex;
			if (mRotary)
			{
				GenSideRotation(sec);
			}
			else
			{
				GenSideReferencing(sec);
			}

			mnFZ = 0;
			Push("Fz");
			foreach (var op in mTech.Ops.Where(a => a.Section == sec))
			{
				if (op.IsSectionStart)
				{
					GenSideStart(op);
				}

				GenOp(op);

				if (op.IsSectionEnd)
				{
					GenSideEnd(op);
				}
			}
			Pop();

			var varlist = new List<Tuple<int, double>>();

			// Variable 36 is sent only above 80.5, clamped to 80..210 and rounded.
			if (sec.JawZCentering > 80.5)
				varlist.Add(Tuple.Create<int, double>(36, sec.JawZCentering.Clamp(80, 210).Round(0)));
			if (!mRotary || sec.DoRecenter)
			{
				if (!mDXBGRef.IsZero())
					varlist.Add(Tuple.Create(38, mDXBGRef));
				if (sec.GripperOutAfterGauging > 0.9)
					varlist.Add(Tuple.Create(59, (double)sec.GripperOutAfterGauging.Clamp(1, 300)));
			}
			if (sec.NeedsGripperLift)
			{
				if (sec.GripType == FZCode.EGrip.Front || sec.GripType == FZCode.EGrip.Bottom)
					varlist.Add(Tuple.Create(63, (sec.Ops[0].GripperPos.Z + 4).Round(0)));
			}
			var firstOp = sec.Ops[0];
			if (!mRotary)
			{
				double ytop = 0;
				var lastop = sec.Ops.Final();
				double bref, bslb;
				var ps = lastop.OnePoseSheet;
				// Planar entries of the last pose lying within the thickness band and not moving
				// set ytop. Above 40, variable 17 gets ytop + 10: 52.3 gives 62.
				foreach (var entry in ps.Entries)
				{
					if (entry.Ent is E3Plane)
					{
						var bound = entry.Bound;
						if (bound.ZMin < -0.5)
							continue;
						if (bound.ZMax > mTech.Thickness + 0.5)
							continue;
						if (lastop.IsMoving2(entry.Ent))
							continue;
						ytop = Math.Max(ytop, bound.YMax);
					}
				}
				//For overhang case where we don't want the Z20 gauges to slap parts up
				if (ytop > 40 && !sec.Overhanging)
				{
					//The amount needed for this piece to clear the next ops:
					varlist.Add(Tuple.Create(17, (ytop + 10).Round(0)));
				}

				bref = sec.BGLeft.Z;
				// The back-gauge Z is compared with −10 for a finger, 0 for a corner and 8
				// otherwise. Any difference goes out as variable 3, unless the first op's back
				// gauge is disengaged.
				bslb = sec.BGFinger ? -10.0 : sec.BGCorner ? 0.0 : 8.0;

				if (!bref.EQ(bslb, 0.01) && !firstOp.ErrBGDisengaged)
					varlist.Add(Tuple.Create(3, bref - bslb));
			}
			else if (sec.PrevSide == null)
			{
				float outdelta = firstOp.ZeroPoseSheet.Bound.ZMax;

				// A first rotary side whose zero pose rises above twice the thickness sends
				// variable 84 as that height + 5.
				if (outdelta > firstOp.Thickness * 2)
					varlist.Add(Tuple.Create<int, double>(84, (outdelta + 5).Round(0)));
			}

			if (varlist.Count > 0)
			{
				Push("VariabiliMacchina");
				foreach (var item in varlist)
				{
					Push("VariabileMacchina");
					Add("numeroVm", item.Item1);
					Add("valAtt", item.Item2.ToS(2));
					Add("um", "mm");
					Pop();
				}
				Pop();
			}

			if (EmbedImages)
			{
				var img = sec.GetCenteringImage();
				var imgstr = System.Convert.ToBase64String(img.Bitmap.Resize(640, 480).ToPNG());
				Add("ImageLat", imgstr);
			}

			Pop();
		}

		/// <summary>
		/// Writes one carrier element per ZBW kind. A carrier is enabled only when the tech mount
		/// of that kind is used by some ZBW op; its tools are dealt out across the spans.
		/// </summary>
		void GenZBWDetails()
		{
			string[] snames = ["SinistroInferiore", "DestroInferiore", "SinistroSuperiore", "DestroSuperiore"];
			string[] enames = ["LowerLeft", "LowerRight", "UpperLeft", "UpperRight"];
			var allmounts = new HashSet<ZBWMount>();
			foreach (var op in mTech.Ops)
			{
				if (op.UsesZBWTool)
					allmounts.AddRange(op.ZBWMounts);
			}
			for (int ii = 0; ii < 4; ++ii)
			{
				var cat = (ZBWMount.EKind)ii;
				Push("PiattoLameZbw" + snames[ii]);
				var mnt = mTech.ZBWMounts.FirstOrDefault(a => a.Kind == cat);
				if (mnt != null && allmounts.Contains(mnt))
				{
					Add("IsEnabled", "true");
					Push("StazioniZBW");
					var emcomp = mnt.Composition.ToList();
					for (var jj = 0; jj < mnt.Spans.Length; jj++)
					{
						var span = mnt.Spans[jj];
						Push("StazioneLameZbw");
						Add("Id", jj + 1);
						var offset = span.Min;
						if (jj > 0)
							offset -= mnt.Spans[jj - 1].Max;
						Add("Offset", offset.ToS(1));
						// Span length is rounded to a multiple of 5 of at least 5: 217.4 gives
						// 215. Tools are then taken from the composition until the span is
						// covered, so 100, 100, 50 are all used.
						var gap = 5 * (((int)(span.Length + 0.5)) / 5).Clamp(5, 10000);
						var emgind = new List<int>();
						while (gap > 0 && emcomp.Count > 0)
						{
							var tool = emcomp.Pop(0);
							gap -= tool;
							emgind.Add(tool);
						}

						//Tools:
						var embase = ZBWBlade.Get(mnt.Blade);
						Push("Tools");
						foreach (var item in emgind)
						{
							Push("ToolZbw");
							Add("ToolName", embase.Name);
							Add("Lunghezza", item);
							Add("Quantita", 1);
							Add("IdMagazzino", embase.GetID(mMC));
							Pop();
						}
						Pop();
						Pop();
					}
					Pop();
				}
				else
				{
					Add("IsEnabled", "false");
					Add("StazioniZBW", null);
				}

				var att = mTech.ZBWCarriers[ii];
				double roffset;
				if (mRotary)
				{
					roffset = att.Forward ? -115 : 7/*So that the plate stays as far extended as possible*/ ;
				}
				else
				{
					roffset = att.Forward ? -8.5 : 115;
				}
				Add("OffsetRRY", roffset);
				Add("Posizione", enames[ii]);
				Add("PosizioneMontaggio", att.Forward ? "Avanzata" : "Standard");
				Pop();
			}
		}

		/// <summary>
		/// Adds an element under the current top and makes it the new top until the matching Pop.
		/// </summary>
		XElement Push(string elemName)
		{
			var elem = new XElement(elemName);
			mStack.Peek().Add(elem);
			mStack.Push(elem);
			return elem;
		}

		void Pop()
		{
			mStack.Pop();
		}

		/// <summary>
		/// Indexed by the centering number from GetFZ38Params.
		/// </summary>
		static readonly string[] sCenterings = { "AnterioreNonScantonato", "AnterioreScantonato", "Diagonale", "PosterioreScantonato", "PosterioreNonScantonato" };

		XElement mRoot;
		double mDXBGRef;

		bool IsBackGaugeSide(FoldSection a) => BA.AngleEQ(a.Centering.Theta, mTech.Loading.BackGauge.Theta);

		/// <summary>
		/// Values are written as NumeroFz in each FZ element.
		/// </summary>
		enum EFZ
		{
			Bend = 1,
			Hem = 2,
			RadiusBend = 4,
			EngageZBW = 9,
			HornInsert = 10,
			EndOfSide = 11,
			SplitPack = 12,
			Regrip = 13,
			JawDown = 14,
			HornMove = 15,
			NegativeBendWithENW = 18,
			EngageENW = 21,
			ExtendENWtoBend = 22,
			NewCore = 23,
			AxisMove = 31,
			WaitForInput = 33,
			Delay = 34,
			SetVar = 35,
			AdjustAirGap = 36,
			ACBMeasure = 37,
			Recenter = 38,
			ProfileDesc = 50,
		}
	}
}
