/*
 * Tracks one part's quantities: the minimum and maximum to nest, and how many are nested so far,
 * with derived remaining counts. Only a change to Max raises a Quantity notice.
 */
using PCp = System.Runtime.CompilerServices.CallerFilePathAttribute;
using PCl = System.Runtime.CompilerServices.CallerLineNumberAttribute;

namespace Flux
{
    public class PartQty(int min, int max) : INotifyPropChanged
    {
        int mMin = min;
        int mMax = max;
        int mNested = 0;
        PropChangedHandler? mPCHandler;

        public PartQty() : this(1, 1) { }
        public int Min { get => mMin; set => mMin = value; }
        public int Max
        {
            get => mMax;
            set
            {
                if (value != mMax)
                {
                    mMax = value;
                    PFire(EProp.Quantity);
                }
            }
        }
        public int Nested { get => mNested; set => mNested = value; }

        public bool NestedCountOutOfRange => mNested < mMin || mNested > mMax;
        /// <summary>
        /// Both can go negative: Min 2 with Nested 5 gives a Required of -3.
        /// </summary>
        public int Required => Min - Nested;
        public int Allowed => Max - Nested;
        public bool Complete => Nested >= Min;
        public bool Finished => Nested >= Max;

        public void Add(PartQty qty)
        {
            Min += qty.Min;
            // Goes through the Max setter, so the sum raises a notice when it changes the value.
            Max += qty.Max;
            Nested += qty.Nested;
        }
        /// <summary>
        /// Uses integer division: Required 7 and Allowed 10 with div 3 give 2 and 3.
        /// </summary>
        public PartQty GetRemainingQty(int div = 1) => new(Required / div, Allowed / div);
        public void PWatch(PropChangedHandler handler, [PCp] string file = "", [PCl] int line = 0) => BA.PWatch(ref mPCHandler, handler, file, line);

        public void PUnwatch(PropChangedHandler handler) => BA.PUnwatch(ref mPCHandler, handler);
        public void PFire(EProp prop) => mPCHandler.Fire(this, prop);

    }
}
