/*
 * Describes back-gauge contact candidates as pairs of site indices and ranks them. A BGSitePair
 * stores one or two indices into a shared site list, ordered by NBG, and folds the sites'
 * penalties and flags into summary fields. The pair also computes the pullback distance an op
 * needs. SitePairComparer orders pairs so that preferred ones compare lower, using a fixed chain
 * of criteria over the same site list, which must be the list the pairs were built from.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Flux.Internal
{
	public struct BGSitePair
	{
		public bool OnArc;
		public bool Quadrant;
		public bool PullbackFlag;
		public bool SupportSwingDown;
		public readonly short N1;
		public readonly short N2;
		public readonly int ZPenalty;
		public readonly short Poorness;
		/// <summary>
		/// n2 of -1 means a single-gauge pair. Otherwise the indices are swapped so that N1 has the
		/// smaller NBG.
		/// </summary>
		public BGSitePair(List<BGSite> mSites, int n1, int n2, double zDie)
		{
			if( n2 >= 0 && mSites[n1].NBG > mSites[n2].NBG )
				BA.Swap(ref n1, ref n2);
			BGSite site1 = mSites[n1];
			N1 = (short)n1;
			N2 = (short)n2;
			PullbackFlag = false;
			SupportSwingDown = site1.Support && site1.IsDownSwing;
			double dz = site1.Pt.Z - zDie;
			// A site more than 50 away in Z from zDie sets the penalty. For example, Z 120 with
			// zDie 60 gives dz 60 and a penalty of 1.
			ZPenalty = (dz < -50 || dz > +50) ? 1 : 0;
			Poorness = site1.Penalty;
			OnArc = site1.OnArc;
			Quadrant = site1.Quadrant;
			if( N2 != -1 ) {
				site1 = mSites[n2];
				OnArc |= site1.OnArc;
				// Only single-site pairs can be Quadrant.
				Quadrant = false;
				SupportSwingDown |= site1.Support && site1.IsDownSwing;
				dz = site1.Pt.Z - zDie;
				if( dz < -50 || dz > +50 )
					ZPenalty |= 1;
				Poorness += site1.Penalty;
			} else
				Poorness *= 2;
		}
		public int BGCount
		{
			get
			{
				return N2 != -1 ? 2 : 1;
			}
		}
		//---------------------------------------------------------------------
		public double ComputePullback(BendOp op, List<BGSite> sites)
		{
			if( op.IsBumping )
				return 0;
			BGSite site1 = sites[N1];
			// Pullback clears the op's MaxPullback past the first site's Y plus 10, rounded up.
			// For example, MaxPullback 40 and site Y 12 give 38.
			double result = NeedPullback( sites ) ? Math.Max( 0, (op.MaxPullback - site1.Pt.Y + 10).Ceiling() ) : 0;
			// A minimum of 10 applies when pullback is needed or the sheet reaches the
			// always-pullback thickness, with a tolerance of 0.01.
			if( NeedPullback( sites ) || op.Owner.Thickness > op.Owner.Settings.BGAlwaysPullbackThickness - 0.01 ) {
				if( result == 0 ) result = 10;
			}
			// With a wing die, each site must be pulled back to the die's safety half width plus
			// 10.
			if( op.DieMounts.Any( a => a.Tool.IsWingDie ) ) {
				var d = op.DieMounts.Select( a => a.Tool ).OfType<BDie>().FirstOrDefault();
				if( d != null ) {
					result = Math.Max( (d.SafetyHalfWidth - site1.Pt.Y + 10).Round( 0 ), result );
					if( N2 != -1 )
						result = Math.Max( (d.SafetyHalfWidth - sites[N2].Pt.Y + 10).Round( 0 ), result );
				}
			}
			var swingdown = site1.Support && site1.IsDownSwing;
			if( N2 != -1 ) {
				var site2 = sites[N2];
				swingdown |= site2.Support && site2.IsDownSwing;
			}
			// A supporting site that swings down needs at least the largest SwingPullback of its
			// surfaces plus 10.
			if( swingdown ) {
				var pb = 0.0;
				var a = op.Owner.BGSurfaces[0];
				if( site1.Support )
					pb = a[site1.NSurface].SwingPullback;
				if( N2 != -1 ) {
					var site2 = sites[N2];
					if( site2.Support )
						pb = Math.Max( pb, a[site2.NSurface].SwingPullback );
				}
				result = Math.Max( result, pb + 10 );
			}
			return result;
		}
		public bool NeedPullback( List<BGSite> sites )
		{
			if( sites[N1].NeedPullback )
				return true;
			if( N2 != -1 )
				if( sites[N2].NeedPullback )
					return true;
			// PullbackFlag lets a pair require pullback even when neither site does.
			return PullbackFlag;
		}
		public override string ToString()
		{
			return $"N1={N1}, N2={N2}";
		}
	}

	[SuppressMessage( "Style", "IDE0019:Use pattern matching", Justification = "<Ausstehend>" )]
	partial class SitePairComparer : IComparer<BGSitePair>
	{
		private readonly DRange mOpSpan;
		private readonly Point3 MappingPt;
		private readonly int mnPreferredClamps;
		private readonly List<BGSite> mSites;
		private readonly BendTech mTech;
		public SitePairComparer(List<BGSite> sites, BendOp op, int prefclamp)
		{
			mSites = sites;
			mnPreferredClamps = prefclamp;
			MappingPt = op.MappingPt;
			mTech = op.Owner;
			// The midpoint of this span is the reference that OffCenter compares site X against.
			mOpSpan = op.XFullSpan.Translated(MappingPt.X);
		}
		/// <summary>
		/// A negative result prefers s1. Pairs are preferred when they are non-quadrant, have lower
		/// Poorness, have no Z penalty and use two gauges. Next come pairs without swing-down
		/// support and pairs not on an arc. After that, pairs that straddle the middle are
		/// preferred, then the preferred clamp count, then contact length and support, and the
		/// final tie-breakers are spacing, NBG, Middle, Clamp and Z distance.
		/// </summary>
		public int Compare( BGSitePair s1, BGSitePair s2 )
		{
			if( s1.Quadrant != s2.Quadrant )
				return s1.Quadrant ? 1 : -1;
			var i = s1.Poorness - s2.Poorness;
			if( i != 0 )
				return i;
			i = s1.ZPenalty - s2.ZPenalty;
			if( i != 0 )
				return i;
			i = s2.BGCount - s1.BGCount;
			if( i != 0 )
				return i;
			if( s1.SupportSwingDown != s2.SupportSwingDown )
				return s1.SupportSwingDown ? 1 : -1;
			if( OnFlangeInHoleCount( s1 ) is var fih1 && OnFlangeInHoleCount( s2 ) is var fih2 && fih1 != fih2 )
				return fih1 - fih2;
			if( s1.OnArc != s2.OnArc )
				return s1.OnArc ? 1 : -1;
			if( OffCenter( s1 ) is var oc1 && OffCenter( s2 ) is var oc2 && oc1 != oc2 )
				return oc1 ? -1 : 1;
			// The preferred count wins outright, otherwise fewer clamps win. For example, with
			// preferred 1, counts 1 and 0 give -1.
			if( ClampCount( s1 ) is var cc1 && ClampCount( s2 ) is var cc2 && cc1 != cc2 ) {
				if( cc1 == mnPreferredClamps )
					return -1;
				if( cc2 == mnPreferredClamps )
					return 1;
				return cc1 - cc2;
			}
			var clen1 = ContactLength( s1 );
			var clen2 = ContactLength( s2 );
			// A total contact length under 1.1 loses to any longer one.
			if( clen1 < 1.1 != clen2 < 1.1 )
				return clen1 < 1.1 ? 1 : -1;
			if( SupportCount( s1 ) is var sup1 && SupportCount( s2 ) is var sup2 && (i = sup2 - sup1) != 0 )
				return i;
			// Lengths count as equal within 2.5, or within 0.1 when both are under 4.1. So 3.0 and
			// 3.5 differ, while 6.0 and 8.0 tie.
			var limit = 2.5;
			if( clen1 < 4.1 && clen2 < 4.1 )
				limit = 0.1;
			if( !clen1.EQ( clen2, limit ) )
				return clen1 > clen2 ? -1 : 1;
			var spc1 = Spacing( s1 );
			var spc2 = Spacing( s2 );
			if( !spc1.EQ( spc2, 2.5 ) )
				return spc1 > spc2 ? -1 : 1;
			// From here on, s1's gauge count decides the branch, since counts already compared
			// equal.
			if( s1.BGCount == 1 && (i = mSites[s1.N1].NBG - mSites[s2.N1].NBG) != 0 )
				return i;
			if( s1.BGCount == 1 ) {
				if( mSites[s1.N1].Middle != mSites[s2.N1].Middle )
					return mSites[s1.N1].Middle ? -1 : 1;
			}
			var b1 = mSites[s1.N1].Clamp;
			var b2 = mSites[s2.N1].Clamp;
			if( b1 != b2 )
				return b1 ? -1 : 1;
			var d1 = Math.Abs( mSites[s1.N1].Pt.Z - MappingPt.Z );
			if( s1.N2 >= 0 )
				d1 += Math.Abs( mSites[s1.N2].Pt.Z - MappingPt.Z );
			var d2 = Math.Abs( mSites[s2.N1].Pt.Z - MappingPt.Z );
			if( s2.N2 >= 0 )
				d2 += Math.Abs( mSites[s2.N2].Pt.Z - MappingPt.Z );
			// The pair whose sites lie closer in Z to the mapping point wins, using summed
			// distances with a tolerance of 1.
			if( !d1.EQ( d2, 1.0 ) )
				return d1 < d2 ? -1 : 1;
			return 0;
		}
		double Spacing( BGSitePair s1 )
		{
			// Spacing is signed and is negative when N2 lies left of N1.
			if( s1.N2 >= 0 )
				return mSites[s1.N2].Pt.X - mSites[s1.N1].Pt.X;
			return 0;
		}
		double ContactLength( BGSitePair s1 )
		{
			var result = mSites[s1.N1].ContactLength;
			if( s1.N2 >= 0 )
				result += mSites[s1.N2].ContactLength;
			return result;
		}
		int SupportCount( BGSitePair s1 )
		{
			var sup = 0;
			if( mSites[s1.N1].Support )
				sup++;
			if( s1.N2 >= 0 )
				if( mSites[s1.N2].Support )
					sup++;
			return sup;
		}
		int OnFlangeInHoleCount( BGSitePair s1 )
		{
			return 0;
		}
		bool OnFlangeInHole( EdgeId e )
		{
			if( e.NEnt < 0 || e.NEnt >= mTech.Ents.Length )
				return false;
			return mTech.Ents[e.NEnt].IsFlangeInHole;
		}
		/// <summary>A two-gauge contact whose gauges stand on either side of the middle of the op's span.</summary>
		bool OffCenter( BGSitePair s1 )
		{
			if( s1.N2 < 0 )
				return false;
			double mid = mOpSpan.Mid;
			// A site exactly at the middle makes the product 0, so the pair does not count as
			// off-center.
			return ( mSites[s1.N1].Pt.X - mid ) * ( mSites[s1.N2].Pt.X - mid ) < 0;
		}
		int ClampCount( BGSitePair s1 )
		{
			var cc = 0;
			if( mSites[s1.N1].Clamp )
				cc++;
			if( s1.N2 >= 0 )
				if( mSites[s1.N2].Clamp )
					cc++;
			return cc;
		}
	}
}
