using System.Collections.Immutable;
using System.Collections.Concurrent;
#nullable enable

namespace Flux
{
    public class BPallet : BStorage, IBPallet
    {
        public float Payload;
        public float StackHeight;
        public float BackWallTilt;
        public float FrontWallHeight;
        public float FloorTilt;

        public BPallet()
        {
        }

        public BPallet(Mechanism mech)
        {
            _protoMech = mech;
        }

        /// <summary> Some storage items are conveyors. </summary>
        public bool IsConveyor => 0 != (Flags & EFlags.Conveyor);


        /// <summary> Some storage items are inclined pallets. </summary>
        public bool Inclined => 0 != (Flags & EFlags.Inclined);

        /// <summary> Some storage items are baskets. </summary>
        public bool IsBasket => 0 != (Flags & EFlags.Basket);

        /// <summary> TBC7030 is the all electric conveyor. </summary>
        public bool IsTBC7030 => 0 != (Flags & EFlags.TBC7030);

        /// <summary> True when the Y size exceeds the X size. </summary>
        public bool IsTallNarrow => Size.Y > Size.X;

        /// <summary> Loading point on the floor to stage parts at. Only applies to conveyors. </summary>
        public Point2f MeasuringPoint => IsConveyor ? new Point2f(-Floor.YMax, -Floor.XMax) : new Point2f(0.0, 0.0);

        /// <summary> Create this mechanism using its mesh and setup files.</summary>
        public override Mechanism ProtoMech
        {
            get
            {
                if (_protoMech == null)
                {
                    var proto = base.ProtoMech;
                    // The TBC7030 is dimmed by unfreezing the prototype to recolour it, then
                    // freezing it again.
                    if (IsTBC7030)
                    {
                        proto.IsFrozen = false;
                        proto.EnumTree.ForEach(a => a.Color = BCellTech.ClrEquipment * 0.5);
                        proto.Color = BCellTech.ClrEquipment * 0.7;
                        proto.IsFrozen = true;
                    }
                    _protoMech = proto;
                }
                return _protoMech;
            }
        }


        /// <summary>
        /// Kinds not listed fall back to CouldDeposit, which excludes baskets, inclined pallets and
        /// conveyors.
        /// </summary>
        public bool CanUseForDeposit(EBDeposit kind) => kind switch
        {
            EBDeposit.Conveyor => IsConveyor,
            EBDeposit.Inclined or EBDeposit.InclinedPair => Inclined,
            EBDeposit.Basket => IsBasket,
            _ => CouldDeposit
        };

        #region Side @@@ IBPallet @@@ Effector Interface

        Bound2 IBPallet.Floor => Floor;
        float IBPallet.FloorHeight => FloorHeight;
        public bool CouldPickup => !IsBasket && !IsConveyor && !Inclined;
        public bool CouldDeposit => !IsBasket && !Inclined && !IsConveyor;
        Size3 IBPallet.Size => Size;
        string IBPallet.Name => Name;

        #endregion Side @@@ IBPallet @@@ Effector Interface

        public static BPallet? Get(string name)
        {
            // Exact name match, unlike the case-insensitive lookups of the other items.
            return BStorage.All.OfType<BPallet>().FirstOrDefault(a => a.Name == name);
        }
    }
}
