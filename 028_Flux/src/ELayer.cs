using System;

namespace Flux {

   /// <summary>
   /// The declaration order is the drawing order, from back to front, so reordering changes what
   /// covers what.
   /// </summary>
   public enum ELayer : byte {
      //Back --> Front appearance
      Generic, //Normal, Selected. Cull Backfaces. Shaded selected colors
      GenericZ0, //Normal, Selected
      Dynamic, //No Colors. Offset by bw
      BendToolSegments,
      ColliderDebug,  //No Colors, twosided
      ColliderChalk, //No Colors
      ErrorBox,
      DwgFill, //Shaded pen colors
      Entity2,  //Object itself. Normal, Selected
      DwgMarker, //Directional lines, shaded normal colors
      BendlineUp, BendlineDown, //+Highlighted
      BendlineExtents,
      BendlineDim,
      SplineCLines,
      BendMount,
      SpaceCutVector, //Shaded colors
      SpaceCutArcVector,
      Tesselation, //No colors
      E3Billboard, //Normal, Selected
      UIOverlay, //Shaded colors
      UIDebug,  //No colors
      BlackText, //No colors
      BillboardBgrd,
      BillboardText,
      HighQuality, //Shaded colors
      HeadSlowDown,
      SheetMeasurePoint, //Error, Highlighted Shaded normal colors
      SeqLabel,
      SeqPath,
      AfterCut,
      Pierce,
      SheetBgrd,
      DarkSheetBgrd,
      SheetOutline,
      SheetMargins,
      ClampDeadzone,
      ClampDeadzoneFill,
      ClampOutline,
      ClampFill,
      PunchFill,
      PunchOutline,
      FirstPunchFill,
      FirstPunchOutline,
      RawPunchHits,
      RawPunchHitCenter,
      FirstPunchHitCenter,
      LaserCut,
      SliceCut,
      FastTraverse,
      SlowTraverse,
      SlowTraversePP,
      StitchMove,
      Cutout,
      Wirejoint,
      UncutSegment,
      ChamferTop,
      ChamferBottom,
      AutoApproach,
      DisabledPierce, 
      ShearedEdge,
      BridgeOutline,
      LayoutDockSnaps,
      LayoutWidget,
      LayoutActionPoint,
      Profile,
      PrSegDim,
      Widget,
      DwgSnap,
      ConsLine,
      MeasureHighlight,
      MeasureText,
      MeasureCons,
      Measure,
      Measure0,
      PalletOutline,
      PalletFill,
      SelPalletFill,
      PalletFrame,
      HeadBound,
      API, APIDash,
      /// <summary>
      /// Marks the count of layers and must stay last.
      /// </summary>
      _Final_,
      Unspecified
      }//enum

   }//namespace
