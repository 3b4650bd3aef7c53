/*
 * Typed settings views over stored values. Each class derives from Sheaf and passes its site, or a
 * laser database page, to the base constructor. Every property is an accessor that reads through a
 * typed base getter (GetB, GetF, GetS, GetSH or Get<T>) and writes through Set under one SH key,
 * so no class keeps property values in its own fields. Attributes on the properties carry
 * grouping, unit, range, help and Skip metadata for the code that reads them. A few getters add
 * logic: AltBezierDraw gates the stored flag, and ApproachTypes stores a default when none is set.
 */
using System;

namespace Flux
{
    /// <summary>
    /// General user preferences, such as language, units, display decimals, mouse wheel direction,
    /// recent material and thickness, and save location, read and written through the site given to
    /// the constructor.
    /// </summary>
    public class EnvSettings : Sheaf
    {
        /// <summary>
        /// The site is handed to Sheaf and kept nowhere else here; every accessor below reaches its
        /// value through the base Get and Set calls.
        /// </summary>
        public EnvSettings(ISheafSite site)
            : base(site)
        { }

        [Skip]public ELanguage Language { get => Get<ELanguage>(SH.Language); set => Set(SH.Language, value); }
        [GroupNom(RU.UnitGroup)]public EUnit Unit { get => Get<EUnit>(SH.Unit); set => Set(SH.Unit, value); }
        /// <summary>
        /// Read with GetSH, which yields a short like Get&lt;short&gt; used for PickBox below.
        /// Range(1,6) is metadata only: the setter passes any short straight to Set, so a value of
        /// 9 is stored as given.
        /// </summary>
        [Range(1,6)] public short UIDecimals { get => GetSH(SH.UIDecimals); set => Set(SH.UIDecimals, value); }
        public short PickBox { get => Get<short>(SH.PickBox); set => Set(SH.PickBox, value); }
        public bool CmdBarCaption { get => GetB(SH.CmdBarCaption); set => Set(SH.CmdBarCaption, value); }
        public bool UseExteriorAngle { get => GetB(SH.UseExteriorAngle); set => Set(SH.UseExteriorAngle, value); }
        [Skip]public string RecentMatl { get => GetS(SH.RecentMatl); set => Set(SH.RecentMatl, value); }
        /// <summary>
        /// The array goes to Set and comes back from Get as a whole; this class neither copies it
        /// nor checks its entries.
        /// </summary>
        [Skip]public string[] MatlNames { get => Get<string[]>(SH.MatlNames); set => Set(SH.MatlNames, value); }
        [Skip]public double RecentThickness { get => Get<double>(SH.RecentThickness); set => Set(SH.RecentThickness, value); }
        [GroupNom(RU.Mochords)]public bool ReverseMouseWheel { get => GetB(SH.ReverseMouseWheel); set => Set(SH.ReverseMouseWheel, value); }
        /// <summary>
        /// The getter combines the stored flag with the current permit, but the setter stores the
        /// raw value. With true stored and Permit.ShopFloor true, the getter returns false; once
        /// ShopFloor is false, the same stored true reads back as true again, with no write in
        /// between.
        /// </summary>
        [Skip]public bool AltBezierDraw { get => GetB(SH.AltBezierDraw) && Permit.ShopFloor==false; set => Set(SH.AltBezierDraw, value); }
        public bool ValdanoAnalyticsOn { get => GetB(SH.ValdanoAnalyticsOn); set => Set(SH.ValdanoAnalyticsOn, value); }
        public bool SaveToSourceDir { get => GetB(SH.SaveToSourceDir); set => Set(SH.SaveToSourceDir, value); }
    }

    /// <summary>
    /// Laser CAM processing settings: approach and escape moves, piercing, constant current, corner
    /// handling, scrap grid, pie strategy, vaporization and marking. Sequencing options live in a
    /// separate view reached through Sequence.
    /// </summary>
    public class LaserCAMSettings : Sheaf
    {
        public LaserCAMSettings(ISheafSite site)
            : base(site)
        { }

