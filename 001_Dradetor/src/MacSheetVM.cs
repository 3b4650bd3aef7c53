/*
 * Presents one machine's settings for a sheet (a MacSheetInfo) together with the CutMachine it
 * names. The machine is looked up by ID at construction and again on every Refresh. The caller
 * must set Sheet before CanReset reaches past its first check.
 */
using System;
using System.Linq;

namespace Dradetor
{
    public class MacSheetVM : ItemVM
    {
        CutMachine mCutMac;

        public MacSheetVM(MacSheetInfo info)
        {
            Item = info;
            CutMac = CutMachine.Get(info.MachineID);
        }

        public CutMachine CutMac {
            get => mCutMac;
            private set => mCutMac = value;
        }

        public MacSheetInfo Item { get; private set; }
        public Sheet Sheet { get; set; }
        public bool IsNew { get; set; }
        /// <summary>
        /// True when there is no SHDict. Otherwise it is true only when the sheet has a MacInfo for
        /// this machine and the sheet's margin and clamp settings equal this entry's; a missing
        /// MacInfo gives false.
        /// </summary>
        public bool CanReset
        {
            get
            {
                if (Item.SHDict.IsNull())
                    return true;
                var scad = Sheet.MacInfos.FirstOrDefault(x => x.MachineID == Item.MachineID);
                if (scad.IsNull())
                    return false;
                if (Sheet.CAMSetting.SheetMargin.Equals(Item.CAMSetting.SheetMargin)
                    && Sheet.CAMSetting.SheetClamps == Item.CAMSetting.SheetClamps)
                    return true;
                return false;
            }
        }

        public override string Title => $"{CutMac}";

        public override Id ID => Sheet?.ID ?? 0;

        public override Bag Obj => Sheet;

        public override void Refresh(bool silent)
        {
            CutMac = CutMachine.Get(Item.MachineID);
        }
    }
}
