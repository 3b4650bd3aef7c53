using System.Windows;
using System.Windows.Controls;

namespace Dradetor;

public static class SimExtenstions
{
    /// <summary> Placing an SimDwg user control in XAML makes a copy of the resource.
    /// So after using xaml there is a local copy, which has to be pasted back in afterwards.
    /// </summary>
    public static bool MountSim(this ITechItem vm, Border pane)
    {
        DorlaNiaDwg sim = pane.Child as DorlaNiaDwg;
        bool ret = vm.MountSim(ref sim);
        if (sim is UIElement ui)
            pane.Child = ui;
        return ret;
    }

    public static bool MountSim(this ITechItem vm, ref DorlaNiaDwg sim)
    {
        // MCAM cut machines use the cutting simulator. Every other machine uses the GL simulator,
        // which is only built when GL is available.
        if (vm.Machine is CutMachine cm && cm.IsMCAM)
        {
            if (!(sim is CutSim))
                sim = new CutSim();
        }
        else if (!(sim is FXSim))
        {
            if (!FX.HasGL)
                BA.Out(EOut.Warn, XLator.XL(Str.NoOpenGL, Flux.OpenGL.GL.GetString(Flux.OpenGL.EStringName.Version)));
            else sim = new FXSim();
        }
        // Without GL and no existing simulator, this returns false and only a warning is shown.
        return sim != null && sim.Plug(vm.Item, vm.Machine);
    }

    public static SimPane MountSim(this ITechItem vm)
    {
        SimPane pane = new SimPane();
        vm.MountSim(pane);
        return pane;
    }
}
