/*
 * Reads an INI cell configuration and applies it to a BCellTech cell. The constructor opens the
 * file and calls ReadConfig only when a "MetaData" section exists. ReadConfig checks that the file
 * matches the machine, then reads the version, the axis limits, the track, the rail and the floor
 * height. It calls LoadDevices last, because device placement uses mFloorZ and mIniVersion. Every
 * GetS and GetD reads from whichever section was assigned to mIni.Section last, so each read must
 * follow the matching section switch.
 */
using System;
using System.IO;
using System.Linq;

namespace Flux
{
    public class CellCfgReader : IDisposable
    {        
        readonly BCellTech         mCell;
        readonly IniFile            mIni;                   //config file

        static readonly Version    mIniMaxVersion = new Version("1.0");

        Version                     mIniVersion;

        public CellCfgReader(string file, BCellTech tech)
        {
            mCell = tech;
            // The second argument is the same section name that the check below requires.
            mIni = new IniFile(file, "MetaData");
            if (mIni.Sections.Contains("MetaData"))
            {
                ReadConfig();
                return;
            }
            // Reached only when the MetaData section is absent; the IniFile is not disposed here.
            throw new InvalidDataException("UnknownFormat");
        }

        /// <summary>
        /// Indexed by axis slot: ReadConfig fills slots 1–4, 6 and 7, and slots 0 and 5 stay null.
        /// </summary>
        readonly DRange[] mLimit = new DRange[8];
        public DRange           Track => mTrack;
        public double           RailY => mRailY;
        public double           FloorZ => mFloorZ;
        public double           AxisAPosZ => mAxisAPosZ;
        public DRange[]         Limit => mLimit;
        public Version          IniVersion => mIniVersion;
        public static Version   IniMaxVersion => mIniMaxVersion; 

        DRange  mTrack;
        double  mRailY;
        double  mFloorZ;
        double  mAxisAPosZ;

        public void Dispose() => mIni?.Dispose();

        void ReadConfig()
        {
            // Runs before the version is read, so a file for another machine is rejected whatever
            // its version.
            if (!IsConfigValid()) throw new InvalidDataException();
            mIni.Section = "MetaData";
            mIniVersion = new Version(mIni.GetS("FileVersion"));
            // Versions above IniMaxVersion (1.0) are refused; 0.x and 1.0 files pass.
            if (mIniVersion > IniMaxVersion) throw new BadCaseException(mIniVersion);

            // Reads minPos/maxPos from the current section, so the caller must set mIni.Section
            // first.
            void GetMinMax(int i)
            {
                mLimit[i] = new DRange(mIni.GetD("minPos"), mIni.GetD("maxPos"));
            }
            mIni.Section = "BendMaster.Kinematics.ValdanoRobot.Z";
            GetMinMax(1);
            mIni.Section = "BendMaster.Kinematics.ValdanoRobot.A";
            GetMinMax(2);
            mIni.Section = "BendMaster.Kinematics.ValdanoRobot.B";
            GetMinMax(3);
            mIni.Section = "BendMaster.Kinematics.ValdanoRobot.C";
            GetMinMax(4);
            mIni.Section = "BendMaster.Kinematics.ValdanoRobot.Z3";
            GetMinMax(6);
            mIni.Section = "BendMaster.Kinematics.ValdanoRobot.Z4";
            GetMinMax(7);
            mIni.Section = "BendMaster.Kinematics.ValdanoRobot";
            mAxisAPosZ = mIni.GetD("baseY");

            mIni.Section = "BendMaster.Railway";
            // The track runs from PositionZ to PositionZ + LengthZ; for example PositionZ 1000 and
            // LengthZ 4000 give 1000..5000.
            mTrack = new DRange(mIni.GetD("PositionZ"), mIni.GetD("PositionZ") + mIni.GetD("LengthZ"));
            mIni.Section = "Devices.PressBrake";
            mRailY = mIni.GetD("PositionX") * -1;
            // Example: PositionR 500 gives a floor Z of -600. Later code adds 100 back, which
            // gives -500.
            mFloorZ = (-mIni.GetD("PositionR") - 100d).Round(2);

            LoadDevices();
        }

        bool IsConfigValid()
        {
            // Checks three things: BendMaster Type must equal the machine's ECell name, the press
            // brake Type must equal the machine's "MachineType" extra, and the BackgaugeAxes text
            // must occur within the BGSystem name.
            var m = mCell.Tech.BMachine;

            mIni.Section = "BendMaster";
            string s1 = mIni.GetS("Type");
            mIni.Section = "Devices.PressBrake";
            string s2 = mIni.GetS("Type");
            string axis = mIni.GetS("BackgaugeAxes");

            m.Extra.TryGetValue("MachineType", out string s);
            return s1 == m.ECell.ToString() && s == s2 && m.BGSystem.ToString().Contains(axis);
        }

