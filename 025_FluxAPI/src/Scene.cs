/*
 * Wraps a viewport scene: bounds, pan, viewpoint and zoom all forward to one underlying scene.
 */
using System;

namespace Flux.API
  {
  /// <summary>
  /// Implements what is in or will be put in a viewport.
  /// </summary>
  public class Scene
    {
    #region "Constructors"
    internal readonly Flux.Scene Q;
    
    protected internal Scene(Flux.Scene q)
      {
      this.Q= q;
      }

    internal static Scene Wrap(Flux.Scene q)
      { 
      if (q == null)
        return null;
      else
        return new Scene(q);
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
      return (obj is Scene o) && (o.Q.Equals(Q));
      }
    #endregion
    #region "Properties"
    public Bound2 Bound2 
      { 
      // The bound and pan setters dereference the argument, so null throws.
      get { return new Bound2(Q.Bound2); }
      set { Q.Bound2= value.Q; }
      }
    
    public Bound3 Bound3
      {
      get { return new Bound3(Q.Bound3); }
      set { Q.Bound3= value.Q; }
      }

    public Vector2 PanVector
      {
      get { return new Vector2(Q.PanVector); }
      set { Q.PanVector= value.Q; }
      }
 

    public Viewpoint Viewpoint
      {
      get { return API.Viewpoint.Wrap(Q.Viewpoint); }
      // Unlike the bound setters, this accepts null and passes it through.
      set { Q.Viewpoint= value == null ? null : value.Q; }
      }
    #endregion
    #region "Methods"
    public void Zoom(Point2 pt, Double fZoom)
      {
      Q.Zoom(pt.Q, fZoom);
      }


    public void ZoomExtents(Double animationTime)
      {
      Q.ZoomExtents(animationTime);
      }
    #endregion
    }
  }
