/*
 * Wraps database index entries so that each caller gets the most specific wrapper: the base Wrap
 * checks the runtime type against three subtypes and hands off to that subtype's own Wrap. An
 * entry of any other type throws instead of getting a plain base wrapper. Each subclass keeps a
 * second, typed reference to the same object that it passed to the base constructor, and reads its
 * own properties through that reference. Equality compares the underlying objects and also
 * requires the other wrapper to be of the same class.
 */
using System;

namespace Flux.API
  {
  /// <summary>
  /// Something in the database.
  /// </summary>
  public class MCIndex
    {
    #region "Constructors"
    /// <summary>
    /// The base class reads the shared properties from this field and also uses it for the identity
    /// overrides until a subclass overrides them.
    /// </summary>
    internal readonly Flux.MCIndex Q;
    
    protected internal MCIndex(Flux.MCIndex q)
      {
      this.Q= q;
      }

    /// <summary>
    /// Checks the subtypes in a fixed order. The exception message includes the full type name of
    /// the unmatched object to show which type has no wrapper.
    /// </summary>
    internal static MCIndex Wrap(Flux.MCIndex q)
      { 
      if (q == null)
        return null;
      else if(q is Flux.BMCIndex bmc)
        return BMCIndex.Wrap(bmc);
      else if(q is Flux.FMCIndex fmc)
        return FMCIndex.Wrap(fmc);
      else if(q is Flux.CMCIndex cmc)
        return CMCIndex.Wrap(cmc);
      else
        throw new Exception("Unmapped type " + q.GetType().FullName);
      }

    public override string ToString()
      {
      return Q.ToString();   
      }

    public override int GetHashCode()
      {
      return Q.GetHashCode();
      }

    public override bool Equals(Object obj)
      {
      // Subclasses override this, so it only decides equality for a wrapper whose class adds no
      // override.
      return (obj is MCIndex o) && (o.Q.Equals(Q));
      }
    #endregion
    #region "Properties"
    public String Name
      {
      get { return Q.Name; }
      }

    public String NCExtension
      {
      get { return Q.NCExtension; }
      }
    

    public String NCName
      {
      get { return Q.NCName; }
      }

    public String Type
      {
      get { return Q.Type; }
      }

    public String Id
      {
      get { return Q.Id; }
      }
    #endregion
    }
  
  /// <summary>
  /// Back gauge something in the database.
  /// </summary>
  public class BMCIndex : MCIndex
    {
    #region "Constructors"
    /// <summary>
    /// Holds the same object as the base Q, typed so that the properties below need no casts.
    /// </summary>
    internal readonly Flux.BMCIndex Q2;
    
    protected internal BMCIndex(Flux.BMCIndex q) : base(q)
      {
      this.Q2= q;
      }

    /// <summary>
    /// Hides the base Wrap. The compiler chooses between the two by the argument's static type, and
    /// this one skips the type dispatch.
    /// </summary>
    internal static new BMCIndex Wrap(Flux.BMCIndex q)
      { 
      if (q == null)
        return null;
      else
        return new BMCIndex(q);
      }

    public override string ToString()
      {
      return Q2.ToString();   
      }

    public override int GetHashCode()
      {
      return Q2.GetHashCode();
      }

    public override bool Equals(Object obj)
      {
      // The other object must be a BMCIndex. It compares the base Q, which refers to the same
      // object as Q2.
      return (obj is BMCIndex o) && (o.Q.Equals(Q));
      }
    #endregion
    #region "Properties"
 
    public Boolean ACBClassic
      {
      get { return Q2.ACBClassic; }
      }

    public Boolean ACBLaser
      {
      get { return Q2.ACBLaser; }
      }

    public Boolean ACBWireless
      {
      get { return Q2.ACBWireless; }
      }

    public EBGSystem BGSystem
      {
      // Converts the underlying enum into the API enum by numeric value, and Cell does the same.
      get { return (EBGSystem)Q2.BGSystem; }
      }

    public EBendCell Cell
      {
      get { return (EBendCell)Q2.Cell; }
      }

    public Double ClosedHeight
      {
      get { return Q2.ClosedHeight; }
      }

    public String ControlType
      {
      get { return Q2.ControlType; }
      }

    public EBValency DieValency
      {
      // Returned without a cast, unlike BGSystem and Cell.
      get { return Q2.DieValency; }
      }

    public Double OpenHeight
      {
      get { return Q2.OpenHeight; }
      }

    public EBValency PunchValency
      {
      get { return Q2.PunchValency; }
      }

    public Double TableLength
      {
      get { return Q2.TableLength; }
      }

    public Double Tonnage
      {
      get { return Q2.Tonnage; }
      }
    #endregion
    }

  /// <summary>
  /// Folder in the database.
  /// </summary>
  public class FMCIndex : MCIndex
    {
    #region "Constructors"
    internal readonly Flux.FMCIndex Q2;
    
    protected internal FMCIndex(Flux.FMCIndex q) : base(q)
      {
      this.Q2= q;
      }

    internal static new FMCIndex Wrap(Flux.FMCIndex q)
      { 
      if (q == null)
        return null;
      else
        return new FMCIndex(q);
      }

    public override string ToString()
      {
      return Q2.ToString();   
      }

    public override int GetHashCode()
      {
      return Q2.GetHashCode();
      }

    public override bool Equals(Object obj)
      {
      // Requires an FMCIndex on the other side, so an entry is never equal to a wrapper of another
      // subtype.
      return (obj is FMCIndex o) && (o.Q.Equals(Q));
      }
    #endregion
    }


  /// <summary>
  /// Control something in the database
  /// </summary>
  public class CMCIndex : MCIndex
    {
    #region "Constructors"
    internal readonly Flux.CMCIndex Q2;
    
    protected internal CMCIndex(Flux.CMCIndex q) : base(q)
      {
      this.Q2= q;
      }

    internal static new CMCIndex Wrap(Flux.CMCIndex q)
      { 
      if (q == null)
        return null;
      else
        return new CMCIndex(q);
      }

    public override string ToString()
      {
      return Q2.ToString();   
      }

    public override int GetHashCode()
      {
      return Q2.GetHashCode();
      }

    public override bool Equals(Object obj)
      {
      // Same rule as the other subclasses: the other wrapper must be a CMCIndex, and the
      // underlying objects must be equal.
      return (obj is CMCIndex o) && (o.Q.Equals(Q));
      }
    #endregion
    #region "Properties"
    public String ControlType
      {
      get { return Q2.ControlType; }
      }

    public String EquipmentNumber
      {
      get { return Q2.EquipmentNumber; }
      }

    public Int32[] LaserHeads
      {
      get { return Q2.LaserHeads; }
      }

    public Double LaserPower
      {
      get { return Q2.LaserPower; }
      }

    public String LaserType
      {
      get { return Q2.LaserType; }
      }

    public String SalesName
      {
      get { return Q2.SalesName; }
      }

    public Double WorkingRangeX
      {
      get { return Q2.WorkingRangeX; }
      }

    public Double WorkingRangeY
      {
      get { return Q2.WorkingRangeY; }
      }
    #endregion
    }
}
