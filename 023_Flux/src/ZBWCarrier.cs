/*
 * Describes one ZBW carrier from the machine and carrier settings: whether it is installed,
 * whether it sits forward, its length and its position.
 */
using Flux.Internal;
using System.Reflection.Metadata;
using static Flux.FZCode;
using static Flux.Sheaf;

namespace Flux
{
    public class ZBWCarrier
    {
        #region Constructor
        public ZBWCarrier(FoldMachine fmc, ZBWCarrierConfig set, int which)
        {
            // which picks BL, BR, TL or TR for 0 to 3, and any other value falls to TR.
            var (installed, pos, length) = which switch
            {
                0 => (set.ZbwBLInstalled, set.ZbwBLPosition, set.ZbwBLLength),
                1 => (set.ZbwBRInstalled, set.ZbwBRPosition, set.ZbwBRLength),
                2 => (set.ZbwTLInstalled, set.ZbwTLPosition, set.ZbwTLLength),
                _ => (set.ZbwTRInstalled, set.ZbwTRPosition, set.ZbwTRLength),
            };
            Installed = installed;
            Forward = pos == Sheaf.EZBWPosition.Forward;
            Length = installed ? length : 0;
            // Forward carriers use the forward position. Backward bottom carriers use their custom
            // offset when set to Custom and the backward position otherwise, and top carriers
            // always get the forward position.
            Position = Forward ? fmc.ZBW.ZBWUForwardPos
                : which switch
                {
                    0 => (set.ZbwBLPosition == EZBWPosition.Custom ? set.ZbwBLOffset : fmc.ZBW.ZBWLBackwardPos),
                    1 => (set.ZbwBRPosition == EZBWPosition.Custom ? set.ZbwBROffset : fmc.ZBW.ZBWLBackwardPos),
                    _ => fmc.ZBW.ZBWUForwardPos,
                };
        }
        #endregion
        #region Public Fields
        public bool Forward;
        public bool Installed;
        public float Length;
        public float Position;
        #endregion
    }
}
