namespace Flux {
    /// This is a compact repository of data that's generated when measuring the thickness of a
    /// sheet with a capacitive sensor. Measurements are taken either at a small set of tool points
    /// such as the motorized end effector or nominally at the laser spot (while raising/lowering the
    /// table between readings.)
    /// 
    /// An instance of this object is generated, one per peak or notch, and stored in a list. The 
    /// accumulated data is then sent to the laser to get a final sheet thickness.
    public record SheetMeasurePt {
        private Point2f mPt;
        private float mParam1;
        private float mParam2;
        private EType mType;

        public SheetMeasurePt(Point2 pt, double xLength, double yLength, bool insideCorner = false) {
            mType = insideCorner ? EType.InsideCorner : EType.OutsideCorner;
            // Point and dimensions are rounded to 5 decimals before narrowing to float, so equal
            // inputs store identical values.
            mPt = (Point2f)pt.Round(5);
            mParam1 = (float)Math.Round(xLength, 5);
            mParam2 = (float)Math.Round(yLength, 5);
        }

        public SheetMeasurePt(Point2 ptCenter, double diameter) {
            mType = EType.RoundHole;
            mPt = (Point2f)ptCenter.Round(5);
            // Round holes keep only the diameter; mParam2 stays zero for this type.
            mParam1 = (float)Math.Round(diameter, 5);
        }

        private SheetMeasurePt() {
        }

        public Point2 Pt => (Point2)mPt;
        public EType Type => mType;

        public enum EType { OutsideCorner, InsideCorner, RoundHole }

        public override string ToString() {
            return ToString(1.0);
        }

        /// <summary>
        /// Scales coordinates and dimensions for display, e.g. a factor of 1/25.4 shows millimetre
        /// data in inches.
        /// </summary>
        public string ToString(double scaleFactor) {
            string s;
            switch(Type) {
            case EType.InsideCorner:
                s = "IC X:{0:F2} Y:{1:F2}   Dim1:{2:F2} Dim2:{3:F2}".XLat(6380, Pt.X * scaleFactor, Pt.Y * scaleFactor, mParam1 * scaleFactor, mParam2 * scaleFactor);
                break;
            case EType.RoundHole:
                s = "PH x:{0:F3} Y:{1:F3}  Dia {2:F3}".XLat(6379, Pt.X * scaleFactor, Pt.Y * scaleFactor, mParam1 * scaleFactor);
                break;
            // Any type not handled above, including OutsideCorner, is printed with the
            // outside-corner label.
            default:
                s = "OC X:{0:F2} Y:{1:F2}   Dim1:{2:F2} Dim2:{3:F2}".XLat(6381, Pt.X * scaleFactor, Pt.Y * scaleFactor, mParam1 * scaleFactor, mParam2 * scaleFactor);
                break;
            }
            return s;
        }

        public (Point2 pt, double xLength, double yLength) GetCornerData() {
            // Corner data is only meaningful for corner types; a round hole reports an unexpected
            // condition.
            if(Type != EType.InsideCorner && Type != EType.OutsideCorner) Except.Unexpected();
            return (Pt, mParam1, mParam2);
        }

        public (Point2 XY, double Diameter) GetHoleData() {
            // Hole data exists only for RoundHole instances; other types report an unexpected
            // condition.
            if(Type != EType.RoundHole) Except.Unexpected();
            return (Pt, mParam1);
        }
    } // class SheetMeasurePt
} // ns
