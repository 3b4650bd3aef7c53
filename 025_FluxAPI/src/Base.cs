/*
 * Exposes internal Flux settings, pallet, pose and importer objects to API callers through thin
 * wrapper classes. Most classes keep the wrapped object in a readonly field and forward
 * properties, ToString, GetHashCode and Equals to it. Their Wrap helpers return null for null and
 * otherwise build a fresh wrapper, so two reads of the same object give distinct instances that
 * still compare equal. Setters write straight into the shared underlying object. Enum properties
 * convert between API and internal enums by plain casts, and container settings hand out new child
 * wrappers on each read.
 */
using System.Collections.Generic;
using System.Linq;

namespace Flux.API {
/// <summary>
/// Read-only view of a pallet storage. The constructor passes the same q to the BStorage base and
/// to Q3, so inherited storage members and the pallet-specific members below read one object.
/// </summary>
public class BPallet : BStorage {
   /// <summary>
   /// Typed reference to the pallet, kept beside the base's copy so pallet-only members can be read
   /// without casting.
   /// </summary>
   internal readonly Flux.BPallet Q3;
   protected internal BPallet(Flux.BPallet q) : base(q) => Q3 = q;
   /// <summary>
   /// A null input gives null rather than a wrapper around nothing, so a failed lookup reaches the
   /// caller as null. Any other input gets a new wrapper on every call.
   /// </summary>
   internal static BPallet Wrap(Flux.BPallet q)
      => (q == null ? null : new BPallet(q));

   public override string ToString() => Q3.ToString();
   public override int GetHashCode() => Q3.GetHashCode();
   /// <summary>
   /// Equality tests the Q member inherited from BStorage against the other pallet's Q, so two
   /// separate wrappers over one pallet are equal. Any object that is not a BPallet is unequal.
   /// </summary>
   public override bool Equals(object obj)
      => (obj is BPallet x) && x.Q.Equals(Q);

   /// <summary>
   /// The five pallet properties have getters only, so pallet data cannot be changed through this
   /// wrapper.
   /// </summary>
   public float Payload => Q3.Payload;
   public float StackHeight => Q3.StackHeight;
   public bool Inclined => Q3.Inclined;
   public bool IsBasket => Q3.IsBasket;
   public bool IsConveyor => Q3.IsConveyor;

   /// <summary>
   /// The new modifier hides BStorage.Get so that callers going through BPallet get a typed result.
   /// When Flux.BPallet.Get returns null, Wrap passes that null on.
   /// </summary>
   public static new BPallet Get(string name) => Wrap(Flux.BPallet.Get(name));
}

/// <summary>
/// Per-operation bend parameters, all readable and writable. Every write lands in the wrapped
/// object, so other holders of that object see it. One such holder is BendCAMSettings.OpDefault.
/// </summary>
public class BendOpSettings {
   internal readonly Flux.BendOpSettings Q;
   /// <summary>
   /// The constructor does not check q for null; Wrap is the null-aware way to build one.
   /// </summary>
   protected internal BendOpSettings(Flux.BendOpSettings q) => Q = q;
   internal static BendOpSettings Wrap(Flux.BendOpSettings q)
      => (q == null ? null : new BendOpSettings(q));

   public override string ToString() => Q.ToString();
   public override int GetHashCode() => Q.GetHashCode();
   /// <summary>
   /// Equality compares the wrapped objects, not wrapper identity.
   /// </summary>
   public override bool Equals(object obj)
      => (obj is BendOpSettings x) && x.Q.Equals(Q);

