/*
 * Exposes two kinds of underlying objects, press brake tool index entries and garnish parts,
 * through public wrapper classes that hold the wrapped object and forward every property and call
 * to it. Garnish decides its behaviour by the runtime type of the wrapped object: a Component is
 * one kind, and anything else is handled as a Forming. Parts are added in two steps: Add stages
 * each part with its own kind's collection, and only a later Flush turns the staged parts into
 * tools. The static lists build fresh wrappers on each read, so compare wrappers with Equals.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux.API
  {
  /// <summary>
  /// An index model to a press brake tool configuration file
  /// </summary>
  public class BTLIndex
    {
    #region "Constructors"
    /// <summary>
    /// The wrapped instance given to the constructor. ToString, GetHashCode and Equals all forward
    /// to it, so two different wrappers around the same object are equal and hash alike.
    /// </summary>
    internal readonly Flux.BTLIndex Q;
    
    protected internal BTLIndex(Flux.BTLIndex q)
      {
      this.Q= q;
      }

    /// <summary>
    /// Returns null for null input so it can be passed straight to Select over lists that may hold
    /// nulls, as Available and Installed do.
    /// </summary>
    internal static BTLIndex Wrap(Flux.BTLIndex q)
      { 
      if (q == null)
        return null;
      else
        return new BTLIndex(q);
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
      return (obj is BTLIndex o) && (o.Q.Equals(Q));
      }
    #endregion
    #region "Properties"
    public Int32 Id
      {
      get { return Q.Id; }
      }


    public String Name
      {
      get { return Q.Name; }
      }


    public Int32 Tools
      {
      get {return Q.Tools;}
      }

  
    public EBValency[] Valency
      {
      // Casts each element by numeric value into a new array on every read.
      get { return Q.Valency.Select(a=> (EBValency)(a)).ToArray(); }
      }


    public Int32 Version
      {
      get { return Q.Version; }
      }


    public static IList<BTLIndex> Available
      {
      // Builds a new list of new wrappers on each read; membership tests work through Equals on
      // the wrapped object.
      get { return Flux.BTLIndex.Available.Select(Wrap).ToList(); }
      }


    public static IList<BTLIndex> Installed
      {
      get { return Flux.BTLIndex.Installed.Select(Wrap).ToList(); }
      }
    #endregion
    }


  /// <summary>
  /// Implements one or more parts that are
  /// </summary>
  public class Garnish
    {
    /// <summary>
    /// Runtime type checks against Forming and Component on this field drive Kind, the Forming-only
    /// properties and the branches in CopyTo, SimilarTo and Add.
    /// </summary>
    internal readonly Flux.Garnish Q;
    protected internal Garnish(Flux.Garnish q)
      {
      this.Q= q;
      }

    internal static Garnish Wrap(Flux.Garnish q)
      { 
      if (q == null)
        return null;
      else
        return new Garnish(q);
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
      return (obj is Garnish o) && (o.Q.Equals(Q));
      }
    #region "Properties"
    public String Filename
      {
      get { return Q.Filename; }
      }


    public Guid GUID
      {
      get { return Q.GUID; }
      set { Q.GUID= value; }
      }


    public Double Height
      {
      get { return Q.Height; }
      }


    public Boolean IsIdentified
      {
      get { return Q.IsIdentified; }
      }


    public String Name
      {
      get { return Q.Name; }
      set { Q.Name= value; }
      }


    public Boolean IsHighlighted
      {
      // Reads false for a component, and the setter does nothing for one.
      get { return Q is Forming qq && qq.IsHighlighted; }
      set { if(Q is Forming qq) qq.IsHighlighted= value; }
      }


    public Boolean IsEngraving
      {
      get { return Q is Forming qq && qq.IsEngraving; }
      }


    public EKind Kind
      {
      // Any wrapped object that is not a Component reports Forming, and the later casts to Forming
      // rely on that split.
      get { return Q is Component ? EKind.Component : EKind.Forming; }
      }


    public String Layer
      {
      // Null for a component.
      get { return (Q as Forming)?.Layer; }
      }


    public enum EKind
      {
      Forming,
      Component
      }


    /// <summary>
    /// Iterate over all parts
    /// </summary>
    public static IEnumerable<Garnish> All 
      { 
      // Lazy: formings come first, then components, both read from their collections at the moment
      // of enumeration.
      get { return Formings.Concat(Components); }
      }


    /// <summary>
    /// Used to clear parts setup off model
    /// </summary>
    public static IEnumerable<Garnish> Formings 
      { 
      // Uses the constructor, not Wrap, so there is no null check on the entries.
      get { return Forming.All.Select(f => new Garnish(f)); } 
      }


    /// <summary>
    /// Used to clear parts setup off model
    /// </summary>
    public static IEnumerable<Garnish> Components
      { 
      get { return Component.All.Select(c => new Garnish(c)); } 
      }
    #endregion
    #region "Methods"
    /// <summary>
    /// Does nothing when the kinds differ. Formings copy through Forming.CopyTo. Components copy
    /// Name and GUID through the setters, then ID directly.
    /// </summary>
    public void CopyTo(Garnish other)
      {
      if (Kind != other.Kind)
        return;

      if(Kind == EKind.Forming)
        ((Forming)Q).CopyTo((Forming) other.Q);
      else
        {
        other.Name= Name;
        other.GUID= GUID;
        other.Q.ID= Q.ID;
        }
      }


    public Figure GetThumbnail(Double angle, Int32 size)
      {
      // Renders the part's surfaces within its own bound on a transparent background, tilted -60
      // and turned by the angle argument.
      var g1= new Flux.Scene(new SurfacesVM(Q.Surfaces), Q.Bound)
        {
        BgrdColor= Flux.Color32.Transparent,
        Viewpoint= new Flux.Viewpoint(-60, angle),
        };

      // Scales the requested pixel size and truncates toward zero, so 64 at a scale of 1.5 gives a
      // 96 by 96 render and 64 at 1.25 gives 80.
      size= (Int32)(size*BA.DPIScale);
      return new Figure(Flux.Lux.RenderToFigure(g1, new NPoint2(size, size), false));
      }


    /// <summary>
    /// Similar test but ignores position, ID
    /// </summary>
    /// <param name="other"></param>
    /// <returns></returns>
    public Boolean SimilarTo(Garnish other)
      {
      // A non-empty GUID shared by both parts matches without comparing geometry. An empty GUID
      // never matches by GUID alone, so the comparison falls through to the Forming comparison or
      // the Component summary test.
      if (Kind != other.Kind)
        return false;

      if (GUID != Guid.Empty && GUID == other.GUID)
        return true;

      if(Kind == EKind.Forming)
        return ((Forming)Q).SimilarTo((Forming) other.Q, false);
      else
        return ((Component)Q).Summary.Same(((Component) other.Q).Summary);
      }


    /// <summary>
    /// Stage an add.
    /// </summary>
    /// <param name="g"></param>
    public static void Add(Garnish g)
      {
      // Only stages the part. It does not become a tool until Flush runs.
      if(g.Kind == EKind.Forming)
        Forming.Add((Forming)g.Q);
      else
        Component.Add((Component)g.Q);
      }


    /// <summary>
    /// Turn staged adds into upper and lower tool
    /// </summary>
    public static void Flush()
      {
      // Formings are flushed before components.
      Forming.Flush();
      Component.Flush();
      }
    #endregion
    }
  }
