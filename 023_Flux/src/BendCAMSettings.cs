/*
 * Exposes the bend-CAM settings as typed properties over a shared settings site, and links to four
 * nested settings groups. Each property reads and writes one SH key through the base class's keyed
 * Get/Set accessors, so this object holds no values of its own. Any number of these wrappers, and
 * the nested groups returned by OpDefault, Outputs, View and Cell, see the same stored values
 * because each is built on this object's Site. Two members do more than pass values through.
 * Normalize enforces an ordering between the two ACB tolerances. The ACBSystems getter rewrites a
 * stored Disk entry and saves the result back.
 */
#region Using directives

using System;
using System.Linq;


#endregion

namespace Flux
{
    public class BendCAMSettings : Sheaf
    {
        public BendCAMSettings(ISheafSite site) : base(site) { }

        /// <summary>
        /// Must be called explicitly, because the tolerance setters store whatever they are given.
        /// It raises ACBErrorTolerance so it is never below ACBWarnTolerance. For example, warn 1.2
        /// and error 0.8 leave error at 1.2, while warn 0.7 and error 1.0 change nothing. The
        /// declared ranges overlap (0.3–1.3 and 0.5–1.5), so a pair from the UI can be out of order
        /// until this runs.
        /// </summary>
        public void Normalize()
        {
            ACBErrorTolerance = Math.Max(ACBErrorTolerance, ACBWarnTolerance);
        }

        // ----------------

        [Range(0, 10, 0.1)]
        [Length]
        [GroupNom(2)]
        public float BGAlwaysPullbackThickness
        {
            // The [Range] attribute above is not checked here, so the setter stores out-of-range
            // values unchanged.
            get { return GetF(SH.BGAlwaysPullbackThickness); }
            set { Set<float>(SH.BGAlwaysPullbackThickness, value); }
        }

        public EBGClampStrategy BGClampStrategy
        {
            get { return Get<EBGClampStrategy>(SH.BGClampStrategy); }
            set { Set<EBGClampStrategy>(SH.BGClampStrategy, value); }
        }

        [GroupNom(3)]
        [Ordered]
        public EACBSystem[] ACBSystems
        {
            get
            {
                // Reading this property can also write to the store. When BA.Migrating is false,
                // the first Disk entry is replaced and the new array is saved back.
                var systems = Get<EACBSystem[]>(SH.ACBSystems);
                if (!BA.Migrating)
                {
                    // migrate disk -> classic + wireless in-place
                    int index = systems.IndexOf(EACBSystem.Disk);
                    // Only the first Disk is handled on each read. Any later Disk is replaced on a
                    // later read, because the rewritten array has been stored.
                    if (index != -1)
                    {
                        var list = systems.ToList();
                        list.RemoveAt(index);
                        // The insertion order matters. Classic goes in first, then Wireless is
                        // inserted at the same index and pushes Classic one place right. For
                        // example, [A, Disk, B] becomes [A, Wireless, Classic, B].
                        list.Insert(index, EACBSystem.Classic);
                        list.Insert(index, EACBSystem.Wireless);
                        // The rewritten array is stored and also assigned to systems, so this call
                        // returns the migrated order and the next read finds no Disk.
                        Set<EACBSystem[]>(SH.ACBSystems, systems = list.ToArray());
                    }
                }
                return systems;
            }
            // The setter does not migrate, so a Disk written here stays stored until the getter
            // next runs with BA.Migrating false.
            set { Set<EACBSystem[]>(SH.ACBSystems, value); }
        }

        [Info(14000)]
        public bool UseACBSpeedAsDefault
        {
            get { return GetB(SH.UseACBSpeedAsDefault); }
            set { Set<bool>(SH.UseACBSpeedAsDefault, value); }
        }

        [Range(50, 4000, 50)]
        [Length]
        public float ACB2SensorLength
        {
            get { return GetF(SH.ACB2SensorLength); }
            set { Set<float>(SH.ACB2SensorLength, value); }
        }

        [Range(50, 4000, 50)]
        [Length]
        public float ACB3SensorLength
        {
            get { return GetF(SH.ACB3SensorLength); }
            set { Set<float>(SH.ACB3SensorLength, value); }
        }

