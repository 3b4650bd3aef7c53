/*
 * Drives the back-gauge parts of a machine's 3D mechanism tree from computed gauge positions and
 * crash results. The constructor looks up each gauge's X, Y and Z axis children and, for 5-axis
 * systems, the Y-difference children, and Set then writes joint values into them. BGSystemMechs
 * and FingerMechanisms are found on first use and cached. PaintRed uses both lists, so its crash
 * flags must list the fingers first and the system mechanisms after them.
 */
using System.Linq;

namespace Flux
{
    public class BGMinder
    {
        public BGMinder(BendMachine mac, Mechanism mech)
        {
            mMachine = mac;
            mMech = mech;
            // One row per gauge and one column per axis; a slot stays null where the mechanism has
            // no such child, and Set skips it.
            mBGMech = new Mechanism[mac.BGCount, 3];
            for (int i = 0; i < mac.BGCount; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    // Adding j to 'X' gives 'X', 'Y' and 'Z', so gauge index 0 with j = 1 looks up
                    // "BG1Y"; the column order matches the X, Y, Z order of a Point3.
                    mBGMech[i, j] = mMech.FindChild($"BG{(i + 1)}{(char)(j + 'X')}");
                }
            }
            if (mMachine.BGSystem == BendMachine.EBGSystem.T5Axis)
            {
                mBGYDiff = new[] { mMech.FindChild("BGYDiff") };
                // A null array, not an array holding null, tells Set there is no Y-difference
                // joint.
                if (mBGYDiff[0] == null)
                    mBGYDiff = null;
            }

            if (mMachine.BGSystem == BendMachine.EBGSystem.T5AxisTandem)
            {
                // Either side may be null here; Set checks each entry on its own.
                mBGYDiff = new[] { mech.FindChild("BGYDiffL"), mech.FindChild("BGYDiffR") };
            }

        }

        public Mechanism[] BGSystemMechs
        {
            get
            {
                // Resolved once, so a later change to BGKinematic is not seen because the cached
                // array is returned.
                if (_bgSystemMechs == null)
                {
                    string s;
                    switch (mMachine.BGKinematic)
                    {
                        case "Y.Z.X1.X2":
                            s = "BG1Z"; //BGZ right hand system
                            break;
                        case "Z.Y.X1.X2":
                            s = "BG1Y"; //BGZ right hand system
                            break;
                        case "Y.Z.X1.YAux.X2":
                            s = "BG1Z";
                            break;
                        case "Y.Z.Rail.X1.X2":
                            s = "BGXRail";
                            break;
                        case "Y.Z.Rail.X1.YAux.X2":
                            s = "BGXRail,BG2X";
                            break;
                        case "X1.Y1.Z1.X2.Y2.Z2":
                            s = "BG1Z,BG2Z,BG1Y,BG2Y,BG1X,BG2X";
                            break;
                        case "X1.Z1.Y1.X2.Z2.Y2":
                            s = "BG1Z,BG2Z";
                            break;
                        case "X1.Z1.Y1":
                            s = "BG1Z";
                            break;
                        case "Y.Z.X1.X2.Tandem":
                            s = "BG1Z,BG3Z";
                            break;
                        case "Y.Z.X1.YAux.X2.Tandem":
                            s = "BG1Z,BG3Z";
                            break;
                        case "X1.Y1.Z1.X2.Y2.Z2.Tandem":
                            s = "BG1Z,BG2Z,BG3Z,BG4Z";
                            break;
                        case "Floating":
                            s = "";
                            break;
                        case null:
                            s = "";
                            break;
                        default:
                            // Any kinematic string not listed, other than null, throws instead of
                            // giving an empty set.
                            throw new BadCaseException(mMachine.BGKinematic);
                    }

                    // Names with no matching child are dropped, so the array can be shorter than
                    // the name list; "Floating" and null give an empty array.
                    _bgSystemMechs = s.SplitCSV().Select(a => mMech.FindChild(a)).NonNull().ToArray();
                }
                return _bgSystemMechs;
            }
        }

        public Mechanism[] FingerMechanisms => mFingerMechanisms ??
            (mFingerMechanisms = mMachine.BGCount.Generate().Select(a => mMech.FindChild("BG" + (a + 1))).ToArray());

        public void PaintRed(BCrashState c)
        {
            var f = FingerMechanisms;
            var b = BGSystemMechs;
            // c.Gauges needs one flag per finger and then one per system mechanism: fingers read
            // indexes 0 to f.Length-1, and system mechanisms read the indexes after those.
            for (int i = 0; i < f.Length; i++)
                f[i].IsColliding = c.Gauges[i];

            for (int i = 0; i < b.Length; i++)
                b[i].IsColliding = c.Gauges[i + f.Length];
        }

        public void Set(Point3[] pos)
        {
            if (pos == null)
                return;
            // pos needs at least BGCount entries, and pos[i][j] reads axis j of gauge i in X, Y, Z
            // order.
            for (int i = 0; i < mMachine.BGCount; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    var m = mBGMech[i, j];
                    if (m != null)
                        m.JValue = pos[i][j];
                }
            }
            if (mBGYDiff != null)
            {
                // The joint gets gauge 1's Y minus gauge 0's Y; for example, 130 and 100 give 30.
                if (mBGYDiff[0] != null)
                    mBGYDiff[0].JValue = pos[1].Y - pos[0].Y;

                // The tandem right-side joint uses gauges 2 and 3 in the same way, so pos then
                // needs four entries.
                if (mBGYDiff.Length == 2 && mBGYDiff[1] != null)
                    mBGYDiff[1].JValue = pos[3].Y - pos[2].Y;
            }
        }

        private Mechanism[] _bgSystemMechs;

        private Mechanism[] mFingerMechanisms;

        // Mechanisms for the BG axes
        private readonly Mechanism[,] mBGMech;
        private readonly Mechanism[] mBGYDiff;
        private readonly BendMachine mMachine;
        private readonly Mechanism mMech;
    }
}
