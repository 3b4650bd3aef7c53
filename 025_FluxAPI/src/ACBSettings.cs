/*
 * Exposes a Flux.ACBSettings object, held in Q, through public members that read from it and
 * mostly pass straight through. Enum values are handed out as ints, and the few setters write
 * directly into the wrapped object. Wrap is the null-aware way to create one. Equality and hashing
 * both go by the wrapped object, so two wrappers of equal settings compare equal.
 */
using System;
using System.Windows.Controls;
using Flux;
using Reportable;
using RBD;

namespace Flux.API
{
    class ACBSettings
    {

        internal readonly Flux.ACBSettings Q;

        public string System
        {
            get
            {
                // Yields "None" when no settings object is wrapped; otherwise it gives the text of
                // the System value.
                return Q?.System.ToString() ?? "None";
            }
        }

        public int PrepSchedule
        {
            get { return (int)Q.PrepSchedule; }
        }

        public int PrepStrategy
        {
            get { return (int)Q.PrepStrategy; }
        }

        public int RmvStrategy
        {
            get { return (int)Q.RmvStrategy; }
        }

        public double TriggerAngle
        {
            get { return Q.TriggerAngle.R2D(); }
        }

        /// <summary>
        /// type is cast straight to ELCBPhase, so it must be a value of that enum.
        /// </summary>
        public float GetPosition(int type, bool front)
        {
            // When front is true both sides are read; otherwise only the rear one is.
            return Q.GetPosition((ELCBPhase)type, front?ELCBWhich.Both : ELCBWhich.Rear);
        }


        protected internal ACBSettings(Flux.ACBSettings q)
        {
            this.Q = q;
        }

        internal static ACBSettings Wrap(Flux.ACBSettings q)
        {
            return q==null ? null : new ACBSettings(q);
        }

        public override string ToString()
        {
            return Q.ToString();
        }

        public override int GetHashCode()
        {
            return Q.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // A null argument, or one that is not an ACBSettings, gives false.
            ACBSettings P=obj as ACBSettings;
            return P!=null && P.Q.Equals(Q);
        }


        /// <summary>
        /// Writes go straight to the wrapped object, so every wrapper sharing it sees the change.
        /// </summary>
        public bool ACBSpeed
        {
            get { return Q.ACBSpeed; }
            set { Q.ACBSpeed=value; }
        }

        public bool IsFrontOn
        {
            get { return Q.IsFrontOn; }
        }

        public bool IsLastACBLaserBend
        {
            get { return Q.IsLastACBLaserBend; }
        }

        public bool IsRearOn
        {
            get { return Q.IsRearOn; }
        }

        public int Measurements
        {
            get { return Q.Measurements; }
            set { Q.Measurements=value; }
        }

        public int RefBend
        {
            get { return Q.RefBend; }
            set { Q.RefBend=value; }
        }

        public float SpringbackD
        {
            get { return Q.SpringbackD; }
            set { Q.SpringbackD=value; }
        }
    }
}
