/*
 * Geometric checks for laser-cut parts resting on a grid of support pins on slats: whether a
 * finish rule matches a contour, how far a part deflects or tips at a microjoint, and whether it
 * stays stable on the slats under gas pressure. It also provides a travel-distance measure and a
 * split of an outline into sheared and unsheared segment ranges. The stability and leverage
 * methods share one pattern. For each sampled grid offset and rotation angle, they map the part's
 * bound into a cutout frame and generate pins with GetSupportingPins. They keep the pins inside
 * the contour but outside its inners, then judge tipping against the pins' convex hull. The
 * methods are static and the class holds no fields, only a constant.
 */
using static Flux.StringExtensions;

namespace Flux;


public static class CutLib
{


  /*****************************************************************************************************************/
  public static bool CheckRule(FinishRule rule, IStepCollection.Contour contour)
  {
    // Marking contours never match. The size test allows 1e-6 above the rule size, so a 10 x 5
    // bound passes a 10 x 5 rule. With no flags any contour within size matches; otherwise every
    // set flag must hold, so setting both Inner and Outer rejects every contour.
    if (contour.TCStep.CC.IsMarking) return false;
    var pline = contour.E2P.Pline;

    // Size
    var bound = pline.Bound;
    if (bound.Width > rule.Size.X + 1e-6 || bound.Height > rule.Size.Y + 1e-6)
      return false;

    // Flags
    if (rule.ContFlags == 0) return true;
    if (rule.ContFlags.HasFlag(Flux.FinishRule.EContourFlags.Inner) && pline.IsOuter) return false;
    if (rule.ContFlags.HasFlag(Flux.FinishRule.EContourFlags.Outer) && !pline.IsOuter) return false;
    if (rule.ContFlags.HasFlag(Flux.FinishRule.EContourFlags.Stable) && !contour.StableOnSlats) return false;
    if (rule.ContFlags.HasFlag(Flux.FinishRule.EContourFlags.Unstable) && contour.StableOnSlats) return false;
    if (rule.ContFlags.HasFlag(Flux.FinishRule.EContourFlags.Colliding) && !contour.Collides) return false;

    return true;
  }

  /// <summary>
  /// A point where a force acts and its magnitude, as returned by GetGasForce; the default value
  /// carries zero force.
  /// </summary>
  public struct ForceData
  {
    public Point2 Pt;
    public double Force;
    public ForceData(Point2 pt, double force) { Pt = pt; Force = force; }
  }
  /// <summary>
  /// Used in WillBeStableOnSlats: a pose fails once the tipping moment exceeds 80% of the
  /// stabilizing moment.
  /// </summary>
  public const double TippingConservativeFactor = 0.8;


  public static (double max, double tip) ComputeDeflection(
    Pline contour, Segment microjoint, CutConfig config, double kerfWidth, double gasPressure, double tippingLeverage, double area)
  {
    var density = config.Material.Density;
    var thickness = config.Thickness;
    var E = config.Material.EModulus;
    var G = config.Material.SModulus;

    // Kantenabsenkung der verbleibenden Blechquadrate
    var cPt = contour.Centroid;
    // Move the microjoint midpoint to the origin and rotate so the joint lies along X. The
    // centroid's Y is then its distance across the joint and its X its offset along it.
    var m = Matrix2.Translation((Vector2)(microjoint.Midpoint * -1.0)) *
            Matrix2.Rotation(-microjoint.Slope);
    contour = contour.Clone().Xform(m);
    cPt *= m;

    var L = microjoint.Length;
    // b1 is the centroid's distance from the joint line, a1 the bound's extent on the centroid's
    // side of that line, and hd1 the extent along the joint on the centroid's side.
    var b1 = Math.Abs(cPt.Y);
    var a1 = Math.Abs(cPt.Y < 0 ? contour.Bound.YMin : contour.Bound.YMax);
    var hd1 = Math.Abs(cPt.X < 0 ? contour.Bound.XMin : contour.Bound.XMax);

    const double k5 = 4, k6 = 12;

    // Both terms use the weight from area, density and 9.81. intermediate scales with b1 squared
    // times a1 over E, L and thickness squared; plateTilting uses kerf width and the shear modulus
    // G. The larger is returned as max.
    var intermediate = (k5 * (area * density * 9.81) * b1 * b1 * a1) / (1000000 * E * L * thickness * thickness);
    var plateTilting = (k6 * (hd1 * area * density * 9.81) * kerfWidth * Math.Abs(cPt.X)) /
            (1000000 * G * L * (L * L + thickness * thickness));

    // Torsionsdreieckerecke
    var k1 = config.TippingParams.GasForceFactor * (Math.PI / 4);
    // Grows with the cube of the leverage and falls with the cube of thickness, so doubling
    // tippingLeverage multiplies it by 8.
    var tipping = k1 * gasPressure * tippingLeverage.Pow(3) * 4 / (E * L * thickness.Pow(3));

    return (Math.Max(intermediate, plateTilting), tipping);
  }

