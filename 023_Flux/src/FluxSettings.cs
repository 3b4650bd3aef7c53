/*
 * Root of the settings tree. Each section getter wraps the same Site in a new section object, and
 * Selector stores a string map directly under SH.Selector. Trim and Selector are marked Skip,
 * while the other sections carry a Nom identifier.
 */
using System.Collections.Generic;

namespace Flux
{
    [Nom(38)]
    public class FluxSettings : Sheaf
    {
        /// <summary>
        /// Only the SheafHolder constructor sets this field. An instance built through the
        /// ISheafSite overload keeps it null, so SSite then returns null.
        /// </summary>
        SheafHolder mSite;
        public FluxSettings(SheafHolder site) : base(site) {
            mSite = site;
        }
        public FluxSettings(ISheafSite site) : base(site) {}

        public SheafHolder SSite { get { return mSite; } }

        [Nom(630)]
        public PartInfoSettings Info { get { return new PartInfoSettings(Site); } }
        [Nom(823)]
        public DwgSettings Dwg { get { return new DwgSettings(Site); } }
        [Nom(40)]
        public BendCAMSettings Bend { get { return new BendCAMSettings(Site); } }
        [Nom(41)]
        public CutCAMSettings Cut { get { return new CutCAMSettings(Site); } }
        [Nom(161)]
        public FoldCAMSettings Fold { get { return new FoldCAMSettings(Site); } }
        [Skip]
        public TrimCAMSettings Trim { get { return new TrimCAMSettings(Site); } }
        [Nom(1019)]
        public ReportSettings Report { get { return new ReportSettings(Site); } }
        [Nom(47)]
        public IOSettings IO { get { return new IOSettings(Site); } }
        [Nom(39)]
        public EnvSettings Env { get { return new EnvSettings(Site); } }
        [Skip]
        public Dictionary<string,string> Selector {
            get { return Get<Dictionary<string,string>>(SH.Selector); }
            set { Set(SH.Selector, value); }
        }
    }
}
