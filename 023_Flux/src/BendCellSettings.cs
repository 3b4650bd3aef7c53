/*
 * Holds bend-cell settings such as gripper, regrip, track and robot placement values as properties
 * over the shared settings site. Each property maps one-to-one to an SH key through the base
 * Get/Set accessors and does no checking or conversion. BendCAMSettings.Cell returns a new
 * instance of this class on each access over the same site, so all instances see one store.
 */
#region Using directives



#endregion

namespace Flux
{
    public class BendCellSettings : Sheaf
    {
        public BendCellSettings(ISheafSite site) : base(site) { }

        // ----------------

        [GroupNom(1071)]
        public bool PickupGEOSide
        {
            // This is the key that BendCAMSettings' private PickupGEOSide setter also writes, so a
            // value assigned there is read back here.
            get { return GetB(SH.PickupGEOSide); }
            set { Set<bool>(SH.PickupGEOSide, value); }
        }

        public bool UseJawBigger
        {
            get { return GetB(SH.UseJawBigger); }
            set { Set<bool>(SH.UseJawBigger, value); }
        }

        public bool VacuumSubgrip
        {
            get { return GetB(SH.VacuumSubgrip); }
            set { Set<bool>(SH.VacuumSubgrip, value); }
        }

        [Skip]
        public EBendCell EBCell
        {
            get { return Get<EBendCell>(SH.EBCell); }
            set { Set<EBendCell>(SH.EBCell, value); }
        }

        [Skip]
        public EFanucType FanucSubType
        {
            get { return Get<EFanucType>(SH.FanucSubType); }
            set { Set<EFanucType>(SH.FanucSubType, value); }
        }

        /// <summary>
        /// TrackMinX and TrackMaxX are stored independently. Nothing here keeps the minimum below
        /// the maximum, so callers must not assume the pair is ordered.
        /// </summary>
        [Skip]
        public float TrackMinX
        {
            get { return GetF(SH.TrackMinX); }
            set { Set<float>(SH.TrackMinX, value); }
        }

        [Skip]
        public float TrackMaxX
        {
            get { return GetF(SH.TrackMaxX); }
            set { Set<float>(SH.TrackMaxX, value); }
        }

        /// <summary>
        /// Read and written as a whole DRange value under one key, separate from the
        /// TrackMinX/TrackMaxX floats.
        /// </summary>
        [Skip]
        public DRange TrackDisplaySpan
        {
            get { return Get<DRange>(SH.TrackDisplaySpan); }
            set { Set<DRange>(SH.TrackDisplaySpan, value); }
        }

        [Skip]
        public float RobotPosY
        {
            get { return GetF(SH.RobotPosY); }
            set { Set<float>(SH.RobotPosY, value); }
        }

        [Skip]
        public float RobotPosZ
        {
            get { return GetF(SH.RobotPosZ); }
            set { Set<float>(SH.RobotPosZ, value); }
        }

        [Skip]
        public float AxisAPosZ
        {
            get { return GetF(SH.AxisAPosZ); }
            set { Set<float>(SH.AxisAPosZ, value); }
        }

        [Skip]
        public float YRegripStn
        {
            get { return GetF(SH.YRegripStn); }
            set { Set<float>(SH.YRegripStn, value); }
        }

        [Skip]
        public ERegripSwivelSide RegripSwivelSide
        {
            get { return Get<ERegripSwivelSide>(SH.RegripSwivelSide); }
            set { Set<ERegripSwivelSide>(SH.RegripSwivelSide, value); }
        }

        [Skip]
        public string GripperToolConnection
        {
            // Returned exactly as stored through GetS, with no trimming or defaulting in this
            // class.
            get { return GetS(SH.GripperToolConnection); }
            set { Set<string>(SH.GripperToolConnection, value); }
        }

        /// <summary>
        /// No [Range] attribute is declared here, unlike most numeric settings in the neighbouring
        /// classes, so this property puts no bounds on the value.
        /// </summary>
        [Skip]
        public float GripPayloadSafetyFactor
        {
            get { return GetF(SH.GripPayloadSafetyFactor); }
            set { Set<float>(SH.GripPayloadSafetyFactor, value); }
        }
    }
}
