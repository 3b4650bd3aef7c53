using System;
using System.Collections.Generic;

namespace Flux;

/// <summary>
/// Two polyline intersection and encirclement tester.  Leans heavily on my Scanner, but it's mostly overriden so
/// that it doesn't bother looking for intersections with segments with straddle or are too far part in
/// x.
/// </summary>
public class PlineIntersecter : Scanner<PlineIntersecter.IEdge> {
	public class IEdge : Edge
	{
		public readonly ushort GroupIndex;
		public readonly ushort PlineIndex;
		public IEdge(Segment sd, int groupIndex, int plineIndex) : base(sd)
		{
			// The indices are stored as ushort, so any group or polyline index above 65535 wraps.
			GroupIndex = (ushort)groupIndex;
			PlineIndex = (ushort)plineIndex;
		}
        public ushort ContainsCount; // Optional counter for containment testing
	}

	[ThreadStatic] static PlineIntersecter It;
	Point2 _pt;
	int mCurrentGroupIndex; // Needed during enumeration
	int mCurrentPlineIndex; // Needed during enumeration
	/// <summary>
	/// In contains mode OnEntered counts enclosing polylines instead of testing for crossings.
	/// </summary>
	bool mContainsMode; // Add edges of 0 level? Yes, so we can do containment test
    /// <summary>
    /// One flag per group, set when the group collides or is found inside another group.
    /// </summary>
    bool[] mGroupState;
	List<List<Pline>> mData; // Needed outside of enumeration

    System.Func<int, int, int, int, bool> mCollisionCheckPredicate;

    // Assume zero Yfuzz is enough. Also assume polylines to most parts will never occupy the same Y level, a no-no for Scanner in general, but a huge advantage for us.
    public PlineIntersecter() : base(false, 0) { }

    public IEnumerable<int> GetCollisionsImp(List<List<Pline>> groups, int containmentUpto = 0,
        System.Func<int, int, int, int, bool> considerCollisionPredicate = null)
    {
        mData = groups;
        mCollisionCheckPredicate = considerCollisionPredicate;

        Reset();

        mCurrentGroupIndex = 0;
        mContainsMode = false;
        mGroupState = new bool[groups.Count];

        // The group and polyline counters are read by MakeEdge, so they must be current when each
        // Add runs.
        int groupNo = groups.Count; // size for speed
        while (mCurrentGroupIndex < groupNo)
        {
            mCurrentPlineIndex = 0;

            List<Pline> group = groups[mCurrentGroupIndex];
            foreach (var pline in group)
            {
                Add(pline);
                ++mCurrentPlineIndex;
            }

            ++mCurrentGroupIndex;
        }

        RunScan();

        //if containmentUpto > 0 ==> also test the groups below it for containment
        if (containmentUpto > 0)
        {
            // The second pass rebuilds the queue with only one probe edge per polyline.
            Reset();

            mCurrentGroupIndex = 0;
            mContainsMode = true;

            List<IEdge> testEdges = new List<IEdge>();

            int endAt = containmentUpto; // size for speed
            while (mCurrentGroupIndex < endAt)
            {
                mCurrentPlineIndex = 0;

                List<Pline> group = groups[mCurrentGroupIndex];
                foreach (var pline in group)
                {
                    // This is a bit shoddy, no actual function for this gist
                    Bound2d bb = pline.ExactBound;
                    // The probe is the bounding box's diagonal, so its Enter event lands at the
                    // box's lower Y.
                    IEdge edge = MakeEdge(new Segment(new Point2(bb.XMin, bb.YMax), new Point2(bb.XMax, bb.YMin)));
                    Add(edge);
                    testEdges.Add(edge);
                    ++mCurrentPlineIndex;
                }

                ++mCurrentGroupIndex;
            }

            RunScan();

            //analyze the test objects and see what they see
            foreach (var Edge in testEdges)
            {
                //count is odd --> I am inside a legit pline
                if ((Edge.ContainsCount % 2) == 1)
                {
                    mGroupState[Edge.GroupIndex] = true;
                }
            }
        }

        //analyze the temp results and return group indices with collisions
        int groupsCount = groups.Count; // size for speed
        for (int groupIndex = 0; groupIndex < groupsCount; ++groupIndex)
        {
            if (mGroupState[groupIndex]) yield return groupIndex;
        }
    }

