using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Flux {
	/// <summary>
	/// Represents a multi-entity stitch cutting operation,
	/// that is, a single overall cut that consists of multiple
	/// entities, and which have intermittent traverse and cut segments.
	/// This StitchCut is formed by a series of route segments (the trace),
	/// but logically has a start and end point, which are the start and end
	/// points of the first and last segments within the trace, respectively.
	/// </summary>
	public class StitchCut : LaserPathCut {
		/// <summary>
		/// The series of segments which define the path of this cut. Segments with
		/// indexes which are for other than 0, modulo 2 are traverse moves.
		/// </summary>
		private Pline				mTrace;
		private List<E2Pline>		mEnts;
		private List<int>			mEntUIDs;

		internal StitchCut(Pline trace, CutConfig config, IEnumerable<E2Pline> ents) : base(ents.First(), config) {
			mTrace	= trace;
			mEnts	= ents.ToList();
		}

		protected StitchCut() {}

		public IEnumerable<Pline>	Contours => mEnts.Select(x => x.Pline);
		public int					ContourCount => mEnts.Count;
		public override double		CutLength {
			get {
				double length = 0;
				// Only even trace segments are cut; odd ones are traverse moves and are left out.
				for(int ii =0, cc = mTrace.Count; ii  < cc; ii += 2) {
					var s			= mTrace[ii];
					length			+= s.Length;
				}
				return length;
			}
		}

		public IEnumerable<E2Pline>	E2Plines => mEnts;
		public Pline				Trace => mTrace;

		protected override bool		IsStitchCut	=> true;		//The check for stitch cuts by checking this flag

		public override void AccumulateEst(EstAccumulator eacc) {
			if(CC != null) {
				eacc.Est.AccumulateTime(EST.CutTime, eacc.Dyn.ComputeCuttingTime(mTrace.Clone().Xform(eacc.Atom.Xfm), CC));
				// The length is counted in thousandths, truncated to an integer.
				int len			= (int)(CutLength * 1000);

				Estimates	est				= eacc.Est;
				EST			unit			= CC.IsMarking ? EST.MarkLength : CC.IsVaporize ? EST.VaporLength : EST.CutLength;
				est[unit]				+= len;

				if(EntityPline.Pline.IsClosed) {
					est					= eacc.Est;
					unit				= EntityPline.Pline.IsOuter ? EST.OuterLength : EST.InnerLength;
					est[unit]			+= len;
				}
			}
		}

		public override CutStep Clone(Entity2 ent, CutConfig config) {
			StitchCut	nsc			= base.Clone(ent, config) as StitchCut;
			nsc.mEnts				= new List<E2Pline>(mEnts);
			return nsc;
		}
		public override void Dirty() {
			PFire(EProp.CutLength);
		}

		/// <summary>
		/// Expresses the cut length in 2 different categories: actual cut distance, and
		/// non-cut traverse distance. Useful when giving dimensions for traverse speeds,
		/// i.e. feedrates that differ based on whether the head is down.
		/// </summary>
		/// <param name="cut">A quantifier to store the cut length category of this cut.</param>
		/// <param name="move">A quantifier to store the non-cut traverse length category of this cut.</param>
		public void GetLengths(out double cut, out double move) {
			cut		= move	= 0;
			for(int ii = 0, cc = Trace.Count; ii < cc; ii++) {
				double	l	= Trace[ii].Length;
				if((ii & 1) == 0)	cut		+= l;
				else				move	+= l;
			}
		}

		/// <summary>
		/// Determines whether another operation has no changes for this operation:
		/// same entity, hence same geometry, has same attributes.
		/// Used when editing tech, by the dirty routing to reprocess.
		/// </summary>
		public override bool IsIdentical(CutStep other, bool ignoreAutos = false) {
			if(base.IsIdentical(other, ignoreAutos)) {
				StitchCut	wsc1	= other as StitchCut;
				if(wsc1 != null) {
					if(wsc1.mEnts.Count != mEnts.Count || wsc1.mTrace.Count != mTrace.Count)
						return false;

					for(int ii = 0; ii < mEnts.Count; ii++)
						if(wsc1.mEnts[ii] != mEnts[ii])
							return false;

					if(!mTrace.IdenticalTo(wsc1.mTrace, true))
						return false;

					return true;
				}
			}
			return false;
		}

		public override bool HasVaporizationStep => true;
		public override Point2 Start => mTrace.P1;
		public override Point2 End => mTrace.P2;
		public override Bound2 Bound => mTrace.Bound;

		/// <summary>
		/// Used when optimizing the cut sequence: use available flip if necessary
		/// as in cases where parallel loops are cut in opposite directions to have
		/// better transitioning between the two, and cut crossings less frequently.
		/// </summary>
		public override bool Flip(bool really) {
			if(really) {
				// The trace is frozen; it is briefly unfrozen so it can be reversed in place.
				mTrace.IsFrozen		= false;
				mTrace.Reverse();
				mTrace.IsFrozen		= true;
				PFire(EProp.Flip);
				PFire(EProp.CutLength);
			}
			return true;
		}

		/// <summary>
		/// Used when optimizing the cut sequence.
		/// As it has to do with start of cut, while still in table without being flipped.
		/// </summary>
		public override double DistTo(Point2 pt) {
			return mTrace.DistTo(pt);
		}

		internal override void DelinkEntity() {
			base.DelinkEntity();
			// Entities are held as UIDs while delinked and resolved again through entMap on
			// relink.
			mEntUIDs	= mEnts.Select(a => a.UID).ToList();
			mEnts		= null;
		}
		internal override void RelinkEntity(Dictionary<int, Entity2> entMap) {
			base.RelinkEntity(entMap);
			if(mEntUIDs != null) {
				mEnts		= mEntUIDs.Select(a => entMap[a] as E2Pline).ToList();
				mEntUIDs	= null;
			}
		}

		public override bool Crossing(Bound2 b, Matrix2 xfm = null) {
			return mTrace.Crossing(b, xfm);
		}

		public override void GenCode(ICodeGenerator cg) {
			if(cg.InFullPathVaporizationMode) {
				// In vaporization mode the laser switches on before each cut segment and off
				// head-down before each traverse, with zero-length segments skipped.
				bool laserOn	= true;

				for(int ii = 0, cc = mTrace.Count; ii < cc; ii++) {
					var tsg		= mTrace[ii];
					if(tsg.Length.IsZero())
						continue;
					if(ii%2 == 0) {						//cut
						if(laserOn) {
							cg.TurnLaserOn(null, Config.LaserPage.VaporizeCond, 0);
							laserOn	= false;
						}
						cg.MoveAlong(tsg, ICodeGenerator.ESegmentPurpose.Vaporize);
					} else {											//move
						if(!laserOn) {
							cg.TurnLaserOff(ICodeGenerator.ELaserOffType.HeadDown, 0);
							laserOn	= true;
						}
						cg.MoveAlong(tsg, ICodeGenerator.ESegmentPurpose.Traverse);
					}
				}
				return;
			}

			cg.TurnLaserOn(null, CC, 0);

			for(int ii = 0, cc = mTrace.Count; ii < cc; ii++) {
				var tsg		= mTrace[ii];
				// The Last flag sits on the final index; when that segment has zero length it is
				// skipped and no segment gets the flag.
				var sf		= (ii == cc - 1) ? ICodeGenerator.ESegmentFlags.Last : 0;
				if(tsg.Length.IsZero())
					continue;
				if(ii%2 == 0)	cg.MoveAlong(tsg, ICodeGenerator.ESegmentPurpose.StitchCut,		sf);	//cut
				else			cg.MoveAlong(tsg, ICodeGenerator.ESegmentPurpose.Traverse,	sf);	//move
			}
		}

		public override Bound2 GetBound(Matrix2 xfm) {
			return mTrace.GetBound(xfm);
		}
	}
}
