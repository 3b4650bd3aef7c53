/*
 * Holds the trim-CAM settings, two integer plate counts and several lengths, as properties over a
 * shared settings site. Unlike the bend settings classes, it is sealed and uses GetN for its
 * integer values. Every accessor passes straight through to one SH key. The setters do not check
 * the declared ranges.
 */
#region Using directives

using System;


#endregion

namespace Flux
{
    public sealed class TrimCAMSettings : Sheaf
    {
        public TrimCAMSettings(ISheafSite site) : base(site) { }

        // ----------------

        [Range(3, 10, 1)]
        public int PlatesAlongX
        {
            // Integer values are read through GetN and written as Set<int>. A value outside the
            // declared range of 3–10 is stored unchanged.
            get { return GetN(SH.PlatesAlongX); }
            set { Set<int>(SH.PlatesAlongX, value); }
        }

        [Range(3, 10, 1)]
        public int PlatesAlongY
        {
            get { return GetN(SH.PlatesAlongY); }
            set { Set<int>(SH.PlatesAlongY, value); }
        }

        [Range(50, 250, 10)]
        [Length]
        public float MountOffset
        {
            get { return GetF(SH.MountOffset); }
            set { Set<float>(SH.MountOffset, value); }
        }

        /// <summary>
        /// RibThickness (1–5) and BaseThickness (2–10) are declared with the same fine 0.05
        /// argument. Nothing here requires one thickness to exceed the other.
        /// </summary>
        [Range(1, 5, 0.05)]
        [Length]
        public float RibThickness
        {
            get { return GetF(SH.RibThickness); }
            set { Set<float>(SH.RibThickness, value); }
        }

        [Range(2, 10, 0.05)]
        [Length]
        public float BaseThickness
        {
            get { return GetF(SH.BaseThickness); }
            set { Set<float>(SH.BaseThickness, value); }
        }

        [Range(5, 25, 5)]
        [Length]
        public float RibGridPadding
        {
            get { return GetF(SH.RibGridPadding); }
            set { Set<float>(SH.RibGridPadding, value); }
        }

        /// <summary>
        /// This has the same declared range as MountOffset but is stored under its own key, with no
        /// link between the two values.
        /// </summary>
        [Range(50, 250, 10)]
        [Length]
        public float BasePlateMargin
        {
            get { return GetF(SH.BasePlateMargin); }
            set { Set<float>(SH.BasePlateMargin, value); }
        }
    }
}
