/*
 * Draws a layout from a list of tagged geometries. Entry 0 goes on the Drawing layer. The
 * remaining entries are parts or remnants, each tagged with its source name without extension.
 * Highlight matches part names against those tags and moves the matches onto the HighlightEdit
 * layer. IsHighlighted reports whether any geometry is currently highlighted.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Dradetor
{
  public class LytDrawing : FlatDrawing, ILytDrawing, IFlatDrawing
  {
    private string[]? mTags;
    private int mHighlighted;
    public LytDrawing(Layout lyt) : this(lyt, xform: null)  {}
    public LytDrawing(Layout lyt, MatrixTransform? xform) : base(flat: lyt, xform: xform) { }
    public override bool IsHighlighted
    {
      get { return mHighlighted > 0; }
      set { Highlight(value ? this.GetParts() : null); }
    }
    public string? LytFile { private get; set; } //if no layout
    public IEnumerable<string> GetParts()
    {
      // Tag 0 belongs to the first geometry, so it is skipped, and repeated part tags collapse to
      // one. Returns null when no tags are loaded.
      if (mTags.IsBlank())
        return null!;
      return mTags.Skip(1).Distinct();
    }
    public void LoadGeometry()
    {
      if (!mGeos.IsBlank())
        return;
      try
      {
        // Geometry comes from LytFile when it is set, otherwise from the layout document.
        var geos = LytFile.IsBlank() ? Dwg.GetLayoutGeometry((Layout)mDoc!) : Dwg.GetLayoutGeometry(LytFile);
        if (geos.Count == 0)
          return;
        if(mDoc is Layout lyt && lyt.RemnantCount > 0)
        {
          // Remnants are appended only if the source geometry has none. They are tagged
          // _Remnant-1, _Remnant-2 and so on, because the pre-increment makes the first number 1.
          if (!geos.Any(x => x.Item1.StartsWith("_Remnant-")))
          {
            int nID = 0;
            lyt.Remnants.Select(Dwg.GetGeometry).ForEach(g => geos.Add(Tuple.Create("_Remnant-" + ++nID, g)));
          }
        }
        this.mGeos = geos.Select(x => x.Item2).ToArray();
        this.mTags = geos.Select(x => System.IO.Path.GetFileNameWithoutExtension(x.Item1)).ToArray();
        mGeos.ForEach(x => x.Freeze());
      }
      catch
      {
        // Any failure leaves both arrays null, so IsOK becomes false and Highlight returns 0.
        this.mGeos = null;
        this.mTags = null;
      }
    }
    public override void Load()
    {
      base.Load();
      if (mDoc is null)
        return;
      LoadGeometry();
      if (mGeos.IsBlank())
        return;
      this.mBounds = this.mGeos[0].Bounds;
      // Bounds start from geometry 0 and grow by union with every other geometry.
      this.mGeos.Skip(1).ForEach(g => this.mBounds.Union(g.Bounds));
      Scene.Add(mGeos[0], ELayer.Drawing);
      if (Scene is Internal.WPFScene)
      {
        mGeos.For(n => {
          if (n == 0)
            return;
          Scene.Add(mGeos[n], GetDwgLayer(mTags![n]));
        });
        return;
      }
      // For Direct2D, geometries that share a tag are added through the first geometry with that
      // tag, and each instance supplies its own transform. Example: three copies of part A reuse
      // the first A geometry with three different transforms.
      var g2d = new Dictionary<string, Geometry>();
      for(int n = 1; n < mTags!.Length; n++) 
      {
        var tag = mTags[n];
        if (!g2d.TryGetValue(tag, out Geometry? dwg))
          g2d[tag] = dwg = mGeos[n];
        Scene.Add(dwg, GetDwgLayer(tag), mGeos[n].Transform);
      }
    }
    protected override ELayer GetDwgLayer(string? tag)
    {
      // Remnants always use the Guides layer and never consult the shader.
      if(tag!.StartsWith("_Remnant-"))
        return ELayer.Guides;
      return base.GetDwgLayer(tag);
    }
    public override int Highlight(IEnumerable<string>? parts)
    {
      if (this.mTags.IsBlank())
        return 0;
      List<Geometry>? highLights = null;
      try
      {
        if (parts.IsBlank())
          return 0;
        highLights = new List<Geometry>();
        var hs = new HashSet<string>(parts!);
        for (int n = 1; n < mTags!.Length; n++)
        {
          if (hs.Contains(mTags![n]))
            highLights.Add(mGeos![n]);
        }
      }
      finally
      {
        // This block runs on every exit, including the early return for blank parts. It removes
        // the previous highlights, adds any new matches, and stores their count as the result.
        // With blank parts it clears an existing highlight and returns 0.
        var bWasHighlighted = mHighlighted > 0;
        if (bWasHighlighted || !highLights.IsBlank())
        {
          this.mHighlighted = 0; //this is important to avoid reentry event for IFlatDrawing IsHighlighted
          this.Scene.Prepare();
          if (bWasHighlighted)
            this.Scene.Remove(ELayer.HighlightEdit);
          if (!highLights.IsBlank())
          {
            highLights.ForEach(g => this.Scene.Add(g,ELayer.HighlightEdit));
            this.mHighlighted = highLights.Count;
          }
          this.Scene.Redraw();
        }
      }
      return mHighlighted;
    }
  }
}
