/*
 * Unload step for the KB40 lane that lasts 2. The Z3 axis travels from 1000 minus its left edge to
 * −400, and the hub shifts only in negative X, just far enough to keep the part's max X at or
 * below the axis position plus its left edge.
 */
using System;
using Flux.Internal;

namespace Flux;

public class FSUnloadKB40Lane : FoldStep
{
    Bound3  mBound = Bound3.Empty;
    
    public FSUnloadKB40Lane(FSimStage stage) : base(stage, EFPhase.UnloadKB40Lane)
    {
    }

    public override float       Duration => 2;

    public override CoordSystem HubPosition(double lie)
    {
        if (mBound.IsEmpty)
        {
            // The bound of the previous step's part at lie 1, computed once on first call.
            mBound = mPrev.GetPartBound(1);
        }

        double  dx = Math.Min(0, Z3AxisPos(lie) + FoldMechanism7K.Z3AxisLeftEdge - mBound.XMax);
        
        return mHubPosition0 + Geo.V3(dx, 0, 0);
    }

    public override double Z3AxisPos(double lie) => lie.Along(1000 - FoldMechanism7K.Z3AxisLeftEdge, -400);
}
