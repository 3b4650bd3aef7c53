/*
 * Holds the bend-view display settings, one stored value per machine or cell element, over the
 * shared settings site. BendCAMSettings.View returns a new instance of this class on each access.
 * Most elements are stored as an EShading value. A few use plain booleans, and every one of those
 * carries [Skip]. Each getter and setter passes straight through to one SH key, and no property
 * affects another.
 */
#region Using directives



#endregion

namespace Flux
{
    public class BendViewSettings : Sheaf
    {
        public BendViewSettings(ISheafSite site) : base(site) { }

        // ----------------

        [GroupNom(8)]
        public EShading ShowBMachineFrame
        {
            get { return Get<EShading>(SH.ShowBMachineFrame); }
            set { Set<EShading>(SH.ShowBMachineFrame, value); }
        }

        public EShading ShowBDieRail
        {
            get { return Get<EShading>(SH.ShowBDieRail); }
            set { Set<EShading>(SH.ShowBDieRail, value); }
        }

        public EShading ShowBRam
        {
            get { return Get<EShading>(SH.ShowBRam); }
            set { Set<EShading>(SH.ShowBRam, value); }
        }

        public EShading ShowBClamps
        {
            get { return Get<EShading>(SH.ShowBClamps); }
            set { Set<EShading>(SH.ShowBClamps, value); }
        }

        public EShading ShowBendGuard
        {
            get { return Get<EShading>(SH.ShowBendGuard); }
            set { Set<EShading>(SH.ShowBendGuard, value); }
        }

        public EShading ShowBendAid
        {
            get { return Get<EShading>(SH.ShowBendAid); }
            set { Set<EShading>(SH.ShowBendAid, value); }
        }

        public EShading ShowBGMechanism
        {
            get { return Get<EShading>(SH.ShowBGMechanism); }
            set { Set<EShading>(SH.ShowBGMechanism, value); }
        }

        /// <summary>
        /// Marked [NeverInvisible], as are ShowBPunch, ShowBWorkpiece, ShowBGripper and
        /// ShowBRegripStn. The setter itself still accepts any EShading value.
        /// </summary>
        [NeverInvisible]
        public EShading ShowBendBG
        {
            get { return Get<EShading>(SH.ShowBendBG); }
            set { Set<EShading>(SH.ShowBendBG, value); }
        }

        [NeverInvisible]
        public EShading ShowBPunch
        {
            get { return Get<EShading>(SH.ShowBPunch); }
            set { Set<EShading>(SH.ShowBPunch, value); }
        }

        /// <summary>
        /// ShowBDie is a bool, not an EShading, so its getter and setter use the bool accessors.
        /// Code that loops over the shading properties must allow for this type difference.
        /// </summary>
        [Skip]
        public bool ShowBDie
        {
            get { return GetB(SH.ShowBDie); }
            set { Set<bool>(SH.ShowBDie, value); }
        }

        [NeverInvisible]
        public EShading ShowBWorkpiece
        {
            get { return Get<EShading>(SH.ShowBWorkpiece); }
            set { Set<EShading>(SH.ShowBWorkpiece, value); }
        }

        /// <summary>
        /// Stored under its own key. It is not derived from ACBSystems or any other ACB setting in
        /// BendCAMSettings.
        /// </summary>
        public EShading ShowBACBLaser
        {
            get { return Get<EShading>(SH.ShowBACBLaser); }
            set { Set<EShading>(SH.ShowBACBLaser, value); }
        }

        [Skip]
        public bool ShowBFloor
        {
            get { return GetB(SH.ShowBFloor); }
            set { Set<bool>(SH.ShowBFloor, value); }
        }

        [Skip]
        public bool ShowLoadMaster
        {
            get { return GetB(SH.ShowLoadMaster); }
            set { Set<bool>(SH.ShowLoadMaster, value); }
        }

        [Skip]
        public bool ShowBConveyor
        {
            get { return GetB(SH.ShowBConveyor); }
            set { Set<bool>(SH.ShowBConveyor, value); }
        }

        /// <summary>
        /// This starts a second GroupNom group for the robot-cell elements. The values are stored
        /// like all the others, each under its own key.
        /// </summary>
        [GroupNom(4394)]
        public EShading ShowBRobotRail
        {
            get { return Get<EShading>(SH.ShowBRobotRail); }
            set { Set<EShading>(SH.ShowBRobotRail, value); }
        }

        public EShading ShowBRobot
        {
            get { return Get<EShading>(SH.ShowBRobot); }
            set { Set<EShading>(SH.ShowBRobot, value); }
        }

        [NeverInvisible]
        public EShading ShowBGripper
        {
            get { return Get<EShading>(SH.ShowBGripper); }
            set { Set<EShading>(SH.ShowBGripper, value); }
        }

        [NeverInvisible]
        public EShading ShowBRegripStn
        {
            get { return Get<EShading>(SH.ShowBRegripStn); }
            set { Set<EShading>(SH.ShowBRegripStn, value); }
        }

        /// <summary>
        /// This bool is stored separately from the individual ShowBRobotRail, ShowBRobot,
        /// ShowBGripper and ShowBRegripStn values. Changing it does not update them.
        /// </summary>
        [Skip]
        public bool ShowBCellComponents
        {
            get { return GetB(SH.ShowBCellComponents); }
            set { Set<bool>(SH.ShowBCellComponents, value); }
        }

        [Skip]
        public bool ShowBPallets
        {
            get { return GetB(SH.ShowBPallets); }
            set { Set<bool>(SH.ShowBPallets, value); }
        }

        /// <summary>
        /// This is the last of the [Skip] booleans, and like the others it maps directly to a
        /// single key.
        /// </summary>
        [Skip]
        public bool ShowBOverbending
        {
            get { return GetB(SH.ShowBOverbending); }
            set { Set<bool>(SH.ShowBOverbending, value); }
        }
    }
}
