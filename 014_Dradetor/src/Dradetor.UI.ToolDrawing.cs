/*
 * Draws one tool geometry with no viewport margin, on the Tool layer or, when highlighted, on the
 * ToolHighlight layer.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Dradetor
{
  public class ToolDrawing : FlatDrawing
  {
    Geometry G;
    ELayer Lyr = ELayer.Tool;
    public ToolDrawing(Geometry geo) : base(xform: null, usewpf: true)
    {
      G = geo;
      mViewPortMargin = 0.0;
    }
    public override void Load()
    {
      base.Load();
      if (mGeos.IsBlank())
      {
        mGeos = new List<Geometry>() { G };
        mBounds = this.mGeos[0].Bounds;
        this.Scene.Add(mGeos[0], Lyr);
      }
      
    }
    public override bool IsHighlighted
    {
      get => Lyr == ELayer.ToolHighlight; 
      set => Highlight(value);
    }
    void Highlight(bool yes = true)
    {
      ELayer lyr = yes ? ELayer.ToolHighlight : ELayer.Tool;
      if (lyr == Lyr)
        return;
      // Before Load has run, only the chosen layer is recorded, so Load adds the geometry there.
      // After Load, the geometry is moved from the old layer to the new one.
      if (mGeos.IsBlank())
      {
        Lyr = lyr;
        return;
      }
      Scene.Remove(yes? ELayer.Tool : ELayer.ToolHighlight);
      Scene.Add(G, lyr);
      Lyr = lyr;
    }
  }  
} 