   public float AngleCorrection { get => Q.AngleCorrection; set => Q.AngleCorrection = value; }
   public float BADecompression { get => Q.BADecompression; set => Q.BADecompression = value; }
   public float BADownSpeed { get => Q.BADownSpeed; set => Q.BADownSpeed = value; }
   /// <summary>
   /// The casts map enums by numeric value and do no validation. If an API member has value 2, the
   /// internal enum receives 2 whatever name it carries there, so both enums must keep matching
   /// values.
   /// </summary>
   public EBAMethod BAMethod { get => (Flux.API.EBAMethod)Q.BAMethod; set => Q.BAMethod = (Flux.Sheaf.EBAMethod)value; }
   public float BAStaticAngle { get => Q.BAStaticAngle; set => Q.BAStaticAngle = value; }
   public float BAStaticSpeed { get => Q.BAStaticSpeed; set => Q.BAStaticSpeed = value; }
   public float BATiltAngle { get => Q.BATiltAngle; set => Q.BATiltAngle = value; }
   public float BATiltSpeed { get => Q.BATiltSpeed; set => Q.BATiltSpeed = value; }
   public float BAUpSpeed { get => Q.BAUpSpeed; set => Q.BAUpSpeed = value; }
   /// <summary>
   /// The same EBendSafety cast is used by BGModeOverride in BendCAMSettings, so both properties
   /// depend on the same value mapping.
   /// </summary>
   public EBendSafety BendSafetyMethod { get => (Flux.API.EBendSafety)Q.BendSafetyMethod; set => Q.BendSafetyMethod = (Flux.Sheaf.EBendSafety)value; }
   public float BendToolShorterBy { get => Q.BendToolShorterBy; set => Q.BendToolShorterBy = value; }
   public EBGMovePath BGMovePath { get => (Flux.API.EBGMovePath)Q.BGMovePath; set => Q.BGMovePath = (Flux.Sheaf.EBGMovePath)value; }
   public bool BGParallelRetract { get => Q.BGParallelRetract; set => Q.BGParallelRetract = value; }
   public EBGTransition BGTransition { get => (Flux.API.EBGTransition)Q.BGTransition; set => Q.BGTransition = (Flux.Sheaf.EBGTransition)value; }
   public float BGTransitionDelay { get => Q.BGTransitionDelay; set => Q.BGTransitionDelay = value; }
   public float BGXSpeed { get => Q.BGXSpeed; set => Q.BGXSpeed = value; }
   public float BGY1Speed { get => Q.BGY1Speed; set => Q.BGY1Speed = value; }
   public float BGY2Speed { get => Q.BGY2Speed; set => Q.BGY2Speed = value; }
   public float BGZ1Speed { get => Q.BGZ1Speed; set => Q.BGZ1Speed = value; }
   public float BGZ2Speed { get => Q.BGZ2Speed; set => Q.BGZ2Speed = value; }
   public EFootSwitch FootSwitch { get => (Flux.API.EFootSwitch)Q.FootSwitch; set => Q.FootSwitch = (Flux.Sheaf.EFootSwitch)value; }
   public float HemMutePoint { get => Q.HemMutePoint; set => Q.HemMutePoint = value; }
   public float MinAirgap { get => Q.MinAirgap; set => Q.MinAirgap = value; }
   public bool RamAutoDecompress { get => Q.RamAutoDecompress; set => Q.RamAutoDecompress = value; }
   public float RamBendDelay { get => Q.RamBendDelay; set => Q.RamBendDelay = value; }
   public float RamMinZOpen { get => Q.RamMinZOpen; set => Q.RamMinZOpen = value; }
   public float RamPinchCorrect { get => Q.RamPinchCorrect; set => Q.RamPinchCorrect = value; }
   public float RamPinchDelay { get => Q.RamPinchDelay; set => Q.RamPinchDelay = value; }
   public float RamVBend { get => Q.RamVBend; set => Q.RamVBend = value; }
   public float RamVClosing { get => Q.RamVClosing; set => Q.RamVClosing = value; }
   public float RamVDecompress { get => Q.RamVDecompress; set => Q.RamVDecompress = value; }
   public float RamVOpen { get => Q.RamVOpen; set => Q.RamVOpen = value; }
   public float RamVPinch { get => Q.RamVPinch; set => Q.RamVPinch = value; }
   public float RamZDecompress { get => Q.RamZDecompress; set => Q.RamZDecompress = value; }
   public float RamZOpen { get => Q.RamZOpen; set => Q.RamZOpen = value; }
   public float RamZRelease { get => Q.RamZRelease; set => Q.RamZRelease = value; }
   public float RamZSafety { get => Q.RamZSafety; set => Q.RamZSafety = value; }
   public float SafetyStopAngle { get => Q.SafetyStopAngle; set => Q.SafetyStopAngle = value; }
}

/// <summary>
/// CAM-level bend settings. Besides its own scalar and enum fields, it exposes the cell settings
/// and the default per-operation settings as wrappers over its child objects.
/// </summary>
public class BendCAMSettings {
   internal readonly Flux.BendCAMSettings Q;
   protected internal BendCAMSettings(Flux.BendCAMSettings q) => Q = q;
   internal static BendCAMSettings Wrap(Flux.BendCAMSettings q)
      => (q == null ? null : new BendCAMSettings(q));

