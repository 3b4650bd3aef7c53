/*
 * Groups drawing settings into wrapper classes that keep no fields of their own. Every property
 * reads or writes through the inherited Sheaf helpers, keyed by an SH member, against the
 * ISheafSite given to the constructor. DwgSettings is the entry point: its Layers, Dim and View
 * getters each build a new wrapper over the same Site, so a value set through one wrapper is read
 * back through any other built on that site.
 */
namespace Flux
{
    public class DwgSettings : Sheaf
    {
        public DwgSettings(ISheafSite site) : base(site) { }

        /// <summary>
        /// Each read allocates a new DwgLayerSettings, so two reads never return the same object.
        /// Keep the result in a local when touching several values.
        /// </summary>
        [Nom(6430)]
        public  DwgLayerSettings          Layers { get { return new DwgLayerSettings          (Site); } }
        [Nom(46)]
        public  DimSettings               Dim    { get { return new DimSettings               (Site); } }
        [Nom(824)]
        public  DwgViewSettings           View   { get { return new DwgViewSettings           (Site); } }
    }
    public class DwgLayerSettings : Sheaf
    {
        public DwgLayerSettings(ISheafSite site) : base(site) { }

        [GroupNom(6433)]
        public  Layer2[]                 DwgLayers         { get { return Get<Layer2[]>                 (SH.DwgLayers         ); }
                                                             set { Set(SH.DwgLayers ,         value); } }
    }

    public class DwgViewSettings : Sheaf
    {
        public DwgViewSettings(ISheafSite site) : base(site) { }

        public bool                     DwgFillPart       { get { return GetB(SH.DwgFillPart); }
                                                             set { Set(SH.DwgFillPart,         value); } }
        public bool                     DwgShowOpenEnds   { get { return GetB(SH.DwgShowOpenEnds); }
                                                             set { Set(SH.DwgShowOpenEnds,         value); } }
        public bool                     DwgShowCenterMarkers { get { return GetB(SH.DwgShowCenterMarkers); }
                                                             set { Set(SH.DwgShowCenterMarkers,         value); } }
    }

    public class DimSettings : Sheaf
    {
        public DimSettings(ISheafSite site) : base(site) { }

        [GroupNom(12)]
        [Range(1, 100, 0.1), Length]
        public float DimArrowSize {
            get { return GetF(SH.DimArrowSize); }
            set { Set(SH.DimArrowSize, value); } }
        [Range(0, 100, 0.1), Length]
        public float DimOffset {
            get { return GetF(SH.DimOffset); }
            set { Set(SH.DimOffset, value); } }
        [Range(0, 100, 0.1), Length]
        public float DimExtend {
            get { return GetF(SH.DimExtend); }
            set { Set(SH.DimExtend, value); } }

        public short DimLinDecimals {
            get { return GetSH(SH.DimLinDecimals); }
            set { Set(SH.DimLinDecimals, value); } }
        public short DimAngDecimals {
            get { return GetSH(SH.DimAngDecimals); }
            set { Set(SH.DimAngDecimals, value); } }

        [Range(1, 100, 0.1), Length]
        public float DimTxtSize {
            get { return GetF(SH.DimTxtSize); }
            set { Set(SH.DimTxtSize, value); } }
        /// <summary>
        /// Unlike the float settings above, the text position is an enum read through
        /// Get&lt;EDimTextPos&gt;, and it carries no Range attribute.
        /// </summary>
        public EDimTextPos DimTxtPos {
            get { return Get<EDimTextPos>(SH.DimTxtPos); }
            set { Set(SH.DimTxtPos, value); } }

        public string DimFontname {
            get { return GetS(SH.DimFontname); }
            set { Set(SH.DimFontname, value); } }
    }
}