  public static bool IsFullPierce(this EPierce pierceType) => pierceType != EPierce.None && pierceType != EPierce.Mark;

  public static bool WillBeStableOnSlats(Pline contour, IEnumerable<Pline> inners, IStepCollection tech, LaserCondition cc)
  {
    // When slats run along X the two spacings swap, so the dx loop always steps across slats.
    var set = new WorkSupportSettings(tech.Config);
    var slatDist = set.SlatDistance;
    var pinDist = set.SupportPinDistance;
    if (set.SlatsAlongX) (slatDist, pinDist) = (pinDist, slatDist);
    

    // The grid is shifted in quarter steps of each spacing. With slat 100 and pin 40, dx samples
    // 0, 25, 50, 75 and dy samples 0, 10, 20, 30.
    double testSampleX = slatDist / 4.0;
    double testSampleY = pinDist / 4.0;
    int iStep = 5;
    var bound = contour.Bound;
    // Parts narrower than twice the larger spacing fail at once. Parts with no inners, wider than
    // four times the larger spacing and filling over 90% of their bound pass without sampling.
    if (Math.Min(bound.Width, bound.Height) < 2.0 * Math.Max(slatDist, pinDist)) return false;
    if (!inners.Any() && Math.Min(bound.Width, bound.Height) > 4.0 *Math.Max(slatDist, pinDist) && contour.Area / bound.Area > 0.9)
      return true;
    // Small parts use eighth steps, so more offsets are tried.
    if (bound.Width < Math.Min(slatDist, pinDist) * 3 || bound.Height < Math.Min(pinDist, slatDist) * 3)
    {
      testSampleX /= 2;
      testSampleY /= 2;
    }

    var techc = tech.Config;
    var comp = tech.CompOnce;
    var setTipping = techc.TippingParams;
    // Multiplied by the centroid's distance to the tipping axis, this gives the stabilizing
    // moment.
    double tippingForceVz = setTipping.MatDensity * contour.Area;

    List<Point2> supportPins = new();
    // Tracks the fewest supporting pins seen in any pose so far.
    int minPinCount = int.MaxValue;

    for (double dy = 0; dy < pinDist; dy += testSampleY)
      for (double dx = 0; dx < slatDist; dx += testSampleX)
      {
        // The first grid offset steps angles by 5 degrees, the next by 10, and all later ones by
        // 15.
        for (int deg = 0; deg <= 90; deg += iStep)
        {
          var phi = deg.D2R();
          double sin = Math.Sin(phi);
          double cos = Math.Cos(phi);
          // m maps part coordinates into the cutout frame: move the bound's lower-left corner to
          // the origin, rotate by phi, then shift by Height*sin along X. m1 maps pins back into
          // part coordinates.
          var m = Matrix2.Translation(new Vector2(-bound.XMin, -bound.YMin));
          m *= Matrix2.Rotation(phi);
          m *= Matrix2.Translation(bound.Height * sin, 0);
          var m1 = m.GetInverse();
          double dimCutoutX = bound.Width * cos + bound.Height * sin; // Probably not 100% correct for big tilt angles
          double dimCutoutY = bound.Width * sin + bound.Height * cos; // Probably not 100% correct for big tilt angles

          supportPins.Clear();

          foreach (var p in GetSupportingPins(new Bound2(0, 0, dimCutoutX, dimCutoutY), set))
          {
            // A pin counts only if it lies inside the contour and inside none of the inner
            // contours, tested in part coordinates.
            var ptInPart = p * m1;
            if (comp.PlineContains(contour, ptInPart) && !inners.Any(a => comp.PlineContains(a, ptInPart)))
              supportPins.Add(p);
          }
          minPinCount = Math.Min(minPinCount, supportPins.Count);
          // Any pose with fewer than three supporting pins makes the part unstable; more than 5000
          // ends the check as stable.
          if (supportPins.Count == 0) return false;
          if (supportPins.Count < 3) return false;
          if (supportPins.Count > 5000) return true; // Too many to check and not really tilting
          var pickupPline = new Pline(Geo.GetConvexHull(supportPins));
          if (pickupPline.Count < 2) return false;
          pickupPline.CloseCCW();

          var thisPartsCentre = contour.Centroid * m;
          // The centroid must lie strictly inside the support hull, otherwise the pose is
          // unstable.
          if (pickupPline.Contains(thisPartsCentre) <= 0) return false;
          for (int isx = 0; isx < contour.Count; isx++)
          {
            var segm = contour[isx];
            for (int ist = 0; ist < 2; ist++)
            {
              // Each segment is tested at its start vertex and at its midpoint.
              var ptInCutoutOfPin = (ist == 0 ? segm.A : segm.Midpoint) * m;
              var axis = GetTippingAxis(pickupPline, ptInCutoutOfPin);
              if (axis.HasValue)
              {
                double distLeverage = axis.Value.DistTo(ptInCutoutOfPin);
                // A midpoint uses the full PI, a vertex uses PI minus the contour's turn angle
                // there.
                double gasForceVy = setTipping.GasForceFactor * (ist == 1 ? Math.PI : Math.PI - contour.GetTurnAngle(isx)) * cc.GasPressure;
                double tippingForce = gasForceVy * distLeverage;
                double stabilizeForce = tippingForceVz * axis.Value.DistTo(thisPartsCentre);

                // The upper 90° corner works in "unlucky" applications as lever and this is why there is safety margin of 0.8
                if (tippingForce > stabilizeForce * TippingConservativeFactor) return false;
              }
            }
          }
        }
        // Checked after all angles of one offset. If every pose so far had more than 15 pins, the
        // part is accepted without trying further offsets.
        if (minPinCount > 15) return true;
        if (iStep < 15) iStep += 5;
      }
    return true;
  }