   public override string ToString() => Q.ToString();
   public override int GetHashCode() => Q.GetHashCode();
   public override bool Equals(object obj)
      => (obj is BendCAMSettings x) && x.Q.Equals(Q);

   public float ACB2SensorLength { get => Q.ACB2SensorLength; set => Q.ACB2SensorLength = value; }
   public float ACB3SensorLength { get => Q.ACB3SensorLength; set => Q.ACB3SensorLength = value; }
   public float ACBErrorTolerance { get => Q.ACBErrorTolerance; set => Q.ACBErrorTolerance = value; }
   public float ACBLParkPosition { get => Q.ACBLParkPosition; set => Q.ACBLParkPosition = value; }
   public float ACBWarnTolerance { get => Q.ACBWarnTolerance; set => Q.ACBWarnTolerance = value; }
   /// <summary>
   /// The cast maps by value, like every enum property here.
   /// </summary>
   public EBendCalc BendCalc { get => (Flux.API.EBendCalc)Q.BendCalc; set => Q.BendCalc = (Flux.Sheaf.EBendCalc)value; }
   /// <summary>
   /// BendGAP2D and BendGAP3D share the EGAPStrategy type but are stored in separate internal
   /// fields, so setting one leaves the other unchanged.
   /// </summary>
   public EGAPStrategy BendGAP2D { get => (Flux.API.EGAPStrategy)Q.BendGAP2D; set => Q.BendGAP2D = (Flux.Sheaf.EGAPStrategy)value; }
   public EGAPStrategy BendGAP3D { get => (Flux.API.EGAPStrategy)Q.BendGAP3D; set => Q.BendGAP3D = (Flux.Sheaf.EGAPStrategy)value; }
   public float BGAlwaysPullbackThickness { get => Q.BGAlwaysPullbackThickness; set => Q.BGAlwaysPullbackThickness = value; }
   public EBGClampStrategy BGClampStrategy { get => (Flux.API.EBGClampStrategy)Q.BGClampStrategy; set => Q.BGClampStrategy = (Flux.Sheaf.EBGClampStrategy)value; }
   public EBendSafety BGModeOverride { get => (Flux.API.EBendSafety)Q.BGModeOverride; set => Q.BGModeOverride = (Flux.Sheaf.EBendSafety)value; }
   /// <summary>
   /// There is no setter, and BendCellSettings itself has getters only, so cell geometry can be
   /// read here but not changed. Each read builds a new wrapper.
   /// </summary>
   public BendCellSettings Cell => BendCellSettings.Wrap(Q.Cell);
   public bool CheckBToolOverload { get => Q.CheckBToolOverload; set => Q.CheckBToolOverload = value; }
   public float HemPrebendAngle { get => Q.HemPrebendAngle; set => Q.HemPrebendAngle = value; }
   public bool IgnoreBToolHints { get => Q.IgnoreBToolHints; set => Q.IgnoreBToolHints = value; }
   public bool InfiniteBInventory { get => Q.InfiniteBInventory; set => Q.InfiniteBInventory = value; }
   /// <summary>
   /// The property has no setter, so the default object cannot be replaced. Its fields can still be
   /// edited through the returned wrapper, and those writes go into the object that Q.OpDefault
   /// returned.
   /// </summary>
   public BendOpSettings OpDefault => BendOpSettings.Wrap(Q.OpDefault);
   public bool UseACBSpeedAsDefault { get => Q.UseACBSpeedAsDefault; set => Q.UseACBSpeedAsDefault = value; }