        void LoadDevices()
        {
            //remove any items loaded from mctech file
            mCell.RemoveComponents(BCellItem.GripperStationIDs);
            // These ID groups are removed so that devices from the INI replace them instead of
            // being added twice.
            mCell.RemoveComponents(BCellItem.DispencerIDs);
            mCell.RemoveComponents(BCellItem.PalletConveyorIDs);
            mCell.RemoveComponents(BCellItem.OldPalletConveyorIDs);
            mCell.RemoveComponents(BCellItem.ConveyorIDs);
            mCell.RemoveComponents(BCellItem.StopaIDs);

            // Each remaining component is lifted to the INI floor: mFloorZ + 100 equals
            // -PositionR, plus the component's own FloorZ.
            foreach (var c in mCell.Components) c.Xfm.DZ = mFloorZ + 100 + c.FloorZ;

            foreach (var n in mIni.Sections.FindAll(s => s.StartsWith("Devices.")))
            {
                // "Devices.Conveyors.Belt1" gives "Conveyors"; the section name selects the device
                // kind below.
                string name = n.Split(".")[1];
                mIni.Section = n;
                int ang = mIni.GetD("Angle").RoundN();
                double r = mIni.GetD("PositionR");
                double x = mIni.GetD("PositionX");
                double z = mIni.GetD("PositionZ");
                double h = mIni.GetD("Height");
                double l = mIni.GetD("Length");
                double hp = mIni.GetD("HomePosition");
                double s = mIni.GetD("Stations");

                // A device whose R, X and Z are all zero is treated as having no position: a
                // warning is logged and the device is skipped.
                if (r == 0 && x == 0 && z == 0) { FX.Out(EOut.Warning, S.BMachine.Issues.DefPosZero, n); continue; }

                BCComponent p = null;
                BCellItem item = null;
                int headingOffset = 0;
                Point2f osPos = new Point2f(0, 0);
                switch (name)
                {
                    case "Conveyors":
                        // Conveyor sections need a third dot-separated part; "Devices.Conveyors"
                        // alone makes index 2 throw.
                        var nn = n.Split(".")[2];

                        if (nn.StartsWith(mildef.ConveyorBeltName)) item = GetItemByIdRange(BCellItem.ConveyorIDs, l, n);
                        if (nn.StartsWith(mildef.ConveyorPalletName)) item = GetItemByIdRange(BCellItem.PalletConveyorIDs, l, n);

                        // Only files of version 1.x and above turn conveyors by 180° and shift
                        // them by the pallet's measuring point.
                        if (mIniVersion.Major > 0)
                        {
                            headingOffset = 180;
                            if (item is BPallet tt) osPos = tt.MeasuringPoint;

                            if (item is BPalletConveyor t) osPos = t.MeasuringPoint;
                        }
                        break;
                    case "GripperStorages":
                        item =  BCellItem.GetImp(mCell.Tech.BMachine.ECell == Sheaf.EBendCell.BM150 ? 8001 : 8002);
                        break;
                    case "SheetProvider":
                        // The Stations count selects the item: 1 gives 2501 and 2 gives 2502. With
                        // 4, HomePosition 0 gives 2503 and HomePosition 1 gives 2504 (set by the
                        // line after the switch); any other value gives null.
                        switch (s)
                        {
                            case 1:
                                    item = BCellItem.GetImp(2501);
                                    break;
                            case 2:
                                    item = BCellItem.GetImp(2502);
                                    break; 
                            case 4:
                                    item = hp == 0? BCellItem.GetImp(2503) : null;
                                break;
                            default: item = null; break;
                        }
                        if (s == 4 && hp == 1) item = BCellItem.GetImp(2504);
                        
                        break;
                    case "STOPA_Cart":
                        item = BCellItem.GetImp(2009);
                        break;

                    default:
                        break;
                }
                
                
                // AutoPlace may return null, and then the device is not added.
                if (item != null) p = BCComponent.AutoPlace(mCell, item);
                if (p != null)
                {
                    float height = 0;
                    if (item is BPallet t1) height = t1.FloorHeight == 240F ? 100 : t1.FloorHeight;//if height is 240 this means 0, sheet select is attached to conveyor floor
                    if (item is BDispenser d) height = d.FloorHeight;
                    // Turns the INI height into an offset above the item's own floor height; for
                    // example Height 900 on a pallet with 240 gives 900 - 100 = 800. Height 0
                    // means no offset.
                    if (h == 0) height = 0; else height = (float)h - height;

                    // The offset is rotated by the device angle before it is added, so it follows
                    // the device heading.
                    osPos = osPos.WithRot(ang);
                    p.NHeading = ang + headingOffset;
                    // INI Z and X supply the first two coordinates, and R the third.
                    p.Corner = Geo.P3(z + osPos.Y,x + osPos.X, r);
                    p.CS = p.CS.WithZ(mFloorZ + 100 + height);
                    mCell.Components.Add(p);
                }
            }
        }

        BCellItem GetItemByIdRange(int[] ids, double length, string device)
        {
            // Takes the first item whose ID is in the given group and whose name contains the
            // length as formatted by ToS.
            var ls = BCellItem.AllItems.Where(bc => ids.Contains(bc.Id) && bc.Name.Contains(length.ToS())).ToList();
            if (ls.Count > 0) return ls[0];

            BCellItem CalcDefaultConv()
            {
                BCellItem DefaultConveyor(int id) => ids.Contains(id) ? BCellItem.GetImp(id) : null;
                // No name match, so a default is chosen by machine type: for each type the first
                // ID is tried, then the second, and only IDs within the group count. Any other
                // type gives null.
                var ret = mIni["BendMaster"].GetS("Type") switch
                    {
                            "BM60" =>  DefaultConveyor(4007) ?? DefaultConveyor(2012),
                            "BM150" => DefaultConveyor(4009) ?? DefaultConveyor(2014),
                            _ => null
                    };
                return ret;
            }

            var conveyorBelt = CalcDefaultConv();
            // Logs a warning naming the substitute, or an error when there is none; null is then
            // returned, and the caller places nothing.
            if (conveyorBelt != null) FX.Out(EOut.Warning, 8544, device, length, conveyorBelt.Name);
            else FX.Out(EOut.Error, 8545, device);
            return conveyorBelt;
        }
    }
}