        public float ACBLParkPosition
        {
            get { return GetF(SH.ACBLParkPosition); }
            set { Set<float>(SH.ACBLParkPosition, value); }
        }

        /// <summary>
        /// Keep this at or below ACBErrorTolerance. Only Normalize repairs the pair, and it does so
        /// by raising the error tolerance, not by lowering this one.
        /// </summary>
        [Range(0.3, 1.3, 0.1)]
        [Degree]
        public float ACBWarnTolerance
        {
            get { return GetF(SH.ACBWarnTolerance); }
            set { Set<float>(SH.ACBWarnTolerance, value); }
        }

        [Range(0.5, 1.5, 0.1)]
        [Degree]
        public float ACBErrorTolerance
        {
            get { return GetF(SH.ACBErrorTolerance); }
            set { Set<float>(SH.ACBErrorTolerance, value); }
        }

        [GroupNom(804)]
        [Wide]
        public EGAPStrategy BendGAP2D
        {
            get { return Get<EGAPStrategy>(SH.BendGAP2D); }
            set { Set<EGAPStrategy>(SH.BendGAP2D, value); }
        }

        public EGAPStrategy BendGAP3D
        {
            get { return Get<EGAPStrategy>(SH.BendGAP3D); }
            set { Set<EGAPStrategy>(SH.BendGAP3D, value); }
        }

        public EBendCalc BendCalc
        {
            get { return Get<EBendCalc>(SH.BendCalc); }
            set { Set<EBendCalc>(SH.BendCalc, value); }
        }

        public EBGVariant BG1Variant
        {
            get { return Get<EBGVariant>(SH.BG1Variant); }
            set { Set<EBGVariant>(SH.BG1Variant, value); }
        }

        public EBGVariant BG2Variant
        {
            get { return Get<EBGVariant>(SH.BG2Variant); }
            set { Set<EBGVariant>(SH.BG2Variant, value); }
        }

        // ----------------

        [GroupNom(4)]
        [Range(10, 60, 1)]
        [Degree]
        public float HemPrebendAngle
        {
            get { return GetF(SH.HemPrebendAngle); }
            set { Set<float>(SH.HemPrebendAngle, value); }
        }

        public EHemPosition HemPosition
        {
            get { return Get<EHemPosition>(SH.HemPosition); }
            set { Set<EHemPosition>(SH.HemPosition, value); }
        }

        public EBendSafety BGModeOverride
        {
            get { return Get<EBendSafety>(SH.BGModeOverride); }
            set { Set<EBendSafety>(SH.BGModeOverride, value); }
        }

        public EBTablePosition BTablePosition
        {
            get { return Get<EBTablePosition>(SH.BTablePosition); }
            set { Set<EBTablePosition>(SH.BTablePosition, value); }
        }

        [InvertUI]
        [Nom(4398)]
        public bool InfiniteBInventory
        {
            get { return GetB(SH.InfiniteBInventory); }
            set { Set<bool>(SH.InfiniteBInventory, value); }
        }

        public bool CheckBToolOverload
        {
            get { return GetB(SH.CheckBToolOverload); }
            set { Set<bool>(SH.CheckBToolOverload, value); }
        }

        public bool IgnoreBToolHints
        {
            get { return GetB(SH.IgnoreBToolHints); }
            set { Set<bool>(SH.IgnoreBToolHints, value); }
        }

        /// <summary>
        /// The expression body builds a new BendOpSettings on every access. It shares this object's
        /// Site, so edits made through any instance reach the same stored values.
        /// </summary>
        [Nom(35)]
        public BendOpSettings OpDefault => new BendOpSettings(Site);

        [Nom(36)]
        public BendOutputSettings Outputs => new BendOutputSettings(Site);

        [Nom(37)]
        public BendViewSettings View => new BendViewSettings(Site);

        /// <summary>
        /// A new BendCellSettings is returned on each read, backed by the same Site as this object.
        /// </summary>
        [Nom(4582)]
        public BendCellSettings Cell => new BendCellSettings(Site);

        // ----------------

        private bool PickupGEOSide { set { Cell.PickupGEOSide = value; } }
    }
}
