using System.Collections.Generic;
using System.Collections.Immutable;

namespace Flux.BNC
{
    /// <summary>
    /// A storage area of a robot bending cell (pallet, conveyor, dispenser or separator place), as
    /// the cell program lists it: its area type, station type (1 pickup, 2 deposit), coordinate
    /// system number, size, stack height and payload.
    /// </summary>
    public class Area(int areaType, int stnType, int coordSys, Size3 size, double stackHeight, double payload)
    {
        public readonly int AreaType = areaType;
        public readonly int StnType = stnType;
        public readonly int CoordSys = coordSys;
        public readonly Size3 Size = size;
        public readonly double StackHeight = stackHeight;
        public readonly double Payload = payload;
    }

    /// <summary>A robot drive action of the cell program: the program name and its action type.</summary>
    public class DriveAction(string program, int type)
    {
        public readonly string Program = program;
        public readonly int Type = type;
    }

    /// <summary>
    /// A layer of a stack: its priority (order), rows and columns, offset in the stack, the stack
    /// station it belongs to and the numbers of the piles (stack parts) on it.
    /// </summary>
    public class Layer(int priority, int rows, int columns, Vector3 offset, int stackStation, IEnumerable<int> piles)
    {
        public readonly int Priority = priority;
        public readonly int Rows = rows;
        public readonly int Columns = columns;
        public readonly Vector3 Offset = offset;
        public readonly int StackStation = stackStation;
        public readonly int[] Piles = [.. piles];
    }

    /// <summary>
    /// A place for one part (or separator sheet) in a layer: priority, row and column, the layer
    /// number, its shift and the drive actions that serve it.
    /// </summary>
    public class Pile(int priority, int row, int column, int layer, Vector3 offset, IEnumerable<int> actions)
    {
        public readonly int Priority = priority;
        public readonly int Row = row;
        public readonly int Column = column;
        public readonly int Layer = layer;
        public readonly Vector3 Offset = offset;
        public readonly int[] Actions = [.. actions];
    }

    /// <summary>
    /// A stack of the cell: whether the robot picks from it (pickup and separator stacks) or puts
    /// on it (deposit), its stack type, coordinate system number, size, layer count and the part
    /// number it holds (1 the part, 2 a separator sheet).
    /// </summary>
    public class Stack(bool pickup, int stackType, int coordSys, Size3 size, int layers, int partId)
    {
        public readonly bool Pickup = pickup;
        public readonly int StackType = stackType;
        public readonly int CoordSys = coordSys;
        public readonly Size3 Size = size;
        public readonly int Layers = layers;
        public readonly int PartId = partId;
    }
}
