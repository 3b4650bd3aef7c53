/*
 * Groups the layout options into typed settings objects that read and write their values through a
 * shared site. LayoutSettings hands out one wrapper per area: nesting, repositioning, sheet, sheet
 * handling, skeleton cutting and work support. Each wrapper is built on the same Site. Every
 * property below is a thin accessor that forwards to the inherited Get, GetB, GetF, GetN or GetS
 * with an SH key, and to Set with that same key. None of these classes declares a field of its
 * own, so any value a wrapper shows comes through the inherited accessors.
 */
using System;

namespace Flux;

/// <summary>
/// Each of its six properties builds a fresh wrapper on every read and passes along this object's
/// Site. Two reads of Nest are therefore different objects, so compare the values they expose
/// rather than the wrappers.
/// </summary>
public class LayoutSettings : Sheaf {
	/// <summary>
	/// The site is handed straight to Sheaf; no class in this file keeps it again.
	/// </summary>
	public LayoutSettings(ISheafSite site)
		: base(site)
	{
	}
	//---------------------------------------------------------------------------
	[Nom(6014)]
	public NestSettings Nest => new NestSettings(Site);
	//---------------------------------------------------------------------------
	[Skip]
	[Nom(20)]
	public LayoutRepoSettings Repo => new LayoutRepoSettings(Site);
	//---------------------------------------------------------------------------
	[Nom(6015)]
	public SheetSettings Sheet => new SheetSettings(Site);
	//---------------------------------------------------------------------------
	[Nom(6293)]
	public SheetHandlingSettings SheetHandling => new SheetHandlingSettings(Site);
	//---------------------------------------------------------------------------
	[Nom(6074)]
	public SkeletonSettings Skeleton => new SkeletonSettings(Site);
	//---------------------------------------------------------------------------
	[Nom(6147)]
	public WorkSupportSettings Support => new WorkSupportSettings(Site);
}
//-----------------------------------------------------------------------------
public class SheetSettings : Sheaf {
	/// <summary>
	/// Holds sheet size, margin and grain, plus three clamp options that carry Skip. The Length and
	/// Range attributes are only data on the property: the setters themselves pass the value to Set
	/// without checking it against 100 to 20000 or 0 to 200.
	/// </summary>
	public SheetSettings(ISheafSite site)
		: base(site)
	{
	}
	//---------------------------------------------------------------------------
	[GroupNom(6018)]
	[Length,Range(100,20000,50)]
	public Size2 SheetSize {
		// Structured values such as Size2 and Margin2 go through the generic Get<T>, while plain
		// flags and numbers use GetB and GetF. The type named here is the one the stored value is
		// read back as.
		get => Get<Size2>(SH.SheetSize);
		set => Set(SH.SheetSize,value);
	}
	//---------------------------------------------------------------------------
	[Length,Range(0,200,1)]
	public Margin2 SheetMargin {
		get => Get<Margin2>(SH.SheetMargin);
		set => Set(SH.SheetMargin,value);
	}
	//---------------------------------------------------------------------------
	public EGrain Grain {
		// The property is named Grain, but its key is SH.SheetGrain, so a search for a key named
		// after the property will miss it.
		get => Get<EGrain>(SH.SheetGrain);
		set => Set(SH.SheetGrain,value);
	}
	//---------------------------------------------------------------------------
	[Skip]
	public float[] ClampsPos {
		// The setter passes whatever array it is given, including null, straight to Set.
		get => Get<float[]>(SH.ClampsPos);
		set => Set(SH.ClampsPos,value);
	}
	//---------------------------------------------------------------------------
	[Skip]
	public bool ClampSafeTraverse {
		// The two clamp flags and the clamp position list are all marked Skip, like ClampMove
		// below.
		get => GetB(SH.ClampSafeTraverse);
		set => Set(SH.ClampSafeTraverse,value);
	}
	//---------------------------------------------------------------------------
	[Skip]
	public EClampMove ClampMove {
		get => Get<EClampMove>(SH.ClampMove);
		set => Set(SH.ClampMove,value);
	}
}
//-----------------------------------------------------------------------------
public class WorkSupportSettings : Sheaf {
	/// <summary>
	/// Slat and support-pin spacing for the work support. The two spacing values carry a Range
	/// starting at 5, while the two first-offset values start at 0, so in the attribute data only
	/// the offsets admit zero.
	/// </summary>
	public WorkSupportSettings(ISheafSite site)
		: base(site)
	{
	}
	//---------------------------------------------------------------------------
	[GroupNom(6146),Length,Range(5,1000,1)]
	public float SlatDistance {
		// GroupNom(6146) sits on this first property only; the five members after it carry no
		// GroupNom of their own.
		get => GetF(SH.SlatDistance);
		set => Set(SH.SlatDistance,value);
	}
	//---------------------------------------------------------------------------
	[Length,Range(0,1000,1)]
	public float FirstSlatOffset {
		get => GetF(SH.FirstSlatOffset);
		set => Set(SH.FirstSlatOffset,value);
	}
	//---------------------------------------------------------------------------
	[Length,Range(0,1000,1)]
	public float FirstPinOffset {
		get => GetF(SH.FirstPinOffset);
		set => Set(SH.FirstPinOffset,value);
	}
	//---------------------------------------------------------------------------
	[Length,Range(5,1000,1)]
	public float SupportPinDistance {
		get => GetF(SH.SupportPinDistance);
		set => Set(SH.SupportPinDistance,value);
	}
	//---------------------------------------------------------------------------
	public bool SlatsAlongX {
		// SlatsAlongX and OffsetAlternateSlats are plain flags with no Length or Range data, read
		// with GetB.
		get => GetB(SH.SlatsAlongX);
		set => Set(SH.SlatsAlongX,value);
	}
	//---------------------------------------------------------------------------
	public bool OffsetAlternateSlats {
		get => GetB(SH.OffsetAlternateSlats);
		set => Set(SH.OffsetAlternateSlats,value);
	}
}
//-----------------------------------------------------------------------------
public class NestSettings : Sheaf {
	/// <summary>
	/// Nesting options. All members except NestStartCorner carry Salient. PartGap is the only float
	/// here, with a Range step of 0.5, and its Info names an image file where the others give a
	/// number. LessNestPatterns has no Info.
	/// </summary>
	public NestSettings(ISheafSite site)
		: base(site)
	{
	}
	//---------------------------------------------------------------------------
	[GroupNom(6019)]
	[Length,Range(0,50,0.5),Salient,Info("Partgap.png")]
	public float PartGap {
		// Read with GetF. The Range data runs from 0, so a zero gap lies inside it.
		get => GetF(SH.PartGap);
		set => Set(SH.PartGap,value);
	}
	//---------------------------------------------------------------------------
	public ECorner NestStartCorner {
		// The start corner is an enum read through Get<ECorner>, not a flag.
		get => Get<ECorner>(SH.NestStartCorner);
		set => Set(SH.NestStartCorner,value);
	}
	//---------------------------------------------------------------------------
	[Salient,Info(9001)]
	public bool NestInsideHoles {
		get => GetB(SH.NestInsideHoles);
		set => Set(SH.NestInsideHoles,value);
	}
	//---------------------------------------------------------------------------
	[Salient,Info(9002)]
	public bool SpreadOutLastLayout {
		get => GetB(SH.SpreadOutLastLayout);
		set => Set(SH.SpreadOutLastLayout,value);
	}
	//---------------------------------------------------------------------------
	[Salient,Info(9003)]
	public bool LongPartsAcrossSlats {
		get => GetB(SH.LongPartsAcrossSlats);
		set => Set(SH.LongPartsAcrossSlats,value);
	}
	//---------------------------------------------------------------------------
	[Salient]
	public bool LessNestPatterns {
		get => GetB(SH.LessNestPatterns);
		set => Set(SH.LessNestPatterns,value);
	}
	//---------------------------------------------------------------------------
	[Salient,Info(2663)]
	public bool SpreadOutPartsOnLayout {
		get => GetB(SH.SpreadOutPartsOnLayout);
		set => Set(SH.SpreadOutPartsOnLayout,value);
	}
}
//-----------------------------------------------------------------------------
public class LayoutRepoSettings : Sheaf {
	/// <summary>
	/// Repositioning options. LayoutSettings exposes this class through its Repo property, which
	/// carries Skip alongside its Nom.
	/// </summary>
	public LayoutRepoSettings(ISheafSite site)
		: base(site)
	{
	}
	//---------------------------------------------------------------------------
	public bool ReverseRepo {
		get => GetB(SH.ReverseRepo);
		set => Set(SH.ReverseRepo,value);
	}
	//---------------------------------------------------------------------------
	public bool RepositionLate {
		get => GetB(SH.RepositionLate);
		set => Set(SH.RepositionLate,value);
	}
	//---------------------------------------------------------------------------
	public bool RepoBackHome {
		get => GetB(SH.RepoBackHome);
		set => Set(SH.RepoBackHome,value);
	}
	//---------------------------------------------------------------------------
	public EAddFrames AddFrames {
		// AddFrames is an enum read through Get<EAddFrames>, unlike the three bool flags above it
		// that use GetB.
		get => Get<EAddFrames>(SH.AddFrames);
		set => Set(SH.AddFrames,value);
	}
}
//-----------------------------------------------------------------------------
public class LayoutOutputSettings : Sheaf {
	/// <summary>
	/// Report and NC output settings: template, destination and processor strings plus an enum, a
	/// unit and two flags. GroupNom(9) on LayoutRepTemplate and GroupNom(10) on
	/// LayoutCodeDestination split the members into two groups in the attribute data.
	/// </summary>
	public LayoutOutputSettings(ISheafSite site)
		: base(site)
	{
	}
	//---------------------------------------------------------------------------
	[GroupNom(9),Wide]
	public string LayoutRepTemplate {
		// The string members are read with GetS and most carry Wide.
		get => GetS(SH.LayoutRepTemplate);
		set => Set(SH.LayoutRepTemplate,value);
	}
	//---------------------------------------------------------------------------
	[Wide]
	public string JobRepTemplate {
		get => GetS(SH.JobRepTemplate);
		set => Set(SH.JobRepTemplate,value);
	}
	//---------------------------------------------------------------------------
	[Wide,Info(6327)]
	public string LayoutRepDestination {
		// LayoutRepDestination, CSVPathOfReleasedParts and LayoutCodeDestination all share
		// Info(6327).
		get => GetS(SH.LayoutRepDestination);
		set => Set(SH.LayoutRepDestination,value);
	}
	//---------------------------------------------------------------------------
	public ERepFormat LayRepFormat {
		// The report format is the only enum in the first group and carries no Wide or Info.
		get => Get<ERepFormat>(SH.LayRepFormat);
		set => Set(SH.LayRepFormat,value);
	}
	//---------------------------------------------------------------------------
	[Skip,Wide]
	public string LayoutRepProcessor {
		get => GetS(SH.LayoutRepProcessor);
		set => Set(SH.LayoutRepProcessor,value);
	}
	//---------------------------------------------------------------------------
	[Wide,Info(6327)]
	public string CSVPathOfReleasedParts {
		get => GetS(SH.CSVPathOfReleasedParts);
		set => Set(SH.CSVPathOfReleasedParts,value);
	}
	//---------------------------------------------------------------------------
	[GroupNom(10),Wide,Info(6327)]
	public string LayoutCodeDestination {
		get => GetS(SH.LayoutCodeDestination);
		set => Set(SH.LayoutCodeDestination,value);
	}
	//---------------------------------------------------------------------------
	[Wide,Info(9029)]
	public string LayoutCodeProcessor {
		get => GetS(SH.LayoutCodeProcessor);
		set => Set(SH.LayoutCodeProcessor,value);
	}
	//---------------------------------------------------------------------------
	[Skip]
	public EUnit LayoutNCUnit {
		// LayoutNCUnit and LayoutRepProcessor are the two members in this class marked Skip.
		get => Get<EUnit>(SH.LayoutNCUnit);
		set => Set(SH.LayoutNCUnit,value);
	}
	//---------------------------------------------------------------------------
	[Info(9030)]
	public bool UseTCWRITE {
		get => GetB(SH.UseTCWRITE);
		set => Set(SH.UseTCWRITE,value);
	}
	//---------------------------------------------------------------------------
	public bool OutputGeometryInNC {
		get => GetB(SH.OutputGeometryInNC);
		set => Set(SH.OutputGeometryInNC,value);
	}
}
//-----------------------------------------------------------------------------
public class SkeletonSettings : Sheaf {
	/// <summary>
	/// Slicing and remnant-sheet options for skeleton cutting, in two groups. The first group
	/// starts at SliceSheet with GroupNom 6072, and the second starts at SliceJointGapSheet with
	/// GroupNom 6073.
	/// </summary>
	public SkeletonSettings(ISheafSite site)
		: base(site)
	{
	}
	//---------------------------------------------------------------------------
	[GroupNom(6072)]
	[Salient]
	[Info(9007)]
	public bool SliceSheet {
		get => GetB(SH.SliceSheet);
		set => Set(SH.SliceSheet,value);
	}
	//---------------------------------------------------------------------------
	[Length,Range(5,float.MaxValue,50)]
	public float SliceSheetXSpacing {
		// Both slice spacings share the same Range data, with a lower limit of 5 and
		// float.MaxValue as the upper limit, so the attribute sets no finite cap.
		get => GetF(SH.SliceSheetXSpacing);
		set => Set(SH.SliceSheetXSpacing,value);
	}
	//---------------------------------------------------------------------------
	[Length,Range(5,float.MaxValue,50)]
	public float SliceSheetYSpacing {
		get => GetF(SH.SliceSheetYSpacing);
		set => Set(SH.SliceSheetYSpacing,value);
	}
	//---------------------------------------------------------------------------
	[Salient]
	public bool CreateRemnantSheet {
		get => GetB(SH.CreateRemnantSheet);
		set => Set(SH.CreateRemnantSheet,value);
	}
	//---------------------------------------------------------------------------
	[Length,Range(10,float.MaxValue,10),Salient]
	public float MinRemnantSheetWidth {
		// The minimum remnant width starts at 10 in its Range data and, like CreateRemnantSheet,
		// carries Salient.
		get => GetF(SH.MinRemnantSheetWidth);
		set => Set(SH.MinRemnantSheetWidth,value);
	}
	//---------------------------------------------------------------------------
	[Length,Range(1,99,1),Info(9008)]
	public float FinalCutXOffset {
		get => GetF(SH.FinalCutXOffset);
		set => Set(SH.FinalCutXOffset,value);
	}
	//---------------------------------------------------------------------------
	[Length,Range(0,float.MaxValue,100),Info(9009)]
	public int MicrojointSpacingOnSliceCut {
		// Unlike every other numeric option in this class, this one is an int, read with GetN and
		// set with an int, even though its Range data uses float.MaxValue. A fractional value
		// cannot be kept through this property.
		get => GetN(SH.MicrojointSpacingOnSliceCut);
		set => Set(SH.MicrojointSpacingOnSliceCut,value);
	}
	//---------------------------------------------------------------------------
	public bool MarkRemainderSheet {
		get => GetB(SH.MarkRemainderSheet);
		set => Set(SH.MarkRemainderSheet,value);
	}
	//---------------------------------------------------------------------------
	public bool PreferRemSheetAlongLongDim {
		// MarkRemainderSheet and PreferRemSheetAlongLongDim are plain flags with no Info or
		// Salient.
		get => GetB(SH.PreferRemSheetAlongLongDim);
		set => Set(SH.PreferRemSheetAlongLongDim,value);
	}
	//---------------------------------------------------------------------------
	[Info(9010)]
	public bool SliceAtEnd {
		get => GetB(SH.SliceAtEnd);
		set => Set(SH.SliceAtEnd,value);
	}
	//---------------------------------------------------------------------------
	[GroupNom(6073),Length,Range(0,99,0.1),Info(9011)]
	public float SliceJointGapSheet {
		// The joint gaps, pierce distance, measure distance and overtravel form the second group.
		// The two joint gaps step by 0.1 and may be 0.
		get => GetF(SH.SliceJointGapSheet);
		set => Set(SH.SliceJointGapSheet,value);
	}
	//---------------------------------------------------------------------------
	[Length,Range(0,99,0.1),Info(9012)]
	public float SliceJointGapPart {
		get => GetF(SH.SliceJointGapPart);
		set => Set(SH.SliceJointGapPart,value);
	}
	//---------------------------------------------------------------------------
	[Length,Range(0,999,1),Info(9013)]
	public float SlicePierceDistFromPart {
		get => GetF(SH.SlicePierceDistFromPart);
		set => Set(SH.SlicePierceDistFromPart,value);
	}
	//---------------------------------------------------------------------------
	[Length,Range(1,999,1),Info(9014)]
	public float SliceMeasureDist {
		// SliceMeasureDist and SliceOvertravel start at 1 in their Range data, so zero lies
		// outside it for them alone in this group.
		get => GetF(SH.SliceMeasureDist);
		set => Set(SH.SliceMeasureDist,value);
	}
	//---------------------------------------------------------------------------
	[Length,Range(1,999,1),Info(9015)]
	public float SliceOvertravel {
		get => GetF(SH.SliceOvertravel);
		set => Set(SH.SliceOvertravel,value);
	}
}
