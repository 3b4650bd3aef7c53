/*
 * Draws a single part. The first geometry goes on a layer chosen from DwgTag, and a second
 * geometry, if present, goes on HighlightText. Geometry is read from the part's local file for the
 * given machine, falling back to the file without a machine, or read from a stream by the internal
 * constructor. ErrorTraceMode changes the default layer, and IsHighlighted overlays the first
 * geometry on HighlightEdit.
 */
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Dradetor
{
  public class PartDrawing : FlatDrawing
  {
    public string? DwgTag;
    public PartDrawing(Part part) : this(part,mac: null,xform: null) { }
    internal PartDrawing(System.IO.Stream mmf) : base(xform: null, usewpf: true)
    {
      mGeos = Dwg.GetPartGeometry(mmf);
      Scene.Prepare();
      Load();
    }
    public PartDrawing(Part part,Machine? mac,MatrixTransform? xform) : base(flat: part, xform: xform)
    {
      mMachine = mac;
      
    }
    public Part? Part => (Part?)mDoc;
    public bool ErrorTraceMode
    {
      get { return mDwgLyr != ELayer.Normal; }
      // Affects only layers resolved after the change, since GetDwgLayer reads mDwgLyr when it
      // runs.
      set { mDwgLyr = value ? ELayer.Highlight : ELayer.Normal; }
    }
    public override bool IsHighlighted
    {
      get { return mHighlight; }
      set
      {
        // Setting the current value returns early, so no redundant redraw happens.
        if (mHighlight == value)
          return;
        mHighlight = value;
        this.Scene.Prepare();
        if (value && !mGeos.IsBlank())
          this.Scene.Add(mGeos![0],ELayer.HighlightEdit);
        else
          this.Scene.Remove(ELayer.HighlightEdit);
        Scene.Redraw();
      }
    }

    
    private Machine? mMachine;
    private bool mHighlight;
    private string GetFile()
    {
      var file = Local.GetFile(this.Part!,mMachine);
      // Falls back to the machine-independent file when no file exists for this machine.
      if (mMachine is not null && !file.IsFile())
        file = Local.GetFile(this.Part!,null);
      return file; //null if not exists
    }
    public void LoadGeometry()
    {
      if (!mGeos.IsBlank())
        return;
      string file = GetFile();
      try
      {
        mGeos = Dwg.GetPartGeometry(file);
        if (mGeos.IsBlank())
          return;
        mGeos.ForEach(x => x.Freeze());
      }
      catch
      {
        // On a read failure the part's caches for this machine are cleared and mGeos is reset
        // before the exception is rethrown.
        Local.ClearCaches(this.Part!, Part!.FXUrl(mMachine), file);
        mGeos = null;
        throw;
      }
    }
    public override void Load()
    {
      base.Load();
      this.LoadGeometry();
      if (this.mGeos.IsBlank())
        return; //edit mode no part yet - partedit:LocalConfig
      this.mBounds = this.mGeos[0].Bounds;
      this.mGeos.Skip(1).ForEach(g => this.mBounds.Union(g.Bounds));
      var layer = GetDwgLayer(DwgTag);
      this.Scene.Add(mGeos[0], layer);
      if (mGeos.Count > 1)
        this.Scene.Add(mGeos[1], ELayer.HighlightText);
    }
  }
}
