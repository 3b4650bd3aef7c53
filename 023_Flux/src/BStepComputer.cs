namespace Flux;

/// <summary>
/// Pose adjustments used while building the simulated bending steps.
/// </summary>
internal class BStepComputer
{
    protected List<IBSimStep> mSteps = new ();

    //  Given a HoldFromTop pose, if it overtravels, try tilting back a degree, if possible
    //  and see if, overall, it improves the positioning.
    protected static BRobotPose TiltForInsert (BendOp op, BRobotPose pose)
    {
        //  If there are no overtravels or this is a 7000 cell, return the original
        if (!pose.AnyOvertravel || pose.IsCell7000)
            return pose;

        //  Don't tilt wrists that are heading to the subgripper
        if (pose.WristCS.Org.Y > 0)
            return pose;

        //  Get the bound of the book at the top, we want this to be at the same
        //  position as we change angles.
        var bt = op.GetPartBound (pose, 0); 

        //  Function to compute different pose based on a tilt of N degrees.
        BRobotPose Tilted (int degrees)
        {
            //  Do the changes and compute the new bound.
            BRobotPose newp = pose.XRotated (degrees);
            var newbt = op.GetPartBound (newp, 0);

            //  Compute translation to keep it in the same place.
            var ydelt = bt.YMax - newbt.YMax;
            var zdelt = bt.ZMax - newbt.ZMax;
            if (pose.WristUp)
                zdelt = bt.ZMin - newbt.ZMin;
            
            //  Apply the translation and return the new pose.
            newp = newp.Moved (0, ydelt, zdelt);
            return newp;
        }

        //  Tilt one degree at a time until the overtravel clears, then tilt
        //  three more degrees.
        var sign = pose.WristDown ? 1 : -1;
        // Searches tilts from 1 to 30 degrees. The first tilt clear of overtravel is increased by
        // 3 degrees for margin; the original pose is returned if none clears.
        for (var deg = 1; deg <= 30; deg++)
            if (!Tilted (deg * sign).AnyOvertravel)
                return Tilted ((deg + 3) * sign);
        return pose;
    }


    //  Given a pose before a station and after a station in the A and B
    //  spaces, shift it back if it overtravels downstream
    protected static BRobotPose StationSafe (BCellTech cell, BRobotPose pose,
                                             IList<Single> rgA, IList<Single> rgB)
    {
        //  Only applies if wrist is facing up.
        if (pose.WristDown)
            return pose;

        //  See if the wrist X lies between the A and B positions of either station.
        var split = false;
        var wptx = pose.WristPt.X;
        for (var i = 0; i < 2; i++)
            if ((rgA.SafeGet (i) - wptx) * (rgB.SafeGet (i) - wptx) < 0)
                split = true;

        //  If the xstep is going to pass thru a station, then check Z/Y against the
        //  angle iron
        if (split)
        {
            var st0 = (BRegripStn) cell.RegripStns[0].Item;
            // The Y limit is the first station's minimum Y, minus the wrist radius and 50 of
            // clearance. The cast assumes an M5000 cell.
            var max = st0.ProtoMech.Bound.YMin + st0.InstallPt.Y - ((BM5000Tech) cell).WristRadius - 50;

            //  If the ycoord is past the max Y with the wrist radius or if the Z coordinate less
            //  than the height of the angle iron (which for safety, is 200), then compute the
            //  necessary amount to shift.
            if (pose.WristPt.Y > max || pose.WristPt.Z < 200)
            {
                //  Compute the necessary Y shift, and we don't do X shifts in any of these steps so
                //  don't worry about that; Z shift is only up
                var dy = Math.Min (0, max - pose.WristPt.Y);
                var dz = Math.Max (0, 200 - pose.WristPt.Z);
                pose = pose.Moved (Geo.V3 (0, dy, dz));

                //  Aim the wrist up toward the handle end of the book.
                var vec = pose.WristVec;
                // Rotates about X so the wrist vector ends up about 88 degrees from +Y in the Y-Z
                // plane.
                var a = 88 - Math.Atan2 (vec.Z, vec.Y).R2D();
                pose = pose.XRotated (a);
            }
        }
        return pose;
    }
}
