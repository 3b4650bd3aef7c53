namespace Flux {
   /// <summary>
   /// Debug switches. First and Last bound the range, so new switches go between them.
   /// </summary>
   public enum EDbg {
      First,
      NoOFThumbnails,
      ShowTwigAndLeaf,
      PTrack,
      NoTrimming,
      MaxWorkflowThreads,
      AddBendLimitLines,
      PostExcursionsBack,
      DontFillDwg,
      FoldInfeasible,
      DumpFoldCode,
      BendAutoToolFirstN,
      DontPositionBG,
      IgnoreBGCollision,
      NoShuffleBSeq,
      DontMergeSetups,
      DumpBendCode,
      HoopsNoTessellation,
      HoopsDontSimplify,
      HoopsOnlyTessellation,
      ResetUIDs,
      NoFormCollider,
      ShowCrashGeometry,
      DontSheetmetalizeAfterExplode,
      XLTest,
      InchTest,
      ShowVDwgBound,
      IgnoreOffCenter,
      AllowNONEMaterial,
      NoDirtyPrompt,
      ForceBoostFilter,
      DontUseProgNoForDLC,
      Last,
      }//enum

   }//namespace
