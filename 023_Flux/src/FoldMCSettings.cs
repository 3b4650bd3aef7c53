/*
 * Stores tooling selections for a fold machine as single names, name arrays and an array of
 * gripper kinds, each under its own SH key in the shared site. Accessors go straight through GetS,
 * Get<T> and Set, and none carries an attribute. Nothing here checks that a name matches existing
 * tooling or that an array is non-empty.
 */
namespace Flux
{
    public class FoldMCSettings : Sheaf
    {
        public FoldMCSettings(ISheafSite site) : base(site) { }

        public string FCFrame {
            get { return GetS(SH.FCFrame); }
            set { Set(SH.FCFrame, value); } }
		public string FUpperJaw {
            get { return GetS(SH.FUpperJaw); }
            set { Set(SH.FUpperJaw, value); } }
		public string FLowerJaw {
            get { return GetS(SH.FLowerJaw); }
            set { Set(SH.FLowerJaw, value); } }
		public string[] FLowerSupports {
            get { return Get<string[]>(SH.FLowerSupports); }
            set { Set(SH.FLowerSupports, value); } }
		public string FUpperBlade {
            get { return GetS(SH.FUpperBlade); }
            set { Set(SH.FUpperBlade, value); } }
		public string FLowerBlade {
            get { return GetS(SH.FLowerBlade); }
            set { Set(SH.FLowerBlade, value); } }
        public string[] FENWTools {
            get { return Get<string[]>(SH.FENWTools); }
            set { Set(SH.FENWTools, value); } }
		public string[] FZBWBlades {
            get { return Get<string[]>(SH.FZBWBlades); }
            set { Set(SH.FZBWBlades, value); } }
		/// <summary>
		/// The gripper kinds are stored as one EFGripper array under a single key, not one entry
		/// per gripper.
		/// </summary>
		public EFGripper[] FGrippers {
            get { return Get<EFGripper[]>(SH.FGrippers); }
            set { Set(SH.FGrippers, value); } }
    }
}
