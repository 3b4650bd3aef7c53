/*
 * Holds a click's picked model and points, and a view orientation kept both as degree angles and
 * as a quaternion built once from them.
 */
namespace Flux {
    public class PickData {
        public VModel VModel;
        public VModel XfmSrc;
        public Point3 PtWorld;
        public Point3 PtLocal;
        public EModifiers Modifiers;
    }
    public class Viewpoint {
        double mxRot, mzRot;
        Quaternion4 mQuaternion;

        public Viewpoint(double xRot, double zRot) {
            // Degrees are converted to radians; the Y rotation is always zero.
            mQuaternion = Quaternion4.FromAxisRotations((mxRot = xRot).D2R(), 0, (mzRot = zRot).D2R());
        }

        public static Viewpoint Isometric = new Viewpoint(-60d, 45d);
        public double XRot => mxRot;
        public double ZRot => mzRot;
        public Quaternion4 Quaternion => mQuaternion;
    }


}
