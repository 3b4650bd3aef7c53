/*
 * Describes one suction-gripper setup: which cups are switched on and what cup type sits at each
 * position. The derived values are computed on first use and cached in fields: offset test,
 * percentage of cups in use, footprint bound, payload and cup height. The With methods build new
 * configs that share the gripper and reuse the current arrays rather than copying them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
    public class BCupGripConfig : BGripConfig
    {
        private BCupGrip _gripper;
        private float _payload;
        public BCupGripConfig(BCupGrip grip)
            : this(grip, BA.MakeArray(1, grip.NCups))
        { }
        private int _fraction = -1;
        private Bound2 _footprint = Bound2.Empty;
        private bool? _isOffset;   //avoid calling multiple times on configs that are never used
        public readonly string[] CupType;
        public readonly int[] CupState;
        private float _dzCup = 0;

        /// <summary>
        /// The state array is stored by reference, so later changes to it show through this config.
        /// Cup types are clamped, so a gripper listing fewer types than cups repeats its last type:
        /// 2 types for 4 cups gives [t0, t1, t1, t1].
        /// </summary>
        public BCupGripConfig(BCupGrip grip,
            int[] state)
        {
            Gripper = grip;
            CupType = new string[grip.NCups];
            CupState = state;

            for (int n = 0; n < grip.NCups; ++n)
                CupType[n] = grip.CupType[(n).Clamp(0, grip.CupType.Length - 1)];
        }
        public BCupGripConfig WithCupState(
            int[] state)
        {
            // Passes the current DZCup, so the new config keeps the computed or cached cup height
            // instead of recalculating it.
            return new BCupGripConfig(Gripper, CupType, state, DZCup);
        }
        public BCupGripConfig WithCupTypes(
            string[] cups)
        {
            // Passes 0 for the cup height, so DZCup is recomputed from the new types on first
            // access.
            return new BCupGripConfig(Gripper, cups, CupState, 0);
        }

        public bool IsOffset
        {
            get
            {
                //because doing this multiple times is expensive, only do it once, when the property is accessed.
                if (!_isOffset.HasValue)
                {
                    var bnd = new Bound2(ActiveCupPos);
                    // True when the active cups' bounding box lies wholly to one side of the
                    // gripper origin in X or Y; for example cups spanning x = 10..50 give XMin >
                    // 0.
                    _isOffset = bnd.XMin > 0 || bnd.XMax < 0 || bnd.YMin > 0 || bnd.YMax < 0;
                }
                return _isOffset.Value;
            }
        }
        [Used]
        private BCupGripConfig()
        { }
        private BCupGripConfig(
            BCupGrip gripper,
            string[] types,
            int[] states,
            float dzCup)
        {
            Gripper = gripper;
            CupType = types;
            CupState = states;
            _dzCup = dzCup;
        }
        public int Fraction
        {
            get
            {
                // A result of 0 is recomputed on every access. For example, 3 active cups out of 8
                // gives 37.5, which is then rounded by RoundN.
                if (_fraction <= 0)
                    _fraction = (Active.Count() * 100d / Gripper.NCups).RoundN();
                return _fraction;
            }
        }

        public override string ToString()
            => $"[{Active.ToCSV(",", "'")}]  Size:{FPBound.Size.X.ToS(0)}x{FPBound.Size.Y.ToS(0)}  Fraction:{Fraction}";

        public BCupGrip Gripper { get { return _gripper; } set { _gripper = value; } }
        public IEnumerable<int> Active
        {
            get
            {
                // Only a state value of exactly 1 counts as active; any other value is treated as
                // off.
                for (int n = 0; n < CupState.Length; ++n)
                    if (CupState[n] == 1)
                        yield return n;
            }
        }
        public IEnumerable<Point2> ActiveCupPos
            => Active.Select(n => Gripper.CupPos[n]);
        public IEnumerable<string> ActiveCupTypes
            => Active.Select(n => CupType[n]);
        public Bound2 FPBound
        {
            get
            {
                // Built once as the union of each active cup's footprint moved to its cup
                // position; with no active cups it stays empty and is rebuilt on each call.
                if (_footprint.IsEmpty)
                    foreach (int n in Active)
                    {
                        var cup = BSuctionCup.SafeGet(CupType[(n).Clamp(0, CupType.Length - 1)]);
                        _footprint.Union(cup.Footprint.Bound.Translated((Vector2)Gripper.CupPos[n]));
                    }
                return _footprint;
            }
        }
        public int Priority
            => Gripper.Priority;
        public float GetPayload(BendCellSettings settings)
        {
            // Sums the rated payload of the active cups and divides by ten times the safety
            // factor; cup payloads summing to 40 with a factor of 2 give 2. A result of 0 is not
            // cached.
            if (_payload == 0)
            {
                _payload = ActiveCupTypes.Sum(a => BSuctionCup.SafeGet(a).Payload);
                _payload /= (float)(settings.GripPayloadSafetyFactor * 10d);
            }
            return _payload;
        }
        public float Radius
            => Gripper.Radius;
        public float DZCup
        {
            get
            {
                // Takes the tallest known cup among all configured types, active or not; types
                // that Get cannot resolve are skipped, and 25 is used when no height is found.
                if (_dzCup == 0)
                {
                    _dzCup = CupType.Select(c => BSuctionCup.Get(c))
                        .NonNull().MaxOrDefault(a => a.Height);
                    if (_dzCup == 0)
                        _dzCup = 25;
                }
                return _dzCup;
            }
        }
    }
}
