/*
 * View model for one cell component, showing its mechanism as its only child. Make chooses the
 * setup by item type. Some types get named sub-mechanisms whose joint values follow the
 * component's args in order. It signs up for transform, args and item changes. An item change
 * rebuilds the mechanism VM and re-resolves the named sub-mechanisms. Leaky-cup changes mark
 * "CUP:" mechanisms as colliding.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace Flux
{
    public class CellComponentVM : VModel
    {
        private readonly Mechanism[] mMechs;
        private readonly string[] mMechNames;
        private readonly CellComponent mComp;

        private Mechanism mMech;
        private VModel mMechVM;

        public static CellComponentVM Make(CellComponent comp)
        {
            // TBC7030 pallets are handled first, because the BPallet case below would also match
            // them.
            if (comp.Item is BPallet pallet && pallet.IsTBC7030)
                return new CellComponentVM(comp, BCellTech.ClrEquipment, "Pusher".Yield());

            // Cases are tried top to bottom, so an item matching several cases gets the first. An
            // unmatched item type throws BadCaseException.
            switch (comp.Item)
            {
                case BPallet _: return new CellComponentVM(comp);
                case BProfileGrip _: return new CellComponentVM(comp, BCellTech.ClrGripper, "Slide".Yield());
                case BGripperM gm: return new CellComponentVM(comp, BCellTech.ClrGripper, gm.MechNames);
                case BGripperS gs: return new CellComponentVM(comp, BCellTech.ClrGripper, gs.MechNames);
                case BCupGrip _: return new CellComponentVM(comp);
                case BRegripStn _: return new BRegripStnVM(comp);
                case BDispenser _: return new CellComponentVM(comp, BCellTech.ClrDispenser, BDispenser.MechNames);
                case BJawGrip _: return new CellComponentVM(comp, BCellTech.ClrDispenser, new[] { "Slide", "Neck", "Moving" });
                case BFurniture _: return new CellComponentVM(comp);
                case BLightBox _: return new CellComponentVM(comp);
                case BFlipConveyor _: return new CellComponentVM(comp, BCellTech.ClrEquipment, new[] { "Frame", "Table" });
                case BTiltConveyor _: return new CellComponentVM(comp, BCellTech.ClrEquipment, "Table".Yield());
                case BEquipment _: return new CellComponentVM(comp);
                case BFingerGrip _: return new CellComponentVM(comp, BCellTech.ClrDispenser, "Moving".Yield());
                default: throw new BadCaseException(comp.Item);
            }
        }

        protected CellComponentVM(CellComponent comp) : base(comp)
        {
            mComp = comp;

            mMechVM = MechanismVM.Make(mMech = mComp.Mech);

            Signup(nameof(Comp.XfmChanged));
            Signup(nameof(Comp.ArgsChanged));
            Signup(nameof(Comp.ItemChanged));
        }

        private CellComponentVM(CellComponent comp, Color32 color, IEnumerable<string> mechs) : this(comp)
        {
            mMechNames = mechs.ToArray();
            // Each name is looked up under the component's mechanism, and the args are applied at
            // once.
            mMechs = mMechNames.Select(a => Mech.FindChild(a)).ToArray();

            OnArgsChanged();
        }

        public override VModel GetChildVM(int n) => (n == 0) ? mMechVM : null;

        public override Matrix3 GetXFM() => mComp.Xfm;

        protected virtual void OnArgsChanged()
        {
            // Nothing is applied without named mechanisms, or with fewer args than mechanisms. Arg
            // n drives mechanism n and extra args are ignored. With names Frame and Table and args
            // a, b, c, Frame gets a and Table gets b.
            if (mMechs == null || Comp.Args.Length < mMechs.Length) return;

            for (int n = 0; n < mMechs.Length; n++)
            {
                mMechs[n].JValue = Comp.Args[n];
            }
        }

        protected override void OnPropChanged(object ent, EProp prop)
        {
            if (prop == EProp.Selected && mMech != null)
            {
                mMech.IsSelected = mComp.IsSelected;
            }

            if (prop == EProp.LeakyCupsChanged && Mech != null)
            {
                var lcups = Comp.LeakyCups;
                // Default or empty flags are treated as no leaking cups.
                if (lcups.IsDefault || lcups.IsEmpty) lcups = ImmutableArray<bool>.Empty;
                // Cups are subtree nodes whose name starts with "CUP:", case-insensitively,
                // matched to the flags by their enumeration order.
                var cups = Mech.EnumTree.Where(a => a.Name.StartsWithIC("CUP:")).ToList();

                // A pickup gripper self-crash marks every cup as colliding.
                var fpucrash = (Comp as BCComponent)?.Owner.Pickup?.ErrGripperSelfCrash == true;

                for (int n = 0; n < cups.Count; n++)
                {
                    // Cups beyond the end of the flag array count as not leaking.
                    var crash = n < lcups.Length && lcups[n];
                    cups[n].IsColliding = crash || fpucrash;
                }
            }

            base.OnPropChanged(ent, prop);
        }

        protected override void OnShow()
        {
            // Refreshes joint values and cup colouring whenever the VM is shown.
            OnArgsChanged();
            OnPropChanged(null, EProp.LeakyCupsChanged);
        }

        protected virtual void OnItemChanged()
        {
            // Runs only if a mechanism VM exists. The old one is notified of removal before being
            // replaced.
            if (mMechVM != null)
            {
                mMechVM.Removed(Id);
                mMechVM = MechanismVM.Make(mMech = mComp.Mech);
                if (mMechs != null && mMech != null)
                    for (int n = 0; n < mMechs.Length; n++) mMechs[n] = mMech.FindChild(mMechNames[n]);
                ChildAdded();
            }
        }

        public CellComponent Comp => mComp;

        protected Mechanism Mech => mMech;
    }
}
