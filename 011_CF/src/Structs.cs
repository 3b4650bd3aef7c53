/*
 * Groups related numbers and strings into value types with no behaviour; being structs, they are
 * copied on assignment.
 */
namespace CF
{
    internal struct BndValues
    {
        public double Xval;
        public double Rad;
        public double Vwid;
        public double Ang;
    }

    internal struct MetaPart
    {
        public string Name;
        public int XLoc;
    }

    internal struct XMLSort
    {
        public int PrtFlowID;
        /// <summary>
        /// This is an array reference, so copies of an XMLSort still share one PartInfo array.
        /// </summary>
        public string[] PartInfo;
        public int FlowCount;
        public double DX;
        public double DY;
        public bool IsPart;
    }

    internal struct XYLimits
    {
        public double Xmin;
        public double Ymin;
        public double Xmax;
        public double Ymax;
        public int FlowID;
    }
}
