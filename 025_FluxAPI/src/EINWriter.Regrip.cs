using System.Collections.Generic;
using System.Linq;
using Flux;

namespace Flux.API;

public partial class EINWriter
{
   /// <summary>
   /// The regrip station block of the cell sheet: the left (or right) station and one row per pin
   /// arm with its angle, grid step, state (2 = not in use) and position. Without a configured
   /// station the machine's default station of that side and its default arms are listed.
   /// </summary>
   private string GetRegripStn(bool left) {
      List<string> list = new ();
      var comp = mCell.RegripStns.FirstOrDefault(a => ((Flux.BRegripStn)a.Item).Right != left);
      var stn = comp?.Item as Flux.BRegripStn ?? Flux.BRegripStn.SafeGet(mCell.RegripStnId + (left ? 0 : 1));
      IReadOnlyList<double> args = comp is not null ? comp.Args : stn.DefaultArgs;
      var name = stn.Name.Trim(21);
      var nArms = stn.YPins?.Length ?? 0;
      for (var i = 0; i < nArms; i++) {
         var (angle, grid, state) = stn.GetArm(args, i);
         var pos = state == 2 ? Flux.Point2.Zero : stn.GetArmPos(args, i);
         list.Add(string.Format("| {0,-21} | {1,2} | {2,3} | {3,2} |   {4} | {5,7:F2} {6,7:F2} |", i == 0 ? name : "", i + 1, angle, grid, state, pos.X, pos.Y));
      }
      if (nArms == 0)
         list.Add(string.Format("| {0,-21} |    |     |    |     |                 |", name));
      return Join(list);
   }
}
