/*
 * Holds one back gauge's position relative to its bend operation's mapping point, along with the
 * surface it touches, quality flags and up to three retraction steps. Changes made through Set,
 * Vec, SetPullback and SetRetraction are copied to the operation's other gauges according to
 * machine options: Y or Z moving together, a limited Y difference, manual X, or shared retraction.
 * Each change ends by marking the owning operation's gauges dirty. The surface number and the
 * stroke-clamped retraction are computed on read and reset when the position changes.
 */
using System;
using Flux.Hula;
using System.Collections.Generic;
using System.Linq;
using static Flux.FX;

namespace Flux
{
    public class BGPos
    {
        public BGPos(BendOp owner, int nBG)
        { mOwner = owner; mNBG = (short)nBG; }

        private BGPos() { }

        /// <summary>
        /// Shallow copy used by Mirrored, which then overrides the fields that change.
        /// </summary>
        private BGPos(BGPos other) { FX.CopyFields(other, this, FCFlags.Shallow); }

        public BGPos Clone() { var it = new BGPos(); CopyTo(it); return it; }

        public void CopyTo(BGPos pos)
        {
            // The retraction array reference is assigned, so copy and source share one array until
            // either calls SetRetraction, which stores a new one; _retractChecked is not copied.
            pos.mVec = this.mVec;
            pos.mOwner = this.mOwner;
            pos.mNBG = this.mNBG;
            pos.mNSurface = this.mNSurface;
            pos.mRetract = this.mRetract;
            pos.mYCorrection = this.mYCorrection;
            pos.mFlags = this.mFlags;
        }

        public void Set(
            Vector3 vec, double pullback = double.NaN, bool checkStroke = false)
        {
            if (checkStroke)
            {
                // Converts to absolute coordinates to test against the gauge's stroke box. For
                // example, with MappingPt.X 500 and vec.X -700 the point is at -200; if the stroke
                // starts at 0, the point is clamped there and vec.X becomes -500.
                var ptAbs = mOwner.MappingPt + vec;
                var strokeAbs = mOwner.Owner.BMachine.Gauges[mNBG].Stroke;
                if (!strokeAbs.Contains(ptAbs))
                {
                    vec = ptAbs.Clamp(strokeAbs) - mOwner.MappingPt;
                }
            }
            if (mVec.EQ(vec))
            {
                return;
            }
            // -2 means the surface is unknown; NSurface and IsEngaged compute it on the next read.
            mNSurface = -2;
            if (vec.EQ(mVec))
            {
                mOwner.BGDirty();
            }
            else
            {
                Vec = vec;
            }
            // NaN leaves the retraction as it is; any other value becomes a single pullback step
            // along Y only.
            if (!pullback.IsNaN())
                SetPullback(new Vector3f(0, pullback, 0));
        }

        public void Set(
            Vector3 vec, int nSurface, Vector3 pullback,
            bool isEngaged, bool isTangent, int poorness,
            bool checkStroke = false, bool flex = false)
        {
            if (checkStroke)
            {
                var ptAbs = mOwner.MappingPt + vec;
                var strokeAbs = mOwner.Owner.BMachine.Gauges[mNBG].Stroke;
                if (!strokeAbs.Contains(ptAbs))
                {
                    vec = ptAbs.Clamp(strokeAbs) - mOwner.MappingPt;
                }
            }

            mYCorrection = 0;
            // The flags are rebuilt from the arguments, so any earlier engagement or poorness flag
            // is dropped.
            mNSurface = (short)nSurface;
            mFlags = 0;
            // if the op. doesn't need gauges, ignore poorness
            if (!mOwner.NeedsGauges)
                poorness = 0;
            if (isEngaged)
            {
                mFlags |= EFlags.Engaged;
                if (isTangent)
                    mFlags |= EFlags.Tangential;
                // Poorness is recorded only for an engaged gauge: 1 sets Poor, 2 sets VeryPoor,
                // and any other value sets neither.
                if (poorness == 1)
                    mFlags |= EFlags.Poor;
                else
                if (poorness == 2)
                    mFlags |= EFlags.VeryPoor;
            }
            if (flex)
                mFlags |= EFlags.IsOnFlex;

            // When the position is unchanged, the Vec setter and its syncing are skipped, but the
            // operation is still marked dirty for the new flags and surface.
            if (vec.EQ(mVec))
            {
                mOwner.BGDirty();
            }
            else
            {
                Vec = vec;
            }
            // Always applied, so this overload also reduces the retraction to one step.
            SetPullback((Vector3f)pullback);
        }