   /// <summary>
   /// Runs in place on the wrapped settings. Child wrappers share the underlying objects, so values
   /// read through them afterwards reflect any change it makes.
   /// </summary>
   public void Normalize() => Q.Normalize();
}

/// <summary>
/// Read-only cell geometry: robot position and track limits, all exposed as getters only.
/// </summary>
public class BendCellSettings {
   internal readonly Flux.BendCellSettings Q;
   protected internal BendCellSettings(Flux.BendCellSettings q) => Q = q;
   internal static BendCellSettings Wrap(Flux.BendCellSettings q)
      => (q == null ? null : new BendCellSettings(q));

   public override string ToString() => Q.ToString();
   public override int GetHashCode() => Q.GetHashCode();
   public override bool Equals(object obj)
      => (obj is BendCellSettings x) && x.Q.Equals(Q);

   public float RobotPosY => Q.RobotPosY;
   public float RobotPosZ => Q.RobotPosZ;
   public float TrackMaxX => Q.TrackMaxX;
   public float TrackMinX => Q.TrackMinX;
}

/// <summary>
/// Unlike the other classes here, this one creates its own internal importer and has no Wrap or
/// Equals override, so two instances are equal only when they are the same reference.
/// </summary>
public class BGripperImporter {
   internal readonly Flux.BGripperImporter Q;
   /// <summary>
   /// Each instance owns a separate importer, so the results of one instance's Load are not visible
   /// through another.
   /// </summary>
   public BGripperImporter() => Q = new Flux.BGripperImporter();

   /// <summary>
   /// Failed passes the internal list straight through on every read. Each entry pairs a name with
   /// its reason, and nothing is cached.
   /// </summary>
   public IReadOnlyList<(string Name, string Reason)> Failed => Q.Failed;
   /// <summary>
   /// Built on first read by wrapping each internal item, then kept in _imported. The cache is
   /// never cleared, so read this only after Load. If it is first read before Load while the
   /// internal list is empty, it stays empty for the life of this object.
   /// </summary>
   public IReadOnlyList<BCupGrip> Imported => _imported ??= Q.Imported.Select(BCupGrip.Wrap).ToList();
   /// <summary>
   /// Cached in the same way as Imported, with the same rule that it must be read after Load.
   /// </summary>
   public IReadOnlyList<BCupGrip> Updated => _updated ??= Q.Updated.Select(BCupGrip.Wrap).ToList();
   /// <summary>
   /// Backing caches for Imported and Updated. Each stays null until its first read.
   /// </summary>
   private System.Collections.Generic.IReadOnlyList<BCupGrip> _imported, _updated;

   /// <summary>
   /// Hands the file names to the internal importer, which fills the Failed, Imported and Updated
   /// lists.
   /// </summary>
   public void Load(IEnumerable<string> files) => Q.Load(files);
   /// <summary>
   /// Forwards to the internal importer. What gets written is decided there.
   /// </summary>
   public void Save() => Q.Save();
}

/// <summary>
/// Wraps a robot pose made of joint axes and transforms. Holding, IsForwardK and WristToTip are
/// read-only, while the other properties can be written.
/// </summary>
public class BRobotPose {
   internal readonly Flux.BRobotPose Q;
   protected internal BRobotPose(Flux.BRobotPose q) => Q = q;
   internal static BRobotPose Wrap(Flux.BRobotPose q)
      => (q == null ? null : new BRobotPose(q));

