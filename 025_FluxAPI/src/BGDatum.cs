using System;
using System.Linq;
using Flux;
using Reportable;

namespace Flux.API
{
    public class BGDatum
    {
        private Flux.BendOp mOp;
        private Flux.Point3 mPosition1Sim = Flux.Point3.Nil;        //G25 S
        private int N;                                //index of BG on the op
        private double DY;                            //any offset applied DY

        internal BGDatum(Flux.BendOp op, int n, double dy)
        {
            mOp = op;
            N = n;
            DY = dy;
        }

        private static BGDatum Wrap(BGSelectProxy p)
        {
            // Wraps the sim op of the proxy's tech, with no DY offset.
            return new BGDatum(p.Tech.SimOp, p.NBG, 0);            //this dummied op is the sim one
        }

        /// <summary>
        /// Gets whether the back gauge should contact the part.
        /// </summary>
        public bool Engaged
        {
            // A gauge with surface index -1 is never reported as engaged, even when the underlying
            // gauge is flagged as engaged.
            get { return mOp.Gauges[N].IsEngaged && Surface!=-1; }
        }

        /// <summary>
        /// X (depth) position of the back gauge.
        /// </summary>
        [RepAttribute(KEY.X, AutoInclude = true)]
        double X { get { return Position.X; } }

        /// <summary>
        /// Y (side) position of the back gauge.
        /// </summary>
        [RepAttribute(KEY.Y, AutoInclude = true)]
        double Y { get { return Position.Y; } }

        /// <summary>
        /// Height of the back gauge (decides which row of back gauge you use).
        /// </summary>
        [RepAttribute(KEY.Z, AutoInclude = true)]
        internal double Z
        {
            get
            {
                var A = Position.Z;
                // On Valdano machines the height is measured from the die top, so the die height
                // comes off the raw Z.
                if(mOp.Owner.BMachine.IsValdano)
                    A-=mOp.DieHeight;
                return A;
            }
        }

        /// <summary>
        ///  position of the back gauge with displacements applied.
        /// </summary>
        [RepAttribute(KEY.V,AutoInclude= true)]
        public Point3 Position
        {
            get
            {
                var sBM=mOp.Owner.BMachine;
                // Sums the op mapping point, this gauge's vector and the machine NC X centre, with
                // DY as a Y offset, so the value is in NC coordinates.
                return new Point3(mOp.MappingPt + mOp.Gauges[N].Vec + Flux.Geo.V3(sBM.NCXCenter,DY,0));

            }
            set
            {
                // The setter takes away the DY offset and the Y/NC-centre shift the getter added,
                // so reading Position and writing it back leaves the gauge where it was.
                var vec=Flux.Geo.V3(0,-DY,0);
                mOp.SetBGPos(N, value.Q+vec);
                // Any position change marks the owner's code dirty so the NC output is made again.
                mOp.Owner.CodeDirty=true;
            }
        }


        /// <summary>
        /// associate position in positive simulator BG values.  This may in the future be encapsulated into a Vec3.Negative position.
        /// </summary>
        public Point3 Position1Sim
        {
            // An explicit sim position wins, if one was set; while it is Nil the value is worked
            // out as Position plus Retraction.
            get { return mPosition1Sim.IsNil ? Position+Retraction : new Point3(mPosition1Sim); }
            set { mPosition1Sim = value.Q; }
        }

        /// <summary>
        /// Back gauge retraction to be applied during a bend sequence.  This is a force retraction vector in the direction defined.  Since all BG are machine positive only positive Z values should be allowed in the input.
        /// </summary>
        [RepAttribute(KEY.Retraction)]
        public Vector3 Retraction
        {
            get
            {
                return new Vector3(mOp.Gauges[N].Pullback);
            }
            set
            {
                // The false flag keeps this as a forced retraction and leaves the normal S setting
                // alone.
                mOp.Gauges[N].SetPullback(value.Q, false);            //prevent setting normal S to force
            }
        }

        /// <summary>
        /// Length of retraction from the resting position to the GBToffset position, if there is any.
        /// </summary>
        [RepAttribute(692)]
        double Retract
        {
            get { return Retraction.Q.Length; }
        }

        /// <summary>
        /// path of position components when retracting back gauge.  Defines the path that will be followed when retracting a back gauge.
        /// </summary>
        public Vector3[] RetractPath
        {
            get { return (from vec in mOp.Gauges[N].Retract select new Vector3(vec)).ToArray(); }
        }

        /// <summary>
        /// op this back gauge object is derived from.
        /// </summary>
        public BendOp Op { get { return BendOp.Wrap(mOp); } }

        /// <summary>
        /// Index of this BG
        /// </summary>
        public int NBG {  get { return N; } }

        /// <summary>
        /// Index of the gauge row being used.
        /// </summary>
        public int Surface
        {
            get { return mOp.Gauges[N].NSurface; }
            set
            {
                // Setting the same surface again does nothing; a new surface re-places only this
                // gauge through the auto placer.
                if(value!=Surface)
                    new BGPlacer(mOp.Owner, false).AutoPlaceOne(mOp,N,value);
            }
        }

        /// <summary>
        /// Used for posting the physical position of the back gauge surface engaged.  Falls back to the surface index when no NC index is defined.
        /// </summary>
        public int NCSurface
        {
            get
            {
                var Q=mOp.Tech.BGSurfaces[N].SafeGet(Surface);
                // An NC index of 0 means none is defined, so the surface index is posted in its
                // place.
                if(Q.NCIndex!=0)
                    return Q.NCIndex;
                return Surface;
            }
        }

        /// <summary>
        /// name of gauge surface corresponding to index.  may be null.
        /// </summary>
        [RepAttribute(691)]
        string SurfaceName
        {
            get
            {
                var LN = mOp.Owner.GetBGSurfNames(N).ToList();
                int I = Surface;
                // An index outside the name list, -1 included, gives an empty string rather than
                // throwing.
                if(I.Between(0, LN.Count - 1))
                    return LN[I];
                return "";
            }
        }

        /// <summary>
        /// length of the side extending out from the pivot point.  Returns when engaged the forward length with any swing pullback applied.
        /// </summary>
        public double SideLength
        {
            // The swing pullback is added only while the gauge is engaged, and it is looked up by
            // the current surface index.
            get { return Engaged ? Position.Y+mOp.Owner.BGSurfaces[N][Surface].SwingPullback : Position.Y; }
        }
    }
}
