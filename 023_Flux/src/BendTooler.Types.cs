/*
 * Holds helper types for bend tooling. Assigner objects keep a setup index and a SetupList, and
 * Assign points a BendOp's Setup at that list entry. A matcher checks an op's setup against two
 * stored setups, EPenalty packs a priority with penalty flags, and ECode names three result
 * states.
 */
using System;
using System.Runtime.InteropServices;

namespace Flux
{
	public partial class BendTooler
	{
        private sealed class SetupAssigner
        {
            public int i;
            public BendTooler.SetupList parent;
            public Action<BendOp> action;
            public SetupAssigner()
            {
            }
            internal void Assign(BendOp a)
            {
                // Reads parent.setups[i] at call time, so i and parent must be set first, and i
                // must be in range.
                a.Setup = parent.setups[i];
            }
        }

        private sealed class OuterSetupAssigner
        {
            public int i;
            public BendTooler.SetupList parent;
            public Action<BendOp> action;
            public OuterSetupAssigner()
            {
            }
            internal void Assign(BendOp a)
            {
                a.Setup = parent.setups[i];
            }
        }

        private sealed class InnerSetupAssigner
        {
            public int j;
            public BendTooler.OuterSetupAssigner outer;
            public InnerSetupAssigner()
            {
            }
            internal void Assign(BendOp a)
            {
                // Reaches the list through the outer assigner, so outer.parent must be set; it
                // indexes by its own j, not outer.i.
                a.Setup = outer.parent.setups[j];
            }
        }

        private sealed class SetupPairMatcher
        {
            public BendSetup sA;
            public BendSetup sB;
            public SetupPairMatcher()
            {
            }
            internal bool IsSetupA(BendOp a)
            {
                // The object casts force reference comparison, so only the same setup instance
                // matches, never an equal copy.
                return (object)a.Setup == (object)sA;
            }
            internal bool IsSetupB(BendOp a)
            {
                return (object)a.Setup == (object)sB;
            }
        }

        [Flags]
        private enum EPenalty
        {
            /// <summary>
            /// Priorities occupy values 0 to 7, the low three bits, and the flags start at 8, so
            /// both combine: Priority4 | PartFlip = 3 + 4096 = 4099, and 4099 &amp; 7 returns 3.
            /// </summary>
            Priority1 = 0,
            Priority2 = 1,
            Priority3 = 2,
            Priority4 = 3,
            Priority5 = 4,
            Priority6 = 5,
            Priority7 = 6,
            Priority8 = 7,

            BGError			= 8,
            BedRamError		= 16,
            PunchDieError	= 32,
            OverbendCrash   = 64,
            SelfCrash       = 128,
            UnstableBG      = 256,
            VeryUnstableBG  = 512,
            TippingBack		= 1024,
            PartRotate		= 2048,
            PartFlip		= 4096,
            MadeNewSetup	= 8192,
            IgnoredToolHint = 16384,
            Fail            = 32768,

            ToolRelated = BedRamError | PunchDieError,
            /// <summary>
            /// Adds BGError to the tool-related pair: 8 | 16 | 32 = 56.
            /// </summary>
            Serious = BGError | BedRamError | PunchDieError,
        }

        private enum ECode
        {
            Failed,
            Good,
            AddedPrebend,
        }

        [StructLayout(LayoutKind.Auto)]
        private struct OpHolder
        {
            public BendOp op;
        }
    }
}
