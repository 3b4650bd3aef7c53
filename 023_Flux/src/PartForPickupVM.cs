/*
 * Shows one copy of the flat part on the pickup shelf. Its transform combines the pickup's rest
 * transform, the shelf transform and a fixed instance offset. Draw can add the camera position of
 * each pickup image.
 */
namespace Flux
{
    public class PartForPickupVM : VModel
    {
        /// <summary>
        /// When set, Draw draws the camera position for every pickup image inside a LuxNoHLR scope.
        /// </summary>
        public bool DrawCameraPos;

        private readonly BCPickup mPickup;
        private readonly Matrix3 mInstance;

        private readonly VModel mPartVM;

        public PartForPickupVM(BCPickup pickup, VModel part, Vector3 instVec) : base(pickup)
        {
            mPickup = pickup;
            mInstance = Matrix3.Translation(instVec);
            mPartVM = part;
        }

        public override VModel GetChildVM(int n) => (n == 0) ? mPartVM : null;

        public override void Draw()
        {
            if (DrawCameraPos)
            {
                using (new LuxNoHLR())
                {
                    for (int n = 0; n < mPickup.Images.Length; n++)
                    {
                        mPickup.DrawCameraPos(n, true);
                    }
                }
            }
        }

        protected override void OnShow()
        {
            // Re-queries the transform when the pickup or its shelf moves. OnHide removes the same
            // handlers.
            mPickup.XfmChanged += XfmChanged;
            mPickup.Shelf.XfmChanged += XfmChanged;
        }
        protected override void OnHide()
        {
            mPickup.XfmChanged -= XfmChanged;
            mPickup.Shelf.XfmChanged -= XfmChanged;
        }

        public override Matrix3 GetXFM() => mPickup.PartRestXfm * mPickup.Shelf.Xfm * mInstance;
    }
}
