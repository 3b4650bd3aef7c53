/*
 * Byte-sized flag set: New is 1|2|4|8 = 15, while NeedProject is only the three dirty bits, 7,
 * without GatherChild.
 */
using System;

namespace Flux {
  [Flags] public enum EVMState : byte {
    XfmDirty = 1, MoodDirty = 2, VertexDirty = 4, GatherChild = 8, New = XfmDirty | MoodDirty | VertexDirty | GatherChild,
    NeedProject = XfmDirty | MoodDirty | VertexDirty, Thumbnailing = 64,
  } // EVMState
}