        /// <summary>
        /// Length, Degree, Percent and Time tag the kind of unit each number holds, and Range
        /// carries three numbers for it. The accessors never apply them, so any limit takes effect
        /// only where that metadata is read.
        /// </summary>
        [GroupNom(RU.Approach)]
        [Length][Range(0, 100, 0.1)] public float AppLength { get => GetF(SH.AppLength); set => Set(SH.AppLength, value); }
        [Length][Range(0, 25, 0.1)] public float AppRadius { get => GetF(SH.AppRadius); set => Set(SH.AppRadius, value); }
        [Degree][Range(-90, 90, 1)] public float AppAngle { get => GetF(SH.AppAngle); set => Set(SH.AppAngle, value); }
        /// <summary>
        /// The Percent range runs from 0 to 1, so the value is stored as a fraction: 0.25 stands
        /// for a quarter.
        /// </summary>
        [Percent][Range(0,1, 0.05)] public float ReducedApp { get => GetF(SH.ReducedApp); set => Set(SH.ReducedApp, value); }
        public bool EscapeOn { get => GetB(SH.EscapeOn); set => Set(SH.EscapeOn, value); }
        [Length][Range(0,100, 0.1)] public float EscLength { get => GetF(SH.EscLength); set => Set(SH.EscLength, value); }
        [Length][Range(0,25, 0.1)] public float EscRadius { get => GetF(SH.EscRadius); set => Set(SH.EscRadius, value); }
        [Degree][Range(-90, 90, 1)] public float EscAngle { get => GetF(SH.EscAngle); set => Set(SH.EscAngle, value); }
        /// <summary>
        /// Reading can write. If the stored array is null or has no elements, the getter builds a
        /// one-element array holding EAppType.Zero, stores it with Set, and returns it. Later reads
        /// then get that stored array back. For example, an empty array read once becomes { Zero }
        /// in the store. The setter does no such check, so an empty array can still be written and
        /// is replaced only on the next read.
        /// </summary>
        [Ordered] public EAppType[] ApproachTypes { get { var e = Get<EAppType[]>(SH.ApproachTypes); if(e == null || e.Length == 0) { e = new EAppType[] { EAppType.Zero }; Set(SH.ApproachTypes, e); } return e; } set => Set(SH.ApproachTypes, value); }
        public bool DwellAfterApproach { get => GetB(SH.DwellAfterApproach); set => Set(SH.DwellAfterApproach, value); }
        [Length][Range(0, 20, 0.5)] public float PreCutLength { get => GetF(SH.PreCutLength); set => Set(SH.PreCutLength, value); }

        [GroupNom(RU.ConstantCurrent)]
        public EChooseCCBy ChooseCCBy { get => Get<EChooseCCBy>(SH.ChooseCCBy); set => Set(SH.ChooseCCBy, value); }
        public bool SlowerCCForConstrainedApproach { get => GetB(SH.SlowerCCForConstrainedApproach); set => Set(SH.SlowerCCForConstrainedApproach, value); }

        public EOpenPlineProcess OpenPlineProcess { get => Get<EOpenPlineProcess>(SH.OpenPlineProcess); set => Set(SH.OpenPlineProcess, value); }
        public bool BackCutOpenPlines { get => GetB(SH.BackCutOpenPlines); set => Set(SH.BackCutOpenPlines, value); }
        public bool MarkFormingFootprint { get => GetB(SH.MarkFormingFootprint); set => Set(SH.MarkFormingFootprint, value); }
        [Skip]public short[] PierceOrient { get => Get<short[]>(SH.PierceOrient); set => Set(SH.PierceOrient, value); }

