/*
 * Builds the upper jaw for a run of fold ops as rows of spans, each span a group of pieces, and
 * either shows them as view models or uses them as colliders for collision checks. The constructor
 * collects the seed op and the ops that follow it, then marks the state dirty. Each public query
 * calls Regen, which rebuilds the spans only when dirty. Regen makes spans from the seed's
 * CoreComposition, refines them against every other op's composition, pads each side with
 * wireframe filler and assigns packed X positions. SetPose then blends each span between its split
 * and pack positions by the lie value and pushes the result into its view model or collider. In
 * compositions, negative entries are left pieces and positive entries are right pieces.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;

// Acuumulates lengths to reach JawPos. Pieces are added.
// Accumulation inserts pieces at the correct position

namespace Flux
{
	public class JawMinder
	{
		/// <summary>
		/// The seed op first, then each following op up to, but not including, the first op flagged
		/// NewCore; Regen and MakeSpans consult all of them.
		/// </summary>
		private FoldOp[] mOps;

		/// <summary>
		/// Cached horn cuboid and the range it was built for; Regen clears it, and GetHornCollider
		/// rebuilds it when the range changes.
		/// </summary>
		private Collider _hornCollider;
		private DRange _hornSpan;
		/// <summary>
		/// mLeft and mRight run outward from the centre, so index 0 is the span next to mxCenter;
		/// mSpans is both lists joined, left first.
		/// </summary>
		private List<Span> mLeft, mRight, mSpans;
		private bool mDirty;
		private readonly FoldTech mTech;
		private readonly FoldOp mOp;
		private readonly Mechanism mUBeam;
		private readonly bool mForCollision;
		/// <summary>
		/// X where the left and right spans meet when packed; Regen sets it.
		/// </summary>
		private double mxCenter;
		/// <summary>
		/// Regen seeds these from the seed op, and the middle branch of SetPose overwrites them;
		/// the last branch of SetPose reads them, so the order of SetPose calls affects the result.
		/// </summary>
		private double mLeftGap, mRightGap;
		/// <summary>
		/// Piece lengths as they appear in compositions, sign giving the side; a horn is 199 and a
		/// standard piece is 160.
		/// </summary>
		private const int HORN_PIECE_LEN = 199, STD_PIECE_LEN = 160;
		/// <summary>
		/// Holds every span view model; mSubMech carries it and is attached to the beam in
		/// Activate.
		/// </summary>
		private readonly GroupVModel mGroupVM = new("UJawVM", Array.Empty<VModel>());
		private readonly Mechanism mSubMech = new() { Name = "UJawMech" };

		public JawMinder(FoldOp seed, Mechanism ubeam, bool forCollision)
		{
			mTech = seed.Tech;
			mOp = seed;
			mUBeam = ubeam;
			mForCollision = forCollision;
			mSubMech.CustomVM = mGroupVM;
			mOps = (new[] { mOp }).Concat(mTech.Ops.After(mOp).TakeWhile(a => !a.NewCore)).ToArray();
			// Defers all building to the first query that calls Regen.
			Dirty();
		}

		public override string ToString()
		{
			string s = mForCollision ? "CrashJM(" : "SimJM(";
			// Shows one-based sequence numbers of the first and last op covered.
			return s + $"{mOp.SeqNo+1} .. {mOps.Last().SeqNo+1}";
		}
		/// <summary>
		/// Poses the spans for this step and lie, then joins each span's posed collider, plus its
		/// horn collider when it has one, into one collider.
		/// </summary>
		public Collider GetCollider(Internal.FoldStep step, double lie)
		{
			Regen();
			SetPose(step, lie);
			Collider col = null;
			foreach (var span in mSpans) {
				Collider.Concat(ref col, span.Collider);
				if (span.IsHorn) {
					Collider.Concat(ref col, span.ColliderHorn);
				}
			}
			return col;
		}
		/// <summary>
		/// Returns null for ENW-tool ops, and for compositions where neither the first entry is a
		/// left horn nor the last entry a right horn; otherwise returns a cuboid over the jaw span.
		/// </summary>
		public Collider GetHornCollider(FoldOp op)
		{
			Regen();
			if (op.UsesENWTool) {
				return null;
			}
			var comp = op.JawComposition;
			// Reads comp[0], so the composition must not be empty here.
			if (comp[0]!=-HORN_PIECE_LEN && comp.Final()!=HORN_PIECE_LEN) {
				return null;
			}
			var dr = op.JawSpan;
			// Each side that uses a horn pulls that end of the range 50 inward.
			if (op.Section.UseLeftHorn) {
				dr.Min += 50;
			}
			if (op.Section.UseRightHorn) {
				dr.Max -= 50;
			}
			// Any change in either end drops the cache, so the cuboid is rebuilt below.
			if (!MiscExtensions1.EQ(_hornSpan.Min, dr.Min) || !MiscExtensions1.EQ(_hornSpan.Max, dr.Max)) {
				_hornCollider = null;
			}
			if (_hornCollider==null) {
				_hornSpan = dr;
				// Box spans the range in X, -145 to 0 in Y and 5 to 100 in Z.
				var bound = new Bound3(dr.Min, -145, 5, dr.Max, 0, 100);
				_hornCollider = new Collider(new CuboidGeometry(bound).GetMeshes(null, false), null).Freeze();
			}
			return _hornCollider;
		}
		// Sizes of available adjustments to existing spans for <op>
		public static void GetAdjustments(FoldTech tech, int[] comp, out List<int> lefts, out List<int> rights)
		{
			lefts = new();
			rights = new();
			// Removals come out negative and cumulative, counted from the composition's start for
			// left pieces and from its end for right pieces; pieces no longer than 40 are skipped.
			// For example, {-160,-160,160} with 3 standard pieces gives lefts -320,-160,0,199,359
			// and rights -160,0,199,359,519.
			int cumul = 0;
			foreach (int u in comp) {
				if (u<-40) {
					cumul += u;
					lefts.Add(cumul);
				}
			}
			cumul = 0;
			foreach (int u in comp.Reversed()) {
				if (u>40) {
					cumul -= u;
					rights.Add(cumul);
				}
			}
			lefts.Add(0);
			rights.Add(0);
			cumul = 0;
			// Additions start with a horn only when that side has none; the standard pieces then
			// stack on it up to the machine's JawStdPieces count.
			if (!comp.Contains(-HORN_PIECE_LEN)) {
				lefts.Add(cumul = HORN_PIECE_LEN);
			}
			int n = comp.Count(-STD_PIECE_LEN);
			int jj = tech.FMachine.JawStdPieces;
			for (int i=n; i<jj; ++i) {
				cumul += STD_PIECE_LEN;
				lefts.Add(cumul);
			}
			cumul = 0;
			if (!comp.Contains(+HORN_PIECE_LEN)) {
				rights.Add(cumul = HORN_PIECE_LEN);
			}
			n = comp.Count(+STD_PIECE_LEN);
			for (int i=n; i<jj; ++i) {
				cumul += STD_PIECE_LEN;
				rights.Add(cumul);
			}
			lefts.Sort();
			rights.Sort();
		}
		/// <summary>
		/// Sums left and right lengths as positive totals; for example {-199,-160,160} gives lsize
		/// 359 and rsize 160.
		/// </summary>
		public static void GetJawLandRSizes(int[] composition, out int lsize, out int rsize)
		{
			lsize = rsize = 0;
			for (int k = 0; k<composition.Length; ++k) {
				int u = composition[k];
				if (u<0) {
					lsize -= u;
				} else {
					rsize += u;
				}
			}
		}
		// Difference between op JawComposition and Core at same place
		public static void GetAdjustments(FoldOp op, out List<int> left, out List<int> right, out int idxLeft, out int idxRight)
		{
			var oldcore = op.CoreComposition;
			GetAdjustments(op.Tech, oldcore, out left, out right);
			var newjaw = op.JawComposition;
			int oldL = oldcore.Where(a => a<0).Sum(Math.Abs);
			int oldR = oldcore.Where(a => a>0).Sum();
			int newL = newjaw.Where(a => a<0).Sum(Math.Abs);
			int newR = newjaw.Where(a => a>0).Sum();
			idxLeft = left.IndexOf(newL-oldL);
			idxRight = right.IndexOf(newR-oldR);
			// A one-entry jaw composition drops every candidate before the found index, so the
			// chosen size ends up at index 0.
			if (newjaw.Length==1) {
				// Predicted
				while (idxLeft>0) {
					left.RemoveAt(0); --idxLeft;
				}
				while (idxRight>0) {
					right.RemoveAt(0); --idxRight;
				}
			}
		}
		public void Dirty() => mDirty = true;
		// <Lie> is between this.Op and PrevOp, normalized t=[0..1]
		// <pos> is Jaw position (<0 if left of pack zero, or >0 if right of pack zero)
		public void SetPose(Internal.FoldStep step, double lie)
		{
			Regen();
			double pos = step.JawPos(lie);
			step.JawSplit2(out int[] src, out int[] dst);
			// ENW-tool steps reuse the last earlier non-ENW composition at both ends, so the jaw
			// keeps that layout.
			if (step.Op.UsesENWTool) {
				var op = mTech.Ops.Before(step.Op).LastOrDefault(a=>!a.UsesENWTool);
				if (op!=null) {
					src = dst = op.JawComposition;
				}
			}
			var (lHornRad, rHornRad) = step.HornPos(lie);
			// Gap indices count spans from the centre; spans at or beyond them are pushed out by
			// the gap amount.
			FigureOutGaps(src, out int lgap0, out int rgap0);
			FigureOutGaps(dst, out int lgap1, out int rgap1);
			// True when the first right span holds a piece shorter than a standard one.
			bool hasExtraRBeg = mRight[0].Pieces.Any(a=>a<STD_PIECE_LEN);
			int packAdjIndexL = -1;
			int packAdjIndexR = -1;
			int splitIndexL = -1;
			int splitIndexR = -1;
			double packAdjL = 0;
			double packAdjR = 0;
			double splitPackAdjL = 0;
			double splitPackAdjR = 0;
			double cscMultiL = 0;
			double cscMultiR = 0;
			var lastOp = mTech.Ops.Before(step.Op).LastOrDefault(a => !a.UsesENWTool);
			if (lastOp == null) {
				lastOp = step.Op.PrevOp;
			}
			// Split-pack steps outside PackForHem take the split end from the last non-ENW op and
			// the pack end from the step's own op.
			if (step is Internal.FSSplitPack && step.Phase!=EFPhase.PackForHem) {
				if (lastOp!=null) {
					packAdjIndexL = lastOp.LeftGapIdx;
					packAdjIndexR = lastOp.RightGapIdx;
					packAdjL = lastOp.LeftGap1;
					packAdjR = lastOp.RightGap1;
					cscMultiL = lastOp.LeftGap;
					cscMultiR = lastOp.RightGap;
				}
				splitIndexL = step.Op.LeftGapIdx;
				splitIndexR = step.Op.RightGapIdx;
				splitPackAdjL = step.Op.LeftGap1;
				splitPackAdjR = step.Op.RightGap1;
			} else if (lastOp != null && (step.Op.Steps.After(step).Any(a => a is Internal.FSSplitPack) &&
				!step.Op.Steps.Where(a => a is Internal.FSSplitPack).Any(a => a.Phase != EFPhase.PackForHem)
				|| step is FSDummy || step.Phase == EFPhase.JawOpenForPack)) {
				// Reached before pending split-pack steps that are all PackForHem, for dummy steps
				// and for JawOpenForPack; both ends use the last op, and the previous op's gaps
				// are stored for later calls.
				packAdjIndexL = lastOp.LeftGapIdx;
				packAdjIndexR = lastOp.RightGapIdx;
				splitIndexL = lastOp.LeftGapIdx;
				splitIndexR = lastOp.RightGapIdx;
				packAdjR = lastOp.RightGap1;
				splitPackAdjL = lastOp.LeftGap1;
				splitPackAdjR = lastOp.RightGap1;
				packAdjL = lastOp.LeftGap1;
				cscMultiR = step.Op.PrevOp.RightGap;
				cscMultiL = step.Op.PrevOp.LeftGap;

				var mr = cscMultiL;
				var rr = cscMultiR;
				mLeftGap = mr;
				mRightGap = rr;
			} else {
				// Otherwise both ends use the step's own op, with gap amounts carried over from
				// the fields.
				packAdjIndexL = step.Op.LeftGapIdx;
				packAdjIndexR = step.Op.RightGapIdx;
				splitIndexL = step.Op.LeftGapIdx;
				splitIndexR = step.Op.RightGapIdx;
				packAdjL = step.Op.LeftGap1;
				packAdjR = step.Op.RightGap1;
				splitPackAdjR = step.Op.RightGap1;
				splitPackAdjL = step.Op.LeftGap1;
				cscMultiL = mLeftGap;
				cscMultiR = mRightGap;

			}
			// Left spans move toward -X; a span between an adjustment index and a gap index takes
			// the extra shift. For example, with lgap0=2, packAdjIndexL=1 and packAdjL=10, only
			// span 1 gets xSplit reduced by 10.
			for (var i = 0; i<mLeft.Count; ++i) {
				var sp = mLeft[i];
				double xSplit = sp.XPacked - (i>=lgap0 ? cscMultiL : 0);
				double xPack = sp.XPacked - (i>=lgap1 ? mLeftGap : 0);
				if (packAdjIndexL!=-1) {
					if (packAdjIndexL<lgap0 && i>=packAdjIndexL && i<lgap0) {
						xSplit -= packAdjL;
					} else if (packAdjIndexL>lgap0 && i<packAdjIndexL && i>=lgap0) {
						xSplit += packAdjL;
					}
				}
				if (splitIndexL!=-1) {
					if (splitIndexL<lgap1 && i>=splitIndexL && i<lgap1) {
						xPack -= splitPackAdjL;
					} else if (splitIndexL>lgap1 && i<splitIndexL && i>=lgap1) {
						xPack += splitPackAdjL;
					}
				}
				sp.XTarget = DoubleExtensions.Along(lie, xSplit, xPack);
			}
			// CSC has an extra piece in Right at first, but pre-CSC does not.
			// Adjust indices to accommodate.
			if (hasExtraRBeg) {
				if (splitIndexR!=-1) {
					++splitIndexR;
				}
				if (packAdjIndexR!=-1) {
					++packAdjIndexR;
				}
			}
			// Mirrors the left loop with signs flipped, since right spans grow toward +X.
			for (var i = 0; i<mRight.Count; ++i) {
				var sp = mRight[i];
				double xSplit = sp.XPacked + (i>=rgap0 ? cscMultiR : 0);
				double xPack = sp.XPacked + (i>=rgap1 ? mRightGap : 0);
				if (i==0 && hasExtraRBeg) {
					// No need to alter split, because that has the extra one that should NOT move with lie
					// But the pack is altered, as that piece moves back to standard size.
					sp.XTarget = DoubleExtensions.Along(lie, xSplit, xPack);
					continue;
				}
				if (packAdjIndexR!=-1) {
					if (packAdjIndexR<rgap0 && i>=packAdjIndexR && i<rgap0) {
						xSplit += packAdjR;
					} else if (packAdjIndexR>rgap0 && i<packAdjIndexR && i>=rgap0) {
						xSplit -= packAdjR;
					}
				}
				if (splitIndexR!=-1) {
					if (splitIndexR<rgap1 && i>=splitIndexR && i<rgap1) {
						xPack += splitPackAdjR;
					} else if (splitIndexR>rgap1 && i<splitIndexR && i>=rgap1) {
						xPack -= splitPackAdjR;
					}
				}
				sp.XTarget = DoubleExtensions.Along(lie, xSplit, xPack);
			}
			// The display variant forces pos to zero, so its view models move only along X.
			foreach (var o in mLeft.Concat(mRight)) {
				if (!mForCollision) {
					pos = 0;
				}
				o.Vec = Geo.V3(o.XTarget, 0, pos);
				if (o.IsHorn) {
					var hv = Geo.V3(o.XTarget, 0, pos);
					if (o.IsLeft) {
						// Moves the horn along a 45-degree diagonal by the radius over the square
						// root of 2, toward the centre and down; a radius of 10 gives about 7.07
						// on each axis.
						var s1 = lHornRad/1.4142135623730951;
						hv.X += s1;
						hv.Z -= s1;
					} else {
						var s2 = rHornRad/1.4142135623730951;
						hv.X -= s2;
						hv.Z -= s2;
					}
					o.VecHorn = hv;
				}
			}
		}
		/// <summary>
		/// Horn spans take the fixed and moving crash shapes for their side, and other spans take a
		/// collider chosen by their total length.
		/// </summary>
		private void BuildCollider()
		{
			var ujaw = mTech.FMachine.UpperJaw;
			foreach (var span in mSpans) {
				bool isLeft = span.IsLeft;
				if (span.IsHorn) {
					span.Collider = isLeft?ujaw.LFixedCrash:ujaw.RFixedCrash;
					span.ColliderHorn = isLeft?ujaw.LMovingCrash:ujaw.RMovingCrash;
				} else {
					span.Collider = ujaw.GetCollider(span.Length);
				}
			}
		}
		/// <summary>
		/// Attaches or detaches the jaw sub-mechanism and the property watcher, and fires a Child
		/// change in either case.
		/// </summary>
		public void Activate(bool active)
		{
			if (!active) {
				mUBeam.RemoveChild(mSubMech);
				mUBeam.PUnwatch(OnPropChanged);
			}
			if (active) {
				mUBeam.AddChild(mSubMech);
				mUBeam.PWatch(OnPropChanged);
			}
			mUBeam.PFire(EProp.Child);
		}
		/// <summary>
		/// Rebuilds every span view model; each horn also gets its own moving-mesh model, added
		/// just before its span's model.
		/// </summary>
		private void BuildVM()
		{
			mGroupVM.FlushChildren();
			var ujaw = mTech.FMachine.UpperJaw;
			var profile = new[] { ujaw.Profile };
			foreach (var span in mSpans) {
				double offset = 0;
				var list = new List<CMesh>();
				foreach (var piece in span.Pieces) {
					if (span.IsHorn) {
						list.Add(span.IsLeft?ujaw.LFixedMesh:ujaw.RFixedMesh);
						var mesh = span.IsLeft?ujaw.LMovingMesh:ujaw.RMovingMesh;
						var hornVm = new CMeshVM(mesh) {
							Color = mUBeam.Color, Proxy = new Internal.UpperJawSelectProxy(mUBeam, mTech),
							Shading = span.IsWireframe?EShading.Wireframe:EShading.Solid
						};
						mGroupVM.AddChild(span.VMHorn = new XfmVModel("SPH", Matrix3.Identity, hornVm));
					} else {
						// Centres each standard piece mesh on its piece; offset runs outward, so
						// left pieces {160,160} sit at -80 and -240.
						double m = offset + (piece*(span.IsLeft?-0.5:0.5));
						list.Add(mTech.FMachine.JawStdMeshes[piece] * Matrix3.Translation(m, 0, 0));
					}
					offset += piece * (span.IsLeft?-1:1);
				}
				var vm = new CMeshVM(list) {
					Color = mUBeam.Color, Proxy = new Internal.UpperJawSelectProxy(mUBeam, mTech),
					Shading = span.IsWireframe?EShading.Wireframe:EShading.Solid
				};
				mGroupVM.AddChild(span.VM = new XfmVModel("SP", Matrix3.Identity, vm));
			}
		}
		/// <summary>
		/// Counts the composition's pieces per side, then counts how many spans from the centre are
		/// needed to cover them. For example, 3 left pieces over spans of 2, 2 and 1 pieces give
		/// leftGap 2. Zero entries count as right pieces, and an empty composition yields every
		/// span.
		/// </summary>
		private void FigureOutGaps(int[] composition, out int leftGap, out int rightGap)
		{
			int lpieces = 0, rpieces = 0;
			foreach (var x in composition) {
				if (x<0) {
					++lpieces;
				} else {
					++rpieces;
				}
			}
			if (composition.Length==0) {
				leftGap = mLeft.Count;
				rightGap = mRight.Count;
				return;
			}
			leftGap = rightGap = 0;
			foreach (var sp in mLeft) {
				if (lpieces<=0) {
					break;
				}
				++leftGap;
				lpieces -= sp.Pieces.Count;
			}
			foreach (var sp in mRight) {
				if (rpieces<=0) {
					return;
				}
				++rightGap;
				rpieces -= sp.Pieces.Count;
			}
		}
		/// <summary>
		/// Each horn gets its own span and ends any run of grouping; consecutive pieces on the same
		/// side merge into one span. When any op has an extra split, every left piece and every
		/// right 160 starts a new span.
		/// </summary>
		private void MakeSpans(int[] composition, out List<Span> left, out List<Span> right)
		{
			left = new List<Span>();
			right = new List<Span>();
			Span lastRight = null, lastLeft = null;
			bool extraSplit = mOps.Any(a=>a.HasExtraSplit);
			foreach (int x in composition) {
				if (x == -HORN_PIECE_LEN) {
					left.Add(new Span(HORN_PIECE_LEN, true, true));
					lastLeft = null;
				} else if (x == +HORN_PIECE_LEN) {
					right.Add(new Span(HORN_PIECE_LEN, false, true));
					lastRight = null;
				} else if (x<0) {
					if (lastLeft==null || extraSplit) {
						left.Add(lastLeft = new Span(-x, true, false));
					} else {
						lastLeft.Pieces.Add(-x);
					}
				} else {
					if (lastRight==null || extraSplit && x==STD_PIECE_LEN) {
						right.Add(lastRight = new Span(x, false, false));
					} else {
						lastRight.Pieces.Add(x);
					}
				}
			}
			// Reversing puts the composition's last left entry first, which Regen places at the
			// centre.
			left.Reverse();
		}
		// techSpan and opSpan have different numbers of pieces in their first Spans.
		// However, it may be that they only have one piece in the first span in common.
		// Therefore, techSpan may have two spans in common with opSpan, as tech appears
		// to have "too many pieces". Then the span at [1] will have the same number of
		// pieces as opSpan[0].
		private void RefineSpans(List<Span> techSpan, List<Span> opSpan)
		{
			int Length(List<Span> spans) => spans.Sum(e => e.Length);
			if (techSpan.Count==opSpan.Count && Length(techSpan)==Length(opSpan)) {
				return;
			}
			var list = new List<Span>();
			for (int i=0; i<Math.Max(techSpan.Count, opSpan.Count); ++i) {
				if (i>=techSpan.Count) {
					list.Add(opSpan[i]);
				} else if (i>=opSpan.Count) {
					list.Add(techSpan[i]);
				} else {
					var ta = techSpan[i];
					var op = opSpan[i];
					// At this point, lengths may be different
					if (ta.Length==op.Length) {
						list.Add(ta);
					} else if (ta.Length<op.Length) {
						list.Add(ta);
						opSpan.Insert(i+1, new Span(op.Pieces.Skip(ta.Pieces.Count), op.IsLeft, op.IsHorn));
					} else {
						list.Add(op);
						techSpan.Insert(i+1, new Span(ta.Pieces.Skip(op.Pieces.Count), ta.IsLeft, ta.IsHorn));
					}
				}
			}
			techSpan.Clear();
			techSpan.AddRange(list);
		}
		/// <summary>
		/// Picks the mood from the beam, with invisibility overriding collision and selection;
		/// SetMood runs only when the mood changes.
		/// </summary>
		private void OnPropChanged(object sender, EProp prop)
		{
			switch (prop)
			{
			case EProp.Color:
			case EProp.IsVisible:
			case EProp.IsSelected: {
				EMood mod = EMood.Normal;
				if (mUBeam.IsColliding) {
					if (mUBeam.IsSelected) {
						mod = EMood.SelColl;
					} else {
						mod = EMood.Collid;
					}
				} else if (mUBeam.IsSelected) {
					mod = EMood.Selected;
				}
				if (!mUBeam.IsVisible) {
					mod = EMood.Invisible;
				}
				if (mGroupVM.Mood!=mod) {
					mGroupVM.SetMood(mod);
				}
			} break;
			}
		}
		/// <summary>
		/// Runs only when dirty, and clears the flag first.
		/// </summary>
		private void Regen()
		{
			if (!mDirty) {
				return;
			}
			mDirty = false;
			_hornCollider = null;
			mxCenter = mTech.TableShift - 82.5;
			int[] comp = mOp.CoreComposition;
			mLeftGap = mOp.LeftGap;
			mRightGap = mOp.RightGap;
			// In a centered jaw, gapR sums the left entries and gapL the right ones. For example
			// {-320,160} gives (320-160)/2 = 80, minusOld = 0 and mxCenter = 80 - FZ23Offset.
			if (mTech.FMachine.CenteredJaw) {
				int gapR = comp.Where(a => a < 0).Sum();
				int gapL = comp.Where(a => a > 0).Sum();
				double minusOld = Math.Min(82.5+((-gapR-gapL)/2d), 0);
				mxCenter = (-gapR-gapL)/2d-mOp.FZ23Offset-minusOld;
			}
			MakeSpans(comp, out mLeft, out mRight);
			// Make sure all the other comps are represented, in the same groupings.
			foreach (var op in mOps) {
				var comp2 = op.JawCompositionForHem;
				if (comp2.EQ(comp)) {
					continue;
				}
				MakeSpans(comp2, out var left1, out var right1);
				RefineSpans(mLeft, left1);
				RefineSpans(mRight, right1);
			}
			bool extraSplit = mOps.Any(a => a.HasExtraSplit);
			// Add a piece of 199[, plus 7 pieces of 160]
			// to reach the end of the line.
			int wasjawpack = -1;
			int numstands = mTech.FMachine.JawStdPieces;
			// Span pieces are stored as positive lengths, so these checks work for the left side
			// too.
			var pieces = mLeft.SelectMany(a => a.Pieces).ToList();
			// Filler starts with a horn if the side lacks one, otherwise with a standard piece if
			// fewer than JawStdPieces exist. For example, with 3 standard pieces, a horn and one
			// 160 present, ex = 3-1-1 = 1, giving two filler 160s.
			if (!pieces.Contains(HORN_PIECE_LEN)) {
				wasjawpack = HORN_PIECE_LEN;
			} else if (pieces.Count(STD_PIECE_LEN)<numstands) {
				wasjawpack = STD_PIECE_LEN;
			}
			if (wasjawpack!=-1) {
				if (extraSplit) {
					mLeft.Add(new Span(wasjawpack, true, wasjawpack==HORN_PIECE_LEN && !mForCollision) { IsWireframe = true });
					var ex = numstands-pieces.Count(STD_PIECE_LEN);
					if (wasjawpack==STD_PIECE_LEN) {
						--ex;
					}
					for (int i=0; i<ex; ++i) {
						mLeft.Add(new Span(STD_PIECE_LEN, true, false) { IsWireframe = true });
					}
				} else {
					// Without an extra split, the filler is one span, and only the collision
					// variant adds the extra standard pieces to it; a horn filler counts as a horn
					// only for display.
					var cmps = new[] { wasjawpack }.ToList();
					if (mForCollision) {
						int ex = numstands-pieces.Count(STD_PIECE_LEN);
						if (wasjawpack==STD_PIECE_LEN) {
							--ex;
						}
						for (int i=0; i<ex; ++i) {
							cmps.Add(STD_PIECE_LEN);
						}
					}
					mLeft.Add(new Span(cmps, true, wasjawpack==HORN_PIECE_LEN && !mForCollision) { IsWireframe = true });
				}
			}
			// Do the same for the right span
			wasjawpack = -1;
			pieces = mRight.SelectMany(a => a.Pieces).ToList();
			if (!pieces.Contains(HORN_PIECE_LEN)) {
				wasjawpack = HORN_PIECE_LEN;
			} else if (pieces.Count(STD_PIECE_LEN)<numstands) {
				wasjawpack = STD_PIECE_LEN;
			}
			if (wasjawpack!=-1) {
				if (extraSplit) {
					mRight.Add(new Span(wasjawpack, false, wasjawpack==HORN_PIECE_LEN && !mForCollision) { IsWireframe = true });
					var ex = numstands - pieces.Count(STD_PIECE_LEN);
					if (wasjawpack==STD_PIECE_LEN) {
						--ex;
					}
					for (int i=0; i<ex; ++i) {
						mRight.Add(new Span(STD_PIECE_LEN, false, false) { IsWireframe = true });
					}
				} else {
					var cmps = new[] { wasjawpack }.ToList();
					if (mForCollision) {
						int ex = numstands - pieces.Count(STD_PIECE_LEN);
						if (wasjawpack==STD_PIECE_LEN) {
							--ex;
						}
						for (int i=0; i<ex; ++i) {
							cmps.Add(STD_PIECE_LEN);
						}
					}
					mRight.Add(new Span(cmps, false, wasjawpack==HORN_PIECE_LEN && !mForCollision) { IsWireframe = true });
				}
			}
			mSpans = mLeft.Concat(mRight).ToList();
			// XPacked is each span's inner edge; the cursor then steps outward by the span's
			// length. For example, from centre 0, left spans 199 and 160 sit at 0 and -199. Filler
			// spans do not move the cursor unless there is an extra split.
			double xright = mxCenter, xleft = mxCenter;
			foreach (var sp in mSpans) {
				sp.XPacked = sp.IsLeft ? xright : xleft;
				if (!sp.IsWireframe || extraSplit) {
					if (sp.IsLeft) {
						xright -= sp.Length;
					} else {
						xleft += sp.Length;
					}
				}
			}
			// Blade length is the width covered by the packed spans, plus twice FZ23Offset for a
			// centered jaw, rounded to a whole number.
			double mach = xleft-xright;
			if (mTech.FMachine.CenteredJaw) {
				mach += 2*mOp.FZ23Offset;
			}
			mTech.SimBladeLen = (float)DoubleExtensions.Round(mach, 0);
			// The collision variant builds colliders and no view models, so its spans' VM stays
			// null and the Vec setters transform colliders.
			if (mForCollision) {
				BuildCollider();
				return;
			}
			BuildVM();
		}
		/// <summary>
		/// One group of pieces on one side, with its packed and target X and either view models or
		/// posed colliders.
		/// </summary>
		private class Span
		{
			public readonly List<int> Pieces = new();
			private Collider mCollider, mCollider0;
			private Collider mHornCollider, mHornCollider0 = Collider.Empty;
			public readonly bool IsLeft, IsHorn;
			public bool IsWireframe;
			public double XPacked, XTarget;
			public XfmVModel VM, VMHorn;
			public Span(int len, bool left, bool horn)
			{
				Pieces.Add(len);
				IsLeft = left;
				IsHorn = horn;
			}
			public Span(IEnumerable<int> len, bool left, bool horn)
			{
				Pieces.AddRange(len);
				IsLeft = left;
				IsHorn = horn;
			}
			public override string ToString()
			{
				string s = $"{(IsLeft?'L':'R')} {Pieces.ToCSV(",", "'")}{(IsHorn?" Horn":"")}";
				s += $" XPos:{XPacked} XTarg:{XTarget} {(IsWireframe?"Wire":"")}";
				return s;
			}
			/// <summary>
			/// The setter stores the unposed shape; the getter returns the copy last posed by Vec.
			/// </summary>
			public Collider Collider {
				get => mCollider;
				set => mCollider0 = value;
			}
			public Collider ColliderHorn {
				get => mHornCollider;
				set => mHornCollider0 = value;
			}
			public int Length => Pieces.Sum();
			/// <summary>
			/// A view model is moved directly. Otherwise a non-horn collider is shifted outward by
			/// half the span length to its centre; for example, 320 moves it 160.
			/// </summary>
			public Vector3 Vec { set {
				if (VM!=null) {
					VM.Vec = value;
					return;
				}
				var f = value;
				if (!IsHorn) {
					if (IsLeft) {
						f.X -= Length/2;
					} else {
						f.X += Length/2;
					}
				}
				mCollider = mCollider0.Xformed(f);
			}}
			/// <summary>
			/// Sends the horn pose to the horn view model if one exists, otherwise to the horn
			/// collider.
			/// </summary>
			public Vector3 VecHorn { set {
				if (VMHorn!=null) {
					VMHorn.Vec = value;
					return;
				}
				mHornCollider = mHornCollider0.Xformed(value);
			}}
		}
	} //EoC
} //EoN