  public static double GetTippingLeverage(Pline contour, IEnumerable<Pline> inners, IStepCollection tech)
  {
    // Samples offsets and poses like WillBeStableOnSlats but with fixed 15-degree steps. It
    // returns the largest distance from any vertex or segment midpoint to the pin support rather
    // than a yes or no.
    var set = new WorkSupportSettings(tech.Config);
    var slatDist = set.SlatDistance;
    var pinDist = set.SupportPinDistance;
    if (set.SlatsAlongX) (slatDist, pinDist) = (pinDist, slatDist);
    
    double testSampleX = slatDist / 4.0;
    double testSampleY = pinDist / 4.0;
    var bound = contour.Bound; 
    double maxLeverage = 0;
    var comp = tech.CompOnce;

    List<Point2> supportPins = new();
    for (double dy = 0; dy < pinDist; dy += testSampleY) 
      for (double dx = 0; dx < slatDist; dx += testSampleX)
        for (int deg = 0; deg <= 90; deg += 15)
        {
          var phi = deg.D2R();
          double sin = Math.Sin(phi);
          double cos = Math.Cos(phi);
          var m = Matrix2.Translation(new Vector2(-bound.XMin, -bound.YMin));
          m *= Matrix2.Rotation(phi);
          m *= Matrix2.Translation(bound.Height * sin, 0);
          var m1 = m.GetInverse();
          double dimCutoutX = bound.Width * cos + bound.Height * sin; // Probably not 100% correct for big tilt angles
          double dimCutoutY = bound.Width * sin + bound.Height * cos; // Probably not 100% correct for big tilt angles

          supportPins.Clear();

          foreach (var p in GetSupportingPins(new Bound2(0, 0, dimCutoutX, dimCutoutY), set))
          {
            var ptInPart = p * m1;
            if (comp.PlineContains(contour, ptInPart) && !inners.Any(a => comp.PlineContains(a, ptInPart)))
              supportPins.Add(p);
          }
          // Poses without any supporting pin are skipped here rather than failing.
          if (supportPins.Count == 0) 
            continue;

          Pline? pickupPline = null;
          if (supportPins.Count >= 3)
          {
            pickupPline = new Pline(Geo.GetConvexHull(supportPins));
            if (pickupPline.Count < 2) pickupPline = null; // Support is not a cluster but a line
          }

          for (int isx = 0; isx < contour.Count; isx++)
          {
            var segm = contour[isx];
            for (int ist = 0; ist < 2; ist++)
            {
              var ptInCutoutOfPin = (ist == 0 ? segm.A : segm.Midpoint) * m;
              // With one pin the leverage is the distance to it; otherwise, without a usable hull,
              // it is the distance to the line through the first two pins. With a hull it is the
              // farthest edge that has the point on its right.
              double distLeverageSq = 0;
              if (pickupPline == null)
              {
                if (supportPins.Count == 1) // The pickup support is a single pin...
                  distLeverageSq = ptInCutoutOfPin.DistToSq(supportPins[0]);
                else // of two pins, hence it is a line
                  distLeverageSq = ptInCutoutOfPin.DistToLineSq(supportPins[0], supportPins[1]);
              }
              else
                distLeverageSq = GetTippingLeverageSq(pickupPline, ptInCutoutOfPin);
              // Squared distances are compared and only the maximum is rooted. The result is 0
              // when no pose had a supporting pin.
              if (distLeverageSq > maxLeverage) maxLeverage = distLeverageSq;
            }
          }
        }
    return Math.Sqrt(maxLeverage);
  }