        [Length][Info(9016)][Range(0, 200, 1)]public float StitchCutDist { get => GetF(SH.StitchCutDist); set => Set(SH.StitchCutDist, value); }
        public ELevel Dynamics { get => Get<ELevel>(SH.Dynamics); set => Set(SH.Dynamics, value); }
        public bool InnerCCW { get => GetB(SH.InnerCCW); set => Set(SH.InnerCCW, value); }
        public bool OuterCCW { get => GetB(SH.OuterCCW); set => Set(SH.OuterCCW, value); }
        [GroupNom(RU.CornerLooping)]
        [Info(9017)] public bool ApproachOverCenter { get => GetB(SH.ApproachOverCenter); set => Set(SH.ApproachOverCenter, value); }
        public EPierce Pierce { get => Get<EPierce>(SH.Pierce); set => Set(SH.Pierce, value); }
        public EPierce OpenContourPierce { get => Get<EPierce>(SH.OpenContourPierce); set => Set(SH.OpenContourPierce, value); }
        /// <summary>
        /// Info here names an image file rather than a number, so the help metadata can take either
        /// form.
        /// </summary>
        [Length][Range(0, 100, 1)][Info("PierceToPolyline.png")] public float NoPierceZone { get => GetF(SH.NoPierceZone); set => Set(SH.NoPierceZone, value); }
        [Length][Skip] public float PowerPierceDist { get => GetF(SH.PowerPierceDist); set => Set(SH.PowerPierceDist, value); }
        [Length][Range(0, 100, 1)][Info("AppBaseToCorner.png")] public float MinDistFromAppBaseToCorner { get => GetF(SH.MinDistFromAppBaseToCorner); set => Set(SH.MinDistFromAppBaseToCorner, value); }
        [GroupNom(RU.SpecialProcessing)]
        [Salient] public bool CornerDwell { get => GetB(SH.CornerDwell); set => Set(SH.CornerDwell, value); }
        [Salient][Time][Range(0, 100, 0.1)] public float CornerDwellTime { get => GetF(SH.CornerDwellTime); set => Set(SH.CornerDwellTime, value); }
        [Degree][Range(0, 180, 1)] public float NoCornerProcAngle { get => GetF(SH.NoCornerProcAngle); set => Set(SH.NoCornerProcAngle, value); }
        public ECornerDetours CornerDetours { get => Get<ECornerDetours>(SH.CornerDetours); set => Set(SH.CornerDetours, value); }
        /// <summary>
        /// The value is a DRange read with Get&lt;DRange&gt;, and the Range metadata is attached to
        /// that whole value.
        /// </summary>
        [Length][Range(0, 25, 0.1)] public DRange CornerRoundingRadius { get => Get<DRange>(SH.CornerRoundingRadius); set => Set(SH.CornerRoundingRadius, value); }
        [Length][Range(0, 25, 0.1)] public DRange CornerLoopingRadius { get => Get<DRange>(SH.CornerLoopingRadius); set => Set(SH.CornerLoopingRadius, value); }
        /// <summary>
        /// Tags the SpecialProcessing group again, with Length in the same attribute section,
        /// although CornerDwell above already opens that group.
        /// </summary>
        [GroupNom(RU.SpecialProcessing), Length][Info("RoundingTolerance.png")] public float CornerRoundingTolerance { get => GetF(SH.CornerRoundingTolerance); set => Set(SH.CornerRoundingTolerance, value); }
        [Info("LoopDistance.png")][Length][Range(0,100, 1)] public float MaxLoopingExtension { get => GetF(SH.MaxLoopingExtension); set => Set(SH.MaxLoopingExtension, value); }
        /// <summary>
        /// This property and the two that follow are all marked Skip, and this one opens the
        /// LaserMacros group.
        /// </summary>
        [Skip][GroupNom(RU.LaserMacros)] public ELaserMacro UseLaserMacros { get => Get<ELaserMacro>(SH.UseLaserMacros); set => Set(SH.UseLaserMacros, value); }
        [Skip] public bool BreakThinMacro { get => GetB(SH.BreakThinMacro); set => Set(SH.BreakThinMacro, value); }
        [Skip] public float ThinMacroFactor { get => GetF(SH.ThinMacroFactor); set => Set(SH.ThinMacroFactor, value); }
        [GroupNom(RU.CLCCont)] public ECLCStrategy CLCStrategy { get => Get<ECLCStrategy>(SH.CLCStrategy); set => Set(SH.CLCStrategy, value); }
        public bool UseTIOWhenNoIslands { get => GetB(SH.UseTIOWhenNoIslands); set => Set(SH.UseTIOWhenNoIslands, value); }

