/*
 * Defines an NC point struct (X and Y floats, integer G) and a static class whose bend fields are
 * shared process-wide.
 */
using System.Security.Cryptography;
using MetaCAMLib;

namespace SolroVia
{
    public struct NcLineParam
    {
        public float X;
        public float Y;
        public int G;
    }
    public static class BndVal
    {
        public static double Thk;
        public static double XVal;
        public static double Ang;
        public static string BendTool;
        public static int BendDirection;
    }
}
