/*
 * Shows one part placed in a deposit. Its only child is the mesh VM passed in, positioned from the
 * deposit's rest transform, the shelf floor centre and the part's shift. Its mood is Hint when
 * colliding. Hiding moves the part far away instead of removing it.
 */
namespace Flux
{
    public class PartAtDepositVM : VModel
    {
        private readonly BCDeposit mDeposit;

        private readonly Vector3 mVecPartPlace;
        private readonly bool mColliding;

        private readonly VModel mPartVM;

        private bool mVisible = true;

        public PartAtDepositVM(BCDeposit deposit, VModel part, Vector3 shift, bool colliding) : base(deposit)
        {
            mDeposit = deposit;
            mPartVM = part;
            mVecPartPlace = shift;
            mColliding = colliding;
        }

        public override EMood Mood => mColliding ? EMood.Hint : EMood.Normal;

        public void Display(bool show)
        {
            // No-op when unchanged. Otherwise XfmChanged makes viewers re-query GetXFM.
            if (show == mVisible)
                return;

            mVisible = show;
            XfmChanged();
        }

        public override VModel GetChildVM(int n) => (n == 0) ? mPartVM : null;

        protected override void OnShow()
        {
            mDeposit.XfmChanged += XfmChanged;
            mDeposit.Shelf.XfmChanged += XfmChanged;
        }
        protected override void OnHide()
        {
            mDeposit.XfmChanged -= XfmChanged;
            mDeposit.Shelf.XfmChanged -= XfmChanged;
        }

        public override Matrix3 GetXFM()
        {
            // The shift is mapped through the floor-centre transform. A hidden part gets 100e6
            // added to X, moving it out of view while it stays a child.
            var vecPlace = (mVecPartPlace * mDeposit.Shelf.FloorCenterXfm) + Geo.V3(mVisible ? 0 : 100e6, 0, 0);
            return mDeposit.PartRestXfm * mDeposit.Shelf.FloorCenterXfm * Matrix3.Translation(vecPlace);
        }
    }
}