        /// <summary>
        /// The declared span starts at 5, not 0, unlike most lengths in this class.
        /// </summary>
        [GroupNom(RU.ScrapGrid), Length][Range(5, 999, 1)][Info(9018)] public float ScrapGridSize { get => GetF(SH.ScrapGridSize); set => Set(SH.ScrapGridSize, value); }
        /// <summary>
        /// The same SH key carries Range(0, 999, 0.5) in LaserDBPageSettings, so the two views
        /// describe one key with different limits.
        /// </summary>
        [Length][Range(0, 25, .5)][Info(9019)] public float ScrapGridAppLength { get => GetF(SH.ScrapGridAppLength); set => Set(SH.ScrapGridAppLength, value); }

        public bool UsePieStrategy { get => GetB(SH.UsePieStrategy); set => Set(SH.UsePieStrategy, value); }
        [Length][Range(0, 200, 1)] public DRange PieStrategyRange { get => Get<DRange>(SH.PieStrategyRange); set => Set(SH.PieStrategyRange, value); }
        [Degree][Range(3, 180, 1)] public float PieLength { get => GetF(SH.PieLength); set => Set(SH.PieLength, value); }
        [Time][Range(0, 10, 0.1)] public float PieWaitTime { get => GetF(SH.PieWaitTime); set => Set(SH.PieWaitTime, value); }
        [Length][Range(0, 50, 0.5)] public float PieRampDownLength { get => GetF(SH.PieRampDownLength); set => Set(SH.PieRampDownLength, value); }

        [GroupNom(RU.Vaporization)] public EVaporization Vaporize { get => Get<EVaporization>(SH.Vaporize); set => Set(SH.Vaporize, value); }
        [Length][Range(0, 25, 1)] public float VaporizePtRadius { get => GetF(SH.VaporizePtRadius); set => Set(SH.VaporizePtRadius, value); }
        [Info(9020)] public bool VaporizeMarking { get => GetB(SH.VaporizeMarking); set => Set(SH.VaporizeMarking, value); }

        [GroupNom(RU.VaporizedSubpartMarking)] public TextMarkRule[] MarkingRules { get => Get<TextMarkRule[]>(SH.MarkingRules); set => Set(SH.MarkingRules, value); }
        [GroupNom(RU.Forming)][Skip] public bool DivideOuterCutForForming { get => GetB(SH.DivideOuterCutForForming); set => Set(SH.DivideOuterCutForForming, value); }
        [Skip] public bool CutNotchesOutFirst { get => GetB(SH.CutNotchesOutFirst); set => Set(SH.CutNotchesOutFirst, value); }

        /// <summary>
        /// Each access builds a new LaserSeqSettings on this object's Site. Because the new object
        /// keeps no fields of its own, building it again costs nothing beyond the allocation, and
        /// its values come through its base Get and Set calls.
        /// </summary>
        public LaserSeqSettings Sequence => new LaserSeqSettings(Site);
    }
    /// <summary>
    /// Part processing order, pierce hole handling, routing around holes, head-down travel, bridge
    /// cutting and single-head cutting, built over a site and usually reached through
    /// LaserCAMSettings.Sequence.
    /// </summary>
    public class LaserSeqSettings : Sheaf
    {
        public LaserSeqSettings(ISheafSite site)
            : base(site)
        { }

        [GroupNom(RU.PartProcessing)]
        public ELaserProcessSeq LaserProcessSeq { get => Get<ELaserProcessSeq>(SH.LaserProcessSeq); set => Set(SH.LaserProcessSeq, value); }
        public ELaserSeq LaserSeq { get => Get<ELaserSeq>(SH.LaserSeq); set => Set(SH.LaserSeq, value); }
        [Info(9021)] public bool PrePiercePartwise { get => GetB(SH.PrePiercePartwise); set => Set(SH.PrePiercePartwise, value); }
        [Skip] public bool FinalToolingTogether { get => GetB(SH.FinalToolingTogether); set => Set(SH.FinalToolingTogether, value); }

