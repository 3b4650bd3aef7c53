/*
 * Defines an 18-byte vertex record: a 12-byte position at offset 0 followed by a 6-byte normal at
 * offset 12. It reads and writes that record to a ByteStm as raw memory.
 */
using System.Runtime.InteropServices;

namespace Flux;

public partial class Mesh3
{
    [StructLayout(LayoutKind.Explicit, Size= 18)]
    [AuPrimitive]
    public struct Node
    {
        [FieldOffset( 0 )]
        public Point3f  Pos;

        [FieldOffset( 12 )]
        public Vector3h  Normal;

        public  Node( Point3f pos, Vector3h normal )
        {
            Pos= pos;
            Normal= normal;
        }

        unsafe public static void  ToByteStm( Node node, ByteStm stm )
        {
            // The write copies exactly the explicit 18-byte layout, so FromByteStm must read with
            // the same size and field offsets.
            stm.Write( &node, 18 );
        }

        unsafe public static Node  FromByteStm( ByteStm stm )
        {
            Node node;
            stm.Read( &node, 18 );
            return node;
        }
    }
}