        public void ClampStroke()
        {
            // Only tandem machines are clamped here.
            bool movableBG = mOwner.Owner.BMachine.IsTandem;
            if (movableBG)
            {
                var ptAbs = mOwner.MappingPt + mVec;
                var strokeAbs = mOwner.Owner.BMachine.Gauges[mNBG].Stroke;
                if (!strokeAbs.Contains(ptAbs))
                {
                    // Writes the field directly, so unlike the Vec setter nothing is synced to
                    // other gauges and the operation is not marked dirty.
                    mVec = ptAbs.Clamp(strokeAbs) - mOwner.MappingPt;
                }
            }
        }

        public bool IsOnFlex => (mFlags & EFlags.IsOnFlex) != 0;

        /// <summary>
        /// Bit flags kept in mFlags; Poor and VeryPoor are separate bits, and Poorness gives
        /// VeryPoor precedence.
        /// </summary>
        [Flags]
        enum EFlags
        {
            Tangential = 1,
            Engaged = 2,
            Poor = 4,
            VeryPoor = 8,
            IsOnFlex = 16,
        }
        private Vector3 mVec;
        private short mNBG;
        /// <summary>
        /// -2 means not yet computed and -1 means no surface.
        /// </summary>
        private short mNSurface; 
        public const int SpringClearance = 8;
        private float mYCorrection;
        private Vector3f[] mRetract;
        private bool _retractChecked;
        private EFlags mFlags;
        private BendOp mOwner;

        public Vector3 Vec
        {
            get { return mVec; }
            private set
            {
                var bm = mOwner.Owner.BMachine;

                if (mVec.EQ(value))
                    return;
                // Stored before syncing. When another gauge syncs back to this one, Set finds an
                // equal vector and returns, which stops the updates from bouncing between gauges.
                mVec = value;

                // synch up gauges on the bend op.
                if (bm.BGYTogether || bm.BGZTogether || bm.BGY1NearY2)
                {
                    // if there are gauge pairs, only sync them
                    bool same = bm.BGSystem.IsTandem();
                    for (int n = 0; n < mOwner.Gauges.Length; n++)
                    {
                        if (n == mNBG)
                            continue;
                        // On tandem systems gauges pair as 0-1 and 2-3 (equal n / 2), and only the
                        // partner is updated.
                        if (same && n / 2 != mNBG / 2)
                            continue;
                        var v = mOwner.Gauges[n].Vec;
                        if (bm.BGYTogether)
                            v.Y = mVec.Y;
                        if (bm.BGZTogether)
                            v.Z = mVec.Z;
                        if (bm.BGY1NearY2)
                        {
                            var r = bm.BGMaxYDiff;
                            if (mNBG == 1)
                                r = new DRange(-r.Max, -r.Min);
                            // Keeps the other gauge's Y within BGMaxYDiff of this one. For
                            // example, with a range of -10..20 and this Y at 100, gauge 0's
                            // partner is held to 90..120; for gauge 1 the range is negated to
                            // -20..10, giving 80..110.
                            v.Y = v.Y.Clamp(r.Translated(mVec.Y));
                        }
                        // Goes through Set, so the other gauge's surface is reset to unknown and
                        // its own Vec setter runs.
                        mOwner.Gauges[n].Set(v, double.NaN);
                    }
                }

                if (bm.BGXManual)
                {
                    // With manual X, every gauge of each later operation (higher SeqNo) takes the
                    // same absolute X as here. For example, MappingPt.X 300 and gauge X -50 give
                    // 250, so a later op with MappingPt.X 200 gets X 50.
                    foreach (var op in mOwner.Owner.Ops)
                    {
                        if (op.SeqNo <= mOwner.SeqNo)
                            continue;
                        // This operation's gauges are indexed by the later op's gauge count, so
                        // this operation must have at least as many gauges.
                        for (int n = 0; n < op.Gauges.Length; n++)
                        {
                            double x = mOwner.MappingPt.X + mOwner.Gauges[n].Vec.X;
                            var v = op.Gauges[n].Vec;
                            op.Gauges[n].Set(Geo.V3(x - op.MappingPt.X, v.Y, v.Z), double.NaN);
                            // Gauges from index 2 on also take gauge 0's pullback.
                            if (n >= 2)
                                op.Gauges[n].SetPullback(op.Gauges[0].Pullback);
                        }
                    }
                }
                // Makes the next Retract read re-clamp against the new position.
                _retractChecked = false;

                mOwner.BGDirty();
            }
        }

        public short NBG { get { return mNBG; } }