  public static ForceData GetGasForce(CutEntity ce, CutAtom finalAtom, double gasForceFactor)
  {
    // Only a TraceCut final step with gas pressure above 1e-6 yields a force; otherwise the
    // default ForceData is returned. The force acts at the escape base, moved by the entity's
    // transform.
    if (finalAtom is not null)
      if (finalAtom.Step is TraceCut tc && tc.CC.GasPressure > 1e-6)
      {
        var gasPt = tc.EscapeBase * ce.Xfm;
        double gasForceVy = Math.PI;
        // When EndLie is a whole index, PI is reduced by the turn angle at that vertex. EndLie 3.0
        // uses vertex 3, while 3.4 keeps the full PI.
        var endLie = (int)Math.Round(tc.EndLie);
        if (FloatExtensions.IsZero(tc.EndLie - endLie))
          gasForceVy -= tc.EntityPline.Pline.GetTurnAngle(endLie);
        return new ForceData(gasPt, gasForceFactor * gasForceVy * tc.CC.GasPressure);
      }
    return default;
  }

  public static IEnumerable<Point2> GetSupportingPins(Bound2 cutoutBound, WorkSupportSettings set)
  {
    var slatDist = set.SlatDistance;
    var pinDist = set.SupportPinDistance;
    var firstSlatOffset = set.FirstSlatOffset;
    var firstPinOffset = set.FirstPinOffset;
    // Spacings below 5 yield no pins at all.
    if (slatDist < 5.0 || pinDist < 5.0) yield break;

    if (set.SlatsAlongX) // Flip X/Y to iterate only one way
    {
      (slatDist, pinDist) = (pinDist, slatDist);
      (firstSlatOffset, firstPinOffset) = (firstPinOffset, firstSlatOffset);
    }

    // Start at the last grid line at or below the bound's minimum by truncation. With offset 10,
    // spacing 50 and XMin 130: 120/50 truncates to 2, so usedX is 110. A bound starting before the
    // offset begins at the offset.
    var usedX = (int)(Math.Max(0, cutoutBound.XMin - firstSlatOffset) / slatDist) * slatDist + firstSlatOffset;
    // The upper ends are inclusive within 1e-6.
    var lastUsedX = cutoutBound.XMax + 1e-6;
    var usedY = (int)(Math.Max(0, cutoutBound.YMin - firstPinOffset) / pinDist) * pinDist + firstPinOffset;
    var lastUsedY = cutoutBound.YMax + 1e-6;

    if (set.OffsetAlternateSlats)
    {
      if (set.SlatsAlongX)
      {
        // Every odd row shifts X by half a slat spacing: backwards when usedX is at least half a
        // spacing, forwards otherwise.
        var sgn = usedX > slatDist * 0.5 - 1e-6 ? -slatDist * 0.5 : slatDist * 0.5; // Direction for stepping
        for (var x = usedX; x < lastUsedX; x += slatDist)
        {
          int i = 0;
          for (var y = usedY; y < lastUsedY; y += pinDist, i++)
            yield return new Point2(i % 2 == 0 ? x : x + sgn, y);
        }
      }
      else
      {
        // Every odd column starts half a pin spacing lower, or higher when usedY is below half a
        // spacing.
        var offsetY = usedY > pinDist * 0.5 - 1e-6 ? usedY - pinDist * 0.5 : usedY + pinDist * 0.5;
        int i = 0;
        for (var x = usedX; x < lastUsedX; x += slatDist, i++)
        {
          for (var y = i % 2 == 0 ? usedY : offsetY; y < lastUsedY; y += pinDist)
            yield return new Point2(x, y);
        }
      }
    }
    else
    {
      for (var x = usedX; x < lastUsedX; x += slatDist)
      {
        for (var y = usedY; y < lastUsedY; y += pinDist)
          yield return new Point2(x, y);
      }
    }
  }

