/*
 * Holds the folding CAM settings: 2D and 3D GAP strategies, KB40 and KB44 machine options, robot
 * and ergonomic settings, and an air gap table. Each is read and written through the inherited
 * Get/Set helpers under a key of the same name. Nested option sets are reached through wrapper
 * objects on the same Site, and ZBWConfig is the only one created once and kept.
 */
namespace Flux
  {
  public class FoldCAMSettings : Sheaf
    {
    public FoldCAMSettings( ISheafSite site) : base( site) { }

    [GroupNom( 804), Wide] public EGAPStrategy FoldGAP2D { get => Get<EGAPStrategy>(SH.FoldGAP2D); set => Set(SH.FoldGAP2D, value); }
        
    public EGAPStrategy FoldGAP3D { get => Get<EGAPStrategy>(SH.FoldGAP3D); set => Set(SH.FoldGAP3D, value); }

    /// <summary>
    /// The KB40 options and TBCPusher all carry GroupNom 4591, while UsingKB44 carries no group
    /// attribute.
    /// </summary>
    [GroupNom( 4591)] public bool UsingKB40 { get => GetB( SH.UsingKB40); set => Set( SH.UsingKB40, value); }
    [GroupNom( 4591)] public EKB40Type KB40Type { get => Get<EKB40Type>(SH.KB40Type); set => Set(SH.KB40Type, value); }
    [GroupNom( 4591)] public EKB40Frame KB40Frame { get => Get<EKB40Frame>(SH.KB40Frame); set => Set(SH.KB40Frame, value); }
    [GroupNom( 4591)] public bool KB40PartAtPalletCenter { get => GetB(SH.KB40PartAtPalletCenter); set => Set(SH.KB40PartAtPalletCenter, value); }
    [GroupNom( 4591)] public bool AdditionalCenterPad { get => GetB(SH.AdditionalCenterPad); set => Set(SH.AdditionalCenterPad, value); }
    [GroupNom( 4591)] public bool KB40ModularCentralHead { get => GetB(SH.KB40ModularCentralHead); set => Set(SH.KB40ModularCentralHead, value); }

    public bool UsingKB44 { get => GetB( SH.UsingKB44); set => Set( SH.UsingKB44, value); }

    [GroupNom( 4591)] public bool TBCPusher { get => GetB( SH.TBCPusher); set => Set( SH.TBCPusher, value); }

    public bool HasFoldRobot { get => GetB(SH.HasFoldRobot); set => Set(SH.HasFoldRobot, value); }
    
    public bool KeepRAxisHighFZ38 { get => GetB(SH.KeepRAxisHighFZ38); set => Set(SH.KeepRAxisHighFZ38, value); }
    public bool LowerJawFZ38 { get => GetB(SH.LowerJawFZ38); set => Set(SH.LowerJawFZ38, value); }

    public EErgoSide ErgoSide { get => Get<EErgoSide>(SH.ErgoSide); set => Set(SH.ErgoSide, value); }
    [Length] public float ErgoLimit { get => GetF(SH.ErgoLimit); set => Set(SH.ErgoLimit, value); }
    
    [Nom( 174)] public FoldOpSettings OpDefault => new FoldOpSettings( Site);
    
    /// <summary>
    /// ZBWConfig fills this on first read and returns it on every later read, so each read on this
    /// instance gets the same object. OpDefault, MCConfig and Outputs instead build a new wrapper
    /// every time.
    /// </summary>
    ZBWCarrierConfig mZBWConfig;
    [Nom( 914)] public ZBWCarrierConfig ZBWConfig => mZBWConfig ?? ( mZBWConfig = new ZBWCarrierConfig( Site));

    [Skip] public FoldMCSettings MCConfig => new FoldMCSettings( Site);

    [Nom( 163)] public FoldOutputSettings Outputs => new FoldOutputSettings( Site);

    [Skip] public double[] AirGapTable { get => Get<double[]>( SH.AirGapTable); set => Set( SH.AirGapTable, value); }
    }
  }