   public override string ToString() => Q.ToString();
   public override int GetHashCode() => Q.GetHashCode();
   public override bool Equals(object obj)
      => (obj is BRobotPose x) && x.Q.Equals(Q);

   public double[] Axes { get => Q.Axes; set => Q.Axes = value; }
   public bool Holding => Q.Holding;
   public bool IsForwardK => Q.IsForwardK;
   /// <summary>
   /// The getter wraps the stored transform on each read. The setter stores value?.Q, so assigning
   /// null clears the internal transform instead of throwing.
   /// </summary>
   public Matrix3 PartXfm { get => Matrix3.Wrap(Q.PartXfm); set => Q.PartXfm = value?.Q; }
   /// <summary>
   /// There is no setter, so the wrist-to-tip transform can only be read here.
   /// </summary>
   public Matrix3 WristToTip => Matrix3.Wrap(Q.WristToTip);
   /// <summary>
   /// Same pattern as PartXfm: a null assignment stores null.
   /// </summary>
   public Matrix3 WristXfm { get => Matrix3.Wrap(Q.WristXfm); set => Q.WristXfm = value?.Q; }
}

/// <summary>
/// Sheet grain, margin and size for a layout.
/// </summary>
public class SheetSettings {
   internal readonly Flux.SheetSettings Q;
   protected internal SheetSettings(Flux.SheetSettings q) => Q = q;
   internal static SheetSettings Wrap(Flux.SheetSettings q)
      => (q == null ? null : new SheetSettings(q));

   public override string ToString() => Q.ToString();
   public override int GetHashCode() => Q.GetHashCode();
   public override bool Equals(object obj)
      => (obj is SheetSettings x) && x.Q.Equals(Q);

   /// <summary>
   /// Unlike the bend enums, this cast targets Flux.EGrain directly, but it is still by numeric
   /// value.
   /// </summary>
   public EGrain Grain { get => (Flux.API.EGrain)Q.Grain; set => Q.Grain = (Flux.EGrain)value; }
   /// <summary>
   /// The getter builds a new Margin2 from the stored value on each read. To change the margin,
   /// assign the whole property, and the setter stores value.Q.
   /// </summary>
   public Margin2 SheetMargin { get => new Margin2(Q.SheetMargin); set => Q.SheetMargin = value.Q; }
   /// <summary>
   /// Size follows the same rule: build a Size2 and assign it, because the setter takes value.Q.
   /// </summary>
   public Size2 SheetSize { get => new Size2(Q.SheetSize); set => Q.SheetSize = value.Q; }
}

/// <summary>
/// Slat and support-pin spacing for the work table, forwarded field by field.
/// </summary>
public class WorkSupportSettings {
   internal readonly Flux.WorkSupportSettings Q;
   protected internal WorkSupportSettings(Flux.WorkSupportSettings q) => Q = q;
   internal static WorkSupportSettings Wrap(Flux.WorkSupportSettings q)
      => (q == null ? null : new WorkSupportSettings(q));

   public override string ToString() => Q.ToString();
   public override int GetHashCode() => Q.GetHashCode();
   public override bool Equals(object obj)
      => (obj is WorkSupportSettings x) && x.Q.Equals(Q);