        /// <summary>
        /// Salient appears on several flags in this class and in LaserCAMSettings, always alongside
        /// the property's other metadata.
        /// </summary>
        [GroupNom(RU.PierceHoleBehavior)]
        [Salient] [Info(9022)] public bool MovePiercePts { get => GetB(SH.MovePiercePts); set => Set(SH.MovePiercePts, value); }

        [Salient] [Info(9023)] public bool MovePiercePtsForTipping { get => GetB(SH.MovePiercePtsForTipping); set => Set(SH.MovePiercePtsForTipping, value); }
        [Salient] [Info(9024)] public bool MicrojointNestedHoles { get => GetB(SH.MicrojointNestedHoles); set => Set(SH.MicrojointNestedHoles, value); }
        [Length][Info(9025)][Range(1, 100, 1)] public float RouteSmallHoleThreshold { get => GetF(SH.RouteSmallHoleThreshold); set => Set(SH.RouteSmallHoleThreshold, value); }
        [Length][Info(9026)][Range(1, 500, 1)] public float OvershootHeight { get => GetF(SH.OvershootHeight); set => Set(SH.OvershootHeight, value); }
        /// <summary>
        /// The same key, with the same Info(6415) and Range, is exposed again by
        /// LaserDBPageSettings.
        /// </summary>
        [Length][Info(6415)][Range(0, 9999, 1)] public float MaxHeadDownTraverseDist { get => GetF(SH.MaxHeadDownTraverseDist); set => Set(SH.MaxHeadDownTraverseDist, value); }
        [Salient] [Info(9027)] public bool RouteAroundHoles { get => GetB(SH.RouteAroundHoles); set => Set(SH.RouteAroundHoles, value); }
        [Length][Info(9028)][Range(0, 25, 0.1)] public float RouteAllowance { get => GetF(SH.RouteAllowance); set => Set(SH.RouteAllowance, value); }
        /// <summary>
        /// Unlike the other routing lengths, this range starts at 50.
        /// </summary>
        [Length][Range(50,2000,1)] public float RouteMaxPenalty { get => GetF(SH.RouteMaxPenalty); set => Set(SH.RouteMaxPenalty, value); }
        [Length][Range(0, 100, 1)] public float RouteAllowanceTipping { get => GetF(SH.RouteAllowanceTipping); set => Set(SH.RouteAllowanceTipping, value); }

        [Skip] public bool RaiseHeadOverOuterContour { get => GetB(SH.RaiseHeadOverOuterContour); set => Set(SH.RaiseHeadOverOuterContour, value); }

        [Skip] public bool SnapPierceToQuadrant { get => GetB(SH.SnapPierceToQuadrant); set => Set(SH.SnapPierceToQuadrant, value); }

        [Info(2659)] public bool HeadUpAtEndOfPartProg { get => GetB(SH.HeadUpAtEndOfPartProg); set => Set(SH.HeadUpAtEndOfPartProg, value); }

        [Skip] public bool BridgeCut { get => GetB(SH.BridgeCut); set => Set(SH.BridgeCut, value); }
        /// <summary>
        /// Size2 is read with the generic Get; like the other bridge values it is tagged Skip.
        /// </summary>
        [Skip][Length] public Size2 BridgeCutBlock { get => Get<Size2>(SH.BridgeCutBlock); set => Set(SH.BridgeCutBlock, value); }
        [Skip][Length] public float BridgeWidth { get => GetF(SH.BridgeWidth); set => Set(SH.BridgeWidth, value); }
        [Skip][Length] public float MaxBridgeLength { get => GetF(SH.MaxBridgeLength); set => Set(SH.MaxBridgeLength, value); }
        [Skip] [Length] public float BridgeMinDistFromCorner { get => GetF(SH.BridgeMinDistFromCorner); set => Set(SH.BridgeMinDistFromCorner, value); }

