using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux.API
  {
  /// <summary>
  /// Implements an entry in the material table.
  /// </summary>
  public class Material
    {
    internal readonly Flux.Material Q;
    protected internal Material(Flux.Material q)
      {
      this.Q= q;
      }

    internal static Material Wrap(Flux.Material q)
      { 
      if (q == null)
        return null;
      else
        return new Material(q);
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
      return (obj is Material o) && (o.Q.Equals(Q));
      }
    #region "Properties"
    public String [] AltNames
      {
      get { return Q.AltNames; }
      set { Q.AltNames= value; }
      }


    public Single EModulus
      {
      get { return Q.EModulus; }
      set { Q.EModulus= value; }
      }


    public String Name
      {
      get { return Q.Name; }
      }


    public Single SpringbackFactor
      {
      get { return Q.SpringbackFactor; }
      set { Q.SpringbackFactor= value; }
      }


    public String DisplayName
      {
      get { return Q.DisplayName; }
      set { Q.DisplayName= value; }
      }


    public BKFactor[] BendKFactor
      {
      get { return Q.BendKFactor.Select(a=> new BKFactor(a)).ToArray(); }
      // The whole table is replaced with copies, so editing the array later does not change the
      // material.
      set { Q.BendKFactor= (from a in value select new Flux.Material.BKFactor() { KFactor= a.KFactor, RTRatio= a.RTRatio}).ToArray(); }
      }


    public Single Tensile
      {
      get { return Q.Tensile; }
      // Tensile strength feeds the cached bend calculations, so the cache is cleared whenever it
      // changes.
      set {Q.Tensile=value;TBSBendCalc.FlushMatlCache();}
      }


    public struct BKFactor
      {
      public Single RTRatio;
      public Single KFactor;

      internal BKFactor(Flux.Material.BKFactor bkFactor)
        {
        this.RTRatio=bkFactor.RTRatio;
        this.KFactor=bkFactor.KFactor;
        }
      }

    public static IReadOnlyList<Material> All
      {
      // A fresh list of wrappers on each read.
      get { return Flux.Material.All.Select(a=> new Material(a)).ToList(); }
      }

    #endregion
    #region "Methods"
    
    
    /// <summary>
    /// Stage a new bend chart to be added
    /// </summary>
    /// <param name="m"></param>
    public static void Add(Material m)
      {
      Flux.Material.Add(m == null ? null : m.Q);
      }


    /// <summary>
    /// Interpolate a K-Factor from a setup from the lookup table
    /// </summary>
    /// <param name="thickness"></param>
    /// <param name="radius"></param>
    /// <returns></returns>
    public Double GetKFactor(Double thickness, Double radius)
      {
      return Q.GetKFactor(thickness, radius);
      }


    /// <summary>
    /// Create a new empty bend chart
    /// </summary>
    /// <returns></returns>
    public static Material New()
      {
      return Wrap(Flux.Material.New());
      }


    /// <summary>
    /// Delete a new bend chart.
    /// </summary>
    /// <param name="m"></param>
    public static void Remove(Material m)
      {
      Flux.Material.Remove(m == null ? null : m.Q);
      }


    /// <summary>
    /// Return the specified bend chart.
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public static Material Find(String name)
      {
      // A name that is not found gives null.
      return Wrap(Flux.Material.Find(name, false));
      }
    #endregion
    }
  }