   public float FirstPinOffset { get => Q.FirstPinOffset; set => Q.FirstPinOffset = value; }
   public float FirstSlatOffset { get => Q.FirstSlatOffset; set => Q.FirstSlatOffset = value; }
   public bool OffsetAlternateSlats { get => Q.OffsetAlternateSlats; set => Q.OffsetAlternateSlats = value; }
   public float SlatDistance { get => Q.SlatDistance; set => Q.SlatDistance = value; }
   /// <summary>
   /// SlatsAlongX is a boolean, so slats run either along X or, when false, the other way.
   /// </summary>
   public bool SlatsAlongX { get => Q.SlatsAlongX; set => Q.SlatsAlongX = value; }
   public float SupportPinDistance { get => Q.SupportPinDistance; set => Q.SupportPinDistance = value; }
}

/// <summary>
/// Where the sheet is loaded and measured, plus load offsets and error allowances.
/// </summary>
public class SheetHandlingSettings {
   internal readonly Flux.SheetHandlingSettings Q;
   protected internal SheetHandlingSettings(Flux.SheetHandlingSettings q) => Q = q;
   internal static SheetHandlingSettings Wrap(Flux.SheetHandlingSettings q)
      => (q == null ? null : new SheetHandlingSettings(q));

   public override string ToString() => Q.ToString();
   public override int GetHashCode() => Q.GetHashCode();
   public override bool Equals(object obj)
      => (obj is SheetHandlingSettings x) && x.Q.Equals(Q);

   /// <summary>
   /// The corner enums cast to Flux.ECorner by numeric value. NestSettings.NestStartCorner uses the
   /// same mapping.
   /// </summary>
   public ECorner LoadingCorner { get => (Flux.API.ECorner)Q.LoadingCorner; set => Q.LoadingCorner = (Flux.ECorner)value; }
   public ECorner MeasureCorner { get => (Flux.API.ECorner)Q.MeasureCorner; set => Q.MeasureCorner = (Flux.ECorner)value; }
   public float SheetOffsetX { get => Q.SheetOffsetX; set => Q.SheetOffsetX = value; }
   public float SheetOffsetY { get => Q.SheetOffsetY; set => Q.SheetOffsetY = value; }
   public float ShtLoadErrorAng { get => Q.ShtLoadErrorAng; set => Q.ShtLoadErrorAng = value; }
   public float ShtLoadErrorX { get => Q.ShtLoadErrorX; set => Q.ShtLoadErrorX = value; }
   public float ShtLoadErrorY { get => Q.ShtLoadErrorY; set => Q.ShtLoadErrorY = value; }
}

/// <summary>
/// Nesting options. Each property forwards directly to the wrapped object with no checks of its
/// own.
/// </summary>
public class NestSettings {
   internal readonly Flux.NestSettings Q;
   protected internal NestSettings(Flux.NestSettings q) => Q = q;
   internal static NestSettings Wrap(Flux.NestSettings q)
      => (q == null ? null : new NestSettings(q));

   public override string ToString() => Q.ToString();
   public override int GetHashCode() => Q.GetHashCode();
   public override bool Equals(object obj)
      => (obj is NestSettings x) && x.Q.Equals(Q);

   public bool LessNestPatterns { get => Q.LessNestPatterns; set => Q.LessNestPatterns = value; }
   public bool LongPartsAcrossSlats { get => Q.LongPartsAcrossSlats; set => Q.LongPartsAcrossSlats = value; }
   public bool NestInsideHoles { get => Q.NestInsideHoles; set => Q.NestInsideHoles = value; }
   /// <summary>
   /// Uses the same ECorner value mapping as SheetHandlingSettings.
   /// </summary>
   public ECorner NestStartCorner { get => (Flux.API.ECorner)Q.NestStartCorner; set => Q.NestStartCorner = (Flux.ECorner)value; }
   public float PartGap { get => Q.PartGap; set => Q.PartGap = value; }
   public bool SpreadOutLastLayout { get => Q.SpreadOutLastLayout; set => Q.SpreadOutLastLayout = value; }
   public bool SpreadOutPartsOnLayout { get => Q.SpreadOutPartsOnLayout; set => Q.SpreadOutPartsOnLayout = value; }
}

/// <summary>
/// Options for slicing the skeleton and keeping remnant sheets.
/// </summary>
public class SkeletonSettings {
   internal readonly Flux.SkeletonSettings Q;
   protected internal SkeletonSettings(Flux.SkeletonSettings q) => Q = q;
   internal static SkeletonSettings Wrap(Flux.SkeletonSettings q)
      => (q == null ? null : new SkeletonSettings(q));

