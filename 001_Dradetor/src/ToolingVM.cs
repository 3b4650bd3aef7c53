/*
 * Represents the tooling of one part on one machine, found on first use among the part's toolings
 * by machine ID. Status, error text and the user-edited flag may load the part first. Equality and
 * hashing go by the tooling's ID, so two view models that both lack a tooling have ID 0 and
 * compare equal.
 */
using System;
using System.Linq;

namespace Dradetor
{
    public partial class ToolingVM : ItemVM, IEquatable<ToolingVM>, ITechItem
    {
        //======================================================================
        public readonly PartVM Part;
        public readonly Machine Machine;
        //======================================================================
        Tooling mItem;
        ulong mPartRV;

        //======================================================================

        public override string Title => $"{Part.Item.Name} ({XLator.XL(Machine)})";
        public override Id ID => Item?.ID ?? 0;

        public Tooling Item
        {
            get
            {
                if (mPartRV != Part.Item.RV)
                    mItem = null;
                return mItem ?? (mItem = Part.Item?.Toolings?.FirstOrDefault(x => x.MachineID == Machine.ID));
            }
        }

        //======================================================================

        public override Bag Obj => Item;

        public bool Open(bool iReadOnly = false) => PartUtils.Open(Part.Item, Machine);

        public St Status
        {
            get
            {
                // Loads the part silently if needed. With no tooling for this machine the status
                // is 0.
                St GetStatus()
                {
                    if (!Part.IsLoaded)
                        Part.Refresh(true);
                    return Item?.Status ?? 0;
                }

                // Reads the status from the tooling for machines that are not NC, for status bits
                // above 31, or once the part is loaded. Otherwise PartUtils works it out from the
                // unloaded part for this NC machine.
                if (Machine is not NCMachine m || m.StatusBit > 31 || Part.IsLoaded)
                    return GetStatus();

                return PartUtils.GetToolingStatus(Part.Item, m);
            }
        }

        public string ErrorCode
        {
            get
            {
                var tooling = Item;
                // With no tooling the error reads as PartModified. IncorrectProgram is formatted
                // with the tooling's author name and modification time.
                var e = tooling?.ErrorCode ?? E.PartModified;
                return e == E.IncorrectProgram ? XLator.FmtXL(XLator.XLTip(e), tooling.AuthorName, tooling.TSModified.TSToDT().XL()) : XLator.XL(e);
            }
        }

        public bool UserEdited
        {
            get
            {
                //     To avoid reading all the tooling to see which ones were user edited
                //     just check the part, user edited will be read on part read home
                if (!Part.Item.UserEdited)
                    return false;
                if (!Part.IsLoaded)
                    Part.Refresh(true);
                return Item?.UserEdited == true;
            }
        }

        Document ITechItem.Item => Part.Item;

        /// <summary>
        /// Setting Machine through the interface throws NotSupportedException, because the machine
        /// is fixed at construction.
        /// </summary>
        Machine ITechItem.Machine { get => Machine; set => throw new NotSupportedException(); }

        public string Label => $"*{Part.Item.Name}*" + (Machine != null ? $"`-{Machine.Name}`" : "");

        //======================================================================

        public override IProperty GetProp(string property)
        {
            return GetProp(Item, property) ?? GetProp(Part, property);
        }

        public override void Refresh(bool silent)
        {
            if (!IsLoaded)
            {
                // When not loaded, the part is refreshed only if this tooling has a nonzero
                // status, or the part's state is past PartOK and it has no toolings. A loaded
                // tooling is re-read on its own.
                if (Status > 0 || (Part.Item.StateID > S.PartOK && Part.Item.Toolings.IsBlank()))
                    Part.Refresh(silent);
            }
            else DB.Read(Item);

            if (!silent)
                Changed(nameof(Item));
        }

        public bool Equals(ToolingVM other)
        {
            if (other == null) return false;
            return this.ID == other.ID;
        }

        public override bool Equals(object obj) => this.Equals(obj as ToolingVM);

        public override int GetHashCode() => this.ID.GetHashCode();
    }
}