        public short NSurface
        {
            get
            {
                // Computed on the first read after a reset; without an owner the gauge has no
                // surface (-1).
                if (mNSurface == -2)
                {
                    if (mOwner == null)
                        mNSurface = -1;
                    else mNSurface = (short)mOwner.ComputeBGSurface(mNBG).Item1;
                }
                return mNSurface;
            }
        }

        public DRange SpringRange
        {
            get
            {
                // Machine-tool cells get no spring range. Otherwise the gauge may give back up to
                // 5, or 0 when InsertBeforeBG and CrashOnDieLower both hold.
                if (mOwner.Owner.BMachine.ECell == Sheaf.EBendCell.MachineTools)
                    return DRange.Zero;
                var amt = mOwner.InsertBeforeBG && mOwner.CrashOnDieLower ? 0 : 5;
                return new DRange(-amt, 0);
            }
        }

        public float YCorrection { get { return mYCorrection; } }

        public int Poorness
        {
            get
            {
                if ((mFlags & EFlags.VeryPoor) != 0)
                    return 2;
                else
                if ((mFlags & EFlags.Poor) != 0)
                    return 1;
                else
                    return 0;
            }
        }

        public BGPos Mirrored(BendOp op)
        {
            // Mirrors across X = 0: the X of the position and of every retraction step is negated,
            // and gauges 0 and 1 swap. Retract is read first, so its steps are stroke-clamped
            // before mirroring.
            return new BGPos(this)
            {
                mVec = Geo.V3(-mVec.X, mVec.Y, mVec.Z),
                mNBG = (short)(1 - mNBG),
                mRetract = Retract.Select(a => new Vector3f(-a.X, a.Y, a.Z)).ToArray(),
                mOwner = op
            };
        }

        public void SetPullback(Vector3f retract, bool recursing = false)
        {
            // Pullback is the sum of the three steps, so a value equal to that sum is ignored even
            // if it is split differently across the steps.
            if (Pullback.EQ(retract))
                return;
            // Replaces any multi-step retraction with a single step.
            SetRetraction(new[]
            {
                retract, Vector3f.Zero, Vector3f.Zero
            });

            if (!recursing)
            {
                var bm = mOwner.Owner.BMachine;
                // With Y moving together, the other gauges (only the partner on tandem) take this
                // pullback's Y and Z but keep their own X; recursing = true stops them from
                // propagating back.
                if (bm.BGYTogether)
                {
                    bool same = bm.BGSystem.IsTandem();
                    for (int n = 0; n < mOwner.Gauges.Length; n++)
                    {
                        if (n == mNBG)
                            continue;
                        if (same && n / 2 != mNBG / 2)
                            continue;
                        var r = mOwner.Gauges[n].Retract[0];
                        r.Y = retract.Y;
                        r.Z = retract.Z;
                        mOwner.Gauges[n].SetPullback(r, true);
                    }
                }
            }
        }

        public void SetRetraction(IList<Vector3f> retract, bool recursing = false)
        {
            // On 2-axis systems, the X of each step is zeroed in the caller's list itself before
            // that list is copied.
            var bm = mOwner.Tech.BMachine;
            // zero out x for 2-axis
            if (bm.BGSystem == BendMachine.EBGSystem.T2Axis)
                for (int i = 0; i < retract.Count; i++)
                    retract[i] = new Vector3f(0, retract[i].Y, retract[i].Z);
            mRetract = retract.ToArray();
            _retractChecked = false;
            // Retraction is shared with the other gauges unless the system is 6-axis without
            // BGRetractTogether.
            bool doRecursion = bm.BGSystem != BendMachine.EBGSystem.T6Axis || bm.BGRetractTogether;
            if (!recursing && doRecursion)
            {
                foreach (var gauge in mOwner.Gauges)
                {
                    if (gauge == this)
                        continue;
                    var gr = gauge.Retract.ToList();
                    // Each other gauge's step list is cut or zero-padded to this list's length
                    // before steps are copied.
                    while (gr.Count > retract.Count)
                        gr.RemoveLast();
                    while (gr.Count < retract.Count)
                        gr.Add(Vector3f.Zero);
                    for (int i = 0; i < retract.Count; i++)
                    {
                        var ri = retract[i];
                        var g = gr[i];
                        // 2-axis copies whole steps and 5-axis systems copy only Y and Z;
                        // BGRetractTogether then copies whole steps for any system.
                        switch (bm.BGSystem)
                        {
                            case BendMachine.EBGSystem.T2Axis:
                                g = ri;
                                break;
                            case BendMachine.EBGSystem.T5Axis:
                            case BendMachine.EBGSystem.T5AxisTandem:
                                g.Y = ri.Y;
                                g.Z = ri.Z;
                                break;
                        }
                        if (bm.BGRetractTogether)
                            g = ri;
                        gr[i] = g;
                    }
                    gauge.SetRetraction(gr, true);
                }
            }
            // A next operation that inserts before the back gauge has its BGCrash status marked
            // dirty.
            if (mOwner.NextOp.InsertBeforeBG)
            {
                mOwner.NextOp.Dirty(EBStatus.BGCrash);
            }
            mOwner.BGDirty();
        }

