/*
 * Selects contours by side, Inner or Outer, and by state; each combined member pairs one state
 * with one side.
 */
using System;

namespace Flux.API
{
    [Flags]
    public enum EContourFlags
    {
        All = 0,
        Inner = 1 << 0,
        Outer = 1 << 1,
        Stable = 1 << 2,
        Unstable = 1 << 3,
        Colliding = 1 << 4,
        StableInner = Stable | Inner,
        StableOuter = Stable | Outer,
        UnstableInner = Unstable | Inner,
        UnstableOuter = Unstable | Outer,
        CollidingInner = Colliding | Inner,
        CollidingOuter = Colliding | Outer
    }
}
