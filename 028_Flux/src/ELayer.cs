/*
 * Lists the drawing layers in back-to-front order, one byte each, ending with _Final_ and then
 * Unspecified. The long tail of aliases reuses existing values, so the many names callers use land
 * on a shared layer and keep its place in that order.
 */
using System;

namespace Flux {

   /// <summary>
   /// Being a byte, the enum can hold at most 256 distinct values; since values follow declaration
   /// order, inserting a layer mid-list renumbers every later layer and shifts its drawing
   /// position.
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
      /// _Final_ follows every real layer, so its value equals the number of layers declared before
      /// it.
      /// </summary>
      _Final_,
      /// <summary>
      /// Unspecified takes the value after _Final_, so it lies outside the range _Final_ counts.
      /// </summary>
      Unspecified,
      // Other names of the layers above (aliases share the value, so the drawing order stays)
      Default = Generic, Visual = Generic, Midground = Generic, Heart = Generic,
      /// <summary>
      /// The temporary and work names all map to Dynamic and so draw on one layer.
      /// </summary>
      Temp = Dynamic, Work0 = Dynamic, Work1 = Dynamic, Work2 = Dynamic, Work3 = Dynamic,
      FeasibilitySupport = ColliderChalk, FeasibilityBad = ErrorBox,
      SpecialFill1 = DwgFill, RedrawCutEntityFill = DwgFill,
      Part = Entity2, Detail = Entity2, RedrawCutEntityOutline = Entity2,
      Mark = DwgMarker, Markers = DwgMarker, PotentialMarkers = DwgMarker,
      BendPos = BendlineUp, BendNeg = BendlineDown,
      Bubble3 = E3Billboard,
      /// <summary>
      /// Seven UI names collapse onto UIOverlay and share its drawing position.
      /// </summary>
      Overlay = UIOverlay, TempMarkup = UIOverlay, HelperYellow = UIOverlay, Misc2 = UIOverlay, UI_15 = UIOverlay, UI_16 = UIOverlay, CutPathUIIndicators = UIOverlay,
      Dev2 = UIDebug, Text = BlackText, Label3 = BillboardText, CutPathUILabelText = BillboardText,
      Select = HighQuality, MachineEvents = HeadSlowDown, SupportPts = SheetMeasurePoint,
      Label0 = SeqLabel, CutPathUILabel = SeqLabel,
      CCAngleA = SeqPath, CutPathMainHint = SeqPath, CutPathsOffHint = SeqPath,
      DonePiercingPoint = Pierce,
      Mask = SheetBgrd, Underlay = SheetBgrd, CutSheetOutline = SheetOutline, SheetMargin = SheetMargins,
      SheetClampZone = ClampDeadzone, SheetDeadzone = ClampDeadzoneFill, SheetClampOutline = ClampOutline, SheetClampArms = ClampFill,
      PunchInner = PunchFill, ToolInner = PunchFill, PunchOuter = PunchOutline, ToolHits = RawPunchHits,
      Cut = LaserCut, SheetCut = LaserCut, OutermostCut = LaserCut, CutPathsOffMain = LaserCut, SheetInsideCut = SliceCut,
      CutPathsTravelLTT = FastTraverse, CutPathsTravelHTNoPingPong = SlowTraverse, CutPathsTravelHTPingPong = SlowTraversePP,
      Stitch1 = StitchMove, Scrap = Cutout, OffcutHilit = Cutout, Microjoints = Wirejoint, CCDisabled = DisabledPierce,
      Profiles = Profile, EditTool5 = Widget, Xform = Widget,
      Highlight = MeasureHighlight, NoteHilit = MeasureHighlight, Ruler = Measure, Nozzle = HeadBound,
      /// <summary>
      /// Art joins Part and Detail on Entity2, while Draw and DrawLast name the two API layers, the
      /// last ones before _Final_.
      /// </summary>
      Art = Entity2, Draw = API, DrawLast = APIDash,
      }//enum

   }//namespace