   public override string ToString() => Q.ToString();
   public override int GetHashCode() => Q.GetHashCode();
   public override bool Equals(object obj)
      => (obj is SkeletonSettings x) && x.Q.Equals(Q);

   public bool CreateRemnantSheet { get => Q.CreateRemnantSheet; set => Q.CreateRemnantSheet = value; }
   public float FinalCutXOffset { get => Q.FinalCutXOffset; set => Q.FinalCutXOffset = value; }
   public bool MarkRemainderSheet { get => Q.MarkRemainderSheet; set => Q.MarkRemainderSheet = value; }
   /// <summary>
   /// This is the only int among the skeleton properties; the other numeric properties are float.
   /// </summary>
   public int MicrojointSpacingOnSliceCut { get => Q.MicrojointSpacingOnSliceCut; set => Q.MicrojointSpacingOnSliceCut = value; }
   public float MinRemnantSheetWidth { get => Q.MinRemnantSheetWidth; set => Q.MinRemnantSheetWidth = value; }
   public bool PreferRemSheetAlongLongDim { get => Q.PreferRemSheetAlongLongDim; set => Q.PreferRemSheetAlongLongDim = value; }
   public bool SliceAtEnd { get => Q.SliceAtEnd; set => Q.SliceAtEnd = value; }
   public float SliceJointGapPart { get => Q.SliceJointGapPart; set => Q.SliceJointGapPart = value; }
   public float SliceJointGapSheet { get => Q.SliceJointGapSheet; set => Q.SliceJointGapSheet = value; }
   public float SliceMeasureDist { get => Q.SliceMeasureDist; set => Q.SliceMeasureDist = value; }
   public float SliceOvertravel { get => Q.SliceOvertravel; set => Q.SliceOvertravel = value; }
   public float SlicePierceDistFromPart { get => Q.SlicePierceDistFromPart; set => Q.SlicePierceDistFromPart = value; }
   public bool SliceSheet { get => Q.SliceSheet; set => Q.SliceSheet = value; }
   public float SliceSheetXSpacing { get => Q.SliceSheetXSpacing; set => Q.SliceSheetXSpacing = value; }
   public float SliceSheetYSpacing { get => Q.SliceSheetYSpacing; set => Q.SliceSheetYSpacing = value; }
}

/// <summary>
/// Three display toggles for the layout view.
/// </summary>
public class LayoutViewSettings {
   internal readonly Flux.LayoutViewSettings Q;
   protected internal LayoutViewSettings(Flux.LayoutViewSettings q) => Q = q;
   internal static LayoutViewSettings Wrap(Flux.LayoutViewSettings q)
      => (q == null ? null : new LayoutViewSettings(q));

   public override string ToString() => Q.ToString();
   public override int GetHashCode() => Q.GetHashCode();
   public override bool Equals(object obj)
      => (obj is LayoutViewSettings x) && x.Q.Equals(Q);

   public bool ShowSequenceLines { get => Q.ShowSequenceLines; set => Q.ShowSequenceLines = value; }
   public bool ShowSheetWorkingRanges { get => Q.ShowSheetWorkingRanges; set => Q.ShowSheetWorkingRanges = value; }
   public bool ShowSlatPins { get => Q.ShowSlatPins; set => Q.ShowSlatPins = value; }
}

/// <summary>
/// Groups five layout sub-settings. Each getter wraps the matching child object on every read.
/// There are no setters, so children cannot be replaced here, but their fields can be edited
/// through the returned wrappers, and those edits reach the shared children.
/// </summary>
public class LayoutSettings {
   internal readonly Flux.LayoutSettings Q;
   protected internal LayoutSettings(Flux.LayoutSettings q) => Q = q;
   internal static LayoutSettings Wrap(Flux.LayoutSettings q)
      => (q == null ? null : new LayoutSettings(q));

