/*
 * Holds the layer table that drawing scenes use to style geometry, while subclasses do the adding,
 * rendering and display. Each scene starts with the shared built-in layer array. GetLayer appends
 * custom layers derived from a base layer, keying each by name, colors and base so that repeated
 * requests reuse one index. The static sLastLayers follows the table of the most recently
 * constructed or extended scene, and LastUsedColors reads it to build a palette.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Dradetor
{
  /// <summary>Manage representing drawings for user display.</summary>

  public abstract class DwgScene : IDwgScene
  {                     
    /// <summary>
    /// If sLastLayers is still the shared Layer.Drawing array, no custom layer exists and only the
    /// static set is returned. Otherwise Skip(13) passes over the 13 built-in entries and adds the
    /// custom layers' fill and stroke colors, with Union dropping duplicates.
    /// </summary>
    public static Color32[] LastUsedColors => 
      sLastLayers==Layer.Drawing  
        ? sStaticColors
        : sStaticColors.Union(GetLayerColors(sLastLayers.Skip(13)))
          .ToArray();
    /// <summary>
    /// Transparent, black and white, followed by every built-in fill and stroke color, deduplicated
    /// in first-seen order.
    /// </summary>
    static readonly Color32[] sStaticColors = 
      new[] { Color32.Transparent, Color32.Black, Color32.White }
      .Union(GetLayerColors(Layer.Drawing))
      .ToArray();

    static Layer[] sLastLayers = Layer.Drawing;
    protected Layer[] Layers = Layer.Drawing;
    /// <summary>
    /// The key stores fill and stroke as passed, so a Nil color is part of the key rather than the
    /// color it inherits.
    /// </summary>
    protected readonly Dictionary<(string,Color32,Color32,ELayer),int> mCustomLayers = new();

    public DwgScene()
      { sLastLayers = Layers; }

    public virtual bool OK => true;

    public void Add(Geometry data, string lyrname, Color32 clr, ELayer baselyr=ELayer.Dwg) 
      => Add(data, GetLayer(lyrname,Color32.Nil,clr,baselyr), Transform.Identity);
    public void Add(Geometry data, string lyrname, Color32 fill, Color32 clr, ELayer baselyr=ELayer.Dwg) 
      => Add(data, GetLayer(lyrname,fill,clr,baselyr), Transform.Identity);

    public abstract void Add(Geometry data, ELayer lyr, Transform T=null);
    public abstract System.Windows.UIElement GetPanel();
    public abstract void Prepare();
    public abstract void Redraw();
    public abstract System.Windows.Media.Imaging.BitmapSource RenderImage(int cx, int cy);
    public abstract Figure RenderFigure(int cx, int cy);
    public abstract void Remove(ELayer lyr);
    public abstract void SetTransform(MatrixTransform xform, bool redraw=true);

    public int LyrCnt => Layers.Length;

    /// <summary>Create a new layer for drawing UI. If layer already exists, return it.</summary>

    public ELayer GetLayer(string name, Color32 fill, Color32 stroke, ELayer baselyr=ELayer.Dwg)
    {    
      var layerid = (name,fill,stroke,baselyr);
      if (mCustomLayers.TryGetValue(layerid, out var id)) 
        return (ELayer)id;
      // The new id is the next free index, so with only the 13 built-in layers the first custom
      // layer gets 13.
      mCustomLayers[layerid] = id = LyrCnt;
      
      if (Layers==Layer.Drawing) 
        Layers = Layer.Drawing.ToArray(); 
      // Array.Resize allocates a new array, so sLastLayers has to be reassigned to keep
      // LastUsedColors in step.
      Array.Resize(ref Layers, LyrCnt+1);
      sLastLayers = Layers;
      // The base may be a built-in layer or an earlier custom one. Nil colors fall back to its
      // colors, and thickness, fill rule and dashes are copied from it.
      var bl = Layers[(int)baselyr];
      Layers[id] = new Layer((ELayer)id, name, 
        fill.IsNil?bl.Fill:fill, 
        stroke.IsNil?bl.Stroke:stroke, bl);
      LayerAdded(Layers[id]);
      return (ELayer)id;
    }

    protected virtual void LayerAdded(Layer lyr) {}

    static IEnumerable<Color32> GetLayerColors(IEnumerable<Layer> lyrs)
      => lyrs.Select(y => y.Fill)
        .Union(lyrs.Select(x => x.Stroke));

    /// <summary>Class for image rendering definition</summary>

    public class Layer 
    {
      public readonly ELayer ID;
      public readonly string Name;
      public readonly Color32 Fill, Stroke;  
      public readonly float StrokeThk;
      public readonly ELayer BaseLyr;
      public FillRule FillRule {get;internal set;} = FillRule.Nonzero;
      public float[] Dashes {get;internal set;}

      /// <summary>
      /// Uses BaseLyr, which for a layer derived from a custom layer is that custom layer's id, not
      /// the built-in root.
      /// </summary>
      public bool CanXform => Geo.CanXform(BaseLyr);

      Brush mBrush; Pen mPen;
      /// <summary>
      /// Brush and pen are built on first use and cached, so later changes to Dashes do not reach a
      /// pen that already exists.
      /// </summary>
      public Brush Brush => mBrush ??= Fill.ToBrush(true);
      public Pen Pen
        => mPen ??= Stroke.ToBrush(true).ToPen(Dashes?.Select(f=>(double)f).ToArray(), StrokeThk, true);
  
      public Layer(ELayer lyr, Color32 fill, Color32 stroke, float thk=1f)
      :this(lyr, lyr.ToString(), fill, stroke, thk) { }
      public Layer(ELayer lyr, string name, Color32 fill, Color32 stroke, float thk=1f)
      {
        ID = BaseLyr = lyr;
        Name = name; Fill = fill; Stroke = stroke; StrokeThk = thk;
      }
      public Layer(ELayer lyr, string name, Color32 fill, Color32 stroke, Layer basedon) 
      :this(lyr, name, fill, stroke, basedon.StrokeThk)
      {
        BaseLyr = basedon.ID; FillRule = basedon.FillRule;
        Dashes = basedon.Dashes;
      }

      public override string ToString() => Name;

      /// <summary>
      /// GetLayer reads base layers from this array by (int)ELayer, so each entry's position must
      /// equal the numeric value of its ID.
      /// </summary>
      public static readonly Layer[] Drawing = new[]
      {
        new Layer(ELayer.Sheet,     Theme.SheetBgrdColor, Theme.PartBorderColor, 1f) 
          { FillRule = FillRule.EvenOdd },
        new Layer(ELayer.Remnant,   Theme.RemnantBgrdColor, Theme.RemnantBorderColor, 0.75f) 
          { FillRule = FillRule.EvenOdd },
        new Layer(ELayer.Dwg,       Theme.PartBgrdColor,    Theme.PartBorderColor, 1f) 
          { FillRule = FillRule.EvenOdd },
        new Layer(ELayer.DwgErr,    Theme.PartBgrdColor,    Theme.PartErrorBorder, 0.9f) 
          { FillRule = FillRule.EvenOdd },
        new Layer(ELayer.Aux,       Color32.Transparent, Theme.LaserColor, 1f) { Dashes=new float[]{3,0,0} },
        new Layer(ELayer.Sel,       Theme.SelectionBgrdColor, Theme.SelectionColor, 1.5f),
        new Layer(ELayer.SPTool,    Theme.CustomPunchBgrd,  Theme.CustomPunchBorder, 1f),
        new Layer(ELayer.Laser,     Color32.Transparent, Theme.LaserColor, 2f),
        new Layer(ELayer.Punch,     Theme.PunchColor, Theme.PartBorderColor, 0.75f),
        new Layer(ELayer.Feed,      Theme.FeedColor, Color32.Red, 1f),
        new Layer(ELayer.Tool,      Color32.White, Theme.PartBorderColor, 0.75f),
        new Layer(ELayer.SelTool,   Theme.SelectionBgrdColor, Theme.SelectionColor, 1.25f),
        new Layer(ELayer.Text,      Color32.Transparent, Color32.Black, 0.5f) 
      };
    }
  }
}
