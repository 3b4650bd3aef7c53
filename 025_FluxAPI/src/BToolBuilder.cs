/*
 * Collects tool properties in public fields, then builds a concrete tool when Create is called.
 * The constructor fixes the kind, and that kind picks a punch, a die or an adapter. Each factory
 * copies only the fields that tool type takes. API enums are cast to their Flux counterparts by
 * numeric value, and pline and catalog arrays are converted element by element. A null array stays
 * null.
 */
using System;
using System.Linq;
using Flux;

namespace Flux.API;

//
// Builder classes for creating tool classes.
//

public class BToolBuilder
{
  readonly BTool.EKind mToolKind;

  #region Public Interface

  /// <summary>
  /// The kind cannot change after construction; Kind only reads it back.
  /// </summary>
  public BToolBuilder(BTool.EKind mKind)
  {
    mToolKind = mKind;
    // Stays NaN unless the caller assigns it; only the die copies it.
    TBSAngle = float.NaN;
  }

  public BTool Create()
  {
    switch (mToolKind)
    {
      case BTool.EKind.Punch: return CreateBPunch();
      case BTool.EKind.Die: return CreateBDie();
      // Both holder kinds build a BAdapter; IsUpperAdapter, not the kind, sets which one it is.
      case BTool.EKind.PunchHolder:
      case BTool.EKind.DieHolder: return CreateBAdapter();
      // Any other kind throws BadCaseException.
      default: throw new BadCaseException(mToolKind);
    }
  }

  public float Angle;
  public EBValency BottomValency;
  public bool CanFlip;
  public BTool.CatalogPiece[]? CatalogSet;
  public string? CustomHolder;
  public BTool.EFlags Flags;
  public string? Group;
  public BTool.EKind Kind { get { return mToolKind; } }
  public float Height;
  public float HemBlockMountPos;
  public float InstallHeight;
  public bool IsUpperAdapter;
  public float MaxLoad;
  /// <summary>
  /// Must be assigned before Create; it is marked non-null without a default value.
  /// </summary>
  public string Name = null!;
  public string? OrderNo;
  public float Radius;
  public Pline[]? Shape;
  public string? ShortName;
  public BTool.ESplFlavor SplFlavor;
  public float[]? SplParams;
  public float TBSAngle;
  public EBValency TopValency;
  public float VWidth;
  public BDie.EVWidthType VWidthType;
  public short WZGTyp;
  public float YShift;

  #endregion

  #region Implementation

  BPunch CreateBPunch()
  {
    // A punch takes TopValency but not BottomValency, CustomHolder, HemBlockMountPos, TBSAngle or
    // VWidthType.
    var p = new Flux.BPunch()
    {
      Angle = Angle,
      CanFlip = CanFlip,
      CatalogSet = CatalogSet?.Select(a => BTool.CatalogPiece.CreateFCatalogPiece(a)).ToArray(),
      Flags = (Flux.BTool.EFlags)Flags,
      Group = Group,
      Height = Height,
      MaxLoad = MaxLoad,
      Name = Name,
      OrderNo = OrderNo,
      Radius = Radius,
      Shape = Shape?.Select(a => a.Q).ToArray(),
      ShortName = ShortName,
      SplFlavor = (Flux.BTool.ESplFlavor)SplFlavor,
      SplParams = SplParams,
      TopValency = TopValency,
      VWidth = VWidth,
      WZGTyp = WZGTyp,
      YShift = YShift,
    };
    return BPunch.Wrap(p)!;
  }

  BDie CreateBDie()
  {
    // A die takes BottomValency, CustomHolder, HemBlockMountPos, TBSAngle and VWidthType, but not
    // TopValency.
    var p = new Flux.BDie()
    {
      Angle = Angle,
      BottomValency = BottomValency,
      CanFlip = CanFlip,
      CatalogSet = CatalogSet?.Select(a => BTool.CatalogPiece.CreateFCatalogPiece(a)).ToArray(),
      CustomHolder = CustomHolder,
      Flags = (Flux.BTool.EFlags)Flags,
      Group = Group,
      Height = Height,
      HemBlockMountPos = HemBlockMountPos,
      MaxLoad = MaxLoad,
      Name = Name,
      OrderNo = OrderNo,
      Radius = Radius,
      Shape = Shape?.Select(a => a.Q).ToArray(),
      ShortName = ShortName,
      SplFlavor = (Flux.BTool.ESplFlavor)SplFlavor,
      SplParams = SplParams,
      TBSAngle = TBSAngle,
      VWidth = VWidth,
      VWidthType = (Flux.BDie.EVWidthType)VWidthType,
      WZGTyp = WZGTyp,
      YShift = YShift,
    };
    return BDie.Wrap(p)!;
  }

  BAdapter CreateBAdapter()
  {
    // An adapter takes both valencies, InstallHeight and IsUpperAdapter, but not Angle, Radius,
    // VWidth or TBSAngle.
    var p = new Flux.BAdapter()
    {
      BottomValency = BottomValency,
      CatalogSet = CatalogSet?.Select(a => BTool.CatalogPiece.CreateFCatalogPiece(a)).ToArray(),
      CanFlip = CanFlip,
      Flags = (Flux.BTool.EFlags)Flags,
      Group = Group,
      Height = Height,
      InstallHeight = InstallHeight,
      IsUpperAdapter = IsUpperAdapter,
      MaxLoad = MaxLoad,
      Name = Name,
      OrderNo = OrderNo,
      Shape = Shape?.Select(a => a.Q).ToArray(),
      ShortName = ShortName,
      SplFlavor = (Flux.BTool.ESplFlavor)SplFlavor,
      SplParams = SplParams,
      TopValency = TopValency,
      WZGTyp = WZGTyp,
      YShift = YShift,
    };

    return BAdapter.Wrap(p)!;
  }

  #endregion
}
