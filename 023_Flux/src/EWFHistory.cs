/*
 * Bit flags that track which workflow steps have been done on a document. Each step is its own
 * power of two, so completed steps combine with OR and are tested with a mask. The second group
 * gives other names to the same bits, so several names can test one step.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Diagnostics.CodeAnalysis;

namespace Flux
{
	[Flags] public enum EWFHistory: int	// track work that's been done on the document
	{
		FoldTo3D            = 1,
		MakeBendTech        = 2,
		MakeCutTech         = 4,
		DoQuickNest         = 8,

		GenBendOutputs      = 16,
		GenNestOutputs      = 32,

		MakeWeldTech        = 64,
		GenWeldOutputs      = 128,

        MakeFoldTech        = 256,
        GenFoldOutputs      = 512,

        SheetMetalize       = 1024,
        PrepareForTrimming  = 2048,
        MakeTrimTech        = 4096,
        GenTrimOutputs      = 8192,

        /// <summary>
        /// Last is bit 14, and the two gap flags at the end take bits 15 and 16, above it.
        /// </summary>
        Last                = 16384,

        // Names the workflow panel and the bulk workflow use for the steps above
        Nothing                 = 0,
        /// <summary>
        /// Each alias equals its step's bit; for example, Modeling, Geometry and FoldTo3D are all
        /// 1.
        /// </summary>
        Modeling                = FoldTo3D,         Geometry              = FoldTo3D,
        /// <summary>
        /// DoingModeling is SheetMetalize (1024), not FoldTo3D as Modeling is.
        /// </summary>
        DoingModeling           = SheetMetalize,    Material              = SheetMetalize,
        DefiningBendJob         = MakeBendTech,     BendProcessStarted    = MakeBendTech,   BendTech = MakeBendTech,
        GeneratingBendOutputs   = GenBendOutputs,   FlatGen               = GenBendOutputs, BendUnfolded = GenBendOutputs, BendOutput = GenBendOutputs,
        DefiningFoldJob         = MakeFoldTech,     FoldingProcessStarted = MakeFoldTech,   FoldTech = MakeFoldTech,
        GeneratingFoldOutputs   = GenFoldOutputs,
        DefiningCutJob          = MakeCutTech,      FlatProcessStarted    = MakeCutTech,
        DefiningCutLayout       = DoQuickNest,      NestingProcessStarted = DoQuickNest,
        GeneratingLayoutOutputs = GenNestOutputs,   NestOutput            = GenNestOutputs,
        JoineryProcessStarted   = MakeWeldTech,     JoineryOutput         = GenWeldOutputs,
        DefiningTrimJob         = PrepareForTrimming,
        DefiningTrimMachinery   = MakeTrimTech,
        GeneratingTrimOutputs   = GenTrimOutputs,
        GapProcessStarted       = 32768,
        GapOutput               = 65536,
	}
}
