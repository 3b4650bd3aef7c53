/*
 * Base type for 2D drawing entities that holds their colour, layer, owning drawing, flag bits, UID
 * and one property-change handler. Assigning Color or Layer through BA.Set calls Redraw, which
 * fires EProp.ReDraw to whatever was registered with PWatch. IsSelected is kept as a bit in mFlags
 * and fires its event only when that bit actually flips. Derived types supply the bound, distance,
 * outer points and transform that the geometry queries here build on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Flux.Hex;

namespace Flux
{
    public abstract class Entity2 : INotifyPropChanged
    {
        [AuDefault("Nil")] private Color32 mColor;
        private Drawing2 mDwg;
        protected E2Flags mFlags;
        private Layer2 mLayer;
        private int mUID;
        private PropChangedHandler mPCHandler;

        public abstract Bound2 Bound { get; }

        public abstract double DistTo(Point2 pt);

        public Color32 Color
        {
            get { return mColor; }
            set { BA.Set(ref mColor, value, Redraw); }
        }

        public Drawing2 Dwg => mDwg;

        public E2Flags Flags
        {
            get { return mFlags; }
            set { mFlags = value; }
        }

        public Layer2 Layer
        {
            get { return mLayer; }
            set
            {
                BA.Set(ref mLayer, value, Redraw);
            }
        }

        public bool IsSelected
        {
            get { return Get(E2Flags.Selected); }
            // Set returns true only when the bit changes, so assigning the current selection state
            // again fires no event.
            set { if (Set(E2Flags.Selected, value)) PFire(EProp.IsSelected); }
        }

        public int UID
        {
            get
            {
                return mUID;
            }
            set
            {
                // Overwriting an already nonzero UID with another nonzero one is reported through
                // Debug.Suspicious, while setting from zero or clearing to zero passes silently;
                // the value is stored in every case.
                if (mUID != 0 && value != 0)
                    Debug.Suspicious(2);

                mUID = value;
            }
        }

        //=================================================================================================================

        public virtual void SetDwg(Drawing2 dwg)
        {
            // Reassigning the same drawing, including null over null, is a no-op.
            if (mDwg == dwg)
                return;

            // An entity cannot move straight from one drawing to another; it must first be
            // detached by passing null, otherwise this is raised as a coding error.
            if (mDwg != null  && dwg != null)
                Except.CodingError(29);

            mDwg = dwg;
        }

        public abstract System.Collections.Generic.IEnumerable<Point2> GetOuterPoints();

        public virtual bool Crossing(Bound2 rect)
        {
            // Default test is true only when the rectangle contains the whole bound; derived
            // classes may override it with a finer test.
            return rect.Contains(Bound);
        }

        public abstract void XForm(Matrix2 m);

        public void PWatch(PropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            // The caller's file path and line, filled in by the compiler attributes, are forwarded
            // with the handler to BA.PWatch.
            BA.PWatch(ref mPCHandler, handler, file, line);
        }

        public void PUnwatch(PropChangedHandler handler)
        {
            BA.PUnwatch(ref mPCHandler, handler);
        }

        public void PFire(EProp prop)
        {
            mPCHandler.Fire(this, prop);
        }

        public virtual void Redraw()
        {
            PFire(EProp.ReDraw);
        }

        //=================================================================================================================
        // Utility conveniences

        protected bool Get(E2Flags bit)
        {
            // True when any bit of the mask is set, so for a combined mask one matching flag is
            // enough.
            return (mFlags & bit) != E2Flags.None;
        }

        protected bool Set(E2Flags bit, bool value)
        {
            // Leaves mFlags untouched and reports false when the bit already holds the value. For
            // example, with Selected set, Set(Selected, false) clears it through the inverted mask
            // and returns true.
            if (value == Get(bit))
                return false; // no change

            if (value)
                mFlags |= bit;
            else
                mFlags &= ~bit;

            return true;
        }

        //=================================================================================================================

        [Used]
        Tuple<string, List<object>> LayerName
        {
            set
            {
                // this is here only to allow conversion of LayerName to Layer2
                Drawing2 dwg = (Drawing2)value.Item2.LastOrDefault(a => a is Drawing2);
                if (dwg != null)
                    Layer = dwg.Layers.First(a => a.Name == value.Item1); // and not use collection, since Layers might not exist at this point
            }
        }
    }
}
