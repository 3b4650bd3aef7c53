/*
 * Base for 2D drawings hosted in a Border. It owns a WPF or Direct2D scene whose panel becomes the
 * child, a transform that maps drawing bounds to the viewport, and a per-tag layer cache.
 * Subclasses fill mGeos and mBounds in Load and add geometry to the scene. With a supplied
 * transform the drawing redraws whenever that transform changes; without one, it fits its bounds
 * to the control. Image export temporarily swaps a Direct2D scene for a fresh one and restores it
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace Dradetor
{
  public abstract class FlatDrawing : System.Windows.Controls.Border, IFlatDrawing
  {
    protected Dictionary<string, ELayer> mLayers = new();
    public IDwgShader? DwgShader;
    protected bool mLoaded;
    private IDwgScene? mParkedScene = null; //for image export
    private bool mArrangeValid = false;
    internal IDwgScene Scene;
    protected Rect mBounds = Rect.Empty;
    protected Document? mDoc;
    protected IList<Geometry>? mGeos;
    protected MatrixTransform? mXform;
    protected double mViewPortMargin = 2.0;
    protected ELayer mDwgLyr = ELayer.Normal;
    public FlatDrawing(MatrixTransform? xform = null, bool usewpf = false)
    {
      mXform = xform;
      Loaded += OnLoad;
      Scene = usewpf? new Internal.WPFScene(xform) : new Internal.D2DScene(xform, false);
      Child = Scene.GetPanel();
      // With a shared transform, its Changed handler is attached while the control is loaded and
      // detached when it is unloaded, and the zoom-to-fit handlers are not installed.
      if(mXform is not null)
      {
        this.Loaded += (a, b) => mXform.Changed += OnXformed;
        this.Unloaded += (a, b) => mXform.Changed -= OnXformed;
        return;
      }
      SizeChanged += (a, b) => ZoomExtents();
      Loaded += (a, b) => ZoomExtents();
    }
    public FlatDrawing(Document flat, MatrixTransform? xform) : this(xform: xform, usewpf: false)
    {
      mDoc = flat;
    }
    public Rect Bounds => mBounds;
    public bool IsOK => mLoaded && !mGeos.IsBlank();

    public void Freeze()
    {
      if (mXform?.CanFreeze == true)
        mXform.Freeze();
    }
    public abstract bool IsHighlighted { get; set; }
    public virtual int Highlight(IEnumerable<string>? parts)
    {
      return 0;
    }
    protected virtual ELayer GetDwgLayer(string? tag)
    {
      // Blank tags, or a missing shader, give the default layer. Otherwise each tag's layer is
      // built once from the shader colour and cached in mLayers.
      ELayer lyr = mDwgLyr;
      if (DwgShader is null || tag.IsBlank())
        return lyr;
      if (!mLayers.TryGetValue(tag!, out lyr))
      {
        var col32 = DwgShader.GetColor(tag!);
        lyr = mLayers[tag!] = Scene.GetLayer(tag!, col32, Theme.PartBorderColor, mDwgLyr);
      }
      return lyr;
    }
    protected void ZoomExtents()
    {
      // Nothing happens while geometry is missing or a frozen transform is set. The exception is a
      // transform held while the scene is not OK, which is dropped so that a new one is computed.
      if(!IsOK || (mXform is not null && mXform.IsFrozen))
      {
        if (mXform is not null && !Scene.OK) //rebuilding d2d
          mXform = null;
        else
          return;
      }
      // A view transform is built only when none exists, so once one is set, later resize events
      // leave the view unchanged.
      if(mXform is null)
      {
        mXform = new MatrixTransform(DwgUtils.ComputeViewMatrix(mBounds, new Size2(ActualWidth, ActualHeight), mViewPortMargin));
        Scene.SetTransform(mXform);
      }
    }
    public virtual void Load()
    {
      mLoaded = true;
      Scene.Prepare();
    }

    /// <summary>
    /// Image exporter
    /// </summary>

    public BitmapSource? RenderImage(int cx, int cy)
    {
      // PostImageRender runs in finally, so a parked scene is restored even if rendering throws.
      try
      {
        PreImageRender(cx, cy);
        return Scene.RenderImage(cx, cy);
      }
      finally
      {
        PostImageRender();
      }
    }
    public Figure RenderFigure(int cx, int cy)
    {
      try
      {
        PreImageRender(cx, cy);
        return Scene.RenderFigure(cx, cy);
      }
      finally
      {
        PostImageRender();
      }
    }
    private void PreImageRender(int cx, int cy)
    {
      // A Direct2D scene is parked and replaced by a new one created with diag set. Load is then
      // called so the subclass fills the new scene.
      if (Scene is Internal.D2DScene)
      {
        mParkedScene = Scene;
        Scene = new Dradetor.Internal.D2DScene(mXform, diag: true);
        Load();
      }
      if(!mLoaded)
        Load();
      // A control with zero width that has not yet been arranged is measured and arranged once
      // before rendering.
      if(!mArrangeValid && ActualWidth == 0)
        this.Arrange(new Rect(this.Measure()));
      // With no transform yet, the bounds are fitted to the requested image size with a margin of
      // 2.
      if (mXform is null)
      {
        mXform = new MatrixTransform(DwgUtils.ComputeViewMatrix(mBounds, new Size2(cx, cy), 2.0));
        Scene.SetTransform(mXform, false);
      }
      mArrangeValid = true;
    }
    private void PostImageRender()
    {
      if (mParkedScene is not null)
      {
        Scene = mParkedScene;
        mParkedScene = null;
      }
    }

    /// <summary>
    /// Events
    /// </summary>

    private void OnLoad(object sender, System.Windows.RoutedEventArgs e)
    {
      // Load runs once, guarded by mLoaded, but Prepare is called on every Loaded event.
      if (!mLoaded)
        Load();
      Scene.Prepare();
    }
    private void OnXformed(object? sender, EventArgs e)
    {
      Scene.Redraw();
    }
  }
}
