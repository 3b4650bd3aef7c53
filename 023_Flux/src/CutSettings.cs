/*
 * Defines the cutting CAM settings and the value types they store: finish rules for small
 * contours, text mark rules, wire joint sets and layout view flags. CutCAMSettings reads and
 * writes each value through the inherited Get/Set helpers under a key of the same name. It reaches
 * the layout, laser, punch, nesting, output and view settings through wrappers built on the same
 * Site. EffectiveMicrojointType is the only method with logic: it lowers a stored Nano joint type
 * to Hard when the given page does not allow nano joints.
 */
using System;

namespace Flux
  {
  public struct FinishRule
    {
    /// <summary>
    /// Inner, Outer, Stable, Unstable and Colliding are single bits, and each combined name is the
    /// sum of its bits. For example, StableInner = Inner 1 | Stable 4 = 5, and CollidingOuter =
    /// Outer 2 | Colliding 16 = 18. All is 0, the empty flag set.
    /// </summary>
    [Flags] public enum EContourFlags { All = 0, Inner = 1, Outer = 2, Stable = 4, Unstable = 8, Colliding = 16, StableInner = 5, StableOuter = 6, UnstableInner = 9, UnstableOuter = 10, CollidingInner = 17, CollidingOuter = 18 }
    public bool Disabled;
    public EContourFlags ContFlags;
    public Size2 Size;
    public EAfterCut Action;

    /// <summary>
    /// Renders a checkbox-like summary. An enabled rule with ContFlags StableInner and Action A
    /// reads "(x) 'StableInner' contours smaller than '…x…' do 'A'", and a disabled rule starts
    /// with "( )" instead.
    /// </summary>
    public override string ToString() { return (Disabled ? "( )" : "(x)") + $" '{ContFlags}' contours smaller than '{Size.X.ToS(1)}x{Size.Y.ToS(1)}' do '{Action}'"; }
    }

  public class TextMarkRule
    {
    public enum ETextMarkOrientation { Horizontal, Vertical, LongSide, ShortSide, LongestSegment}
    /// <summary>
    /// Every new rule gets a fresh Guid, and Clone copies it, so a clone and its source count as
    /// the same rule in AreEqual.
    /// </summary>
    public Guid Guid = Guid.NewGuid();
    public bool Disabled;
    public string TextExp;
    public ETextMarkOrientation Orientation;
    public EHorizontalAlignment HAlignment;
    public EVerticalAlignment VAlignment;
    public float Height = 3;

    public TextMarkRule Clone() { return new TextMarkRule() { Disabled = Disabled, Guid = Guid, HAlignment = HAlignment, Height = Height, Orientation = Orientation, TextExp = TextExp, VAlignment = VAlignment}; }
    /// <summary>
    /// Compares the arrays position by position, so the same rules in a different order are
    /// unequal, and arrays of different length fail at once. Guid is compared first, then every
    /// other field, with Height going through EQ instead of !=. Both arrays and all their elements
    /// must be non-null, because Length and the fields are read without checks.
    /// </summary>
    public static bool AreEqual( TextMarkRule[] A, TextMarkRule[] B)
      {
      if( A.Length != B.Length) return false;

      for( int i = 0; i < A.Length; i++)
        {
        
        var  a = A[ i]; var b = B[ i];
        if( a.Guid != b.Guid) return false;
        if( a.Disabled != b.Disabled) return false;
        if( a.TextExp != b.TextExp) return false;
        if( !a.Height.EQ( b.Height)) return false;
        if( a.Orientation != b.Orientation) return false;
        if( a.HAlignment != b.HAlignment) return false;
        if( a.VAlignment != b.VAlignment) return false;
        }

      return true;
      }
    }
  
  public class WireSet
    {
    public float Width;
    public float Spacing;
    public int Mask;
    public short Min;
    public short Max;
    }
  
  public class CutCAMSettings : Sheaf
    {
    public CutCAMSettings(ISheafSite site) : base( site) { }

    [GroupNom(6180), Salient] public FinishRule[] FinishRules { get => Get<FinishRule[]>( SH.FinishRules); set => Set( SH.FinishRules, value); }

    [GroupNom(11), Range( .1, 10, .1), Length, Info( "Wirejoint.png"), Salient] public float WirejointWidth { get => GetF(SH.WirejointWidth); set => Set(SH.WirejointWidth, value); }
    [Range( .1, 10, .1), Length, Skip] public float CornerjointWidth { get => GetF(SH.CornerjointWidth); set => Set(SH.CornerjointWidth, value); }
    [Skip] public WireSet[] WirejointSets { get => Get<WireSet[]>( SH.WirejointSets); set => Set( SH.WirejointSets, value); }
    [Range( .1, 100, 1), Length, Info( "cantilever-dip.png")] public float MaxDipIntoSlats { get => GetF( SH.MaxDipIntoSlats); set => Set( SH.MaxDipIntoSlats, value); }
    [Range( 10, 20000, 10), Length, Info( 6374)] public float WirejointSpacing { get => GetF( SH.WirejointSpacing); set => Set( SH.WirejointSpacing, value); }
    [Range( 1, 20, 1)] public short MaxMicrojoints { get => GetSH( SH.MaxMicrojoints); set => Set( SH.MaxMicrojoints, value); }
    [Salient] public EMicrojointType MicrojointType { get => Get<EMicrojointType>( SH.MicrojointType); set => Set( SH.MicrojointType, value); }

    [Range( -1, 1, 1)]
    public int NanoJointStability { get => Get<int>( SH.NanoJointStability); set => Set( SH.NanoJointStability, value); }
    
    /// <summary>
    /// Returns the stored MicrojointType, except that Nano falls back to Hard when BA.Testing is
    /// false, a page is given, and the page's ProcOptions lack the NanoJoints flag. A null page, or
    /// any type other than Nano, returns the stored value unchanged. For example, a stored Nano
    /// with a page whose options omit NanoJoints yields Hard.
    /// </summary>
    public EMicrojointType EffectiveMicrojointType(LaserDBPage page)
      {
      var ret = MicrojointType;
      if( !BA.Testing && page != null && ret == EMicrojointType.Nano && !page.ProcOptions.HasFlag(ELaserProcessOptions.NanoJoints))
        return EMicrojointType.Hard;
      
      return ret;
      }

    [GroupNom(6027), Info(9031)] public ECorner ElemSortStart { get => Get<ECorner>(SH.ElemSortStart); set => Set(SH.ElemSortStart, value); }
    [Skip]public EElementSort ElementSort { get => Get<EElementSort>(SH.ElementSort); set => Set(SH.ElementSort, value); }
    [Length, Skip] public float ElemSortBeltWidth { get => GetF(SH.ElemSortBeltWidth); set => Set(SH.ElemSortBeltWidth, value); }
    [Skip] public  bool ElemSortLAA { get => GetB( SH.ElemSortLAA); set => Set( SH.ElemSortLAA, value); }
    public EBeltSortDir ElemSortDirection { get => Get<EBeltSortDir>(SH.ElemSortDirection); set => Set(SH.ElemSortDirection, value); }

    [GroupNom(6449)] public bool ShearedSheet  { get => GetB(SH.ShearedSheet); set => Set(SH.ShearedSheet, value); }
    [Length] public Margin2 ShearedSheetMargins { get => Get<Margin2>(SH.ShearedSheetMargins); set => Set(SH.ShearedSheetMargins, value); }

    [Length, Range( 1, 999, 1)] public float SliceMeasureDist { get => GetF(SH.SliceMeasureDist); set => Set(SH.SliceMeasureDist, value); }
    [Length, Range( 1, 999, 1)] public float SliceOvertravel { get => GetF(SH.SliceOvertravel); set => Set(SH.SliceOvertravel, value); }
    
    [GroupNom(4)] public EPtEntityToSkip PointEntitiesToSkip { get => Get<EPtEntityToSkip>(SH.PointEntitiesToSkip); set => Set(SH.PointEntitiesToSkip, value); }

    [Length, Skip] public float DistFromBendEnd { get => GetF(SH.DistFromBendEnd); set => Set(SH.DistFromBendEnd, value); }
    [Length, Skip] public float ChuteAllowance { get => GetF(SH.ChuteAllowance); set => Set(SH.ChuteAllowance, value); }    
    [Skip] public float ChuteComplexity { get => GetF(SH.ChuteComplexity); set => Set(SH.ChuteComplexity, value); }

    /// <summary>
    /// Each of these properties builds a new wrapper around the same Site on every read and caches
    /// nothing, so two reads give two different objects.
    /// </summary>
    [Nom( 6003)] public LayoutSettings Layout => new LayoutSettings( Site);
    [Nom( 42)] public LaserCAMSettings Laser => new LaserCAMSettings( Site);
    [Nom( 43)][Skip] public PunchCAMSettings Punch => new PunchCAMSettings( Site);
    [Nom( 44)][Skip] public QuickNestSettings QNest => new QuickNestSettings( Site);
    [Nom( 141)] public LayoutOutputSettings Outputs => new LayoutOutputSettings( Site);
    [Nom( 6001)] public LayoutViewSettings View => new LayoutViewSettings( Site);
    }

  public class LayoutViewSettings : Sheaf
    {
    public LayoutViewSettings( ISheafSite site) : base( site) { }

    [GroupNom(6017)]public bool ShowSequenceLines { get => GetB(SH.ShowSequenceLines); set => Set(SH.ShowSequenceLines, value); }
    public bool ShowSlatPins { get => GetB( SH.ShowSlatPins); set => Set( SH.ShowSlatPins, value); }
    [Info( 2670)] public bool ShowSheetWorkingRanges { get => GetB( SH.ShowSheetWorkingRanges); set => Set( SH.ShowSheetWorkingRanges, value); }
    }
  }
