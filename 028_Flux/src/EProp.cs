namespace Flux;
/// <summary>
/// Members take implicit sequential values starting at Nil = 0, so inserting or reordering shifts
/// every later value; append new members at the end if values are stored or compared numerically.
/// </summary>
public enum EProp { Nil, EditorSkin, DocProps, RepaintFlag, ManualSeqStage, SelectedCmd, SimFrame, BendSimBendNo, 
  IsSelected, IsColliding, IsTranslucent, IsHighlighted, IsVisible, IsDisabled, Visual, JValue, Bound, MountPt, 
  MountPtZ, Children, SelectedNavCell, SimTransportMode, SimTransportLie, NavPanelExpanded, Args, Item, 
  LeakyCups, ItemAdded, ItemRemoved, CupTypes, ReportView, EditSubreport, PixelsPerMM, Viewpoint, 
  Baseplane, UsesENWTool, FoldSeq, FoldOpBG, ENWToolName, JawComposition, ZBWMounts, UsesZBWTool, 
  UsesENWForPrebend, GripperType, TwoStations, CodeDirty, UseHornTools, UseTwoStrokesForAirGap, SideCenter, CenteringSide, 
  ZBWCarrier, WiderJawForHem, SimBladeLen, HemWithENW300, BumpSteps, FoldChanged, ENWDownRadius, UseRecentering, 
  UsesLowerSupport, WeldSimFrame, ToolingPline, CutCondition, LaserPage, Scrap, Dimple, Machine,

  // CTColls
  CTPlines, CTOutline, CTAtoms, CTSequenceDirty, CTRoutingDirty, CLCTooling, CTSequence,

  /// <summary>
  /// Layout-related identifiers sit between the cut-sequence group and the trimming group; their
  /// numeric values depend on everything declared above them.
  /// </summary>
  LayCollisions, LayMode, PartAddRemove, PartMoved, PcmtXfm, PcmtIsMoving, LayCopies, SheetSize, AdaptersDirty, SheetGrain, SheetMargin, PartQty,

  // Trimming
  TrimContour, TrimCut, Posture, TrimMount, TrimBlank, Fixture, ToolPath, TrimCutSelected, ColorCurv, ShowTraversals, StancePeg, SubpartSelected, 
  ContourPatched, Proximity, TrimIssue, Continuum, ContinuumProximityIssues, RegionInverted, IsFlipped, MappingPt, Setup, IsSkipped, PrebendAngle, 
  ACBSettings, BendSequence, AutoTooled, Regenerate, ACBCrash, HeadPos, HeadConfig, Retooled,
    
  YShiftForZ3, BGVariant, CenterSuction, UpperCenterSuction, BToolInventory, DwgChanged, Bendlines, Formings, PartsLeft, AllTooling, Pieces, SensorPair, ClampPos, SelectedIndex, 
  LineNo, ColumnNo, Segment, PreviewTool, ToolPenalty, SelectedTool, SelectedToolShape, Xfm, Mesh, Angle, SHPageSize, SHRepMargin, ClosedPlines, OpenPlines, DocErrors, KB40Error, 
  PreviewMount, Tool, DragTool, DropMount, GripperHoldCS, SimSteps, GripperConfig, BCPickup, NVisibleStack, Floor, Name, Robot, Positions, Stages, DepositStack,
    
  // Settings...
  SeparatorSheet, SepSheetMode, SHShowBMachineFrame, SHShowBGMechanism, SHShowBRam, SHShowBDieRail, SHShowBClamps, SHShowBendGuard, SHShowBFloor, 
  SHCmdBarCaption, SHShowBRobot, SHShowBRobotRail, SHShowBConveyor, SHShowLoadMaster, SHBGXSlack, SHUseExteriorAngle, SHShowBendBG, SHShowBACBLaser, SHShowBPunch, 
  SHShowBDie, SHShowBendAid, SHBTablePosition, SHFGXSlack, SHShowBWorkpiece, SHShowBRegripStn, SHShowBGripper, SHDwgFillPart, 
  SHDwgShowOpenEnds, SHDwgShowCenterMarkers, SHAppLength, SHAppRadius, SHAppAngle, SHEscLength, SHEscAngle, SHEscRadius, SHInnerCCW, SHOuterCCW, SHPierce, SHWirejointWidth, 
  SHApproachOverCenter, SHNoPierceZone, SHMinDistFromAppBaseToCorner, SHPartGap, SHShowSequenceLines, SHApproachTypes, SHLaserProcessSeq, SHLaserSeq, SHRouteAroundHoles, SHPrePiercePartwise, 
  SHPrePierceReverseSeq, SHMovePiercePts, SHRouteSmallHoleThreshold, SHRouteAllowance, SHRouteMaxPenalty, SHRaiseHeadOverOuterContour, SHElemSortStart, SHElemSortDirection, 
  SHElementSort, SHOpenPlineProcess, SHChooseCCBy, SHNoCornerProcAngle, SHCornerDetours, SHCornerDwell, SHCornerDwellTime, SHCornerRoundingRadius, SHCornerLoopingRadius, SHCornerRoundingTolerance, 
  SHMaxLoopingExtension, SHBackCutOpenPlines, SHScrapGridAppLength, SHScrapGridSize, SHSliceJointGapPart, SHSliceJointGapSheet, SHSliceMeasureDist, SHSliceOvertravel, SHSlicePierceDistFromPart, SHSliceSheet, 
  SHCreateRemnantSheet, SHSliceSheetXSpacing, SHSliceSheetYSpacing, SHMinRemnantSheetWidth, SHFinalCutXOffset, SHSliceAtEnd, SHReducedApp, SHEscapeOn, SHShowSlatPins, SHSlatDistance, 
  SHSupportPinDistance, SHFirstSlatOffset, SHMovePiercePtsForTipping, SHShtLoadErrorX, SHShtLoadErrorY, SHShtLoadErrorAng, SHRouteAllowanceTipping, SHMicrojointNestedHoles, SHInfiniteBInventory, SHMarkingRules, 
  SHVaporize, SHVaporizePtRadius, SHVaporizeMarking, SHCLCStrategy, SHUseTIOWhenNoIslands, SHLongPartsAcrossSlats, SHMicrojointType, SHSlatsAlongX, SHOffsetAlternateSlats, SHFirstPinOffset, 
  SHLoadingCorner, SHMeasureCorner, SHMaxHeadDownTraverseDist, SHNanoJointStability, SHShearedSheet, SHShearedSheetMargins, SHMicrojointSpacingOnSliceCut, SHMarkRemainderSheet, SHUsePieStrategy, SHPieStrategyRange, 
  SHPieLength, SHShowSheetWorkingRanges,
} // EProp
