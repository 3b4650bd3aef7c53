/*
 * Fold operation parameters in two attribute groups: gauge slack values with a strategy choice,
 * and the thickness and length thresholds for hem recentering. Values pass unchanged through GetF,
 * Get<T> and Set.
 */
namespace Flux
{
    public class FoldOpSettings : Sheaf
    {
        public FoldOpSettings(ISheafSite site) : base(site) { }

        [GroupNom(919)]
        [Range(-5, 5, 0.1), Length]
        public float BGXSlack {
            get { return GetF(SH.BGXSlack); }
            set { Set(SH.BGXSlack, value); } }
        [Range(-5, 5, 0.1), Length]
        public float FGXSlack {
            get { return GetF(SH.FGXSlack); }
            set { Set(SH.FGXSlack, value); } }
        [Wide]
        public EFoldFGStrategy FoldFGStrategy {
            get { return Get<EFoldFGStrategy>(SH.FoldFGStrategy); }
            set { Set(SH.FoldFGStrategy, value); } }

        [GroupNom(4399)]
        [Range(0.5, 4, 0.1), Length]
        public float HemRecenterThickness {
            get { return GetF(SH.HemRecenterThickness); }
            set { Set(SH.HemRecenterThickness, value); } }
        [Range(100, 3000, 100), Length]
        public float HemRecenterLength {
            get { return GetF(SH.HemRecenterLength); }
            set { Set(SH.HemRecenterLength, value); } }
    }
}
