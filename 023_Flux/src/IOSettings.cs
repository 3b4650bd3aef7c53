/*
 * Import and export options for drawing files, grouped by regions and GroupNom attributes into
 * unit, import filter, flat export, IGES, component and layer classification sections. Every
 * property is a thin accessor: the getter reads the value stored under the SH member of the same
 * name through GetF, GetB, GetS or Get<T>, and the setter writes it back with Set. No accessor
 * clamps, rounds or checks its value. Range, Length and Decimal attributes are not applied by the
 * accessors themselves.
 */
namespace Flux
{
    public class IOSettings : Sheaf
    {
        public IOSettings(ISheafSite site) : base (site) { }

        [GroupNom(14)]
        public EUnit                        DXFUnit           { get { return Get<EUnit>                        (SH.DXFUnit           ); }
                                                                set { Set(SH.DXFUnit,         value); } }

        #region Import filter options
        /// <summary>
        /// Range lists 0 to 1 with step 0.01, and Decimal lists 4. The accessor does not round, so
        /// setting 0.12345 hands exactly 0.12345 to Set.
        /// </summary>
        [Range(0, 1, 0.01), Length]
        [Decimal(4)]
        public float                        StitchThreshold   { get { return GetF                              (SH.StitchThreshold   ); }
                                                                set { Set(SH.StitchThreshold,         value); } }
        /// <summary>
        /// MaxThickness is a float with a Range step of 1 between 10 and 99, yet the setter accepts
        /// a fractional value such as 12.5 unchanged.
        /// </summary>
        [Range(10, 99, 1), Length]
        public float                        MaxThickness      { get { return GetF                              (SH.MaxThickness      ); }
                                                                set { Set(SH.MaxThickness,         value); } }

        /// <summary>
        /// Range starts at 0, so a zero threshold is inside the listed bounds.
        /// </summary>
        [Range(0, 5, 0.1), Length]
        public float                        FitArcOrLineThreshold { get { return GetF(SH.FitArcOrLineThreshold); }
                                                                set { Set(SH.FitArcOrLineThreshold, value); } }

        /// <summary>
        /// Point entity handling and text processing are stored as the enums EPtEntityImport and
        /// ETextProcess, read back through the generic Get&lt;T&gt;.
        /// </summary>
        public EPtEntityImport              DXFImportPtTreatment { get { return Get<EPtEntityImport>           (SH.DXFImportPtTreatment); }
                                                                   set { Set(SH.DXFImportPtTreatment  ,         value); } }
        public ETextProcess                 TextProcess       { get { return Get<ETextProcess>                 (SH.TextProcess       ); }
                                                                set { Set(SH.TextProcess,         value); } }

        public bool                         RemoveNarrowSlits { get { return GetB                              (SH.RemoveNarrowSlits ); }
                                                                set { Set(SH.RemoveNarrowSlits,         value); } } 

        public bool                         IgnoreLayers      { get { return GetB                              (SH.IgnoreLayers      ); }
                                                                set { Set(SH.IgnoreLayers,         value); } }
        public bool                         ExplodeBlock2D    { get { return GetB                              (SH.ExplodeBlock2D    ); }
                                                                set { Set(SH.ExplodeBlock2D,         value); } }

        public bool                         DXFWhiteToBlack   { get { return GetB                              (SH.DXFWhiteToBlack   ); }
                                                                set { Set(SH.DXFWhiteToBlack,         value); } }
        public bool                         DarkenColors      { get { return GetB                              (SH.DarkenColors      ); }
                                                                set { Set(SH.DarkenColors,         value); } }

        public bool                         DeleteOverlaps    { get { return GetB                              (SH.DeleteOverlaps    ); }
                                                                set { Set(SH.DeleteOverlaps,         value); } }
        /// <summary>
        /// DXFInteriorAngle opens a new attribute group while still belonging to the import filter
        /// region.
        /// </summary>
        [GroupNom(1016)] // after DeleteOverlaps on General page
        public bool                         DXFInteriorAngle  { get { return GetB                              (SH.DXFInteriorAngle  ); }
                                                                set { Set(SH.DXFInteriorAngle,         value); } }
        #endregion

