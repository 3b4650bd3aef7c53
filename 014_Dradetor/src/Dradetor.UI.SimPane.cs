using System;
using System.Windows.Controls;
using System.Collections.Generic;

namespace Dradetor
{
  /// <summary>
  /// Passes simulation calls to its child when that child implements DorlaNiaDwg.
  /// </summary>
  public class SimPane : Border, DorlaNiaDwg
  {
    public void Highlight(IEnumerable<Guid> items, IChoiceContext ctx)
    {
      this.mPanel?.Highlight(items,ctx);
    }
    public bool Plug(Document doc, Machine mac)
    {
      return this.mPanel?.Plug(doc, mac) ?? false;
    }
    public void Plug(ITechItem tech)
    {
      tech.MountSim(this);
    }
    private DorlaNiaDwg? mPanel => Child as DorlaNiaDwg;
  }
}