  public static List<Point2> GetSupportingPins(CutEntity ce, List<Point2> grid,
    IStepCollection.ComputeOnce comp, byte[]? pinCounter = null, Matrix2? sheetInvXfm = null)
  {
    // Keeps the grid pins inside the entity's pline and outside every cut-free inner. Each is
    // tested in its own frame through its inverse transform, and the entity and its inners are
    // cast to E2Pline.
    var pline = (ce.Entity as E2Pline)!.Pline;
    var innerCesInPl = ce.Inners.Where(a => a.IsCutFree)
      .Select(inner => (((inner.Entity as E2Pline)!.Pline), inner.InvXfm)).ToList();
    List<Point2> ret = new();
    for (int i = 0; i < grid.Count; i++)
    {
      var pin = grid[i];
      if (sheetInvXfm != null) pin *= sheetInvXfm;// transform pin coordinate to global sheet coordinates
      if (comp.PlineContains(pline, pin * ce.InvXfm) && !innerCesInPl.Any(
        inner => comp.PlineContains(inner.Item1, pin * inner.InvXfm)))
      {
        // pinCounter is indexed like grid, so it needs at least grid.Count entries; each entity
        // containing a pin increments that pin's byte.
        if (pinCounter != null) pinCounter[i]++;
        // Without a sheet transform, a pin with the same X as the entry two back replaces the last
        // one. A run in one column keeps only its first and latest pin: [a, b] plus c gives [a,
        // c].
        if (sheetInvXfm == null && ret.Count > 1 && // Eliminate consecutive pin further weakening tile + insignificant measurement accuracy improvement
            ret[^2].X == pin.X)
          ret[^1] = pin;
        else 
          ret.Add(pin);
      }
    }

    return ret;
  }

  /// <summary>
  /// Returns 0 when the point lies inside the support. Otherwise it returns the distance to the
  /// farthest hull edge whose Side test gives -1.
  /// </summary>
  public static double GetTippingLeverage(Pline pinSupport, Point2 forcePoint) => Math.Sqrt(GetTippingLeverageSq(pinSupport, forcePoint));
  private static double GetTippingLeverageSq(Pline pinSupport, Point2 forcePoint)
  {
    if (pinSupport.Contains(forcePoint) > 0) return 0.0; // No air gap anymore
    double tippingLeverageSq = 0.0;
    foreach (var t in pinSupport.Segs)
    {
      if (forcePoint.Side(t.A, t.B) == -1) // Point right of segment
      {
        var distSq = t.DistToSq(forcePoint);
        if (distSq > tippingLeverageSq) tippingLeverageSq = distSq;
      }
    }
    return tippingLeverageSq;
  }

  public static Segment? GetTippingAxis(Pline pinSupport, Point2 forcePoint)
  {
    if (pinSupport.Contains(forcePoint) > 0) return null; // No air gap anymore
    // Unlike the leverage version, a point on an edge's line (Side 0) also qualifies. The farthest
    // qualifying edge is the axis, or null when none is farther than 0.
    double tippingLeverageSq = 0.0;
    Segment? tippingAxis = null;
    foreach (var segm in pinSupport.Segs)
    {
      if (forcePoint.Side(segm.A, segm.B) <= 0) // Point right of segment
      {
        var distSq = segm.DistToSq(forcePoint);
        if (distSq > tippingLeverageSq)
        {
          tippingLeverageSq = distSq;
          tippingAxis = segm;
        }
      }
    }
    return tippingAxis;
  }
    
