/*
 * Groups a run of cut steps into CutAtoms, derives classification flags from those steps and from
 * the last atom's entity, and links entities into an outer/inner tree through CheckAndAddInner and
 * AddImmediateInner. Progress is counted with Done and Undone. When an entity's last atom
 * completes, the parent's mInnersDone is adjusted, and CanGoTo uses that count to hold back an
 * outer's last atom until its inners finish. Centroid, area, transformed pline and inverse
 * transform are computed lazily and cached. Setting Xfm clears some of these caches but not all.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
	public class CutEntity
	{
		/// <summary>
		/// NaN means not yet computed; the Centroid getter fills it in as a side effect.
		/// </summary>
		private double _area= double.NaN;
		private Point2 _centroid= Point2.Nil;
		private Size2 _size= Size2.Zero;
		private short mAtomsDone;
		private List<CutAtom> mAtoms;
		/// <summary>
		/// -1 means not yet computed; AddImmediateInner resets it so Depth is computed again.
		/// </summary>
		private short mDepth= -1;
		private EFlags mFlags;
		private CutEntity.EFreedomStates mOnFreedom;
		private CutEntity mOuter;
		private int mSeqNumber;
		private Matrix2 mXfm= Matrix2.Identity;
		private List<CutEntity> mInners= new();

		private Matrix2 _inv;
		private Pline _pline;
		private IStepCollection mTech;

		internal int _gatherIndex;
		public string _TippingComments;
		public float TippingHeight;
		/// <summary>
		/// Each step becomes one atom, in the same order. Entity reads the last atom, so an empty
		/// steps sequence makes the Entity access below throw.
		/// </summary>
		public CutEntity(IStepCollection tech, IEnumerable<CutStep> steps, bool iSplitPierceAndCut)
		{
			mTech= tech;
			mAtoms=new List<CutAtom>();

			foreach (var item in steps)
			{
				mAtoms.Add(new CutAtom(item, this));

				if (item is PlineCut { Scrap: not null})
				{
					mFlags|= EFlags.Sliced;
				}
				if (item is SliceCut scut)
				{
					mFlags|= EFlags.SheetSliceCut;
					if (scut.Owner.IsFinalCut)
						mFlags|= EFlags.RemnantSheetCut;
				}
			}

			if (Entity is E2Pline ap)
			{
				mFlags|= EFlags.Pline;
				if (ap.Pline.IsClosed)
				{
					mFlags|= EFlags.ClosedPline;
					if (ap.Pline.IsOuter)
						mFlags|= EFlags.Outer;
				}
				// Only a single atom whose step is a StitchCut marks the entity as multi-contour.
				if (mAtoms.Count==1&&mAtoms[0].Step is StitchCut)
					mFlags|= EFlags.MultiContour;
			}

			// Splitting runs after the flags are set, so the flags reflect the unsplit steps.
			if (iSplitPierceAndCut)
			{
				SplitPierceAndCut();
			}
		}

		/// <summary>
		/// A TraceCut with a full pierce becomes two atoms on the same step, pierce-only first and
		/// then cut-only; other atoms are kept in order. For example, three atoms with one
		/// full-pierce trace become four.
		/// </summary>
		void SplitPierceAndCut()
		{
			var na=new List<CutAtom>(mAtoms.Count);
			foreach (var atom in mAtoms)
			{
				if (atom.Step is TraceCut ts&&CutLib.IsFullPierce(ts.Pierce))
				{
					{
						var ca=new CutAtom(atom.Step, this);
						ca.Flags|= CutAtom.EFlags.PierceOnly;
						na.Add(ca);
					}
					{
						var ca=new CutAtom(atom.Step, this);
						ca.Flags|= CutAtom.EFlags.CutOnly;
						na.Add(ca);
					}
				}
				else
					na.Add(atom);
			}
			mAtoms=na;
		}

		/// <summary>
		/// Makes fresh atoms for the same steps and keeps only their PierceOnly/CutOnly flags, so
		/// Done and Final are cleared and mAtomsDone starts at zero. Xfm, Pcmt, sequence number and
		/// freedom state are not copied and keep their defaults.
		/// </summary>
		internal CutEntity(CutEntity from, bool retainRouting)
		{
			mTech=from.mTech;
			mAtoms=new List<CutAtom>(from.mAtoms.Count);
			foreach (var item in from.mAtoms)
			{
				var atom=new CutAtom(item.Step, this);
				atom.Flags|= item.Flags&(CutAtom.EFlags.PierceOnly|CutAtom.EFlags.CutOnly);
				if (retainRouting)
				{
					atom.LowZTravelAfter=item.LowZTravelAfter;
					// ToArray gives the copy its own waypoint array, so edits to it do not reach
					// the source atom.
					atom.Waypoints=item.Waypoints?.ToArray();
					atom.Flags|= CutAtom.EFlags.RetainRouting;
				}
				mAtoms.Add(atom);
			}
			mFlags=from.mFlags;
			mInners.Capacity=from.mInners.Count;

			// Inners are copied recursively only when they belong to the same drawing, and each
			// copy is linked back to this entity as its outer.
			foreach (var item in from.mInners)
			{
				if (item.Entity.Dwg==Entity.Dwg)
				{
					CutEntity ce=new CutEntity(item, retainRouting);
					ce.mOuter=this;
					mInners.Add(ce);
				}
			}

			_gatherIndex = from._gatherIndex;
		}
		CutEntity()
		{
		}
		/// <summary>
		/// For objects with a version below 2, freedom states shift by one: Lock becomes
		/// FallThrough and FallThrough becomes Tipping. The else-if stops a value that was just
		/// remapped from being remapped again.
		/// </summary>
		[PostLoad]
		void PostLoad()
		{
			if(AuType.ObjVersion<2)
			{
				if (mOnFreedom==EFreedomStates.Lock)
					mOnFreedom=EFreedomStates.FallThrough;
				else if (mOnFreedom==EFreedomStates.FallThrough)
					mOnFreedom=EFreedomStates.Tipping;
			}
		}
		/// <summary>
		/// Walks breadth-first over a private list that grows as it goes. Children come before
		/// grandchildren, and this entity itself is not included.
		/// </summary>
		public IEnumerable<CutEntity> AllInners
		{
			get
			{
				var r=mInners.ToList();
				for (int i=0; i<r.Count; i++)
				{
					yield return r[i];
					r.AddRange(r[i].mInners);
				}
			}
		}

		/// <summary>
		/// With no placement the angle is 0. With sub-layout placements it is the slope of the x
		/// unit vector under the combined Xfm.
		/// </summary>
		public double Angle
		{
			get
			{
				if (Pcmt==null)
					return 0;
				if (IsFromSubLay)
					return (new Vector2(1, 0)*Xfm).Slope;
				return Pcmt.Angle;
			}
		}

		public double Area
		{
			get
			{
				if (DoubleExtensions.IsNaN(_area))
				{
					var a=Centroid;
				}
				return _area;
			}
		}
		public IEnumerable<CutAtom> Atoms
		{
			get { return mAtoms; }
		}

		public int AtomsCount { get { return mAtoms.Count; } }
		public short AtomsDone
		{
			get { return mAtomsDone; }
		}
		/// <summary>
		/// For a closed pline, starts from the contour's area and transformed centroid, then
		/// removes each cut-free inner by area weighting. For example, area 100 at (5,5) with an
		/// inner of area 20 at (2,5) gives ((500,500)-(40,100))/80 = (5.75,5). Open entities get
		/// area 0 and the first atom's transformed start point.
		/// </summary>
		public Point2 Centroid
		{
			get
			{
				if (_centroid.IsNil)
				{
					if (IsClosedPline)
					{
						var pline=((E2Pline)Entity).Pline;
						_area=pline.Area;
						_centroid=((E2Pline)Entity).Pline.Centroid*Xfm;
						foreach (var item in Inners.Where(a => a.IsCutFree))
						{
							_centroid=_centroid*_area-((Vector2)(item.Centroid*item.Area));
							_area-=item.Area;
							_centroid*=1/_area;
						}
					}
					else
					{
						_area=0;
						_centroid=mAtoms[0].Start*Xfm;
					}
				}
				return _centroid;
			}
		}

		public bool ContourJointed { get { return mAtoms.Any(a => a.Step.IsWirejointed); } }
		public int WirejointCount { get { return mAtoms.Count(a => a.Step.IsWirejointed); } }
		/// <summary>
		/// A leaf is depth 0 and a parent is one more than its deepest child. Ancestors' cached
		/// depths are not reset when an inner is added below them.
		/// </summary>
		public short Depth
		{
			get
			{
				if (mDepth==-1)
				{
					mDepth=mInners.Count==0?(short)0:(short)(mInners.Max(a=>a.Depth)+1);
				}
				return mDepth;
			}
		}
		public Entity2 Entity
		{
			get { return mAtoms[mAtoms.Count-1].Step.Entity; }
		}
		/// <summary>
		/// mInnersDone is raised by an inner's Done when that inner's last atom completes.
		/// </summary>
		public bool Finished { get { return AtomsDone>=AtomsCount&&mInnersDone>=mInners.Count; } }
		public CutAtom FirstAtom
		{
			get { return mAtoms[0]; }
		}
		public CutEntity.EFreedomStates FreedomState
		{
			get { return mOnFreedom; }
			internal set { mOnFreedom = value; }
		}

		public bool HasInners { get { return mInners.Count>0; } }
		public IEnumerable<CutEntity> Inners
		{
			get { return mInners; }
		}
		public bool InnersFinished
		{
			get { return mInnersDone>=mInners.Count; }
		}
		public Matrix2 InvXfm
		{
			get
			{
				if (_inv == null)
					_inv=mXfm.GetInverse();
				return _inv;
			}
		}
		public bool IsClosedPline
		{
			get { return mFlags.HasFlag(EFlags.ClosedPline); }
		}

		public bool IsCut
		{
			get { return mAtoms.Any(a => !a.Step.IsMarking); }
		}

		public bool IsCutFree
		{
			get { return IsClosedPline && IsCut && !ContourJointed; }
		}
		public bool IsFromSubLay
		{
			get { return (mFlags&EFlags.FromSubLay)!=0; }
		}
		public bool IsMultiContour
		{
			get { return (mFlags&EFlags.MultiContour)!=0; }
		}

		public bool IsOnLayout
		{
			get { return (mFlags & EFlags.OnLayout) != 0; }
			internal set
			{
				if (value)
					mFlags |= EFlags.OnLayout;
				else
					mFlags &= ~EFlags.OnLayout;
			}
		}

		public bool IsThinLongRect
		{
			get { return (mFlags&EFlags.IsThinLongRect)!=0; }
			internal set
			{
				if (value)
					mFlags|=EFlags.IsThinLongRect;
				else
					mFlags &= ~EFlags.IsThinLongRect;
			}
		}

		public bool IsOuterPline
		{
			get { return mFlags.HasFlag(EFlags.Outer); }
		}
		public bool IsPline
		{
			get { return mFlags.HasFlag(EFlags.Pline); }
		}
		public bool IsRemnantSheetCut
		{
			get { return mFlags.HasFlag(EFlags.RemnantSheetCut); }
		}
		public bool IsSluggedOut
		{
			get { return mFlags.HasFlag(EFlags.Sliced); }
		}
		public bool IsSheetSliceCut
		{
			get { return mFlags.HasFlag(EFlags.SheetSliceCut); }
		}
		public CutAtom LastAtom
		{
			get { return mAtoms[mAtoms.Count-1]; }
		}
		public IEnumerable<Pline> OriginalPlines
		{
			get
			{
				if (IsPline)
				{
					return IsMultiContour&&mAtoms[0].Step is StitchCut s
						? s.Contours
						: new Pline[] { ((E2Pline)Entity).Pline };
				}
				return Enumerable.Empty<Pline>();
			}
		}
		public bool PendingInnerTooling
		{
			get { return mFlags.HasFlag(EFlags.PendingInners); }
			private set
			{
				if (value)
					mFlags|=EFlags.PendingInners;
				else
					mFlags&= ~EFlags.PendingInners;
			}
		}

		/// <summary>
		/// A transformed clone, cached until Xfm is set again.
		/// </summary>
		public Pline Pline
		{
			get
			{
				if (IsPline)
				{
					if (_pline==null)
						_pline=((E2Pline)Entity).Pline.Clone().Xform(Xfm);
					return _pline;
				}
				return null;
			}
		}
		public Point2 Pt
		{
			get
			{
				var pt=Entity.GetOuterPoints().First();
				pt*=Xfm;
				return pt;
			}
		}
		public CutEntity Outer
		{
			get { return mOuter; }
		}
		public bool RouteAround
		{
			get { return (mFlags&EFlags.RouteAround)!=0; }
			set
			{
				if (value)
					mFlags|=EFlags.RouteAround;
				else
					mFlags&= ~EFlags.RouteAround;
			}
		}
		public int SeqNumber
		{
			get { return mSeqNumber; }
			internal set { mSeqNumber = value; }
		}
		/// <summary>
		/// Taken from the bound of the untransformed original plines. A zero size is recomputed on
		/// every call, and the value is not cleared when Xfm changes.
		/// </summary>
		public Size2 Size
		{
			get
			{
				if (_size.IsZero)
					_size=OriginalPlines.GetBound().Size;

				return _size;
			}
		}
		public bool SplitBetweenHeads
		{
			get { return (mFlags&(EFlags.MultiHead))!=0; }
			set
			{
				if (value)
					mFlags|=EFlags.MultiHead;
				else
					mFlags&= ~EFlags.MultiHead;
			}
		}
		public IStepCollection Tech { get { return mTech; } }
		public CutEntityVM VModel { get { return _vmodel; } set { _vmodel = value; } }
		public Matrix2 Xfm
		{
			get { return mXfm; }
			internal set
			{
				mXfm=value;
				// Cached values that derive from the transform are cleared. The cached area and
				// hull are not cleared here.
				_inv = null;
				_pline = null;
				_centroid = Point2.Nil;
			}
		}
		internal void AddImmediateInner(CutEntity inner)
		{
			inner.mOuter=this;
			mInners.Add(inner);
			mDepth=-1;
		}
		/// <summary>
		/// An entity without inners accepts any atom. When split between heads, every inner must
		/// have finished its atoms on the atom's frame. Otherwise any atom is allowed while two or
		/// more remain, so with 3 atoms and 2 done the last one waits for InnersFinished.
		/// </summary>
		internal bool CanGoTo(CutAtom atom)
		{
			if (!HasInners) return true;
			return SplitBetweenHeads
				? mInners.All(a => a.FinishedAtomsOfHead(atom.NFrame))
				: AtomsCount-AtomsDone>1||InnersFinished;
		}
		/// <summary>
		/// Only a closed, cut pline can hold another entity. A non-quick call first offers ce to
		/// existing inners, so it ends up under the innermost container; a quick call attaches it
		/// directly. A false result leaves ce unattached.
		/// </summary>
		public bool CheckAndAddInner(CutEntity ce, bool iQuick)
		{
			if (IsClosedPline&&IsCut&&Contains(ce))
			{
				if (!iQuick)
				{
					foreach (var item in mInners)
					{
						if (item.CheckAndAddInner(ce, false))
							return true;
					}
				}
				AddImmediateInner(ce);
				return true;
			}
			return false;
		}
		/// <summary>
		/// The atom's Done flag is not set here. When the count reaches AtomsCount, the atom is
		/// marked Final, pending inner tooling is flagged if any inner is unfinished, and the outer
		/// is notified once.
		/// </summary>
		internal void Done(CutAtom atom)
		{
			mAtomsDone++;
			if (mAtomsDone==AtomsCount)
			{
				atom.Flags|= CutAtom.EFlags.Final;
				if (!mInners.All(a => a.Finished))
					PendingInnerTooling = true;
				if (mOuter != null)
					mOuter.mInnersDone++;
			}

		}
		/// <summary>
		/// True only when this entity's atoms on the head and those of every inner, recursively,
		/// are done.
		/// </summary>
		internal bool FinishedAtomsOfHead(short head)
		{
			if (!mAtoms.Where(a => a.NFrame==head).All(a => a.IsDone))
				return false;
			return mInners.All(a => a.FinishedAtomsOfHead(head));
		}
		/// <summary>
		/// Each atom on a disallowed frame moves to the nearest allowed frame whose bit is set in
		/// UFrames. For example, frame 3 with allowed {1,4}, both permitted, moves to 4. Returns
		/// false if any atom here or in the inners had no candidate, though the remaining atoms are
		/// still moved.
		/// </summary>
		internal bool MoveToClosestFrame(HashSet<short> allowedFrames)
		{
			bool f=true;
			foreach (var item in Atoms)
			{
				if (!allowedFrames.Contains(item.NFrame))
				{
					short m=-1;
					int v=int.MaxValue;
					foreach (var oframe in allowedFrames)
					{
						if ((item.UFrames&(1<<oframe))!=0)
						{
							var c=Math.Abs(oframe-item.NFrame);
							if (c<v)
							{
								v=c;
								m=oframe;
							}
						}
					}
					if (v!=int.MaxValue)
						item.NFrame=m;
					else
						f=false;
				}
			}

			foreach (var item in Inners)
			{
				f&= item.MoveToClosestFrame(allowedFrames);
			}

			return f;
		}
		/// <summary>
		/// Clears only this entity's own progress; mInnersDone and the inners are left as they are.
		/// </summary>
		internal void Reset()
		{
			mAtomsDone=0;
			foreach (var item in mAtoms)
			{
				item.Flags&= ~CutAtom.EFlags.Done;
			}
			PendingInnerTooling=false;
		}
		/// <summary>
		/// The outer is decremented only when this entity was complete before the decrement, which
		/// is why the check comes first.
		/// </summary>
		internal void Undone(CutAtom atom)
		{
			atom.Flags&= ~CutAtom.EFlags.Done;
			if (mOuter!=null&&mAtomsDone==AtomsCount)
				mOuter.mInnersDone--;
			mAtomsDone--;
			PendingInnerTooling=false;
		}
		/// <summary>
		/// The first placement is stored in Pcmt. Later ones only add to Xfm and mark the entity as
		/// coming from a sub-layout.
		/// </summary>
		internal void Xform(FlatArranger.Placement pcmt)
		{
			Xfm*=pcmt.Xfm;
			if (Pcmt!=null)
				mFlags|=EFlags.FromSubLay;
			else
				Pcmt=pcmt;
		}
		/// <summary>
		/// For a single-contour outer that is not a sheet slice and holds a cut-tooling entity, the
		/// offset hull test is used. Otherwise the first two outer points of the other entity must
		/// lie inside one of the original plines.
		/// </summary>
		bool Contains(CutEntity other)
		{
			if (IsOuterPline&&!IsMultiContour
				&&other.Entity.Layer.Use==Layer2.EUse.CutTooling
				&&!IsSheetSliceCut)
			{
				return HullContains(other);
			}
			foreach (var pt in other.Entity.GetOuterPoints().Take(2))
			{
				if(!Contains(pt*other.Xfm))
					return false;
			}
			return true;
		}
		/// <summary>
		/// Maps the point back into this entity's untransformed frame, where the original plines
		/// live.
		/// </summary>
		bool Contains(Point2 pt)
		{
			pt*=InvXfm;
			return OriginalPlines.Any(a => a.QContains(pt));
		}
		/// <summary>
		/// The hull is built once in local coordinates from the convex hull offset by
		/// QuickOffset(1). Any one of the other entity's first six outer points giving 1 is enough
		/// to return true.
		/// </summary>
		bool HullContains(CutEntity other)
		{
			if (Entity is E2Pline ap)
			{
				if (_hull == null)
					_hull = ap.Pline.GetConvexHull(0.1).QuickOffset(1);
				foreach (var pt in other.Entity.GetOuterPoints().Take(6))
				{
					if (_hull.Contains(pt*other.Xfm*InvXfm, 0)==1)
						return true;
				}
			}
			return false;
		}

		[Flags]
		public enum EFlags
		{
			Pline=1, ClosedPline=2,
			Outer=4,
			RouteAround=8,
			FromSubLay=16,
			MultiContour=32,
			PendingInners=64,
			OnLayout=128,
			Sliced=256,
			SheetSliceCut=512,
			RemnantSheetCut=1024,
			MultiHead=2048,
			IsThinLongRect=4096
		}
		/// <summary>
		/// Count of inners whose last atom has completed; compared with mInners.Count.
		/// </summary>
		short mInnersDone;
		private Pline _hull;
		private CutEntityVM _vmodel;

		public enum EFreedomStates
		{
			UnEvaluated,
			Jointed,
			Stable,
			Lock,
			FallThrough,
			Tipping
		}
		public FlatArranger.Placement Pcmt;
	}
}
