using System;

namespace Flux
{
    /// <summary>
    /// Data structure for information needed by shape depth calculations
    /// </summary>
    public sealed class FormInfo
    {
        private readonly Point3 mPosition;// position of the part/instance in the sheet
        private readonly double mAngle;// angle of the part/instance in the sheet
        private readonly Mesh3 mMesh;// mesh used for faster checking of collision
        private readonly bool mOnBackFace;// is the form on the back face ?
        private readonly string mPunchName;
        private readonly string mDieName;

        public FormInfo(Point3 position, double angle, Mesh3 mesh, bool onBackFace, string punchdieName)
        {
            mPosition = position;
            mAngle = angle;
            mMesh = mesh;
            mOnBackFace = onBackFace;

            // PunchName and DieName stay null unless the combined name holds exactly one
            // underscore, e.g. "P10_D12" gives punch "P10" and die "D12"; "P10" or "P_10_D" leave
            // both null, and so does a blank name.
            if (!punchdieName.IsBlank())
            {
                // Split keeps empty parts, so "_D12" gives an empty punch name and "D12".
                string[] splitResult = punchdieName.Split('_');
                if (splitResult.Length == 2)
                {
                    string punchName = splitResult[0];
                    string dieName = splitResult[1];
                    mPunchName = punchName;
                    mDieName = dieName;
                }
            }
        }

        /// <summary>
        /// Parameterless constructor leaves every field at its default: null position, mesh and
        /// names, zero angle, front face.
        /// </summary>
        [Used]
        private FormInfo() { }

        #region properties
        public Point3 Position
        {
            get
            {
                return mPosition;
            }
        }

        public double Angle
        {
            get
            {
                return mAngle;
            }
        }

        public Mesh3 Mesh
        {
            get
            {
                return mMesh;
            }
        }

        public bool OnBackFace
        {
            get
            {
                return mOnBackFace;
            }
        }
        public string PunchName
        {
            get
            {
                return mPunchName;
            }
        }
        public string DieName
        {
            get
            {
                return mDieName;
            }
        }
        #endregion
    }
}