        #region Flatfile export options
        /// <summary>
        /// The export flags are independent booleans. FlatFormat uses EFlatFormat, the same enum
        /// type FoldOutputSettings uses for FoldFlatFormat.
        /// </summary>
        [GroupNom(15)]
        public bool                         OutNoPolyline     { get { return GetB                              (SH.OutNoPolyline     ); }
                                                                set { Set(SH.OutNoPolyline,         value); } }
        public bool                         OutBendinfo       { get { return GetB                              (SH.OutBendinfo       ); }
                                                                set { Set(SH.OutBendinfo,         value); } } 
        public bool                         OutStarmatikDXF   { get { return GetB                              (SH.OutStarmatikDXF   ); }
                                                                set { Set(SH.OutStarmatikDXF,         value); } }
        public bool                         OutBlackToGray    { get { return GetB                              (SH.OutBlackToGray    ); }
                                                                set { Set(SH.OutBlackToGray,         value); } }
        /// <summary>
        /// Only OpenPDGinMCAM carries SkipValdano. Apart from that attribute it is stored like its
        /// neighbours.
        /// </summary>
        [SkipValdano]
        public bool                         OpenPDGinMCAM     { get { return GetB                              (SH.OpenPDGinMCAM     ); }
                                                                set { Set(SH.OpenPDGinMCAM,         value); } }
        public EFlatFormat                  FlatFormat        { get { return Get<EFlatFormat>                  (SH.FlatFormat        ); }
                                                                set { Set(SH.FlatFormat,         value); } }
        #endregion

        #region Teigha
        /// <summary>
        /// Marked Skip. The path string is stored under SH.TeighaPath and returned as stored.
        /// </summary>
        [Skip]
        public string                       TeighaPath        { get { return GetS                              (SH.TeighaPath        ); }
                                                                set { Set(SH.TeighaPath,         value); } }
        #endregion

        #region IGES import
        /// <summary>
        /// SplineConvert is an ESplineConvert, while SplineConvertN holds a separate enum,
        /// ESplineDecurveStyle.
        /// </summary>
        [GroupNom(3594)]
        public ESplineConvert               SplineConvert     { get { return Get<ESplineConvert>               (SH.SplineConvert     ); }
                                                                set { Set(SH.SplineConvert,         value); } }
        public ESplineDecurveStyle          SplineConvertN    { get { return Get<ESplineDecurveStyle>          (SH.SplineConvertN    ); }
                                                                set { Set(SH.SplineConvertN,   value); } }
        /// <summary>
        /// Pitch and deviation both list a positive lower bound, 0.1 and 0.001, and an upper bound
        /// of 999999. The setters do not reject a zero or negative value.
        /// </summary>
        [Range(0.1, 999999, 1), Length]
        [Decimal(4)]
        public float                        SplineConvertPitch { get { return GetF                             (SH.SplineConvertPitch); }
                                                                 set { Set(SH.SplineConvertPitch,       value); } }
        [Range(0.001, 999999, 1), Length]
        [Decimal(4)]
        public float                        SplineConvertDeviation { get { return GetF                         (SH.SplineConvertDeviation); }
                                                                   set { Set(SH.SplineConvertDeviation,   value); } }
        #endregion

        #region IGES import
        /// <summary>
        /// Opens group 976, separate from the spline group above, although both regions carry the
        /// same title.
        /// </summary>
        [GroupNom(976)] // מתחת ל- sheet thickness
        public bool SkipNoBending {
            get { return GetB(SH.SkipNoBending); }
            set { Set(SH.SkipNoBending, value); } }
        public EShowComponents ShowComponents {
            get { return Get<EShowComponents>(SH.ShowComponents); }
            set { Set(SH.ShowComponents, value); } }
        [Skip]
        public bool IGESviaHOOPS {
            get { return GetB(SH.IGESviaHOOPS); }
            set { Set(SH.IGESviaHOOPS, value); } }
        #endregion

        #region Layer classification
        /// <summary>
        /// The whole LayerUse array is stored under one key. A null or empty array passed to the
        /// setter goes to Set unchanged.
        /// </summary>
        [GroupNom(6314)]
        public LayerUse[]                   LayerUses         { get { return Get<LayerUse[]>                   (SH.LayerUses         ); }
                                                                set { Set(SH.LayerUses,         value); } }
        #endregion
    }
}
