/*
 * A single simulation step tied to a bend operation and phase, carrying an optional robot pose
 * with that phase's waypoint applied. Machine, cell, tech and grip data are all reached through
 * the owning stage, so changing the owner changes what the step reads.
 */
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.Immutable;

namespace Flux
{
    internal class BendSimStep
    {
        private IGripSource _gripSrc;
        private IBSimStage mOwner;

        private readonly int mOpUID;
        private BendOp _op;
        private readonly EBPhase mPhase;
        private readonly BRobotPose mPose;

        protected BRobotPose _poseBuffer, _pose0;
        protected float mDuration = 1;
        protected BendSimStep(
            IBSimStage owner,
            BendOp op,
            EBPhase phase,
            BRobotPose pose,
            Dictionary<EBPhase, BWaypoint> dict)
        {
            mOwner = owner;
            mOpUID = op.UID;
            mPhase = phase;
            // A null pose stays null; otherwise the waypoint for this phase is taken from the
            // dictionary.
            mPose = pose?.WithWaypoint(phase, dict);
        }
        /// <summary>
        /// Clears the interpolation buffer and the start pose, so the next pose query fetches the
        /// previous step's pose again.
        /// </summary>
        public void ResetPrev()
        { _pose0 = _poseBuffer = null; }
        protected BendMachine BMachine
            => Tech.BMachine;
        protected BCellTech Cell
            => mOwner.Tech.Cell;
        public float Duration
            => mDuration;
        /// <summary>
        /// Fetched from the owner for this phase on first use and then kept, even if the owner
        /// changes later.
        /// </summary>
        protected IGripSource GripSrc
            => _gripSrc ?? (_gripSrc = Owner.GetGripSource(Phase));
        public BGripConfig GripConfig
            => GripSrc.GripConfig;
        public virtual ImmutableArray<bool> LeakyCups
            => GripSrc.LeakyCups;
        public IBSimStage Owner { get { return mOwner; } set {
                // Null is ignored, and a BCRegrip owner that is in the middle of a bend is
                // refused, so the current owner is kept.
                if (value != null)
                {
                    var rstep = value as BCRegrip;
                    if (rstep == null || !rstep.DuringBend)
                        mOwner = value;
                }
            } }
        /// <summary>
        /// Looked up by UID among the tech's operations, falling back to the owner when it is a
        /// BendOp; a null result is not cached and the lookup runs again.
        /// </summary>
        public BendOp Op
            => _op
            ?? (_op = Tech.Ops.FirstOrDefault(a => a.UID == mOpUID)
            ?? Owner as BendOp);
        public EBPhase Phase
            => mPhase;
        protected BendTech Tech
            => mOwner.Tech;
        protected BRobotPose Pose
            => mPose;
    }
}