   public override string ToString() => Q.ToString();
   public override int GetHashCode() => Q.GetHashCode();
   public override bool Equals(object obj)
      => (obj is LayoutSettings x) && x.Q.Equals(Q);

   public NestSettings Nest => NestSettings.Wrap(Q.Nest);
   public SheetSettings Sheet => SheetSettings.Wrap(Q.Sheet);
   public SheetHandlingSettings SheetHandling => SheetHandlingSettings.Wrap(Q.SheetHandling);
   public SkeletonSettings Skeleton => SkeletonSettings.Wrap(Q.Skeleton);
   public WorkSupportSettings Support => WorkSupportSettings.Wrap(Q.Support);
}

/// <summary>
/// Laser sequencing, routing and piercing options.
/// </summary>
public class LaserSeqSettings {
   internal readonly Flux.LaserSeqSettings Q;
   protected internal LaserSeqSettings(Flux.LaserSeqSettings q) => Q = q;
   internal static LaserSeqSettings Wrap(Flux.LaserSeqSettings q)
      => (q == null ? null : new LaserSeqSettings(q));

   public override string ToString() => Q.ToString();
   public override int GetHashCode() => Q.GetHashCode();
   public override bool Equals(object obj)
      => (obj is LaserSeqSettings x) && x.Q.Equals(Q);

   public bool CutWithSingleHead { get => Q.CutWithSingleHead; set => Q.CutWithSingleHead = value; }
   public bool HeadUpAtEndOfPartProg { get => Q.HeadUpAtEndOfPartProg; set => Q.HeadUpAtEndOfPartProg = value; }
   /// <summary>
   /// Both laser enums cast to Flux.Sheaf types by numeric value, so the API and internal enums
   /// must keep matching values.
   /// </summary>
   public ELaserProcessSeq LaserProcessSeq { get => (Flux.API.ELaserProcessSeq)Q.LaserProcessSeq; set => Q.LaserProcessSeq = (Flux.Sheaf.ELaserProcessSeq)value; }
   public ELaserSeq LaserSeq { get => (Flux.API.ELaserSeq)Q.LaserSeq; set => Q.LaserSeq = (Flux.Sheaf.ELaserSeq)value; }
   public float MaxHeadDownTraverseDist { get => Q.MaxHeadDownTraverseDist; set => Q.MaxHeadDownTraverseDist = value; }
   public bool MicrojointNestedHoles { get => Q.MicrojointNestedHoles; set => Q.MicrojointNestedHoles = value; }
   public bool MovePiercePts { get => Q.MovePiercePts; set => Q.MovePiercePts = value; }
   public bool MovePiercePtsForTipping { get => Q.MovePiercePtsForTipping; set => Q.MovePiercePtsForTipping = value; }
   public float OvershootHeight { get => Q.OvershootHeight; set => Q.OvershootHeight = value; }
   public bool PrePiercePartwise { get => Q.PrePiercePartwise; set => Q.PrePiercePartwise = value; }
   public float RouteAllowance { get => Q.RouteAllowance; set => Q.RouteAllowance = value; }
   /// <summary>
   /// The tipping variants of route allowance and pierce moves are separate fields, so setting
   /// RouteAllowance leaves RouteAllowanceTipping as it was.
   /// </summary>
   public float RouteAllowanceTipping { get => Q.RouteAllowanceTipping; set => Q.RouteAllowanceTipping = value; }
   public bool RouteAroundHoles { get => Q.RouteAroundHoles; set => Q.RouteAroundHoles = value; }
   public float RouteMaxPenalty { get => Q.RouteMaxPenalty; set => Q.RouteMaxPenalty = value; }
   public float RouteSmallHoleThreshold { get => Q.RouteSmallHoleThreshold; set => Q.RouteSmallHoleThreshold = value; }
}
} // ns