        public void ShiftY(double dy)
        {
            if (dy.IsZero())
                return;
            
            // A copy is taken before Set, which resets the retraction; with no stored steps, three
            // zero steps are used.
            var prevRetract = mRetract?.ToArray() ?? new Vector3f[3];
            int poorness = 0;
            if ((mFlags & EFlags.Poor) != 0)
                poorness = 1;
            if ((mFlags & EFlags.VeryPoor) != 0)
                poorness = 2;

            // Keeps the surface, engagement, tangent, poorness and flex flags while moving along
            // Y; YCorrection is reset to 0.
            Set(Vec + Geo.V3(0, dy, 0), mNSurface, Vector3.Zero, IsEngaged, IsTangent, poorness, false, IsOnFlex);

            SetRetraction(prevRetract);
        }


        /// <summary>
        /// Total retraction: the three steps added together.
        /// </summary>
        public Vector3f Pullback { get { return Retract[0] + Retract[1] + Retract[2]; } }

        public Vector3f[] Retract
        {
            get
            {
                if (mRetract == null)
                {
                    mRetract = new Vector3f[3];
                }
                // Clamping runs once after each change to position or retraction, and the result
                // is written back into the steps.
                if (!_retractChecked)
                {
                    _retractChecked = true;
                    // The gauge index is clamped below, so an index outside the machine's gauge
                    // list uses the nearest gauge's stroke.
                    var bm = mOwner.Owner.BMachine;

                    // stroke limits
                    var s = bm.Gauges[((int)NBG).Clamp(0, bm.Gauges.Length - 1)].Stroke;
                    var pt = mOwner.MappingPt + Vec;

                    // only enforce stroke if BG is known to be in stroke
                    if(s.Contains(pt))
                    {
                        // Each step is clamped from where the previous one ended. For example,
                        // with stroke Y max 600, start Y 580 and steps of Y 30 and 10, the first
                        // step becomes 20 and the second 0.
                        for (int n = 0; n < 3; n++)
                        {
                            var ptp = (pt + (Vector3)mRetract[n]).Clamp(s);
                            mRetract[n] = (Vector3f)(ptp - pt);
                            pt = ptp;
                        }
                    }

                    // for hem use industry standard pullback of zero
                    if (mOwner.IsHem)
                        mRetract[0] = mRetract[1] = mRetract[2] = Vector3f.Zero;
                }
                // Returns the stored array, so writing into it changes this gauge without
                // resetting the check.
                return mRetract;
            }
        }

        internal void CheckPullback(bool noCheck = false)
        {
            // false marks the retraction as already checked, so the next read skips clamping; true
            // forces a re-check.
            _retractChecked = !noCheck;
        }

        public bool IsEngaged // engaged at surface nSurface - three-state switch with NSurface
        {
            get
            {
                // While the surface is unknown, reading NSurface computes it, and the Engaged flag
                // is then set from whether a surface was found.
                if (mNSurface == -2)
                {
                    var ns = NSurface;
                    if (mNSurface == -1)
                        mFlags &= ~EFlags.Engaged;
                    else
                        mFlags |= EFlags.Engaged;
                }
                return (mFlags & EFlags.Engaged) != 0;
            }
        }

        // On the GIVEN surface
        public bool IsTangent { get { return (mFlags & EFlags.Tangential) != 0; } }

        public bool IsClamp
        {
            get
            {
                var n = NSurface; // generates surface #
                // Reading NSurface may compute the surface first; a clamp is a surface whose
                // definition for this gauge is a FingerBGSurfDef.
                return n >= 0 && mOwner.Owner.BGSurfaces[NBG][n] is FingerBGSurfDef;
            }
        }

        [PostLoad]
        void PostLoad(Dictionary<string, object> dict)
        {
            // A saved single pullback value becomes the first retraction step.
            if (dict != null && dict.TryGetValue("Pullback", out var p))
            {
                mRetract = new Vector3f[] { (Vector3f)p, Vector3f.Zero, Vector3f.Zero };
            }
        }
    }
}
