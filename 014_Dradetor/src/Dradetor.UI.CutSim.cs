/*
 * Wraps a cut simulation panel so a caller can step through the simulation and capture each frame
 * as a bitmap or a figure. Plug accepts only cut machines and makes the panel the child.
 * DrawToBuffer must be set before rendering, because it lays out the panel and records the image
 * width and height that RenderImage and RenderFigure use.
 */
using Flux.API;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Dradetor
{
  internal class CutSim : Border, DorlaNiaDwg
  {
    bool mDrawingToBuffer = false;
    int mImgWidth, mImgHeight;
    CutSimPanel? Panel;
    public CutSim() { }

    public bool Plug(Document doc, Machine mac)
    {
      if (mac is not CutMachine cut)
        return false;
      this.Child = this.Panel = new CutSimPanel(doc,cut);
      return true;
    }
    public int FrameCount => this.Panel!.Sim.TotalSteps;
    public bool DrawToBuffer
    {
      set
      {
        mDrawingToBuffer = value;
        this.Panel!.Width = this.Width;
        this.Panel!.Height = this.Height;
        this.Panel!.Arrange(new Rect(this.Panel.Measure()));
        this.Panel!.UpdateLayout();
        // These rounded sizes are the pixel dimensions of every later rendered frame.
        this.mImgWidth = this.Panel!.ActualWidth.RoundN();
        this.mImgHeight = this.Panel!.ActualHeight.RoundN();
        this.Panel.Refresh(true);
      }
    }
    public bool Next(int steps = 1)
    {
      return Panel!.Sim.Next(steps);
    }
    public BitmapSource RenderImage()
    {
      return Panel!.Scene.RenderImage(this.mImgWidth, mImgHeight)!;
    }
    public Figure RenderFigure()
    {
      return Panel!.Scene.RenderFigure(this.mImgWidth, mImgHeight)!;
    }
    public void Reset()
    {
      Panel!.Sim.Reset();
      // While drawing to a buffer, a reset does not redraw the scene, which leaves rendering to
      // the image calls.
      if(!mDrawingToBuffer)
        Panel!.Scene.Redraw();
    }

    public void Highlight(IEnumerable<Guid> tools, IChoiceContext ctx)
    {
      if (ctx.Filter?.Column?.Name == "UsedTools")
        this.Panel?.Highlight(tools);
    }
  }
}
