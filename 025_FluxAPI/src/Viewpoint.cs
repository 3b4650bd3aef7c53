using System;
using System.Linq;

namespace Flux.API
  {
  /// <summary>
  /// Implements a viewpoint throught which 3D scenes are rendered.
  /// </summary>
  public class Viewpoint
    {
    #region "Constructors"
    /// <summary>
    /// The wrapped host viewpoint; equality and hashing both defer to it.
    /// </summary>
    internal readonly Flux.Viewpoint Q;
    
    protected internal Viewpoint(Flux.Viewpoint q)
      {
      this.Q= q;
      }

    /// <summary>
    /// Returns null for null so that callers can map an absent viewpoint straight through.
    /// </summary>
    internal static Viewpoint Wrap(Flux.Viewpoint q)
      { 
      if (q == null)
        return null;
      else
        return new Viewpoint(q);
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
      // Two wrappers are equal when they share an equal host object, even if they are different
      // instances.
      return (obj is Viewpoint o) && (o.Q.Equals(Q));
      }

    /// <summary>
    /// creates a new viewpoint from two euler angles.
    /// </summary>
    /// <param name="xRot"></param>
    /// <param name="zRot"></param>
    public Viewpoint(Double xRot, Double zRot)
      {
      Q= new Flux.Viewpoint(xRot, zRot);
      }
    #endregion
    #region "Properties"
    public static Viewpoint Isometric { get { return Wrap(Flux.Viewpoint.Isometric); } }
    
    public Double XRot { get { return Q.XRot; } }
    public Double ZRot { get { return Q.ZRot; } }     
    #endregion
    }

  }
