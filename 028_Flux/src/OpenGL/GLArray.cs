using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Flux.OpenGL
{
    /// <summary>
    /// Collects raw vertex bytes and indices on the CPU, then on the first Draw moves them to a VAO
    /// with one vertex buffer and one index buffer and drops the CPU copies.
    /// </summary>
    internal sealed class GLArray
    {
        public enum EType { Float, Float2, Float3, Half3, UShort }

        public static SlotBag<GLArray> All { get; } = new(a => a.SlotId, (a, n) => a.mSlotId = n);

        private uint mIndexCount;                 // Used only if mIndex is null.
        private readonly GLProgram mPgm;          // Is never null.
        private ushort mSlotId;                   // Index into All. Also used as the color for picking.
        private readonly int mcbVertexSize;       // Size of a single vertex in mData.
        private GLArray mVertexSrc;               // If != null, all vertex info is taken from a different GLArray.
        private int mnPrimStart;                  // Start of the currently being built primitive (since Begin call).

        // These are used only for indexed arrays.
        private uint mnReleased;                  // Release() call value. When exceed IdxCount, All.Remove(this).
        private uint mRestartIndex;               // Conditional restart index value (255, 65535, or uint.MaxValue).
        private EIndexType mIndexType;            // The index type of the VBO data.

        // These are used only for GPU based arrays.
        private int midVAO;                       // If != 0, points to the VAO that is the GPU equivalent of this.
        private readonly bool miRestartable;      // Cached value of Pgm.Restartable which determines if this array can be appended with restart command.
        private int mcAllocated;                  // Actual count of allocated bytes in mData, which is >= mcUsed.
        private int mcUsed;                       // Count of used bytes in mData.
        private readonly EType[] mAttribs;        // Attribute types for each array index (same as Pgm.VertexAttribTypes).
        private byte[] mData = Array.Empty<byte>();         // Vertex data. One or more vertices (defined by the Pgm.VertexAttribTypes), unused bytes at the end of the array.
        private List<uint> mIndex = new();                  // Present only if indexed rendering.
        private readonly List<int> maBuffers = new();                // Actual OpenGL buffer objects to clean up when done with this array (only if midVAO != 0).

        public GLArray(GLProgram pgm)
        {
            // Registering first gives this array its SlotId, which slices and batches store
            // instead of a reference.
            All.Add(this);
            mPgm = pgm;
            miRestartable = pgm.Restartable;
            mAttribs = Pgm.VertexAttribTypes;
            // Vertex stride is the sum of attribute sizes, e.g. Float3 + Half3 = 12 + 6 = 18
            // bytes, matching AddPosNormal.
            mcbVertexSize = mAttribs.Sum(a => GetTypeSize(a).Item3);
        }

        public bool DataMovedToGPU => midVAO != 0;
        public uint IdxCount => mIndex != null ? (uint)mIndex.Count : mIndexCount;
        public GLProgram Pgm => mPgm;
        public ushort SlotId => mSlotId;
        public int VertexCount => mVertexSrc?.VertexCount ?? mcUsed / mcbVertexSize;
        public GLArray VertexSrc { get => mVertexSrc; set => mVertexSrc = value; }

        /// <summary>
        /// Represents a text character in the current containing VModel.
        /// </summary>
        /// <param name="pt">Int 3d position, really.</param>
        /// <param name="dx">Min/max (0-1) of this character in the texture.</param>
        /// <param name="dy">Min/max (0-1) of this character in the texture.</param>
        /// <param name="scale">The height of the character.</param>
        public unsafe void AddChar(Point3 pt, float dx, float dy, float scale, ushort ch)
        {
            // The position is stored as three half floats, 6 bytes, so the layout must begin with
            // Half3.
            Vector3h pos = new(pt.X, pt.Y, pt.Z);
            // Only the first field's index is recorded, because one character is one indexed
            // vertex and the later fields belong to it.
            uint idx = Add((byte*)&pos, 6);
            Add((byte*)&dx, 4);      // As floats
            Add((byte*)&dy, 4);
            Add((byte*)&scale, 4);
            Add((byte*)&ch, 2);   // As ushort
            mIndex.Add(idx);
        }

        public unsafe void AddF(float f, bool addIdx = false)
        {
            uint idx = Add((byte*)&f, 4);
            if (addIdx) mIndex.Add(idx);
        }

        public unsafe void AddS(ushort s, bool addIdx = false)
        {
            uint idx = Add((byte*)&s, 2);
            if (addIdx) mIndex.Add(idx);
        }

        public void AddIdx(uint idx) => mIndex.Add(idx);

        public unsafe void AddPos(Point2f pt, bool addIdx = false)
        {
            uint idx = Add((byte*)&pt, 8);
            if (addIdx) mIndex.Add(idx);
        }

        public void AddPos(Point2 pt, bool addIdx = true) => AddPos((Point2f)pt, addIdx);

        public unsafe uint AddPos(Point3f pt, bool addIdx = true) 
        {
            uint idx = Add((byte*)&pt, 12);
            if(addIdx) mIndex.Add(idx);
            return idx;
        }

        public void AddPos(Point3 pt, bool addIdx = true) => AddPos((Point3f)pt, addIdx);
        public unsafe uint AddPosNormal(Point3f position, Vector3h normal)
        {
            uint idx = Add((byte*)&position, 12);
            Add((byte*)&normal, 6);
            return idx;
        }

        public unsafe void AddPosNormal(PosNormal pv) => Add((byte*)&pv, 18);
        public void Begin() => mnPrimStart = mIndex.Count;
        public void Break() => End(false);

        public void Draw(uint start, uint count)
        {
            // Upload happens lazily on the first draw; an array with no vertices and no indices
            // draws nothing.
            if (midVAO == 0 && !PushToGPU()) return;

            GL.VAO = midVAO;
            GL.RestartIndex = mRestartIndex;
            // The start element is turned into a byte offset for the chosen index width, e.g.
            // start 10 with ushort indices gives offset 20; byte indices need no scaling.
            switch (mIndexType)
            {
            case EIndexType.UnsignedShort: start *= 2; break;
            case EIndexType.UnsignedInt: start *= 4; break;
            }
            GL.LoadUniforms();
            GL.DrawElements(GL.Program.Mode, count, mIndexType, start);
        }

        public void End(bool iLoop)
        {
            // The count is taken before the loop index is added, so the restart check below looks
            // at the last real index.
            int cIdx = mIndex.Count;   // Get pre-existing count.
            if (cIdx == 0) return;

            // Closing a loop repeats the first index of the primitive begun by Begin.
            if (iLoop) mIndex.Add(mIndex[mnPrimStart]);  // Reconnect the line end to its beginning.
            // For strip-like modes a uint.MaxValue marker ends the primitive; it is not added
            // twice in a row, and PushToGPU narrows it to the restart value of the chosen index
            // width.
            if (miRestartable && mIndex[cIdx - 1] != uint.MaxValue) mIndex.Add(uint.MaxValue);
        }

        public void Release(uint count)
        {
            // Released counts add up across calls; GPU objects are freed only once they reach the
            // total index count.
            mnReleased += count;
            if(mnReleased >= IdxCount)
            {
                // GL objects may only be deleted on the GL thread, so a call from another thread
                // is marshalled to the dispatcher.
                if (Thread.CurrentThread.ManagedThreadId != GL.ThreadId)
                {
                    Debug.Suspicious(14/*GLArray.Release called from a foreign thread*/);
                    try
                    {
                        // Send is the priority of Invoke(Action), which Mono's WindowsBase lacks.
                        GL.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, (Action)Release);
                    }
                    catch(Exception)
                    {
                        // Do nothing for now as this method is called at the end of a session and GL is already shutting down.
                    }
                }
                else
                    Release();
            }
        }

        // -------------------------------------------- Private methods:

        /// <summary>
        /// Add a primitive vertex to the array. Increase size if needed.
        /// </summary>
        /// <param name="pb">Input primitive address.</param>
        /// <param name="cb">Size of primitive.</param>
        /// <returns>The index in mData of the added primitive (v/mcbVertexSize).</returns>
        private unsafe uint Add(byte* pb, int cb)
        {
            // Capacity doubles, starting at 256 bytes, so appends cost amortized constant time.
            if (mcUsed + cb > mcAllocated)
            {
                mcAllocated = Math.Max(mcAllocated * 2, 256);
                Array.Resize(ref mData, mcAllocated);
            }
            Marshal.Copy((IntPtr)pb, mData, mcUsed, cb);
            // The returned index is the vertex number, valid only when the call begins a vertex,
            // e.g. at 36 bytes used with an 18-byte stride it returns 2.
            uint idx = (uint)(mcUsed / mcbVertexSize);
            mcUsed += cb;
            return idx;
        }

        private static Tuple<EVertexAttribPointer, int, int> GetTypeSize(EType et) => et switch  // Tuple returns pointer type, item count, size in bytes.
        {
            EType.Float => Tuple.Create(EVertexAttribPointer.Float, 1, 4),
            EType.Float2 => Tuple.Create(EVertexAttribPointer.Float, 2, 8),
            EType.Float3 => Tuple.Create(EVertexAttribPointer.Float, 3, 12),
            EType.Half3 => Tuple.Create(EVertexAttribPointer.HalfFloat, 3, 6),
            EType.UShort => Tuple.Create(EVertexAttribPointer.UnsignedShort, 1, 2),
            _ => throw new NotImplementedException()
        };

        /// <summary>
        /// Transfer to the GPU.
        /// </summary>
        private bool PushToGPU()
        {
            if (midVAO != 0) return true;  // GPU already has this array. 
            // An empty array gets no VAO, so every later Draw tries again and returns early.
            if (mcUsed == 0 && mIndex.Count == 0) return false;

            // The new VAO is bound first so the attribute and element buffer bindings below are
            // recorded into it.
            mVertexSrc?.PushToGPU();
            GL.VAO = midVAO = GL.GenVertexArray();
            int cbVertex = mcbVertexSize;

            // Upload attributes.
            // -->1 If using vertex src, set it up as the buffer src.
            if (mVertexSrc != null)
            {
                // The shared vertex source was uploaded above, before this VAO was bound, so its
                // first buffer exists; this array then owns only its index buffer.
                GL.BindBuffer(EBufferTarget.ArrayBuffer, mVertexSrc.maBuffers[0]);
                // Offsets come from this array's attributes, while the stride comes from the
                // source, so both must share one layout.
                cbVertex = mVertexSrc.mcbVertexSize;
            }
            else
            {
                int aBuffer = GL.GenBuffer();
                maBuffers.Add(aBuffer);
                GL.BindBuffer(EBufferTarget.ArrayBuffer, aBuffer);
                GL.BufferData(EBufferTarget.ArrayBuffer, mcUsed, mData, EBufferUsageHint.StaticDraw);
            }

            // -->2 Map the buffer to attributes.
            int offset = 0;
            for (int iAttrib = 0; iAttrib < mAttribs.Length; iAttrib++)
            {
                var ts = GetTypeSize(mAttribs[iAttrib]);
                // Floating types use the float pointer; integer types such as UShort need the
                // integer variant so the shader receives them unconverted.
                if (ts.Item1 == EVertexAttribPointer.Double || ts.Item1 == EVertexAttribPointer.Float || ts.Item1 == EVertexAttribPointer.HalfFloat)
                    GL.VertexAttribPointer(iAttrib, ts.Item2, ts.Item1, false, cbVertex, offset);
                else
                    GL.VertexAttribIPointer(iAttrib, ts.Item2, ts.Item1, cbVertex, offset);
                GL.EnableVertexAttribArray(iAttrib);
                offset += ts.Item3;
            }

            // -->3 Upload indexes. If indexed.
            int eBuffer = GL.GenBuffer();
            int cVertices = VertexCount;
            maBuffers.Add(eBuffer);
            GL.BindBuffer(EBufferTarget.ElementArrayBuffer, eBuffer);
            // The narrowest index type is chosen whose maximum stays free as the restart index,
            // e.g. 300 vertices use ushort with restart 65535.
            if (cVertices < 254)
            {
                // Casting also turns uint.MaxValue restart markers into the narrower type's
                // maximum.
                byte[] aIdx = mIndex.Select(a => (byte)a).ToArray();
                mIndexType = EIndexType.UnsignedByte;
                mRestartIndex = byte.MaxValue;
                GL.BufferData(EBufferTarget.ElementArrayBuffer, aIdx.Length, aIdx, EBufferUsageHint.StaticDraw);
            }
            else if (cVertices < 65533)
            {
                ushort[] aIdx = mIndex.Select(a => (ushort)a).ToArray();
                mIndexType = EIndexType.UnsignedShort;
                mRestartIndex = ushort.MaxValue;
                GL.BufferData(EBufferTarget.ElementArrayBuffer, aIdx.Length * 2, aIdx, EBufferUsageHint.StaticDraw);
            }
            else
            {
                uint[] aIdx = mIndex.ToArray();
                mIndexType = EIndexType.UnsignedInt;
                mRestartIndex = uint.MaxValue;
                GL.BufferData(EBufferTarget.ElementArrayBuffer, aIdx.Length * 4, aIdx, EBufferUsageHint.StaticDraw);
            }

            // The count is kept because mIndex is dropped below and IdxCount then reads this
            // field.
            mIndexCount = (uint)mIndex.Count;
            mData = null;
            mIndex = null;
            return true;
        }

        private void Release()
        {
            if (midVAO != 0)
            {
                // The VAO is unbound before deletion so GL.VAO does not keep a deleted id.
                if (GL.VAO == midVAO) GL.VAO = 0;
                GL.DeleteBuffers(maBuffers.ToArray());
                maBuffers.Clear();
                GL.DeleteVertexArrays(new int[] { midVAO });
                midVAO = mcUsed = mcAllocated = 0;
                All.Remove(this); // This call releases all references of GLArray, except the current thread call stack reference, which finally discards the const that is left.
            }
        }
    }
}
