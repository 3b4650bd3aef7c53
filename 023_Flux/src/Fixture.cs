/*
 * Holds a finished fixture and turns it into drawings: the plates, the mounted part bound, the
 * mount offset and the base plate outlines. EmitBasePlateDwg draws the base outlines plus id
 * markings at each crossing of an X plate with a Y plate. CreateFixtureDwg picks one plate by axis
 * and index and draws its contours and id text. GetNcOriginSnaps lifts the vertices of the first
 * base outline to the height of the plate bottom.
 */
namespace Flux
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    internal class Fixture
    {
        public Fixture(TrimTech tech, List<FPlate> plates, Bound3 mountedPartBound, float mountOffset,
                       IEnumerable<Pline> basePlines) {
            this.Tech = tech;
            mPlates       = plates;
            mMountBound   = mountedPartBound;
            mMountOffset  = mountOffset;
            mBasePlines   = basePlines.ToArray();
        }

        public IEnumerable<Pline> BasePlines => mBasePlines;

        public int  CountPlateX  => Plates.Count((a) => a.AlongX);
        public int  CountPlateY  => Plates.Count((a) => !a.AlongX);
        public const double      MarkingSize = 10d;
        public const double      BaseLockLength = 16d;    // length of base locking slot, to off-set gaps
        private List<FPlate>     mPlates;
        private readonly Bound3  mMountBound;
        private readonly float   mMountOffset;
        private readonly Pline[] mBasePlines;
        public  Bound3           MountBound  => mMountBound;
        public  float            MountOffset => mMountOffset;
        public IEnumerable<FPlate> Plates    => mPlates;
        private TrimTech Tech                { get; }


        public Drawing2 EmitBasePlateDwg() {
            var dwg = new Drawing2();
            // The "Mark" layer must be added before the GetLayer("Mark") calls below can find it.
            dwg.Layers.Add(new Layer2("Mark", Color32.DarkGreen, ELType.Solid, Layer2.EUse.Mark));

            // Base outlines go on the default layer; only the markings are placed on the Mark
            // layer.
            dwg.Entities.AddRange(mBasePlines.Select((a) => new E2Pline(a.Clone())));
            dwg.Entities.AddRange(GetBasePlateMarkings().Select((a) => new E2Pline(a) { Layer = dwg.GetLayer("Mark") }));
            return dwg;
        }

        public Drawing2 CreateFixtureDwg(int idx, bool alongX) {
            var dwg = new Drawing2();
            dwg.Layers.Add(new Layer2("Mark", Color32.DarkGreen, ELType.Solid, Layer2.EUse.Mark));

            // idx counts only the plates of the requested axis, in list order. First throws
            // InvalidOperationException when idx is not below that axis's plate count.
            FPlate
                plate = mPlates.Where((a) => a.AlongX == alongX).Skip(idx).First();

            foreach (var c in plate.Contours)
                dwg.Entities.Add(new E2Pline(c.Clone()));

            foreach (var c in plate.GetRibPlateTextPlines(mMountBound , MountOffset))
                dwg.Entities.Add(new E2Pline(c.Clone()) { Layer = dwg.GetLayer("Mark")});

            return dwg;
        }

        public IEnumerable<Point3> GetNcOriginSnaps() {
            // Only the first base polyline is used; PrepareBasePlate yields the outer rectangle
            // first, ahead of the cross slots.
            var pl         = mBasePlines.First();
            // This is the plate bottom height, mountOffset below the lowest point of the mounted
            // part.
            var plateSurfaceZ = mMountBound.ZMin - mMountOffset;
            // Each segment contributes its start point, which for a closed outline gives every
            // vertex once.
            foreach (var v in pl.Segs.Select((a) => {
                         var p = a.A;
                         return p.ToPoint3(plateSurfaceZ);
                     }))
                yield return v;
        }

        // marking is along top front of plate, skewed
        private IEnumerable<Pline> GetBasePlateMarkings() {
            double sz      = MarkingSize;
            double slotSz  = BaseLockLength;
            // Each X/Y crossing gets two labels, one for each plate, both placed next to the
            // crossing's slot.
            foreach (var xp in mPlates.Where((a) => a.AlongX)) {
                double x      = xp.Ordinate;
                var    xt     = xp.GetIdTextPlines(mMountBound, MountOffset);
                foreach (var yp in mPlates.Where((a) => a.AlongX == false)) {
                    double y = yp.Ordinate;
                    // The X plate's id is turned 90 degrees. With size 10 and lock length 16 it
                    // lands at x + 3.3, y + 13, just past the slot.
                    foreach (var c in Transform(xt, x + sz * 0.33, y + (sz + slotSz) / 2, Constants.PiOver2))
                        yield return c;

                    var yt = yp.GetIdTextPlines(mMountBound, MountOffset);
                    // The Y plate's id stays upright at x + 13, y - 6.7, beside the same slot.
                    foreach (var c in Transform(yt, x + (sz + slotSz) / 2, y - sz * 0.67, 0))
                        yield return c;
                }
            }
        }


        internal static IEnumerable<Pline> Transform(IEnumerable<Pline> plines, double toX, double toY, double rot = 0) {
            // When rot is zero, the identity matrix is used instead of a rotation, and the
            // translation to (toX, toY) is then combined in.
            var xfm = rot.IsZero() ? Matrix2.Identity : Matrix2.Rotation(rot);
            xfm *= Matrix2.Translation(toX, toY);
            return plines.Select((a) => a.Xform(xfm));
        }
    }
}
