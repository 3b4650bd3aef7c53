/*
 * Base view model for a bend cell. Its child list is built lazily on the first GetChildVM: the
 * simulation mechanism, then the filtered cell components, then groups of pickup parts, deposit
 * parts and separator sheets. While shown, it listens to the component list, the deposit list and
 * tech property changes. A deposit list change empties the children so the next GetChildVM
 * rebuilds them. Component inserts and removes patch the list in place, and property changes
 * refill the affected group. Subclasses supply Update.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Flux
{
    public abstract class BCellVM : VModel
    {
        /// <summary>
        /// Children are appended in the order they are created and looked up by index in
        /// GetChildVM.
        /// </summary>
        private readonly List<VModel> mChildren = new List<VModel>();
        private GroupVModel mPickupVMs, mDepositVMs, mSepSheetsVM;

        protected readonly BCellTech mCell;
        protected readonly BendTech mTech;
        protected readonly BCComponent mGripBC;

        protected BCellVM(BCellTech cell) : base(cell)
        {
            mTech = (mCell = cell).Tech;
            // Single throws unless exactly one component holds a BGripper.
            mGripBC = cell.Components.Single(a => a.Item is BGripper);
        }

        public abstract void Update(ref Matrix3 partXfm);

        private void AddPickupVMs()
        {
            // Each group is created and appended once; later calls only refill it.
            if (mPickupVMs == null)
                mChildren.Add(mPickupVMs = new GroupVModel("PickupParts"));

            // IsCell7000 cells keep the pickup group empty.
            if (mCell.IsCell7000)
                return;

            mPickupVMs.FlushChildren();

            var pickup = mCell.Pickup;
            var thick = mTech.Thickness;

            var mesh = new CMeshVM(mTech.Model.FlatMesh)
            {
                Proxy = pickup,
                Color = Color32.White
            };

            // Three stacked copies sharing one mesh, offset along Z by 0, 1 and 2 thicknesses and
            // transformed by the shelf transform. With thickness 2, the offsets are 0, 2 and 4.
            for (int n = 0; n < 3; n++)
            {
                var vm = new PartForPickupVM(pickup, mesh, Vector3.ZAxis * (thick * n) * pickup.Shelf.Xfm);
                mPickupVMs.AddChild(vm);
            }
        }

        private void AddDepositVMs()
        {
            if (mDepositVMs == null)
                mChildren.Add(mDepositVMs = new GroupVModel("DepositParts"));

            mDepositVMs.FlushChildren();

            if (mCell.Deposits.Count == 0)
                return;

            var ndeposit = 0;

            // One mesh VM per deposit is shared by all its parts. Deposits with NDeposit above 0
            // are drawn rose.
            var meshes = mCell.Deposits.Select(a => new CMeshVM(mTech.Model.FoldedMesh)
            {
                Proxy = a,
                Color = (a.NDeposit > 0) ? Color32.Rose : Color32.White
            }).ToList();

            var collision = mCell.CellDepositCrash;

            // ndeposit advances only for placed parts and indexes the collision list. Plan entries
            // whose deposit is missing are skipped without advancing it.
            foreach (var item in mCell.DPlan.Enum())
            {
                var deposit = mCell.Deposits.SafeGet(item.NDeposit);
                if (deposit == null)
                    continue;

                var vm = new PartAtDepositVM(deposit, meshes[item.NDeposit], item.Shift, collision[ndeposit++]);
                mDepositVMs.AddChild(vm);
            }

            if (mSepSheetsVM == null)
                mChildren.Add(mSepSheetsVM = new GroupVModel("SeparatorSheets"));

            AddSepSheetVMs();

            // Applies the visible stack size to the freshly built deposit parts.
            OnTechPropChanged(null, EProp.MaxStackSizeChanged);
        }

        private void AddSepSheetVMs()
        {
            if (mSepSheetsVM == null)
                return;

            mSepSheetsVM.FlushChildren();
            // Sheets are shown only if some component has a separator sheet, and they use the last
            // deposit's separator info.
            var has = mCell.Components.FirstOrDefault(a => a.HasSeparatorSheet) != null;

            if (!has)
                return;

            var deposit = mCell.Deposits.Final();
            void Add(BSeparatorInfo.EKind kind, int index) => mSepSheetsVM.AddChild(new SepSheetVM(deposit.SeparatorInfo, kind, index));

            if (deposit.SeparatorInfo?.Used == true)
            {
                for (int n = 0; n < 3; n++)
                {
                    Add(BSeparatorInfo.EKind.Static, n);
                }

                var plan = mCell.DPlan;
                // ByPart gives one sheet fewer than that deposit's part count; otherwise one fewer
                // than the layer count. With Qty.Z of 4, that is 3 deposit sheets, plus 3 static
                // sheets and 1 active sheet.
                int sheetCount = (deposit.SeparatorInfo.Mode == BSeparatorInfo.EMode.ByPart) ? plan.CParts(deposit.NDeposit) - 1 : plan.Qty.Z - 1;

                for (int n = 0; n < sheetCount; n++)
                {
                    Add(BSeparatorInfo.EKind.Deposit, n);
                }

                Add(BSeparatorInfo.EKind.Active, 0);
            }
        }

        public override VModel GetChildVM(int n)
        {
            // An empty list means first access or a clear from OnStagesChanged. The group fields
            // are nulled so the Add methods recreate them.
            if (mChildren.Count == 0)
            {
                mPickupVMs = null;
                mDepositVMs = null;
                mSepSheetsVM = null;

                mChildren.Add(MechanismVM.Make(mCell.SimMech));

                bool comps = mCell.Tech.Settings.View.ShowBCellComponents;
                bool pallets = mCell.Tech.Settings.View.ShowBPallets;

                mChildren.AddRange(mCell.Components
                    .Where(comp =>
                    {
                        var item = comp.Item;
                        // Regrip stations and grippers always show. Pickup and deposit components
                        // follow ShowBPallets, and all others follow ShowBCellComponents.
                        if (item is BRegripStn || item is BGripper) return true;

                        if (comp.ForDeposit || comp.ForPickup)
                            return pallets;

                        return comps;
                    })
                    .Select(CellComponentVM.Make));

                AddPickupVMs();
                AddDepositVMs();
            }

            return mChildren.AtOrDefault(n);
        }

        protected override void OnShow()
        {
            mCell.Components.Changed += OnComponentsChanged;
            mCell.Deposits.Changed += OnStagesChanged;

            mTech.PWatch(OnTechPropChanged);
        }
        protected override void OnHide()
        {
            mCell.Components.Changed -= OnComponentsChanged;
            mCell.Deposits.Changed -= OnStagesChanged;

            mTech.PUnwatch(OnTechPropChanged);
        }

        private void OnStagesChanged(object sender, AListEventArgs e)
        {
            // Removes children from the end, notifying each. ChildAdded then lets viewers
            // re-query, and GetChildVM rebuilds from scratch.
            while (mChildren.Count > 0)
            {
                mChildren.Final().Removed(Id);
                mChildren.RemoveLast();
            }

            ChildAdded();
        }

        private void OnTechPropChanged(object sender, EProp prop)
        { 
            if (prop == EProp.GripperChanged)
            {
                // The old gripper VM is dropped and one for the current GripperBC is appended at
                // the end.
                var vm = mChildren.OfType<CellComponentVM>().FirstOrDefault(a => a.Comp.Item is BGripper);
                if (vm != null)
                {
                    vm.Removed(this);
                    mChildren.Remove(vm);
                }

                mChildren.Add(CellComponentVM.Make(mCell.GripperBC));

                ChildAdded();
            }

            if (prop == EProp.PickupChanged) AddPickupVMs();

            if (prop == EProp.DeposChanged) AddDepositVMs();

            if (prop == EProp.SepSheetInfosChanged) AddSepSheetVMs();

            if (prop == EProp.MaxStackSizeChanged || prop == EProp.DeposChanged)
            {
                // The first nstack deposit parts are shown and the rest hidden. For example,
                // nstack 2 of 5 hides the last three.
                var nstack = mCell.NVisibleStack;

                for (int n = 0; n < mDepositVMs.Children.Count; n++)
                {
                    ((PartAtDepositVM)mDepositVMs.Children[n]).Display(n < nstack);
                }
            }
        }

        private void OnComponentsChanged(object sender, AListEventArgs e)
        {
            var items = mCell.Components;

            switch(e.Action)
            {
                case AListAction.Inserted:
                    mChildren.Add(CellComponentVM.Make(items[e.Index]));
                    ChildAdded();
                    break;

                case AListAction.Removed:
                    // Finds the child whose component is the list item at the event index.
                    var n = mChildren.IndexOf(a => (a as CellComponentVM)?.Comp == items[e.Index]);
                    if (n != -1)
                    {
                        mChildren[n].Removed(Id);
                        mChildren.RemoveAt(n);
                    }
                    break;
            }

            // Every component list event, of any action, marks the pickup's components and the
            // cell's code dirty.
            mCell.Pickup?.Dirty(EBDirty.Components);
            mCell.CodeDirty();
        }
    }
}
