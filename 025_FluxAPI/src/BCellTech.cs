/*
 * Wraps an internal bend-cell plan for API callers, mostly by forwarding each member to Q. Private
 * members tagged with Rep attributes give pictures, names and positions for the deposit, pickup
 * and separator pallets, the regrip station arms, the gripper and its cups. The pictures and
 * tables are built on first access and kept in fields, so later reads return the same objects.
 * Equality and hashing follow the wrapped object, so two wrappers of one plan compare equal.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using Flux.Hex;

namespace Flux.API
{
    public class BCellTech
    {
        internal readonly Flux.BCellTech Q;
        /// <summary>
        /// A new array of wrappers is built on each read.
        /// </summary>
        public ImmutableArray<BCComponent> Components => Q.Components.Select(BCComponent.Wrap).ToIArray();

        private IPictureSource mDepositPartImg;       // Selected part on deposit pallet
        private IPictureSource mPickupPartImg;        // Selected part on pickup pallet
        private IPictureSource mSeparatorPartImg;     // Selected part on separator pallet
        private IPictureSource mRegripStnImgL;        // Selected Left pin arm on regrip stn
        private IPictureSource mRegripStnImgR;        // Selected Right pin arm on regrip stn
        private BGripperPicture mGripperImg;          // Gripper picture

        /// <summary>
        /// The picture object is created on first access and reused afterwards.
        /// </summary>
        [Rep(4316)]
        private IPictureSource DepositPartImg => mDepositPartImg ?? (mDepositPartImg = new BPartDepositPicture(Q));
        /// <summary>
        /// Only the first deposit is used for the pallet name and position.
        /// </summary>
        [Rep(4318)]
        private string DepositPalletName => Q.Deposits[0].Shelf.Item.Name;
        [Rep(4320)]
        private string DepositPalletPos => Q.Deposits[0].Shelf.Center.ToS();

        [Rep(4315)]
        private IPictureSource PickupPartImg => mPickupPartImg ?? (mPickupPartImg = new BPartPickupPicture(Q));
        [Rep(4317)]
        private string PickupPalletName => Q.Pickup.Shelf.Item.Name;
        [Rep(4319)]
        private string PickupPalletPos => Q.Pickup.Shelf.Center.ToS();

        [Rep(3049)]
        private IPictureSource SeparatorPalletImg => mSeparatorPartImg ?? (mSeparatorPartImg = new BPartSeparatorPicture(Q));
        /// <summary>
        /// Uses the first component that has a separator sheet; the name is null when there is
        /// none, while the position falls back to an empty string.
        /// </summary>
        [Rep(3050)]
        private string SeparatorPalletName => Q.Components.FirstOrDefault(a => a.HasSeparatorSheet)?.Item?.Name;
        [Rep(3051)]
        private string SeparatorPalletPos => Q.Components.FirstOrDefault(a => a.HasSeparatorSheet)?.Center.ToS() ?? "";

        [Rep(4305)]
        private IPictureSource RegripStnImgL => mRegripStnImgL ?? (mRegripStnImgL = new BRegripStnPicture(Q, 0));
        [Rep(4306)]
        private IPictureSource RegripStnImgR => mRegripStnImgR ?? (mRegripStnImgR = new BRegripStnPicture(Q, 1));

        /// <summary>
        /// Prefers the pickup grip configuration's name and falls back to the gripper's name, or
        /// null when there is no gripper, only when that name is blank.
        /// </summary>
        [Rep(4303)]
        public string GripperName => Q.Pickup.GripConfig.Name.IsBlank() ? Q.Gripper?.Name : Q.Pickup.GripConfig.Name;

        [Rep(4304)]
        private IPictureSource GripperImg => mGripperImg ?? (mGripperImg = new BGripperPicture(Q.GripperBC));

        public API.BendCellSettings Settings => API.BendCellSettings.Wrap(Q.Settings);

        private BCupGripDatum[] _gripCups;
        /// <summary>
        /// A cup gripper yields one datum per cup position; any other gripper yields a single datum
        /// for index 0. The table is built once and cached.
        /// </summary>
        [Rep(4550)]
        private BCupGripDatum[] GripperCupTable => _gripCups ?? (_gripCups = Q.GripperBC.Item is Flux.BCupGrip cg ? cg.CupPos.Length.Generate().Select(i => new BCupGripDatum(Q.GripperBC, i)).ToArray() : new[] { new BCupGripDatum(Q.GripperBC, 0) });

        private BRegripStnArm[] _arms;
        [Rep(4313)]
        private BRegripStnArm[] RegripStnArms
        {
            get
            {
                if (_arms == null)
                {
                    List<BRegripStnArm> data = [];
                    var stns = Q.Components.Where(a => a.Item is Flux.BRegripStn).ToList();
                    foreach (var comp in stns)
                    {
                        var regrip = (Flux.BRegripStn)comp.Item;
                        for (var j = 0; j < regrip.YPins.Length; j++)
                            data.Add(new BRegripStnArm(comp, j));
                    }
                    _arms = data.ToArray();
                }
                return _arms;
            }
        }

        protected internal BCellTech(Flux.BCellTech q) => Q = q;
        /// <summary>
        /// Returns null for a null plan, so callers can wrap optional values directly.
        /// </summary>
        internal static BCellTech Wrap(Flux.BCellTech q) => q == null ? null : new(q);
        public override string ToString() => Q.ToString();
        public override int GetHashCode() => Q.GetHashCode();
        public override bool Equals(object obj) => obj is BCellTech a && a.Q.Equals(Q);

        public Point3 CameraPos => new(Q.CameraPos);
        public API.BGripper Gripper => API.BGripper.Wrap(Q.Gripper);
        public bool HasSeparatorSheet => Q.HasSeparatorSheet;
        public API.Mechanism SimMech => Mechanism.Wrap(Q.SimMech);
        public bool UsingJawGripper => Q.UsingJawGripper;

        public void Apply(IReadOnlyList<double> axes) => Q.Apply(axes);
        public void Dump(TextWriter tw) => Q.Dump(tw);
    }
}
