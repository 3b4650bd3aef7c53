/*
 * Holds where and how fold reports, fold code and flat files are produced. Templates, destinations
 * and processors are strings, and formats are enums, all stored under SH keys through GetS, Get<T>
 * and Set. Two GroupNom attributes split the properties into a report group and a code and flat
 * file group.
 */
namespace Flux
{
    public class FoldOutputSettings : Sheaf
    {
        public FoldOutputSettings(ISheafSite site) : base(site) { }

        [GroupNom(9)]
        [Wide]
        public string FoldRepTemplate {
            get { return GetS(SH.FoldRepTemplate); }
            set { Set(SH.FoldRepTemplate, value); } }
        [Wide]
        [Info(6328)]
        public string FoldRepDestination {
            get { return GetS(SH.FoldRepDestination); }
            set { Set(SH.FoldRepDestination, value); } }
        [Wide]
        [Skip]
        public string FoldRepProcessor {
            get { return GetS(SH.FoldRepProcessor); }
            set { Set(SH.FoldRepProcessor, value); } }
        public ERepFormat FoldRepFormat {
            get { return Get<ERepFormat>(SH.FoldRepFormat); }
            set { Set(SH.FoldRepFormat, value); } }
        /// <summary>
        /// A plain stored flag: these accessors do not themselves start any report generation when
        /// it is set.
        /// </summary>
        public bool FoldRepAutogen {
            get { return GetB(SH.FoldRepAutogen); }
            set { Set(SH.FoldRepAutogen, value); } }

        [GroupNom(10)]
        [Wide]
        [Info(6328)]
        public string FoldCodeDestination {
            get { return GetS(SH.FoldCodeDestination); }
            set { Set(SH.FoldCodeDestination, value); } }
        [Wide]
        public string FoldCodeProcessor {
            get { return GetS(SH.FoldCodeProcessor); }
            set { Set(SH.FoldCodeProcessor, value); } }
        public EFlatFormat FoldFlatFormat {
            get { return Get<EFlatFormat>(SH.FoldFlatFormat); }
            set { Set(SH.FoldFlatFormat, value); } }
        [Info(6328)]
        public string FoldFlatDestination {
            get { return GetS(SH.FoldFlatDestination); }
            set { Set(SH.FoldFlatDestination, value); } }
    }
}
