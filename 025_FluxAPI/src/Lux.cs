using Flux;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux.API
  {
  /// <summary>
  /// Implements default graphic view as a static class.
  /// Note that not all .NET languages support static classes;
  /// </summary>
  public static class Lux
    {
    #region "Scripting api Methods"
    
    
    /// <summary>
    /// True if hovering is disabled
    /// </summary>
    public static Boolean DisablePick 
      { 
      // The flag is kept on the host view, so every script shares the one setting and it stays in
      // force until it is set back.
      get { return Flux.Lux.DisablePick; }
      set { Flux.Lux.DisablePick= value; }
      }


    /// <summary>
    /// True if script runner is idle
    /// </summary>
    public static Boolean Ready 
      { 
      get { return Flux.Lux.Ready; }
      }

    /// <summary>
    /// Get and set the UI scene. You can set the scene to NULL and 
    /// it will revert to the original scene.
    /// </summary>
    public static Scene UIScene 
      { 
      get { return Scene.Wrap(Flux.Lux.UIScene); }
      // Setting null passes null through rather than an empty scene, which hands the view back to
      // its own scene.
      set { Flux.Lux.UIScene= value == null ? null : value.Q; }
      }

    /// <summary>
    /// UI is redrawn each time the scene is modified by the application
    /// Use this function tp put the UI in an update loop and redraw it
    /// constantly. Generally used when doing a complex operation.
    /// </summary>
    /// <param name="renderComplete"></param>
    public static void StartContinuousRender(Action<Double> renderComplete)
      {
      // Pass the same delegate instance to StopContinuousRender later; a different lambda with the
      // same body is a separate object.
      Flux.Lux.StartContinuousRender(renderComplete);
      }

    /// <summary>
    /// Stop redrawing a scene.
    /// </summary>
    /// <param name="renderComplete"></param>
    public static void StopContinuousRender(Action<Double> renderComplete)
      {
      Flux.Lux.StopContinuousRender(renderComplete);
      }

    /// <summary>
    /// Create a panel. Used when hosting an independant graphic view.
    /// </summary>
    /// <returns></returns>
    public static Object CreatePanel()
      {
      return Flux.Lux.CreatePanel();
      }

    /// <summary>
    /// Use this function to render a viewmodel in a viewport.
    /// </summary>
    /// <param name="vm">The view model (e.g. SurfacesVM(this.Surfaces).</param>
    /// <param name="b">The boundaries of the what is to be viewed.</param>
    /// <returns></returns>
    public static Scene MakeScene(IVModel vm, Bound2 b)
      {  
      // The interface is cast to VModel after unwrapping, so a model that does not unwrap to a
      // VModel throws InvalidCastException here.
      return new Scene(new Flux.Scene((VModel) VModelBody.Wrap(vm), b.Q));
      }

    public static Point2 PixelToWorld(Point2 pt)
      {
      return new Point2(Flux.Lux.PixelToWorld(pt.Q));
      }
    

    /// <summary>
    /// Render a scene onto a figure. Used for export.
    /// </summary>
    /// <param name="scene"></param>
    /// <param name="size"></param>
    /// <returns></returns>
    public static Figure RenderToFigure(Scene scene, NPoint2 size)
      {
      // Export always renders on a fixed dark gray background; any other background on the scene
      // is overwritten.
      var oldColor= Flux.Color32.Gray(0x40);
      if(scene.Q.BgrdColor != oldColor)
        {
        // This changes the caller's scene itself, so the scene keeps the gray background after the
        // export returns.
        scene.Q.BgrdColor= oldColor; // kludge temporary fix;
        }
      return new Figure(Flux.Lux.RenderToFigure(scene.Q, size, false));
      }
    public static Point2 WorldToPixel(Point2 pt)
      {
      return new Point2(Flux.Lux.WorldToPixel(pt.Q));
      }
    #endregion
    #region "Direct Drawing Methods"
    /// <summary>
    /// Get and set the current temporary drawing color.
    /// </summary>
    public static Color32 Color 
      { 
      get { return new Color32(Flux.Lux.Color); } 
      set { Flux.Lux.Color= value.Q;}
      }
    
    /// <summary>
    /// Get and set the temporary drawing line type
    /// </summary>
    public static ELType LineType
       { 
       // Line style is kept on the Draw layer, not on the view, so only shapes drawn on that layer
       // pick it up.
       get { return (Flux.API.ELType)UILayers.Get(ELayer.Draw).LineType; }
       set { UILayers.Get(ELayer.Draw).LineType= (Flux.ELType)value; }
       }
   
    /// <summary>
    /// Get and set the temporary drawing line width
    /// </summary>
    public static Single LineWidth
        {
        get { return UILayers.Get(ELayer.Draw).LineWidth; }
        set { UILayers.Get(ELayer.Draw).LineWidth= value; }
        }

    /// <summary>
    /// ZLevel relative to main graphics ZLevel. Clamps between 0 and 255 inclusive.
    /// </summary>
    public static Int32 ZLevel
      {
      // Read back as an offset from the Art layer, so a value that was clamped on set comes back
      // as the clamped difference.
      get { return UILayers.Get(ELayer.Draw).ZLevel - UILayers.Get(ELayer.Art).ZLevel; }
      // Worked example: with Art at 200, setting 100 gives 300, which is clamped to 255, and the
      // getter then returns 55.
      set { UILayers.Get(ELayer.Draw).ZLevel= (Byte) (value + UILayers.Get(ELayer.Art).ZLevel).Clamp(0, 255); }
      }


    /// <summary>
    /// Draw a bounding volume in 3D
    /// </summary>
    /// <param name="b">the volume</param>
    public static void DrawBox(Bound3 b)
      {
      // Every draw call first selects the Draw layer, so a call to DrawTraverse earlier does not
      // leave later shapes on DrawLast.
      Flux.Lux.Layer= ELayer.Draw;
      Flux.Lux.DrawBox(b.Q); 
      }

    /// <summary>
    /// Draw a rectangle in UI layer.
    /// </summary>
    /// <param name="b"></param>
    public static void DrawRectangle(Bound2 b)
      {
      if(Flux.Lux.Layer != ELayer.Draw) Flux.Lux.Layer= ELayer.Draw;
      Flux.Lux.DrawRectangle(new Bound2d(b.Q)); 
      }


    /// <summary>
    /// Draw an object made out of point-like data.
    /// </summary>
    /// <param name="draw"></param>
    /// <param name="pts"></param>
    public static void Draw(EDraw draw, IEnumerable<Point3> pts)
      {
      if(Flux.Lux.Layer != ELayer.Draw) Flux.Lux.Layer= ELayer.Draw;
      // Points are narrowed to single-precision floats, so very large coordinates lose precision.
      Flux.Lux.Draw((Flux.EDraw)draw, pts.Select(pt => new Flux.Point3f(pt.X, pt.Y, pt.Z)));
      }

    /// <summary>
    /// Draw an object made out of point-like data.
    /// </summary>
    /// <param name="draw"></param>
    /// <param name="pts"></param>
    public static void Draw(EDraw draw, IList<Point2> pts)
      {
      Flux.Lux.Layer= ELayer.Draw;
      // The points are copied into a list here, so changes the caller makes to pts later do not
      // affect what is drawn.
      Flux.Lux.Draw((Flux.EDraw)draw, pts.Select( pt => pt.Q).ToList());
      }

    /// <summary>
    /// Draw a circle that moves in 3D space in an opengl shader.
    /// </summary>
    /// <param name="pt"></param>
    /// <param name="radius"></param>
    public static void DrawBillboardCircle(Point3 pt, Double radius)
      {
      Flux.Lux.Layer= ELayer.Draw;
      Flux.Lux.DrawBillboardCircle(pt.Q, radius);
      }


    /// <summary>
    /// Draw an ellipse that moves in 3D space in an opengl shader.
    /// </summary>
    /// <param name="pt"></param>
    /// <param name="radius"></param>
    public static void DrawBillboardEllipse(Point3 pt, Double radius)
      {
      Flux.Lux.Layer= ELayer.Draw;
      Flux.Lux.DrawBillboardEllipse(pt.Q, radius);
      }
    

    /// <summary>
    /// Draw a 2D Point marker
    /// </summary>
    /// <param name="pt"></param>
    /// <param name="radius"></param>
    /// <param name="space"></param>
    /// <param name="marker"></param>
    public static void DrawPointMarker(Point2 pt, Single radius, Single space, EPointMarker2D marker)
      {
      if(Flux.Lux.Layer != ELayer.Draw) Flux.Lux.Layer= ELayer.Draw;
      Flux.Lux.DrawPointMarker(pt.Q, radius, space, (Flux.EPointMarker2D)marker);
      }


    /// <summary>
    /// Draw a list of point markers.
    /// </summary>
    /// <param name="pts"></param>
    /// <param name="radius"></param>
    /// <param name="space"></param>
    /// <param name="marker"></param>
    public static void DrawPointMarkers(IEnumerable<Point2> pts, Single radius, Single space, EPointMarker2D marker)
      {
      Flux.Lux.Layer= ELayer.Draw;
      // The selection is lazy, so pts is enumerated only when the host reads it.
      Flux.Lux.DrawPointMarkers(pts.Select(pt => pt.Q), radius, space, (Flux.EPointMarker2D)marker);
      }

    
    /// <summary>
    /// Used in the help file draw convex thing
    /// </summary>
    /// <param name="pt"></param>
    /// <param name="angle"></param>
    /// <param name="size"></param>
    /// <param name="spaceAvailable"></param>
    public static void DrawCosmeticArrow(Point2 pt, Double angle, Double size, Double spaceAvailable)
      {
      Flux.Lux.Layer= ELayer.Draw;
      Flux.Lux.DrawCosmeticArrow(pt.Q, angle, size, spaceAvailable);
      }

    
    /// <summary>
    /// Draw a cosmetic arrow along a polyline
    /// </summary>
    /// <param name="pts"></param>
    /// <param name="strip"></param>
    public static void DrawCosmeticArrows(IList<Point2> pts, Boolean strip)
      {
      Flux.Lux.Layer= ELayer.Draw;
      Flux.Lux.DrawCosmeticArrows(pts.Select(pt => pt.Q).ToList(), strip);
      }

    /// <summary>
    /// Used in the help file
    /// </summary>
    /// <param name="pline"></param>
    /// <param name="size"></param>
    public static void DrawCosmeticArrows(Pline pline, Double size)
      {
      Flux.Lux.Layer= ELayer.Draw;
      // The spacing argument is fixed at 0.5 for this overload.
      Flux.Lux.DrawCosmeticArrows(pline.Q, size, 0.5);
      }

    /// <summary>
    /// Draw a text that follows the camera with no sheering.
    /// </summary>
    /// <param name="text"></param>
    /// <param name="pt"></param>
    /// <param name="size"></param>
    public static void DrawBillboardText(String text, Point3 pt, Single size)
      {
      if(Flux.Lux.Layer != ELayer.Draw) Flux.Lux.Layer= ELayer.Draw;
      Flux.Lux.DrawBillboardText(text, pt.Q, size);
      }

    /// <summary>
    /// Draw a text in the opengl shader that follows the camera.
    /// </summary>
    /// <param name="text"></param>
    /// <param name="pt"></param>
    /// <param name="offsetX"></param>
    /// <param name="offsetY"></param>
    /// <param name="size"></param>
    public static void DrawBillboardText(String text, Point3 pt, Int32 offsetX, Int32 offsetY, Single size)
      {
      Flux.Lux.Layer= ELayer.Draw;
      Flux.Lux.DrawBillboardText(text, pt.Q, new NPoint2(offsetX, offsetY), size);
      }


    /// <summary>
    /// Simple way to draw a polyline in the UI. 
    /// 
    /// Doesn't handle points at infinity normally.
    /// </summary>
    /// <param name="pline"></param>
    public static void DrawPline(Pline pline)
      {
      if(Flux.Lux.Layer != ELayer.Draw) Flux.Lux.Layer= ELayer.Draw;
      Flux.Lux.DrawPline(pline.Q);
      }

    
    /// <summary>
    /// Draw a traverse
    /// </summary>
    /// <param name="pline"></param>
    public static void DrawTraverse(Pline pline)
      {
      // Traverses go on DrawLast, not on Draw, so they are layered apart from the other temporary
      // graphics.
      if(Flux.Lux.Layer != ELayer.DrawLast) Flux.Lux.Layer= ELayer.DrawLast;
      Flux.Lux.DrawPline(pline.Q);
      }

    
    /// <summary>
    /// Draw an arrow
    /// </summary>
    /// <param name="p"></param>
    /// <param name="size"></param>
    public static void DrawArrow(Pline p, Double size)
      {
      Flux.Lux.Layer= ELayer.Draw;
      Flux.Lux.DrawArrow(p.Q, size);
      }
       

    /// <summary>
    /// Fill a polyline with solid UI color.
    /// </summary>
    /// <param name="pline"></param>
    /// <param name="discretize"></param>
    public static void FillPline(Pline pline, Double discretize=0.0)
      {
      if(Flux.Lux.Layer != ELayer.Draw) Flux.Lux.Layer= ELayer.Draw;
      // The default of 0.0 is passed straight through to the host.
      Flux.Lux.FillPline(pline.Q, discretize);
      }
    #endregion
    }
  }
