/*
 * Holds the sheet loading and measuring settings as properties over the shared settings site. Each
 * property reads and writes one SH key through the base accessors, with no validation or
 * cross-checks. The properties fall into four GroupNom groups: loading type and corner, measuring
 * mode and corner, sheet offsets, and allowed loading errors.
 */
#region Using directives

using System;


#endregion

namespace Flux
{
    public class SheetHandlingSettings : Sheaf
    {
        public SheetHandlingSettings(ISheafSite site) : base(site) { }

        // ----------------

        [GroupNom(6294)]
        [Wide]
        public ESheetLoad SheetLoadingType
        {
            get { return Get<ESheetLoad>(SH.SheetLoadingType); }
            set { Set<ESheetLoad>(SH.SheetLoadingType, value); }
        }

        /// <summary>
        /// LoadingCorner and MeasureCorner share the ECorner type but use separate keys, so setting
        /// one never changes the other.
        /// </summary>
        public ECorner LoadingCorner
        {
            get { return Get<ECorner>(SH.LoadingCorner); }
            set { Set<ECorner>(SH.LoadingCorner, value); }
        }

        // ----------------

        [GroupNom(6384)]
        [Wide]
        public ESheetMeasure MeasureSheetPos
        {
            get { return Get<ESheetMeasure>(SH.MeasureSheetPos); }
            set { Set<ESheetMeasure>(SH.MeasureSheetPos, value); }
        }

        [Wide]
        public ECorner MeasureCorner
        {
            get { return Get<ECorner>(SH.MeasureCorner); }
            set { Set<ECorner>(SH.MeasureCorner, value); }
        }

        /// <summary>
        /// The declared range 0–10_000 uses a digit separator and is the same as ten thousand. As
        /// in the other settings classes, the setters do not enforce it.
        /// </summary>
        [GroupNom(6375)]
        [Range(0, 10_000, 10)]
        [Length]
        public float SheetOffsetX
        {
            get { return GetF(SH.SheetOffsetX); }
            set { Set<float>(SH.SheetOffsetX, value); }
        }

        [Range(0, 10_000, 10)]
        [Length]
        public float SheetOffsetY
        {
            get { return GetF(SH.SheetOffsetY); }
            set { Set<float>(SH.SheetOffsetY, value); }
        }

        // ----------------

        [GroupNom(6189)]
        [Range(0, 100, 1)]
        [Length]
        [Info(9004)]
        public float ShtLoadErrorX
        {
            // The X and Y error limits are declared as lengths, while ShtLoadErrorAng below is
            // declared in degrees (0–45). Each is stored independently.
            get { return GetF(SH.ShtLoadErrorX); }
            set { Set<float>(SH.ShtLoadErrorX, value); }
        }

        [Range(0, 100, 1)]
        [Length]
        [Info(9005)]
        public float ShtLoadErrorY
        {
            get { return GetF(SH.ShtLoadErrorY); }
            set { Set<float>(SH.ShtLoadErrorY, value); }
        }

        [Range(0, 45, 1)]
        [Degree]
        [Info(9006)]
        public float ShtLoadErrorAng
        {
            get { return GetF(SH.ShtLoadErrorAng); }
            set { Set<float>(SH.ShtLoadErrorAng, value); }
        }
    }
}