    /// <summary>
    /// This is the same probe pass as the second half of GetCollisionsImp, run on all parts with no
    /// intersection scan.
    /// </summary>
    public IEnumerable<int> GetContainmentsImp(List<List<Pline>> parts)
    {
        mData = parts;
        Reset();

        mCurrentGroupIndex = 0;
        mContainsMode = true;
        mGroupState = new bool[parts.Count];

        List<IEdge> testEdges = new List<IEdge>();

        int partsCount = parts.Count; // size for speed
        while (mCurrentGroupIndex < partsCount)
        {
            mCurrentPlineIndex = 0;

            List<Pline> part = parts[mCurrentGroupIndex];
            foreach (var pline in part)
            {
                // This is a bit shoddy, no actual function for this gist
                Bound2d bb = pline.ExactBound;
                IEdge edge = MakeEdge(new Segment(new Point2(bb.XMin, bb.YMax), new Point2(bb.XMax, bb.YMin)));
                Add(edge);
                testEdges.Add(edge);
                ++mCurrentPlineIndex;
            }

            ++mCurrentGroupIndex;
        }

        RunScan();

        //analyze the test objects and see what they see
        foreach (var Edge in testEdges)
        {
            //count is odd --> I am inside a legit pline
            if ((Edge.ContainsCount % 2) == 1)
            {
                mGroupState[Edge.GroupIndex] = true;
            }
        }

        //analyze the temp results and return group indices with collisions
        for (int i = 0, iCount = parts.Count; i < iCount; i++)
        {
            if (mGroupState[i]) yield return i;
        }
    }

		
    /// <summary>Get groups which self- or inter-intersect. Assume groups passed to us are final</summary>
    /// <param name="containmentUpto">We test groups up to and not including this index for internal containment</param>
    public static IEnumerable<int> GetCollisions(List<List<Pline>> groups, int containmentUpto, System.Func<int,int,int,int,bool> considerCollisionPredicate) {
        // The result is a lazy iterator. It runs on the shared per-thread instance only when
        // enumerated, so two live enumerations on one thread share state.
        It ??= new PlineIntersecter();
        return It.GetCollisionsImp(groups, containmentUpto, considerCollisionPredicate);
    }

    /// <summary>Get groups which self- or inter-intersect. Assume groups passed to us are final</summary>
    /// <param name="containmentUpto">We test groups up to and not including this index for internal containment</param>
    public static IEnumerable<int> GetCollisions(List<List<Pline>> groups, int containmentUpto = 0) {
        return GetCollisions(groups,containmentUpto, null);
    }

    public static IEnumerable<int> GetContainments(List<List<Pline>> parts) {
        It ??= new PlineIntersecter();
        return It.GetContainmentsImp(parts);
    }

    protected override void OnEntered(PlineIntersecter.IEdge edge)
    {
        if(mContainsMode)
        {
            //No need to check the ones already marked as containing others
            if(mGroupState[edge.GroupIndex]) return;

            //For containment they need to be inside of a pline
            foreach(var refEdge in Active)
            {
				// Polylines from the same group are never tested against each other.
				if (edge.GroupIndex == refEdge.GroupIndex)   continue;  //Those groups contain themselves
				if (edge.XMin > refEdge.XMax)                continue;  //Guaranteed not to contain
				if (refEdge.XMin > edge.XMax)                continue;  //Guaranteed not to contain
				if (!mData[refEdge.GroupIndex][refEdge.PlineIndex].IsClosed)        continue;  //Open plines don't have insides.
                // Only the first point of the probe's polyline is tested, so partial overlap is
                // judged by where that point lies.
                if (mData[refEdge.GroupIndex][refEdge.PlineIndex].QContains(mData[edge.GroupIndex][edge.PlineIndex].P1))
                {
                    ++(edge.ContainsCount);
                }
            }
        }
        else
        {
		    //Normal checks for intersections
		    foreach (var refEdge in Active)
		    {
				if (edge.GroupIndex == refEdge.GroupIndex)  continue;  //Those groups contain themselves
				if (edge.XMin > refEdge.XMax)  continue;  //Guaranteed not to contain
				if (refEdge.XMin > edge.XMax)  continue;  //Guaranteed not to contain
                //assume plines are self-collision free, so we only care for other group members - O(NLogN)
                if (Intersects(edge, refEdge)) {
                    if (mCollisionCheckPredicate == null || mCollisionCheckPredicate((int)edge.GroupIndex, (int)edge.PlineIndex, (int)refEdge.GroupIndex, (int)refEdge.PlineIndex)) {
					    // Both groups are marked, because a collision involves two groups.
					    mGroupState[edge.GroupIndex] = mGroupState[refEdge.GroupIndex] = true; // Collision detected, just store group indices as bool table
                    }
                }
                    
		    }
        }
    
    }

    protected override IEdge MakeEdge(Segment sd)
    {
        return new IEdge(sd, mCurrentGroupIndex, mCurrentPlineIndex);
    }

    bool Intersects(IEdge a, IEdge b) // we just check for change in the bool table
        => a.GetIntersection(b, ref _pt) // proper intersection
        || a.IsCurved == b.IsCurved && a.A.EQ(b.A); // A joint intersection where segments meet, but don't intersect. only for OnEntering() test cases
}