        [GroupNom(RU.CutWithSingleHead),Salient]
        public bool CutWithSingleHead { get => GetB(SH.CutWithSingleHead); set => Set(SH.CutWithSingleHead, value); }
    }

    /// <summary>
    /// Settings for one laser database page. Some of its keys overlap with LaserCAMSettings and
    /// LaserSeqSettings (constant current, stitch distance, corner dwell, process sequence,
    /// head-down travel), and it adds wirejoint width and part gap.
    /// </summary>
    public class LaserDBPageSettings : Sheaf
    {
        private LaserDBPage mPage;
        /// <summary>
        /// The page itself serves as the site handed to Sheaf, and it is also kept in mPage.
        /// </summary>
        public LaserDBPageSettings(LaserDBPage page)
            : base(page)
        { mPage = page; }

        [GroupNom(RU.ConstantCurrent)]
        public bool InnerCCW { get => GetB(SH.InnerCCW); set => Set(SH.InnerCCW, value); }
        public bool OuterCCW { get => GetB(SH.OuterCCW); set => Set(SH.OuterCCW, value); }
        public EChooseCCBy ChooseCCBy { get => Get<EChooseCCBy>(SH.ChooseCCBy); set => Set(SH.ChooseCCBy, value); }
        /// <summary>
        /// LaserProcessSeq sits in LaserSeqSettings elsewhere but is offered here beside the
        /// constant current options.
        /// </summary>
        public ELaserProcessSeq LaserProcessSeq { get => Get<ELaserProcessSeq>(SH.LaserProcessSeq); set => Set(SH.LaserProcessSeq, value); }
        /// <summary>
        /// Unlike the LaserCAMSettings version of this key, no Info metadata is attached here.
        /// </summary>
        [Length][Range(0, 200, 1)] public float StitchCutDist { get => GetF(SH.StitchCutDist); set => Set(SH.StitchCutDist, value); }
        [GroupNom(RU.CornerLooping)]
        public bool ApproachOverCenter { get => GetB(SH.ApproachOverCenter); set => Set(SH.ApproachOverCenter, value); }
        public EPierce OpenContourPierce { get => Get<EPierce>(SH.OpenContourPierce); set => Set(SH.OpenContourPierce, value); }
        [GroupNom(RU.SpecialProcessing)]
        public bool CornerDwell { get => GetB(SH.CornerDwell); set => Set(SH.CornerDwell, value); }
        [Time][Range(0, 100, 0.1)] public float CornerDwellTime { get => GetF(SH.CornerDwellTime); set => Set(SH.CornerDwellTime, value); }
        /// <summary>
        /// The range starts at 0.1, so metadata-aware editors treat a zero width as out of range.
        /// </summary>
        [GroupNom(RU.BridgeWJ)][Length][Range(0.1, 10, 0.1)] public float WirejointWidth { get => GetF(SH.WirejointWidth); set => Set(SH.WirejointWidth, value); }
        [GroupNom(RU.InterpartPlacement)] [Length][Range(0, 50, 0.5)] public float PartGap { get => GetF(SH.PartGap); set => Set(SH.PartGap, value); }

        /// <summary>
        /// Declared up to 999 here, against 25 in LaserCAMSettings.
        /// </summary>
        [Length][Range(0, 999, 0.5)] public float ScrapGridAppLength { get => GetF(SH.ScrapGridAppLength); set => Set(SH.ScrapGridAppLength, value); }

        [Length][Info(6415)][Range(0, 9999, 1)] public float MaxHeadDownTraverseDist { get => GetF(SH.MaxHeadDownTraverseDist); set => Set(SH.MaxHeadDownTraverseDist, value); }
    }

    /// <summary>
    /// Approach, escape, pierce and corner settings for one laser condition. They use the same SH
    /// keys as LaserCAMSettings but are read and written over the given page rather than the CAM
    /// site.
    /// </summary>
    public class LaserConditionSettings : Sheaf
    {
        private LaserCondition mCond;
        /// <summary>
        /// Only the page goes to the base as the site. The condition is kept in mCond, and no
        /// accessor below reads it.
        /// </summary>
        public LaserConditionSettings(LaserCondition cond, LaserDBPage page) : base(page) { mCond = cond; }