  /// <summary>
  /// Both Stable and Jointed count as stable.
  /// </summary>
  public static bool IsStableState(this CutEntity.EFreedomStates state) => state == CutEntity.EFreedomStates.Stable || state == CutEntity.EFreedomStates.Jointed;

  /// <summary>
  /// The larger axis difference plus 1% of the smaller; dx 30 and dy 40 give 40.3.
  /// </summary>
  public static double ServoDist(Point2f a, Point2f b)
  {
    var dx = a.X - b.X;
    var dy = a.Y - b.Y;
    if (dx < 0) dx = -dx;
    if (dy < 0) dy = -dy;
    return dy <= dx ? dx + dy * 0.01 : dy + dx * 0.01;
  }

  /// <summary>
  /// The same measure for double-precision points.
  /// </summary>
  public static double ServoDist(Point2 a, Point2 b)
  {
    var dx = a.X - b.X;
    var dy = a.Y - b.Y;
    if (dx < 0) dx = -dx;
    if (dy < 0) dy = -dy;
    return dy <= dx ? dx + dy * 0.01 : dy + dx * 0.01; // https://en.wikipedia.org/wiki/Euclidean_distance#Rectilinear_distance
  }

  public static List<int> ShearedLies(Pline outerPline, Margin2 sheetMargin)
  {
    var unshearedLies = UnShearedLies(outerPline, sheetMargin);
    // With every segment on the border there is no unsheared range, so the whole outline, from
    // index 0 to Count, is one sheared range.
    if (unshearedLies.IsBlank()) return new() { 0, outerPline.Count };
    // One range covering the whole outline means nothing is sheared.
    if (unshearedLies.Count == 2 && unshearedLies[0] == 0 && unshearedLies[1] == outerPline.Count) return new();
    // Rolling by one realigns the alternating boundaries so the pairs delimit sheared ranges.
    unshearedLies.Roll(1);
    return unshearedLies;
  }

  public static List<int> UnShearedLies(Pline outerPline, Margin2 sheetMargin)
  {
    // A segment is on the border when it is straight and horizontal or vertical. Both its ends
    // must lie within 0.001 of the exact bound grown by the sheet margin.
    var sheetBound = outerPline.ExactBound.AddMargin(sheetMargin);
    bool IsOnSheetBorder(Segment a) => OnSheetBorder(a);
    bool OnSheetBorder(Segment segm) => !segm.IsCurved && (segm.Horizontal || segm.Vertical) &&
      sheetBound.OnEdge(segm.A, 0.001) && sheetBound.OnEdge(segm.B, 0.001);

    var fileSegs = outerPline.Segs.ToList();
    int lies = fileSegs.Count;

    // With no border segment the result is {0, 0}.
    int i0 = fileSegs.IndexOf(IsOnSheetBorder); // Erst mal gucken, ob am Ende ein Segment bereits ungeschert ist
    if (i0 < 0) return new() { 0, 0 };

    // Skip sheared entities
    bool foundUnsheared = false;
    // From a border segment, walk forward to the first segment off the border. If none is found,
    // every segment is on the border and an empty list is returned.
    for (int i = 1; i < lies; i++)
    { // found unsheared Segment
      if (!OnSheetBorder(fileSegs[(i0 + i) % lies])) { foundUnsheared = true; i0 = (i0 + i) % lies; break; }
    }
    var ret = new List<int>();
    if (!foundUnsheared) return ret;
    ret.Add(i0);
    // Enumerate alternating list of sheared and unsheared segments
    for (int i = 1; i < lies; i++)
    {
      var curr = fileSegs[(i0 + i) % lies];
      // Entries alternate between unsheared-run starts and border-run starts, wrapping modulo the
      // count. With 6 segments and only 2 and 5 on the border, the walk starts at 3 and yields {3,
      // 5, 0, 2}.
      if (ret.Count % 2 == 1)
      {
        if (OnSheetBorder(curr)) ret.Add((i0 + i) % lies);
      }
      else
      {
        if (!OnSheetBorder(curr)) ret.Add((i0 + i) % lies);
      }
    }
    return ret;
  }
}
