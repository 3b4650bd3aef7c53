/*
 * Fixed layout constants for one cell: two tool spans mirrored about zero, a floor height, and
 * positions of the load master, dispenser, robot rail, robot and conveyor.
 */
using static Flux.Geo;

namespace Flux
{
    static class Cell7KFact
    {
        public static readonly DRange[] ToolSpans = new[] { new DRange(-765, -255), new DRange(255, 765) };
        public static readonly double ZFloor = -900;
        public static readonly Point3 LoadMasterShift = new Point3(-1601, -275, ZFloor);
        /// <summary>
        /// Static readonly fields initialise in textual order, so ZFloor must stay above
        /// LoadMasterShift; the dispenser then sits at Z = -900 + 553 = -347, the same 553 as
        /// LoadMasterTableZ.
        /// </summary>
        public static readonly Point3 DispenserPos = LoadMasterShift + V3(0, 0, 553);
        public static readonly double LoadMasterTableZ = 553;
        public static readonly Point3 RobotRailPos = new Point3(0, -900, ZFloor);
        public static readonly Point3 RobotPos = new Point3(0, -900, 117.25);
        public static readonly Point3 ConveyorPos = new Point3(-835, -2212, ZFloor);
    }
}
