/*
 * Hosts an interactive editor for a part or a layout inside a WPF control. Plug stores the machine
 * and then hands off by document type to PlugPart or PlugLayout. Each of those loads the document
 * through Flux.API, clearing local caches and retrying once if the first load throws, and then
 * builds an editor. PlugPart also keeps the part's bend and fold tech, which PlayPause drives. The
 * zoom shortcuts act on the scene only after an editor exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Flux.API;
using System.Windows.Input;
using Dradetor;

namespace Dradetor
{
  internal class FXSim : UserControl, DorlaNiaDwg
  {
    public FXSim() 
    {
      ShortcutRouter.Register(this);
    }
    public bool Plug(Document doc, Machine mac)
    {
      // The machine is stored before the type test, so it is kept even when the document is
      // neither a part nor a layout and false is returned.
      mMachine = mac;
      if (doc is Part par)
      {
        this.mP = par;
        return PlugPart();
      }
      else if(doc is Layout lyt)
      {
        this.mL = lyt;
        return PlugLayout();
      }
      return false;
    }
    
    bool PlugPart()
    {
      var part = mP;
      var mac = mMachine;
      if (part is null)
        return false;
      // A newly plugged part starts with no simulation playing; PlayPause reads this flag to
      // choose between Play and Stop.
      mSimulating = false;
      Flux.API.Part? fp = null;
      // At most two attempts are made. If the first load throws, the caches for this part and
      // machine are cleared and the file path is fetched again. A second failure is rethrown to
      // the caller.
      for (int n = 0; n < 2; ++n)
      {
        var pfile = Local.GetFile(part!, mac);
        try
        {
          fp = this.mPart = Flux.API.Part.Load(pfile);
          this.mBendTech = fp?.BendTech;
          this.mFoldTech = fp?.FoldTech;
        }
        catch
        {
          if (n == 0)
          {
            Local.ClearCaches(part, PartUtils.FXUrl(part, mac), pfile);
            continue;
          }
          throw;
        }
        break;
      }
      if (fp is null)
        return false;
      // A simulation skin needs a machine. A press machine also needs the matching tech: fold tech
      // when the machine folds, bend tech otherwise. A roll machine always qualifies, and any
      // other process falls back to a document skin.
      bool SimulationSkin = mac is not null;
      if (SimulationSkin)
      {
        SimulationSkin = mac!.Process switch
        {
          EProcess.Press => mac.Tech == ETech.Folding ? fp.FoldTech is not null : fp.BendTech is not null,
          EProcess.Roll => true,
          _ => false
        };
      }
      // Example: a press machine with Folding tech and a part that has FoldTech gives Fold. With
      // no machine, a part with a model gives Model, otherwise one with a drawing gives Drawing,
      // otherwise Auto.
      Flux.API.PartEditor.ESkin skin = SimulationSkin switch {
        true => mac switch { var m when m?.Process == EProcess.Roll => Flux.API.PartEditor.ESkin.Bend,
                             var m when m?.Tech == ETech.Folding => Flux.API.PartEditor.ESkin.Fold,
                             _ => Flux.API.PartEditor.ESkin.Bend
        },
        false => fp.Model is not null ? Flux.API.PartEditor.ESkin.Model :
                 fp.Dwg is not null ? Flux.API.PartEditor.ESkin.Drawing : Flux.API.PartEditor.ESkin.Auto
      };
      try
      {
        // The panel content is created only while no editor exists, so replugging keeps the
        // existing panel. Any exception while building the editor makes the method return false
        // instead of propagating.
        if (this.mEditor is null)
          this.Content = Flux.API.Lux.CreatePanel();
        this.mEditor = new Flux.API.PartEditor(fp, skin);
      }
      catch
      {
        return false;
      }
      return true;
    }

    bool PlugLayout()
    {
      var lyt = mL;
      if (lyt is null)
        return false;
      Flux.API.Layout? fp = null;
      // Uses the same two-attempt load as PlugPart, clearing the layout's caches between the
      // tries.
      for (int n = 0; n < 2; ++n)
      {
        var pfile = lyt.GetFile();
        try
        {
          fp = mLyt = Flux.API.Layout.Load(pfile) ;
        }
        catch
        {
          if (n == 0)
          {
            Local.ClearCaches(lyt, lyt.FXUrl(), pfile);
            continue;
          }
          throw;
        }
        break;
      }
      if (fp is null)
        return false;
      try
      {
        if (this.mEditor is null)
          this.Content = Flux.API.Lux.CreatePanel();
        // Plugin is called on the layout editor before it is stored; the part editor gets no such
        // call.
        var ed = new Flux.API.LayoutEditor(fp); ed.Plugin(); this.mEditor = ed;
      }
      catch
      {
        return false;
      }
      return true;
    }
    public void Highlight(IEnumerable<Guid> items, IChoiceContext ctx)
    {
      if (ctx.Filter.ColumnName == "Parts.Formings" && this.mPart!.Model is not null)
      {
        var formings = this.mPart!.Model.Formings;
        formings.Where(x => x.IsHighlighted).ForEach(x => x.IsHighlighted = false); // avoids multiple events
        if (!items.IsBlank())
        {
          // The Unknown marker in items selects every forming whose layer is blank, alongside any
          // forming whose GUID is listed. Example: items {Unknown, g1} highlights all unlayered
          // formings plus the forming with GUID g1.
          var iAllUnidentified = items.Contains(Dradetor.Garnish.Unknown);
          formings.Where(x => (iAllUnidentified && x.Layer.IsBlank()) || items.Contains(x.GUID)).ForEach(x => x.IsHighlighted = true);
        }
      }
    }
    /// <summary>
    /// Toggles the simulation of the tech that matches the machine. The flag flips before the
    /// transport call, and the completion callback clears it so the next press plays again. Returns
    /// true on every path, including when there is no machine or no tech.
    /// </summary>
    [Shortcut(Key.Space)]
    bool PlayPause()
    {
      if (mMachine is null)
        return true;
      if(mMachine.Tech == ETech.Bending)
      {
        var bt = this.mBendTech;
        if (bt is not null)
        {
          var transport = mSimulating ? Flux.API.BendTech.ESimTransport.Stop  : Flux.API.BendTech.ESimTransport.Play;
          mSimulating = !mSimulating;
          bt.SimTransport(transport, 1.0, () => mSimulating = false);
        }
      }
      if (mMachine.Tech == ETech.Folding)
      {
        var ft = this.mFoldTech;
        if (ft is not null)
        {
          var transport = mSimulating ? Flux.API.FoldTech.ESimTransport.Stop : Flux.API.FoldTech.ESimTransport.Play;
          mSimulating = !mSimulating;
          ft.SimTransport(transport, 1.0, () => mSimulating = false);
        }
      }
      return true;
    }
    [Shortcut(EModifiers.Ctrl, Key.E)]
    void ZoomExtents()
    {
      if(this.mEditor is not null)
        Lux.UIScene.ZoomExtents(0);
    }
    [Shortcut(EModifiers.Ctrl, Key.OemPlus)]
    void ZoomIn()
    {
      // The zoom factors are reciprocal: zooming in by 1/0.75 (about 1.333) and then out by 0.75
      // restores the scale, both centred on the control.
      if (this.mEditor is not null)
        Lux.UIScene.Zoom(CenterPoint, 1.0 / 0.75);
    }
    [Shortcut(EModifiers.Ctrl, Key.OemMinus)]
    void ZoomOut()
    {
      if (this.mEditor is not null)
        Lux.UIScene.Zoom(CenterPoint, 0.75);
    }
    Flux.API.Point2 CenterPoint
    {
      get
      {
        // Measure runs before ActualWidth and ActualHeight are read; for an 800 by 600 control the
        // centre is (400, 300).
        this.Measure();
        return new Flux.API.Point2(ActualWidth / 2.0, ActualHeight / 2.0);
      }
    } 
    private Part? mP;
    private Layout? mL;
    private Machine? mMachine;
    private Flux.API.Part? mPart;
    private Flux.API.BendTech? mBendTech;
    private Flux.API.FoldTech? mFoldTech;
    private Flux.API.Layout? mLyt;
    /// <summary>
    /// Holds either a PartEditor or a LayoutEditor, hence the object type. Whether it is null gates
    /// both panel creation and the zoom shortcuts.
    /// </summary>
    private object? mEditor;
    private bool mSimulating;
  }
}
