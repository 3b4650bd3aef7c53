/*
 * Internal enum that names model and output slots, then processing steps bracketed by the _DoFirst
 * and _DoLast markers, then auxiliary actions.
 */
namespace Flux
{
    enum EWF
    {
        SrcFilename,
        SurfaceModel,
        Model,
        Drawing,

        //Bending
        Bending,
        BendOutputs,


        //Sheet Metal
        Folding,
        FoldOutputs,


        CutCAM,
        CutOutputs,
        Layout,
        LayoutOutputs,
        TrimModel,
        Trimming,
        TrimOutputs,

        /// <summary>
        /// Values follow declaration order, so every member declared after this marker and before
        /// _DoLast lies strictly between the two marker values, and a new step must be inserted
        /// inside that span to fall within it.
        /// </summary>
        _DoFirst,
        DoImport,
        DoImportCleanup2D,
        DoSheetMetalize,
        DoExplodeAssembly,

        DoMakeBendTech,
        BendNotAvailable,
        DoGenBendOutputs,

        // Fold
        DoMakeFoldTech,
        FoldNotAvailable,
        DoGenFoldOutputs,

        DoUnfold,
        DoMakeCutTech,
        CutNotAvailable,
        DoGenCutOutputs,
        DoQuickNest,
        DoGenLayoutOutputs,
        DoFoldTo3D,
        DoSwitchToOutputs,
        PrepareForTrim,
        DoMakeTrimTech,
        DoGenTrimOutputs,
        _DoLast,

        /// <summary>
        /// Members from here on have values above _DoLast, outside the marked step range.
        /// </summary>
        AuxRefreshPart,
        AuxDeleteSrcLink,

        AuxChangeBendMachine,
        AuxChangeFoldMachine,
        AuxChangeCutMachine,

        AuxChangeSheetSize,
        AuxViewLayoutReport,
        AuxViewLayoutCode,
        AuxViewBendReport,
        AuxViewBendCode,
        AuxViewCutReport,
        AuxViewCutTimestudy,
        AuxViewLayoutTimestudy,
        AuxViewBendTimestudy,

        AuxViewFoldCode,
        AuxViewFoldReport,
        AuxViewFoldTimestudy,

        AuxViewTrimCode,

        AuxViewOperBMap1P,
        AuxViewOperBMap2P
    }

    
}
