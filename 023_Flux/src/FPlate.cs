/*
 * Models one fixture plate that stands at a fixed ordinate across the X or Y axis. It holds the
 * plate's 2D outline, which may be null, plus the centres and radius of its vent holes. Contours
 * yields the outline first and then one circle for each vent point. The text methods draw the
 * plate's one-character id as polylines, either at the origin or moved to the plate's lower edge
 * for rib plate drawings.
 */
namespace Flux
{
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Linq;
    using static FX;
 
    internal class FPlate
    {
        public FPlate(char id, float ordinate, bool alongX, Pline outline,IEnumerable<Point2f> ventPts, float ventRadius ) {
            Id = id;
            mOrdinate = ordinate;
            mPlateX = alongX;
            mOutline = outline;
            // The vent sequence is read once into an array, so every enumeration of Contours reads
            // the same points and does not re-run a deferred query.
            mVentPts = ventPts.ToArray();
            mVentRadius = ventRadius;
        }
        public bool       AlongX    => mPlateX;
        public double     Ordinate  => mOrdinate;
        public char       Id        { get; }
        public IEnumerable<Pline> Contours {
            get {
                // The outline is null when slot preparation in FixtureBuilder did not leave
                // exactly one piece; the plate then yields only its vent circles.
                if (mOutline != null)
                    yield return mOutline;
                foreach (Point2f v in mVentPts) {
                    yield return Pline.MakeCircle(v,mVentRadius );
                }
            }
        }

        public IEnumerable<Pline> GetRibPlateTextPlines(Bound3 moundBound, double mountOffset) {

            double chrSz = 10;
            // An X plate is drawn in the Y-Z plane and a Y plate in the X-Z plane, so horizontal
            // uses Y or X. The text sits at the plate bottom, raised by half a character: with
            // ZMin 0 and mountOffset 30, y = -30 + 5 = -25.
            Point2 ofs = AlongX
                             ? Geo.P2(moundBound.YMin , moundBound.ZMin - mountOffset + chrSz / 2)
                             : Geo.P2(moundBound.XMin , moundBound.ZMin - mountOffset + chrSz / 2);
                
            // text origin at lower left!

            var     xfm      = Matrix2.Translation(ofs.X, ofs.Y);
            return GetIdTextPlines(moundBound, mountOffset)
                        .Select((a) => a.Xform(xfm));
        }



        public IEnumerable<Pline> GetIdTextPlines(Bound3 moundBound, double mountOffset) {
            double   chrSz   = 10 ;
            // The id is set at the origin with a fixed size of 10, so callers place it with their
            // own transform.
            var      textEnt = new E2Text((Id.ToString()), Geo.P2(0, 0), chrSz, "Simplex");
            return textEnt.Plines.Select((a) => a.Clone());
        }


        private readonly double          mOrdinate;
        private readonly bool            mPlateX;
        private          Pline?          mOutline;
        private          Point2f[]       mVentPts;
        private          float           mVentRadius;

    }
}