        /// <summary>
        /// The ApproachTypes getter behaves as in LaserCAMSettings: if the stored array is null or
        /// empty, it stores { EAppType.Zero } under this page and returns it.
        /// </summary>
        [GroupNom(RU.Approach)]
        [Ordered] public EAppType[] ApproachTypes { get { var e = Get<EAppType[]>(SH.ApproachTypes); if(e == null || e.Length == 0) { e = new EAppType[] { EAppType.Zero }; Set(SH.ApproachTypes, e); } return e; } set => Set(SH.ApproachTypes, value); }
        /// <summary>
        /// These Info entries name .vdwg files, where the LaserCAMSettings versions of the same
        /// keys have no Info.
        /// </summary>
        [Length][Range(0, 100, 0.1)][Info("ApproachLen.vdwg")] public float AppLength { get => GetF(SH.AppLength); set => Set(SH.AppLength, value); }
        [Length][Range(0, 25, 0.1)] public float AppRadius { get => GetF(SH.AppRadius); set => Set(SH.AppRadius, value); }
        [Degree][Range(-90, 90, 1)][Info("ApproachAng.vdwg")] public float AppAngle { get => GetF(SH.AppAngle); set => Set(SH.AppAngle, value); }
        [Percent][Range(0,1, 0.05)] public float ReducedApp { get => GetF(SH.ReducedApp); set => Set(SH.ReducedApp, value); }
        [Length][Range(0, 20, 0.5)] public float PreCutLength { get => GetF(SH.PreCutLength); set => Set(SH.PreCutLength, value); }

        public bool DwellAfterApproach { get => GetB(SH.DwellAfterApproach); set => Set(SH.DwellAfterApproach, value); }
        [Length][Range(0, 100, 0.1)][Info("EscLen.vdwg")] public float EscLength { get => GetF(SH.EscLength); set => Set(SH.EscLength, value); }
        [Length][Range(0,25, 0.1)] public float EscRadius { get => GetF(SH.EscRadius); set => Set(SH.EscRadius, value); }
        [Degree][Range(-90, 90, 1)][Info("EscAng.vdwg")] public float EscAngle { get => GetF(SH.EscAngle); set => Set(SH.EscAngle, value); }

        [GroupNom(RU.CornerLooping)]
        public EPierce Pierce { get => Get<EPierce>(SH.Pierce); set => Set(SH.Pierce, value); }
        /// <summary>
        /// No Range is declared here, unlike the LaserCAMSettings version, so metadata readers get
        /// no limits for this key.
        /// </summary>
        [Length][Info("PierceToPolyline.png")] public float NoPierceZone { get => GetF(SH.NoPierceZone); set => Set(SH.NoPierceZone, value); }
        [Length][Info("AppBaseToCorner.png")] public float MinDistFromAppBaseToCorner { get => GetF(SH.MinDistFromAppBaseToCorner); set => Set(SH.MinDistFromAppBaseToCorner, value); }

        [GroupNom(RU.SpecialProcessing)]
        [Degree][Range(0, 180, 1)] public float NoCornerProcAngle { get => GetF(SH.NoCornerProcAngle); set => Set(SH.NoCornerProcAngle, value); }
        public ECornerDetours CornerDetours { get => Get<ECornerDetours>(SH.CornerDetours); set => Set(SH.CornerDetours, value); }

        /// <summary>
        /// These DRange values carry neither Length nor Range here, though the same keys have both
        /// in LaserCAMSettings.
        /// </summary>
        public DRange CornerRoundingRadius { get => Get<DRange>(SH.CornerRoundingRadius); set => Set(SH.CornerRoundingRadius, value); }
        public DRange CornerLoopingRadius { get => Get<DRange>(SH.CornerLoopingRadius); set => Set(SH.CornerLoopingRadius, value); }
    }
}
