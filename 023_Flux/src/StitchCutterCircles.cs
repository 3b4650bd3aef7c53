using Range = System.Range;

namespace Flux
{
  // Tooling done with circles.

  // Method: find grids of circles and do cutting with standard 'turtle' algorithm.

  class StitchCutterCircles
  {
    private record Circle(E2Pline E2P, Point2 Center, double Radius);

    public readonly IStepCollection Tech;
    private readonly double mMaxDist; // max distance used to group items found in sequence...
    private readonly List<Circle> mCircleEnts;
    private const int MinItemsPerGrid = 3 * 2;
    private const int MinItemsForPartialGrid = 4 * 3;

    internal StitchCutterCircles(IStepCollection tech)
    {
      Tech = tech;
      mMaxDist = tech.Config.SettingsLaserCAM.StitchCutDist;
      var halfKerfWidth = Tech.Config.LaserPage.StdKerfWidth / 2f;
      mCircleEnts = tech.Dwg.E2PlinesStd
        .Where(a =>
        {
          if (a.Pline.IsCircle && !a.Pline.IsOuter)
          {

            // Holes not wider than the kerf, or already having steps, are left out so no hole gets
            // cut twice.
            if (a.Pline[0].Radius > halfKerfWidth && !Tech.HasSteps(a))
            {
              return a.Layer.Use == Layer2.EUse.Std;
            }
          }
          return false;
        })
        .Select(a => new Circle(a, a.Pline[0].Center, a.Pline[0].Radius.Round(3)))
        .ToList();

    }


    public void DoTooling()
    {
      if (mCircleEnts.Count >= MinItemsPerGrid)
      {
        foreach (var (arr, lelPartialGrid) in FindCircleGrids())
        {
          CreateTooling(arr, lelPartialGrid);
        }
      }
    }


    private IEnumerable<(List<List<Circle>> Grid, bool IsPartial)> FindCircleGrids()
    {
      var grdr = new GRDRecognizer(mMaxDist);

      // Radii were rounded to three decimals, so holes equal to that precision fall in one group
      // and only same-size holes share a grid.
      foreach (var goup in ((IEnumerable<Circle>)mCircleEnts).GroupBy<Circle, double>(a => a.Radius))
      {
        var circles = goup.ToArray();
        foreach (var grid in grdr.Do(circles.Select(a => a.Center)))
        {

          var arr = grid.Threads.Select(line => line.Select(a => circles[a]).ToList()).ToList();

          yield return (arr, grid.IsPartial);
        }

      }

    }

    // Create tooling from grid and remvove entities done
    private void CreateTooling(List<List<Circle>> grid, bool partialGrid)
    {
      var n = grid.Sum(a => a.Count);
      // Partial grids need at least 12 holes and full grids at least 6; smaller groups keep their
      // separate cuts.
      if (n < (partialGrid ? MinItemsForPartialGrid : MinItemsPerGrid))
      {
        return;
      }

      var ccw = Tech.Config.SettingsLaserCAM.InnerCCW;
      // The sign makes the in and out points lie on the sides that match the configured cutting
      // direction.
      var angle90 = ccw ? -MathNames.HPI : MathNames.HPI;

      // Rows are reversed, then every odd row is flipped, so consecutive rows run in opposite
      // directions and the head zigzags without long return moves.
      grid.Reverse();
      var arr = new Circle[n];

      // Build vector of circles in sequence used for tooling polyline
      int i = 0;
      for (int j = 0; j < grid.Count; j++)
      {
        if ((j % 2) == 1)
        {
          grid[j].Reverse();
        }
        foreach (var item in grid[j])
        {
          arr[i++] = item;
        }
      }

      // The cut path sits half a kerf inside the hole edge; e.g. radius 5 and kerf 0.2 give an
      // offset of 4.9 from the centre.
      var radialMove = arr[0].Radius - (Tech.Config.LaserPage.StdKerfWidth / 2f);

      var pl = new Pline();
      Point2 LastOut = Point2.Nil;
      int startI = 0;
      for (int iArr = 0, len = arr.Length; iArr < len; iArr++)
      {
        var (E2P, Center, Radius) = arr[iArr];
        // Calculate tangents
        var ang1 = LastOut.IsNil ? double.NaN : arr[iArr - 1].Center.AngleTo(Center);
        var ang2 = iArr < len - 1 ? Center.AngleTo(arr[iArr + 1].Center) : double.NaN;
        // The first and last circles have only one neighbour, so the missing direction copies the
        // other one.
        if (DoubleExtensions.IsNaN(ang1))
          ang1 = ang2;
        if (DoubleExtensions.IsNaN(ang2))
          ang2 = ang1;

        // before deviating off existing LinesToCut (add current circle to pline)
        if (!LastOut.IsNil)
          pl.Add(LastOut);

        // Calculate the 'line in' and the 'line out' for the current circle - offesets from the path of the cutter
        var pointIn = Center.RadialMove(radialMove, ang2 + angle90);
        var pointOut = Center.RadialMove(radialMove, ang2 - angle90);

        if (ang1.EQ(ang2))
        {
          pl.Add(pointIn, Center, ccw);
          pl.Add(pointOut);
          pl.Add(pointOut, Center, ccw);
        }
        else
        {
          // Calculate if we can cut this set off now - to make the shape more compatible with existing tooling layout.
          var prev = arr[iArr - 1];
          // A neighbour circle lying within about the offset distance of the straight in-line
          // means the path would pass too close to it, so the run is closed here and a new contour
          // starts after this circle.
          if (prev.Center.DistToLine(pointIn, arr[iArr + 1].Center.RadialMove(radialMove, ang2 + angle90)) < radialMove + 2)
          {
            pointIn = Center.RadialMove(radialMove, ang1 + angle90);
            pointOut = Center.RadialMove(radialMove, ang1 - angle90);
            pl.Add(pointIn, Center, ccw);
            pl.Add(pointOut);
            pl.Add(pointOut, Center, ccw);
            pl.Add(pointIn);

            // complete current contour (up to current item and ...)
            Tech.Add(new Flux.StitchCut(pl, Tech.Config
              , arr.Skip(startI).Take(iArr + 1 - startI).Select(a => a.E2P)));

            // start right here with a new contour
            LastOut = Point2.Nil;
            startI = iArr + 1;
            pl = new Pline(); // on for next routine...
          }
          else
          {
            var radialIn = Center.RadialMove(radialMove, ang1 + angle90);
            pl.Add(radialIn);
            pl.Add(radialIn, Center, ccw); // reverse direction and drop...
            pl.Add(pointIn, Center, ccw);
            pl.Add(pointOut);
            pl.Add(pointOut, Center, ccw);
          }
        }
        // After a split, startI is beyond the current index, so LastOut stays Nil and the next
        // contour starts without a lead from this circle.
        if (startI <= iArr)
          LastOut = pointIn;
      }
      // complete last contour (...of remaining items)
      pl.Add(LastOut);
      Tech.Add(new Flux.StitchCut(pl, Tech.Config,
        arr.Skip(startI).Select(a => a.E2P)));

    }
  }
}
