/*
 * Models a loading pallet made of rectangular stations and the sheet-metal part stacks placed on
 * it. It checks each part's placement against the pallet bed, the frame, the loading head, the
 * suction cups and the Z3 clamps, and writes the result as a LoadingPallet XML document. Parts
 * (Data) are built from a part XML file or from a FoldTech, placed by a grid search, and then
 * Check recomputes every part's EState flags from the geometry. Most Data setters call back into
 * Pallet.Check and fire change events, so editing one part re-validates all of them. AdjustZ3 and
 * AdjustHead search for a Z3 shift or head Y that clears chosen flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace Flux {
   /// <summary>
   /// Owns the part list, the station layout and change notification; the frame, axis and suction
   /// drawings and the head outlines are cached in static fields shared by every pallet.
   /// </summary>
   public class KB40Pallet : INotifyPropChanged {
      /// <summary>
      /// Kept in insertion order; Check's pairwise crash test and Save's Id numbering both depend
      /// on this list.
      /// </summary>
      public readonly AList<KB40Pallet.Data> Parts = new AList<KB40Pallet.Data>();
      /// <summary>
      /// Target path for Save; the XML-based Data constructor also uses its directory as a fallback
      /// folder when looking for model files.
      /// </summary>
      public string File; 
      
      /// <summary>
      /// Set only by the FoldTech-based AddPart overloads; Check skips the KB44 height test while
      /// it is null, but GetZ3YShiftMaxValue reads its Settings unguarded.
      /// </summary>
      private FoldMachine mMC;
      private PropChangedHandler mPCHandler;
      /// <summary>
      /// Filled lazily by Bound from the frame drawing's "Bed" layer; a zero bound means it has not
      /// been computed yet.
      /// </summary>
      private Bound2 mBound;
      /// <summary>
      /// Null until assigned; the Stations getter then installs the four-station default layout.
      /// </summary>
      private KB40Pallet.Station[] mStations;

      private static Drawing2 sFrameDwg;
      /// <summary>
      /// Remembers the KB40Frame setting the cached frame drawing was loaded for, so FrameDwg can
      /// reload it when the setting changes.
      /// </summary>
      private static Sheaf.EKB40Frame sKB40Frame;
      private static Drawing2 sZ3AxisDwg;
      /// <summary>
      /// Same role as sKB40Frame, but for the KB40Type setting that selects the Z3 axis drawing.
      /// </summary>
      private static Sheaf.EKB40Type sKB40Type;
      private static Drawing2 sSuctionDwg;
      private static Drawing2 sCentralSuctionDwg;
      private static Drawing2 sUpperCentralSuctionDwg;

      /// <summary>
      /// Check flags parts taller than this (60 less when flipped) as too long for TX1 centering
      /// when KB44 is in use, and GetZ3YShiftMaxValue derives the shift limit from it.
      /// </summary>
      private const int MaxPartHeightWithKB44 = 1560;
      /// <summary>
      /// Z3 shift limit that GetZ3YShiftMaxValue returns when the machine is not using KB44.
      /// </summary>
      private const int MaxYShiftForZ3 = 1500;
      /// <summary>
      /// Subtracted from the KB44 height limit for flipped parts, both in Check and in
      /// GetZ3YShiftMaxValue.
      /// </summary>
      private const int OffsetTX1Stroke = 60;
      
      private static Pline sHeadOutline;
      private static Pline sLowerVacuumOutline;
      private static Pline sUpperVacuumOutline;
      private static Pline sAdditionalVacuumOutline;
      /// <summary>
      /// -1 means that no station or part is selected.
      /// </summary>
      private int _selStation = -1, _selPart = -1;

      /// <summary>
      /// Tries the station layout saved in DefaultFile; if the load yields anything other than a
      /// Station array, including null, the four-station default is used instead.
      /// </summary>
      public KB40Pallet() {
         var stns = AuCurl.Load(DefaultFile) as Station[];
         if(stns != null) Stations = stns;
         else SetDefaultPallets(4);
      }

      public static string DefaultFile {
         get { return FX.DataDir + "/System/kb40-pallet.curl"; }
      }

      /// <summary>
      /// The Data(file) constructor sets the head position and the upper and lower vacuum from the
      /// drawing bounds; the private AddPart then finds a free spot and runs Check.
      /// </summary>
      public void AddPart(string file) {
         AddPart(new KB40Pallet.Data(this, file));
      }

      /// <summary>
      /// Adds a part from the current FoldTech. If the centering has a valid stored memo, its
      /// placement is reused; otherwise the part is snapped to the station area, its head is kept
      /// inside the frame, and Z3 and the head are auto-adjusted.
      /// </summary>
      public void AddPart(FoldTech tech, XElement root) {
         // Must be set before the Data constructor runs, because back-centering setup calls
         // GetZ3YShiftMaxValue, which reads mMC.Settings.
         mMC = tech.FMachine;
         var d = new KB40Pallet.Data(this, tech, root);
         AddPart(d);      
         var memo = tech.Centering.GetActiveStack();
         // Passing bidirectional=true stores the memo in the part, so later edits are written back
         // to it through Update and Set.
         bool b = memo != null && d.CopyFrom(memo, true);
         if(!b) {            
            // Start with the upper vacuum off; the Set call re-runs Check.
            var abound = d.Bound;            
            d.UpperVacuum = false;
            // Union of all station corners: the top-left Position and the opposite corner,
            // Position moved by (+Size.X, -Size.Y).
            var bbound = new Bound2(this.Stations.Select(a => a.Position));
            bbound.Union(new Bound2(this.Stations.Select(a => a.Position.Move(a.Size.X, -a.Size.Y))));
            // Aligns the part's left edge with the stations' left edge and either centres it
            // vertically or aligns its top with the stations' top. With the default four stations
            // the union is X 325..3066 and Y 50..1750 (mid 900). A part bound with XMin 100, YMax
            // 400 and height 300 moves by X 225 and, when centred, by Y 900+150-400 = 650, or by
            // 1750-400 = 1350 when top-aligned.
            d.Pos += Geo.V2(bbound.XMin - abound.XMin,
               (FX.Settings.Fold.KB40PartAtPalletCenter ? bbound.YSpan.Mid + abound.Height / 2 : bbound.YMax) - abound.YMax);

            // Head footprint in pallet coordinates: HBound moved by part position plus head
            // position.
            var hbound = HBound.Translated(d.Pos.X + d.HeadPos.X, d.Pos.Y + d.HeadPos.Y);
            if(!PFrame.Contains(hbound)) {
               // If the head sticks out past the frame's top, move it down by the overshoot plus
               // 10. For example, a head top at 1850 against a frame top of 1823 gives ah = -27
               // and moves the head down 37.
               var ah = PFrame.YMax - hbound.YMax;
               if(ah < 0) d.HeadPos = d.HeadPos.Move(0, ah - 10);
            }

            // Refreshes State so the two adjusters below start from the current flags.
            Check();
            AdjustZ3(d);
            AdjustHead(d);
            // The second test sees State after the first Set has re-run Check, so module 2 is
            // switched off only if a module cup is still reported off the part.
            if(FX.Settings.Fold.KB40ModularCentralHead) {
               if((d.State & EState.CentralModuleOut) > 0)
                  d.CentralVacuumM1 = false;
               if((d.State & EState.CentralModuleOut) > 0)
                  d.CentralVacuumM2 = false;
            }
            // An arm outside the bed turns the lower vacuum off; the setter re-runs Check.
            if((d.State & EState.ArmCrash) > 0) d.LowerVacuum = false;
         }
         else {
            // With a memo placement, only the Z3 shift is auto-adjusted; the memo's head position
            // is kept as is.
            Check();
            AdjustZ3(d);
         }
      }

      /// <summary>
      /// Builds a part for NC output from a given memo. With bidirectional=false the memo is only
      /// read and never updated by later edits.
      /// </summary>
      public void AddPartForNCCode(FoldTech tech, XElement root, FoldTech.KB40Memo memo) {
         mMC = tech.FMachine;
         var d = new KB40Pallet.Data(this, tech, root);
         AddPart(d);
         d.CopyFrom(memo, false);
      }

      /// <summary>
      /// Thumbnail in pallet coordinates: the bed rectangle plus every part's plines, cloned and
      /// translated by the part position.
      /// </summary>
      public Drawing2 GetThumbnail() {
         Drawing2 plotDwg = new Drawing2();
         plotDwg.Add(Pline.MakeRectangle(Bound).Open());

         foreach(var part in Parts) {
            var xform = Matrix2.Translation(part.Pos.X, part.Pos.Y);
            foreach(var e in part.Dwg.E2Plines)
             plotDwg.Add(e.Pline.Clone().Xform(xform));
         }

         return plotDwg;
      }

      /// <summary>
      /// Listeners treat EProp.Invalidate as a request to repaint the whole pallet.
      /// </summary>
      public void Redraw() {
         PFire(EProp.Invalidate);
      }

      public void RemovePart(KB40Pallet.Data data) {
         // Check runs again because the removed part may have caused crash flags on the remaining
         // parts.
         Parts.Remove(data);
         Check();
      }

      public void Save() {
         // Ids follow the sort order, left to right and then bottom to top, while Parts keeps its
         // own order. Bounds with (XMin, YMin) of (500,0), (100,300) and (100,200) get Ids 3, 2
         // and 1.
         var list = Parts.OrderBy(a => a.Bound.XMin).ThenBy(a => a.Bound.YMin)
          .ToList();
         for(var i = 0; i < list.Count; i++) list[i].Id = i + 1;

         var xDoc = new XDocument();
         var root = new XElement("LoadingPallet");
         xDoc.Add(root);
         // Declares the standard xsi and xsd XML namespace prefixes on the root element.
         root.Add(new XAttribute(XNamespace.Xmlns + "xsi", "http://www.w3.org/2001/XMLSchema-instance"));
         root.Add(new XAttribute(XNamespace.Xmlns + "xsd", "http://www.w3.org/2001/XMLSchema"));
         SaveImp(root);
         xDoc.Save(File);
         // Reports the saved path as info message 1097.
         FX.Out(EOut.Info, 1097, File);
      }

      #region Cataloguing
      /// <summary>
      /// Writes the body of a pallet document under root: an Id taken from the file name without
      /// extension, then every part, then the station configuration.
      /// </summary>
      public void SaveImp(XElement root) {
         root.Add(new XElement("Id", Path.GetFileNameWithoutExtension(File)));
         var partsInfo = new XElement("PartsInformation");
         root.Add(partsInfo);
         foreach(var p in Parts) p.Save(partsInfo, mMC);

         var palletCfg = new XElement("LoadingPalletConfiguration");
         root.Add(palletCfg);

         // PalletStationType is written only when the layout matches one of the two defaults in
         // count and first-station size (within 0.1); for any other layout the element is omitted.
         if(this.Stations.Length == 1 && this.Stations[0].Size.EQ(new Size2(3000, 1500), 0.1))
            palletCfg.Add(new XElement("PalletStationType", "OneStation"));
         if(this.Stations.Length == 4 && this.Stations[0].Size.EQ(new Size2(1200, 800), 0.1))
            palletCfg.Add(new XElement("PalletStationType", "FourStations"));

         var stats = new XElement("PalletStations");
         palletCfg.Add(stats);
         foreach(var stat in this.Stations) stat.Save(stats);
      }

      /// <summary>
      /// A count of 1 gives one 3000x1500 station; any other value gives four 1200x800 stations.
      /// Positions are top-left corners. The assignment goes through the Stations setter, which
      /// redraws and re-validates the part reference corners.
      /// </summary>
      public void SetDefaultPallets(int n) {
         var list = new List<KB40Pallet.Station>();
         if(n == 1) list.Add(new KB40Pallet.Station(1, new Size2(3000, 1500), new Point2(195.5, 1750)));
         else {
            list.Add(new KB40Pallet.Station(1, new Size2(1200, 800), new Point2(325, 850)));
            list.Add(new KB40Pallet.Station(2, new Size2(1200, 800), new Point2(325, 1750)));
            list.Add(new KB40Pallet.Station(3, new Size2(1200, 800), new Point2(1866, 1750)));
            list.Add(new KB40Pallet.Station(4, new Size2(1200, 800), new Point2(1866, 850)));
         }

         Stations = list.ToArray();
      }
      #endregion

      #region INotifyPropChanged Members
      /// <summary>
      /// The Caller attributes record where each watcher was registered.
      /// </summary>
      public void PWatch(PropChangedHandler handler,
          [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) {
         BA.PWatch(ref mPCHandler, handler, file, line);
      }

      public void PUnwatch(PropChangedHandler handler) {
         BA.PUnwatch(ref mPCHandler, handler);
      }

      public void PFire(EProp prop) {
         mPCHandler.Fire(this, prop);
      }
      #endregion

      #region Properties
      public Bound2 Bound {
         // Bed bound from the first closed pline on the frame drawing's "Bed" layer; LINQ First
         // throws if there is none.
         get {
            if(mBound.IsZero)
               mBound = FrameDwg.ClosedPlines.Where(a => a.Layer.Name == "Bed").Select(a => a.Pline).First().Bound;
            return mBound;
         }
      }

      public static Bound2 PFrame {
         // Fixed frame limits used by the head-frame collision tests.
         get { return new Bound2(-115.5, 0, 3622, 1823); }
      }

      public KB40Pallet.Station[] Stations {
         get {
            // Lazily installs the four-station default, so the getter never returns null.
            if(mStations == null) SetDefaultPallets(4);
            return mStations;
         }
         set {
            // Stores a copy of the incoming array, then clears the reference corner of any part
            // whose corner is no longer within 0.01 of a corner in the new layout, so StnRefPoint
            // picks the nearest corner again.
            mStations = value.ToArray();
            Redraw();
            var corners = StnCorners.ToList();
            foreach(var part in Parts) {
               var dist = corners.Min(a => part.StnRefPoint.DistTo(a));
               if(dist > 0.01) part.StnRefPoint = Point2.Nil;
            }
         }
      }

      /// <summary>
      /// Four corners per station, with Position as top-left. Station (325,850) of size 1200x800
      /// yields (325,850), (1525,850), (325,50) and (1525,50).
      /// </summary>
      public IEnumerable<Point2> StnCorners {
         get {
            foreach(var stn in Stations) {
               yield return stn.Position;
               yield return stn.Position.Move(stn.Size.X, 0);
               yield return stn.Position.Move(0, -stn.Size.Y);
               yield return stn.Position.Move(stn.Size.X, -stn.Size.Y);
            }
         }
      }

      public int SelStation {
         get { return _selStation; }
         // Redraw is passed to BA.Set as the callback for a changed value.
         set { BA.Set(ref _selStation, value, Redraw); }
      }

      public int SelPart {
         get { return _selPart; }
         set { BA.Set(ref _selPart, value, Redraw); }
      }

      public static Drawing2 FrameDwg {
         get {
            // When BA.Set reports that the frame setting changed, the cached drawing is dropped
            // and the file named after the new value is loaded.
            if(BA.Set(ref sKB40Frame, FX.Settings.Fold.KB40Frame)) sFrameDwg = null;
            if(sFrameDwg == null)
               sFrameDwg = FX.LoadDrawing($"wad:core/fold/kb40/frame-{sKB40Frame}.dxf", null, false, null);
            return sFrameDwg;
         }
      }

      public static Drawing2 Z3AxisDwg {
         get {
            // Same reload-on-change rule as FrameDwg, keyed on the KB40Type setting.
            if(BA.Set(ref sKB40Type, FX.Settings.Fold.KB40Type)) sZ3AxisDwg = null;
            if(sZ3AxisDwg == null)
               sZ3AxisDwg = FX.LoadDrawing($"wad:core/fold/kb40/z3-axis-{sKB40Type}.dxf", null, false, null);
            return sZ3AxisDwg;
         }
      }

      /// <summary>
      /// The layer names of this drawing's circles (Upper, Center, CenterM1..M3, CenterAdditional,
      /// Lower) decide which flag enables each cup in Check.
      /// </summary>
      public static Drawing2 SuctionDwg {
         get { return sSuctionDwg ?? (sSuctionDwg = FX.LoadDrawing("wad:core/fold/kb40/suction.dxf", null, false, null)); }
      }

      public static Drawing2 CentralSuctionDwg {
         get { return sCentralSuctionDwg ?? (sCentralSuctionDwg = FX.LoadDrawing("wad:core/fold/kb40/central-suction.dxf", null, false, null)); }
      }

      public static Drawing2 UpperCentralSuctionDwg {
         get { return sUpperCentralSuctionDwg ?? (sUpperCentralSuctionDwg = FX.LoadDrawing("wad:core/fold/kb40/central-suction.dxf", null, false, null)); }
      }

      /// <summary>
      /// Loading-head footprint relative to the head position.
      /// </summary>
      public static Bound2 HBound {
         get { return new Bound2(-208.0, -365.4, 247.0, 370.1); }
      }

      internal static Pline HeadOutline {
         get {
            // Largest-area pline on the suction drawing's "Bound" layer; Check uses it for
            // head-versus-other-part collisions.
            return sHeadOutline ?? (sHeadOutline = SuctionDwg.E2Plines.Where(a => a.Layer.Name == "Bound")
               .MaxBy(a => a.Bound.Area).Pline);
         }
      }

      internal static Pline LowerVacuumOutline {
         // Lower vacuum arm area; its top edge at -365.4 meets the bottom of HBound.
         get { return sLowerVacuumOutline ?? (sLowerVacuumOutline = Pline.MakeRectangle(0, -650, 120, -365.4)); }
      }

      internal static Pline UpperVacuumOutline {
         // Upper vacuum arm area; its bottom edge at 370.1 meets the top of HBound.
         get { return sUpperVacuumOutline ?? (sUpperVacuumOutline = Pline.MakeRectangle(0, 370.1, 120, 692)); }
      }

      internal static Pline AdditionalVacuumOutline {
         // Extra pad area starting at x 247, the right edge of HBound.
         get { return sAdditionalVacuumOutline ?? (sAdditionalVacuumOutline = Pline.MakeRectangle(247, -97, 330, 125)); }
      }
      #endregion

      #region Checks
      /// <summary>
      /// Finds a free spot for the new part. It scans a 25-unit grid across the bed, x outer and y
      /// inner, with every part bound inflated by 25 as clearance, and takes the first spot whose
      /// inflated bound touches no other part. The translation puts the inflated bound's lower-left
      /// corner exactly at (x, y).
      /// </summary>
      private void AddPart(KB40Pallet.Data data) {
         var pBound = data.Bound.InflatedL(25);
         var others = Parts.Select(a => a.Bound.InflatedL(25)).ToList();
         var found = false;
         for(var x = 0; x < Bound.Width - pBound.Width; x += 25) {
            for(var y = 0; y < Bound.Height - pBound.Height; y += 25) {
               var pt = new Point2(x - pBound.XMin, y - pBound.YMin);
               var bound = pBound.Translated(pt.X, pt.Y);
               if(others.None(a => a.Intersects(bound))) {
                  data.Pos = pt;
                  found = true;
                  break;
               }
            }
            if(found) break;
         }

         // When no gap exists, the part is put at the bed centre and may overlap others; Check
         // will flag that.
         if(!found) data.Pos = (Point2) Bound.Midpoint;
         Parts.Add(data);
         Check();
         // Probes each active vacuum. Switching it off re-runs Check through the setter, and the
         // vacuum is switched back on if problems remain, so it stays off only when disabling it
         // cleared every flag.
         if(data.State != 0) {
            if(data.UpperVacuum) {
               data.UpperVacuum = false;
               if(data.State != 0) data.UpperVacuum = true;
            }
            if(data.LowerVacuum) {
               data.LowerVacuum = false;
               if(data.State != 0) data.LowerVacuum = true;
            }
         }
      }

      /// <summary>
      /// Recomputes every part's State from scratch. Each part is tested on its own (bed, sensor,
      /// height, stripper, top edge, frame, Z3 clamps, double-sheet, suction cups), then against
      /// every other part, and finally StateChanged refreshes the message text.
      /// </summary>
      internal void Check() {
         foreach(var p in Parts) {
            // OldState keeps the previous flags so StateChanged can skip parts whose flags did not
            // change.
            p.OldState = p.State;
            p.State = EState.OK;
         }

         var bound = Bound;
         var frame = PFrame;
         // Y positions of the Z3 clamps: three on the V1 machine, four otherwise.
         var z3Clamps = FX.Settings.Fold.KB40Type == Sheaf.EKB40Type.V1 ? new[] { 50, 549, 881 } : new[] { 50, 247, 549, 881 };
         for(var i = 0; i < Parts.Count; i++) {
            var d = Parts[i];
            if(!bound.Contains(d.Bound)) d.State |= EState.Overtravel;
            // The sheet sensor at HeadPos + (145, 1) must lie on material, inside the outline and
            // outside every hole.
            if(!d.LContains(false, d.HeadPos + sSensorPos, true)) d.State |= EState.SheetMissed;
            // Front centering needs a part height of about 250 (249.9 with tolerance).
            if(d.CenteringMode == ECenterMode.FrontCentering && d.Bound.Height < 249.9) d.State |= EState.TooShort;
            // With KB44, an unflipped part may be 1560 tall and a flipped one 1500.
            if(mMC != null && mMC.Settings.UsingKB44 && d.Bound.Height > MaxPartHeightWithKB44 - (d.IsFlipped ? OffsetTX1Stroke : 0))
               d.State |= EState.TooLongForTX1Centering;

            // A stripper point inside the outline (Contains other than -1) is a crash; outside, it
            // must stay within 5.1 of the edge.
            if(d.Stripper) {
               var stripperPt = d.HeadPos + sStripperPos;
               if(d.Outer.Contains(stripperPt, 0) != -1) d.State |= EState.StripperCrash;
               else if(d.Outer.DistTo(stripperPt) > 5.1) d.State |= EState.StripperTooFar;
            }

            // Splits the outline points at the bound's mid-X and compares the highest Y on each
            // half; a difference above 0.01 means the top edge is not level.
            var outerPts = d.Outer.Discretize(1, 0).ToList();
            var xMid = new Bound2(outerPts).Midpoint.X;
            double leftTop = -1e9, rightTop = -1e9;
            foreach(var pt in outerPts) {
               if(pt.X < xMid) leftTop = Math.Max(leftTop, pt.Y);
               else rightTop = Math.Max(rightTop, pt.Y);
            }
            if(!leftTop.EQ(rightTop, 0.01)) d.State |= EState.UnevenTop;

            // Same head footprint as in AddPart, tested against the fixed frame.
            var hbound = HBound.Translated(d.Pos.X + d.HeadPos.X, d.Pos.Y + d.HeadPos.Y);
            if(!frame.Contains(hbound)) d.State |= EState.HeadFrameCrash;

            // Z3Gripper is set first and cleared only if some clamp gets a good grip. Only
            // vertical pieces of the unflipped outline at xZ3 (part left edge plus XAdjust, within
            // 1) count.
            d.State |= EState.Z3Gripper;
            d.Z3SensorYs.Clear();
            d.Z3ClampYs.Clear();
            var xZ3 = d.OuterUnflipped.Bound.XMin + d.XAdjust;
            var unflippedPts = d.OuterUnflipped.Discretize(1, 0).ToList();
            for(var j = 0; j < unflippedPts.Count; j++) {
               var p0 = unflippedPts[j];
               if(!p0.X.EQ(xZ3, 1)) continue;
               var p1 = unflippedPts[(j + 1) % unflippedPts.Count];
               if(!p1.X.EQ(xZ3, 1)) continue;
               var yRange = new DRange(p0.Y, p1.Y);
               foreach(var clampY in z3Clamps) {
                  // Converts a clamp Y to part coordinates. With outline YMin 0 and shift 100,
                  // clamp 549 sits at y 449.
                  var y = clampY - d.YShiftForZ3 + d.OuterUnflipped.Bound.YMin;
                  // A sensor is recorded when the edge covers the point 10 below the clamp.
                  if(yRange.Contains(y - 10)) d.Z3SensorYs.Add(clampY);
                  var clampRange = new DRange(y, y + 96);
                  if(yRange.Overlaps(clampRange)) {
                     var overlap = new DRange(Math.Max(yRange.Min, clampRange.Min), Math.Min(yRange.Max, clampRange.Max));
                     // The overlap is stored shifted back into clamp coordinates, for display.
                     d.Z3ClampYs.Add(overlap.Translated(d.YShiftForZ3 - d.OuterUnflipped.Bound.YMin));
                  }
               }

               if(yRange.Length < 49) continue;
               foreach(var clampY in z3Clamps) {
                  var y = clampY - d.YShiftForZ3 + d.OuterUnflipped.Bound.YMin;
                  // A grip needs an edge piece at least 49 long that extends past the clamp's
                  // 48-unit span by more than 1 on both sides. For clamp y 50 the piece must have
                  // Min < 49 and Max > 98.
                  if(yRange.Min < y - 1 && yRange.Max > y + 48) d.State &= ~EState.Z3Gripper;
               }
            }

            if(d.DoubleSheet) {
               // Casts a ray from 10 above the head towards -X and keeps the rightmost hit. A hit
               // more than 68 from the head, or no hit while the head is more than 68 right of the
               // part bound's left edge, flags the double-sheet sensor.
               var dsPt = d.HeadPos.Move(0, 10);
               var hit = d.Outer.GetIntersections(dsPt, dsPt.Move(-1000, 10), false).OrderByDescending(a => a.Item1.X).FirstOrDefault();
               if(hit != null && hit.Item1.DistTo(d.HeadPos) > 68) d.State |= EState.DSFrameCrash;
               if(hit == null && d.HeadPos.X > d.Bound.XMin + 68) d.State |= EState.DSFrameCrash;
            }

            var bits = new BitVector();
            // Ordering by layer name keeps the SuctionBits order the same on every run. Circles on
            // layers outside the switch are skipped entirely.
            foreach(var e in SuctionDwg.ClosedPlines.OrderBy(a => a.Layer.Name)) {
               var cup = e.Pline;
               if(!cup.IsCircle) continue;
               // armCheck stays true for the central layers and takes the enable flag only for
               // Upper and Lower, so central cups are always arm-checked.
               bool enabled, armCheck = true, module = false;
               var center = cup[0].Center.Move(d.HeadPos.X, d.HeadPos.Y);
               switch(e.Layer.Name) {
                  case "Upper":
                     enabled = armCheck = d.UpperVacuum;
                     break;
                  case "Center":
                     enabled = d.CentralVacuum;
                     break;
                  case "CenterM1":
                     enabled = d.CentralVacuum;
                     module = d.CentralVacuumM1;
                     break;
                  case "CenterM2":
                     enabled = d.CentralVacuum;
                     module = d.CentralVacuumM2;
                     break;
                  case "CenterM3":
                     enabled = d.CentralVacuum;
                     module = d.CentralVacuumM3;
                     break;
                  case "CenterAdditional":
                     enabled = d.CentralVacuum && FX.Settings.Fold.AdditionalCenterPad;
                     break;
                  case "Lower":
                     enabled = armCheck = d.LowerVacuum;
                     break;
                  default:
                     continue;
               }

               if(enabled) {
                  // Each enabled cup adds one bit telling whether its centre lies inside the part
                  // outline; holes are not checked here.
                  var inside = d.LContains(false, center, false);
                  bits.Add(inside);
                  if(FX.Settings.Fold.KB40ModularCentralHead && !inside && module)
                     d.State |= EState.CentralModuleOut;
               }

               // The cup centre, moved to pallet coordinates and nudged 16 up for Upper or 4 down
               // otherwise, must stay inside the bed.
               if(armCheck && !bound.Contains(center.Move(d.Pos.X, d.Pos.Y + (e.Layer.Name == "Upper" ? 16 : -4))))
                  d.State |= EState.ArmCrash;
            }
            d.SuctionBits = bits;

            // Two passes: k=0 covers the lower centering cups and k=1 the upper ones. Each takes
            // its own position, enable flag and drawing, and stores its own bit vector.
            for(var k = 0; k < 2; k++) {
               bits = new BitVector();
               var count = 0;
               var (cupsPos, cupsEnabled, cupsDwg) = k == 0
                  ? (d.CenterSuctionPos, d.CenteringCups, CentralSuctionDwg)
                  : (d.UpperCenterSuctionPos, d.UpperCenteringCups, UpperCentralSuctionDwg);
               foreach(var e in cupsDwg.E2Plines) {
                  var cup = e.Pline;
                  if(!cup.IsCircle) continue;
                  var center = cup[0].Center.Move(cupsPos.X, cupsPos.Y);
                  // Tested against the unflipped outline, because the cup positions are computed
                  // from DwgUnflipped.
                  if(d.LContains(true, center, false)) {
                     count++;
                     bits.Add(true);
                  }
                  else bits.Add(false);
               }

               if(k == 0) d.CenterSuctionBits = bits;
               else d.UpperCenterSuctionBits = bits;
               // Enabled centering cups need at least 8 cups on the part.
               if(count < 8 && cupsEnabled) d.State |= EState.CenterSuctionMissed;
            }

            for(var j = 0; j < Parts.Count; j++) {
               if(i == j) continue;
               var other = Parts[j];
               // j < i tests each pair once and flags both parts; the cheap bound test runs before
               // the outline collision test.
               if(j < i && d.Bound.Intersects(other.Bound)
                  && PlinesCrasher.Crashing(d.Outer, (Vector2) d.Pos, new[] { other.Outer }, (Vector2) other.Pos)) {
                  d.State |= EState.PartCrash;
                  other.State |= EState.PartCrash;
               }

               // Head collisions are tested for every ordered pair, because each part has its own
               // head position.
               if(PlinesCrasher.Crashing(HeadOutline, (Vector2) d.Pos + (Vector2) d.HeadPos, new[] { other.Outer }, (Vector2) other.Pos))
                  d.State |= EState.HeadOtherPartCrash;
            }
         }

         foreach(var p in Parts) p.StateChanged();
      }

      /// <summary>
      /// Searches for a Z3 shift that clears the Z3Gripper and CenterSuctionMissed flags. It tries
      /// ±20, ±40 and so on up to ±1000 around the start value, minus first. From 100 the tries are
      /// 80, 120, 60, 140, and so on. Values outside 0..GetZ3YShiftMaxValue are not applied, and
      /// the start value is restored when nothing works.
      /// </summary>
      public void AdjustZ3(KB40Pallet.Data d) {
         bool Z3ShiftOK() => (d.State & (EState.Z3Gripper | EState.CenterSuctionMissed)) == 0;

         if(Z3ShiftOK()) return;
         var yShift0 = d.YShiftForZ3;
         for(var step = 20; step <= 1000; step += 20) {
            for(var sign = -1; sign <= 1; sign += 2) {
               var yShift = yShift0 + step * sign;
               // Each applied value goes through the YShiftForZ3 setter, which re-runs Check
               // before the test below reads State.
               if(yShift.Between(0, GetZ3YShiftMaxValue(d))) d.YShiftForZ3 = yShift;
               if(Z3ShiftOK()) return;
            }
         }

         d.YShiftForZ3 = yShift0;
      }

      /// <summary>
      /// Same alternating ±20..±1000 search on the head Y, with no range limit, to clear
      /// SheetMissed, StripperTooFar and HeadFrameCrash. The HeadPos setter re-runs Check on every
      /// try.
      /// </summary>
      private static void AdjustHead(KB40Pallet.Data d) {
         bool HeadOK() => (d.State & (EState.SheetMissed | EState.StripperTooFar | EState.HeadFrameCrash)) == 0;

         if(HeadOK()) return;
         var headPos0 = d.HeadPos;
         for(var step = 20; step <= 1000; step += 20) {
            for(var sign = -1; sign <= 1; sign += 2) {
               var y = headPos0.Y + step * sign;
               d.HeadPos = new Point2(headPos0.X, y);
               if(HeadOK()) return;
            }
         }

         d.HeadPos = headPos0;
      }

      public float GetZ3YShiftMaxValue(KB40Pallet.Data data) {
         if(!mMC.Settings.UsingKB44) return MaxYShiftForZ3;
         // Room left under the KB44 height limit. A height of 1000 gives 560 (500 when flipped),
         // and a height above the limit clamps to 0.
         return (MaxPartHeightWithKB44 - data.Bound.Height - (data.IsFlipped ? OffsetTX1Stroke : 0)).Clamp(0f, MaxPartHeightWithKB44);
      }
      #endregion

      /// <summary>
      /// A rectangular pallet station: Size.X is the length, Size.Y the width, and Position the
      /// top-left corner.
      /// </summary>
      public class Station {
         #region Data members
         public int Id;
         public Size2 Size;
         public Point2 Position;
         private readonly Stack<XElement> _stack = new Stack<XElement>();
         #endregion

         #region Constructors
         [Used]
         private Station() { }

         internal Station(int id, Size2 size, Point2 pos) {
            Id = id; Size = size; Position = pos;
         }

         internal Station(XElement node) {
            Id = node.ElemValueN("Id");
            // Length goes into Size.X and Width into Size.Y, matching Save.
            Size = new Size2(node.ElemValueD("Length"), node.ElemValueD("Width"));
            var pos = node.Element("Position");
            // The Position element must exist; its X and Y map directly onto the point.
            Position = new Point2(pos.ElemValueD("X"), pos.ElemValueD("Y"));
         }
         #endregion

         #region Methodes
         /// <summary>
         /// Writes one PalletStation element under parent. Push creates a child under the current
         /// top of the stack and makes it current, Add appends a leaf, and Pop returns to the
         /// enclosing element.
         /// </summary>
         internal void Save(XElement parent) {
            _stack.Push(parent);
            Push("PalletStation");
            Add("Id", Id);
            Add("Width", Size.Y);
            Add("Length", Size.X);
            Push("Position");
            Add("X", Position.X);
            Add("Y", Position.Y);
            Pop();
            Pop();
         }

         private void Add(string key, object value) {
            var x = new XElement(key, value);
            _stack.Peek().Add(x);
         }

         private void Push(string elemName) {
            var x = new XElement(elemName);
            _stack.Peek().Add(x);
            _stack.Push(x);
         }

         private void Pop() {
            _stack.Pop();
         }
         #endregion
      }

      /// <summary>
      /// Parsed by name from the CenteringMode element; FrontCentering is also the field default
      /// (0).
      /// </summary>
      public enum ECenterMode {
         FrontCentering = 0,
         BackCentering = 2
      }
     
      /// <summary>
      /// Sheet sensor and stripper offsets relative to HeadPos, used in Check.
      /// </summary>
      private static readonly Vector2 sSensorPos = new Vector2(145, 1);
      private static readonly Vector2 sStripperPos = new Vector2(-9.9, 48.2);

      /// <summary>
      /// One bit per placement problem; OK (0) means none. StateChanged walks every bit below Last
      /// to build the message, so Last must stay above the highest flag.
      /// </summary>
      [Flags]
      public enum EState {
         OK = 0x0000,
         Overtravel = 0x0001,
         PartCrash = 0x0002,
         SheetMissed = 0x0004,
         ArmCrash = 0x0008,
         DSFrameCrash = 0x0010,
         TooShort = 0x0020,
         UnevenTop = 0x0040,
         StripperCrash = 0x0080,
         StripperTooFar = 0x0100,
         Z3Gripper = 0x0200,
         HeadFrameCrash = 0x0400,
         HeadOtherPartCrash = 0x0800,
         CenterSuctionMissed = 0x1000,
         GaugeError = 0x2000,
         TooLongForTX1Centering = 0x4000,
         CentralModuleOut = 0x8000,
         KB40NoGaugingSupport = 0x10000,
         Last = 0x20000
      }

      /// <summary>
      /// One part stack on the pallet: its flipped and unflipped drawings, its position, head
      /// position, Z3 shift, feature flags and validation state. Setters that affect placement call
      /// Pallet.Check and fire change events.
      /// </summary>
      public class Data : INotifyPropChanged {
         #region Data Members
         /// <summary>
         /// XAdjust only considers vertical edges within this distance of the part's left edge, and
         /// PadZeds widens the Z3 lines by the same amount.
         /// </summary>
         private const int MAX_ADJUST = 94;
         /// <summary>
         /// Base rotation subtracted from StackTheta when the drawing is rotated and when rotations
         /// are saved.
         /// </summary>
         private double mAngle0;

         public readonly KB40Pallet Pallet;
         private readonly int mScant;
         public Point2 mOffset;
         private FoldTech.KB40Memo mMemo;
         private readonly Point2[] mBGPos;
         private readonly FPartCentering mCentering;
         private readonly bool mUsePusher;
         public double StackTheta;
         private double mYShiftForZ3;
         private KB40Pallet.Data.EPage mPage;
         public double CenteringTheta;
         private const double PalletLowerEdgeDistFromBendLine = 3482;
         private const double CenterSuctionDistFromBendLine = 3117.0;
         private const double UpperCenterSuctionDistFromBendLine = 3117.0 - 3117.0 + 2406.0;

         private Pline mOuter, mOuterUnflipped;
         /// <summary>
         /// NaN means not yet computed; the YShiftForZ3 setter resets it so XAdjust is recomputed
         /// for the new shift.
         /// </summary>
         private double mXAdjust = double.NaN;
         /// <summary>
         /// NaN until XROffset computes it from the centering data.
         /// </summary>
         private double mXROffset = double.NaN;

         public ECenterMode CenteringMode;
         public readonly string File;
         public List<double> Z3SensorYs = new List<double>();
         public List<DRange> Z3ClampYs = new List<DRange>();
         /// <summary>
         /// Nil until StnRefPoint picks the nearest station corner.
         /// </summary>
         private Point2 mStnRef = Point2.Nil;
         private Point2 mHeadPos;
         public int Id;
         private int mCycleType = 2;
         private Point2 mPos = Point2.Zero, mRefPt = Point2.Zero;
         private string mError = "OK";
         /// <summary>
         /// -1 is the starting value for OutputXML.
         /// </summary>
         private int mOutputXML = -1;
         private int mStackQuantity = 1;
         private BitVector mSuctionBits = new BitVector();
         private BitVector mCenterSuctionBits = new BitVector();
         private BitVector mUpperCenterSuctionBits = new BitVector();
         private readonly Stack<XElement> mStack = new Stack<XElement>();
         /// <summary>
         /// By default the central vacuum and modules, double-sheet, stripper, centering cups and
         /// air blows are on; upper and lower vacuum are set by the constructors.
         /// </summary>
         private KB40Pallet.Data.EFlags mFlags =
            EFlags.Central
            | EFlags.DoubleSheet
            | EFlags.Stripper
            | EFlags.CenteringCups
            | EFlags.AirBlow
            | EFlags.CenteringCupsAirBlow
            | EFlags.CentralM1
            | EFlags.CentralM2
            | EFlags.CentralM3
            ;
         private Mesh2 mMesh, mMeshUnflipped;
         public EState State, OldState;
         private int mLZ2CycleType;
         private PropChangedHandler mPCHandler;
         public readonly bool EnablePartMove;
         public readonly double LiftDelta;
         public Drawing2 Dwg, DwgUnflipped;
         #endregion

         #region Constructors
         /// <summary>
         /// Rebuilds a part from a saved PartStack element. Machine axes are swapped: the "Z"
         /// element fills Point2.X and the "X" element fills Point2.Y, mirroring AddP in Save.
         /// </summary>
         internal Data(KB40Pallet pallet, XElement node) {
            Id = node.ElemValueN("Id");
            Pallet = pallet;
            File = Path.Combine(node.ElemValue("ModelPath"), node.ElemValue("ModelName"));
            // If ModelPath plus ModelName is not a file, the model is looked for beside the pallet
            // file.
            if(!File.IsFile()) {
               var file2 = Path.Combine(Path.GetDirectoryName(pallet.File), node.ElemValue("ModelName"));
               if(file2.IsFile()) File = file2;
            }

            // No angle is passed, so the stack rotation comes from GetPartAngle unless the part
            // XML has its own LoadingInfo.
            LoadDWGFromXML(XDocument.Load(File).Root);
            mPos = new Point2(node.ElemValueD("FlatBaseCenterZCoordinate"),
               node.ElemValueD("FlatBaseCenterXCoordinate")).Round(2);
            mRefPt = new Point2(node.ElemValueD("ReferencePointZCoordinate"),
               node.ElemValueD("ReferencePointXCoordinate")).Round(2);
            StackQuantity = node.ElemValueN("StackQuantity");
            mYShiftForZ3 = node.ElemValueD("Lx1SCenteringOffset");
            CenteringMode = Enum.TryParse(node.ElemValue("CenteringMode"), out ECenterMode cM)
               ? cM
               : ECenterMode.FrontCentering;
            InvertTX1 = node.ElemValueB("CenteringFromOperatorToTbc");
            var headPos = node.Element("HeadPosition");
            mHeadPos = new Point2(headPos.ElemValueD("ZAxisPosition"),
               headPos.ElemValueD("XAxisPosition")).Round(0);
            UpperVacuum = headPos.ElemValueB("EnableUpperVacuumModule");
            CentralVacuum = headPos.ElemValueB("EnableCentralVacuumModule");
            LowerVacuum = headPos.ElemValueB("EnableLowerVacuumModule");
            RAxis = headPos.ElemValueB("EnableRAxisMovement");
            DoubleSheet = headPos.ElemValueB("EnableDoubleSheetDetection");
            Stripper = headPos.ElemValueB("EnableStripper");
            // The XML stores the opposite of AirBlow.
            AirBlow = !headPos.ElemValueB("DisablePeelingAirBlow");
            CycleType = node.ElemValueN("LoadingHeadCycleType");
            LiftDelta = node.ElemValueD("DeltaForPartLift");
            EnablePartMove = node.ElemValueB("EnablePartTranslation");
            CenteringCups = node.ElemValueB("EnableCenteringSuctionCups");
            UpperCenteringCups = node.ElemValueB("EnableUpperCentralSuctionCups");
            CenteringCupsAirBlow = node.ElemValueB("EnableCenteringAirBlow");
            LX1LZ2CycleType = node.ElemValueN("CenteringSequence");
            mOffset = new Point2(node.ElemValueD("OffsetZ"), node.ElemValueD("OffsetX"));
         }

         /// <summary>
         /// Builds a part from the current FoldTech centering. Back mode selects the upper
         /// centering cups and computes a Z3 shift; any other mode falls to front centering with
         /// the front gauge positions. Head position and vacuums then follow from the drawing
         /// bounds.
         /// </summary>
         internal Data(KB40Pallet pallet, FoldTech tech, XElement root) {
            File = "";
            Pallet = pallet;
            var ctg = mCentering = tech.Centering;
            
            // The tech's rotation offset is negated and kept as mAngle0, so saved rotations are
            // relative to it.
            LoadDWGFromXML(root, ctg.KB40StackTheta, -tech.GetRotazioneOffset(), tech.Loading.KB40Flipped, tech.Owner);
            mOffset = mCentering.KB40Offset;
            
            if(ctg.KB40LoadMode == FPartCentering.ELoadMode.KB40Back) {
               CenteringMode = KB40Pallet.ECenterMode.BackCentering;
               CenteringTheta = ctg.BackGaugingTheta;
               mYShiftForZ3 = 0.0;
               var sPoint = UpperCenterSuctionPos;
               var sOffset = UpperCentralSuctionDwg.Bound.YMin / 2;
               // Y extent of the outline where it crosses the vertical line through the upper
               // suction point, computed while the shift is still 0.
               var yrange = new DRange(Outer.GetIntersections(new Point2(sPoint.X, 0), new Point2(sPoint.X, 100), true)
                  .Select(a => a.Item1.Y));
               if(!yrange.IsEmpty)
                  mYShiftForZ3 = DoubleExtensions.Clamp(mYShiftForZ3 - yrange.Mid + sPoint.Y + sOffset, 0.0, this.Pallet.GetZ3YShiftMaxValue(this));
               if(CenteringMode == KB40Pallet.ECenterMode.BackCentering) {
                  var fSect = tech.FindSection(ctg.BackGaugingTheta);
                  if(fSect != null) {
                     mBGPos = new Point2[2];
                     mUsePusher = fSect.UsePusher;
                     // Fills the two gauge points and the centering-type index from the section
                     // found for the back-gauging angle.
                     fSect.GetFZ38Params(out mBGPos[0], out mBGPos[1], out mScant, out _, out _, out _);
                  }
               }
               UpperCenteringCups = true;
               CenteringCups = false;
            }
            else if(CenteringMode == KB40Pallet.ECenterMode.FrontCentering) {
               CenteringMode = KB40Pallet.ECenterMode.FrontCentering;
               CenteringTheta = ctg.GaugingTheta;
               CenteringCups = true;
               UpperCenteringCups = false;
               var fg = tech.Loading.FrontGauge;
               (var Left, var Right) = fg.NCPos;
               mBGPos = new[] { (Point2) Left, (Point2) Right };
               // A notched front gauge selects "FrontTrimmed" (index 1) when saving.
               mScant = fg.IsNotch ? 1 : 0;
            }
            // Head starts 9 right of the part's left edge at y 100. Upper or lower vacuum is
            // enabled when the part reaches above 375 or below -350.
            mHeadPos = new Point2(Dwg.Bound.XMin + 9, 100).Round(0);
            UpperVacuum = Dwg.Bound.YMax > 375;
            LowerVacuum = Dwg.Bound.YMin < -350;
         }

         /// <summary>
         /// Computed lazily: the distance from the part's left edge to the first vertical edge
         /// (within MAX_ADJUST) where a Z3 line at the current shift meets the part. Vertical edges
         /// are scanned left to right, and the result is rounded to 2 decimals; 0 when none
         /// qualifies.
         /// </summary>
         public double XAdjust {
            get {
               if(DoubleExtensions.IsNaN(mXAdjust)) {
                  mXAdjust = 0;
                  var partBound = OuterUnflipped.Bound;
                  var xAdjLines = KB40Pallet.Z3AxisDwg.OuterPline.Segs.Where(a => a.Vertical &&
                     a.A.X.EQ(KB40Pallet.Z3AxisDwg.Bound.XMax)
                     ).Select(a => {var o = a.Bound; return Pline.MakeLine(o.XMin, o.YMax, o.XMin, o.YMin - 20); });
                  var ptIntersecter = new PlineIntersecter();
                  foreach(var s in OuterUnflipped.Segs.Where(a => a.Vertical &&
                     a.A.X < partBound.XMin + MAX_ADJUST).OrderBy(a => a.A.X)) {
                     var localZ3YFM = Matrix2.Translation(s.A.X - 5, -YShiftForZ3 + partBound.YMin);
                     var z3Lines = xAdjLines.Select(a => a.Xformed(localZ3YFM));
                     var intPts = new List<Point2>();
                     var parallelAndNoInter = z3Lines.Any(a => SlashesOverlaps(a.Segs.First(), s));
                     var crossing = parallelAndNoInter || OuterUnflipped
                        .GetFastIntersections(s.A, Math.PI / 2, intPts) && AnyPointOnZ3Line(intPts, z3Lines);
                     if(crossing) {
                        // An edge other than the leftmost is skipped when the Z3 lines, widened 94
                        // to the left, would overlap the part.
                        if(!s.A.X.EQ(partBound.XMin) && AnyPaddedZ3LineOverlapsPart(xAdjLines.Select(a => a.Xformed(localZ3YFM)))) continue;
                        mXAdjust = ((s.A.X - partBound.XMin).Round(2));
                        break;
                     }
                  }
               }

               bool AnyPointOnZ3Line(List<Point2> intPts, IEnumerable<Pline> z3Lines) =>
                  z3Lines.Any(z => intPts.Any(p => p.LieOn(z.P1, z.P2).Between(0, 1)));

               bool AnyPaddedZ3LineOverlapsPart(IEnumerable<Pline> z3Lines) =>
                  z3Lines.Any(a => PlineBoolean.DoOperation(PlineBoolean.EOp.Intersection,
                     new[] { PadZeds(a), OuterUnflipped }).Any());

               bool SlashesOverlaps(Segment zLine, Segment seg) =>
                  new DRange(zLine.A.Y, zLine.B.Y).Overlaps(new DRange(seg.A.Y, seg.B.Y));

               Pline PadZeds(Pline z) {
                  // Widens the line's bound 94 to the left and returns it as a rectangle.
                  var o = z.Bound; o.XMin -= 94;
                  return Pline.MakeRectangle(o);
               }

               return mXAdjust;
            }
         }

         /// <summary>
         /// Back centering uses the centering's KB40Offset.X, front uses ROffset.X, and parts
         /// without centering data use 0. Setting it re-runs Check.
         /// </summary>
         public double XROffset {
            get {
               if(DoubleExtensions.IsNaN(mXROffset)) {
                  if(mCentering == null) mXROffset = 0;
                  else {
                     mXROffset = CenteringMode == ECenterMode.BackCentering
                        ? mCentering.KB40Offset.X
                        : mCentering.ROffset.X;
                  }
               }

               return mXROffset;
            }
            set {
               mXROffset = value;
               Pallet.Check();
            }
         }

         /// <summary>
         /// Loads placement, flags and cycle settings from a valid memo and returns true; an
         /// invalid memo changes nothing and returns false. Fields are written directly, so no
         /// Check or change events follow the copy.
         /// </summary>
         public bool CopyFrom(FoldTech.KB40Memo memo, bool bidirectional) {
            if(bidirectional) mMemo = memo;

            if(memo.Valid) {
               mHeadPos = memo.HeadPos;
               mPos = memo.Pos;
               mRefPt = memo.RefPt;
               // The Selected bit is never copied.
               mFlags = memo.Flags & ~EFlags.Selected;
               var isModular = (mFlags & (EFlags.CentralM1 | EFlags.CentralM2 | EFlags.CentralM3)) > 0;
               // A memo with Central set but no module bit gets all three modules enabled when the
               // modular head is configured.
               if(FX.Settings.Fold.KB40ModularCentralHead && mFlags.HasFlag(EFlags.Central) && !isModular) {
                  mFlags |= EFlags.CentralM1 | EFlags.CentralM2 | EFlags.CentralM3;
               }

               // Front-mode memos never keep the upper centering cups.
               if(memo.Mode == FPartCentering.ELoadMode.KB40Front) mFlags &= ~EFlags.UpperCenteringCups;
               mCycleType = memo.CycleType;
               mStackQuantity = memo.Quantity;
               mOutputXML = memo.OutputXML;
               mYShiftForZ3 = memo.YShiftForZ3;
               mLZ2CycleType = memo.LZ2CycleType;
               return true;
            }

            return false;
         }

         internal Data(KB40Pallet pallet, string file) {
            File = file;
            Pallet = pallet;
            LoadDWGFromXML(XDocument.Load(file).Root);
            HeadPos = new Point2(Dwg.Bound.XMin + 9, 100).Round(0);
            UpperVacuum = Dwg.Bound.YMax > 375;
            LowerVacuum = Dwg.Bound.YMin < -350;
         }

         private void LoadDWGFromXML(XElement root, double angle = double.NaN, double angle0 = double.NaN,
            bool flipped = false, Part owner = null) {
            Dwg = new FoldModelGeomDumper(root).Dump(true);
            StackTheta = DoubleExtensions.IsNaN(angle) ? (GetPartAngle(root)).D2R() : angle;
            IsFlipped = flipped;
            if(!double.IsNaN(angle0)) mAngle0 = angle0;
            CenteringTheta = StackTheta;
            var loadingInfo = root.Element("LoadingInfo");
            var stack = loadingInfo?.Descendants("PartStack").FirstOrDefault();
            if(stack != null) {
               StackTheta = stack.ElemValueD("Rotation").D2R();
               IsFlipped = stack.ElemValueB("IsPartToBeTurned");
               InvertTX1 = stack.ElemValueB("CenteringFromOperatorToTbc");
            }

            StitchAndRotate(owner);

            DwgUnflipped = Dwg;
            if(IsFlipped) {
               Dwg = new Drawing2();
               foreach(var e in DwgUnflipped.E2Plines)
                  Dwg.Add(e.Pline.Clone().Xform(Matrix2.Mirror(Geo.P2(0, 0), Geo.P2(100, 0))));
            }
         }

         /// <summary>
         /// Returns a stack angle in degrees (the caller converts with D2R) from the centering side
         /// named by IndiceLatoCentraggio. The index is clamped at 0, and ElementAt throws if it
         /// exceeds the side count. An override adds 180 to its own value; otherwise C1 gives 270,
         /// C2 90, L2 0 and any other name 180.
         /// </summary>
         private static double GetPartAngle(XElement root) {
            var idx = root.ElemValueN("IndiceLatoCentraggio").Clamp(0, 99999);
            var lato = root.Element("Lati").Elements("Lato").ElementAt(idx);
            if(lato.ElemValueB("OverrideRotazione"))
               return lato.ElemValueD("Rotazione") + 180;

            var ang = lato.ElemValue("NomeLato") switch {
               "C1" => 270,
               "C2" => 90,
               "L2" => 0,
               _ => 180
            };

            return ang;
         }

         #endregion

         #region Methods

         /// <summary>
         /// Converts a pallet point to part coordinates by subtracting Pos before testing.
         /// </summary>
         internal bool WContains(Point2 ptWorld) {
            return Outer.QContains(ptWorld.Move(-Pos.X, -Pos.Y));
         }

         /// <summary>
         /// Lower centering cup position in unflipped coordinates. A bound of X 0..1000 and YMin 0,
         /// with offset 0 and shift 100, gives (500, 265).
         /// </summary>
         public Point2 CenterSuctionPos {
            get {
               var x = DwgUnflipped.Bound.Midpoint.X + XROffset;
               var y = DwgUnflipped.Bound.YMin - YShiftForZ3;
               y += 365;
               return new Point2(x, y);
            }
         }

         /// <summary>
         /// Same as CenterSuctionPos but 1076 above the bottom; the example gives (500, 976).
         /// </summary>
         public Point2 UpperCenterSuctionPos {
            get {
               var x = DwgUnflipped.Bound.Midpoint.X + XROffset;
               var y = DwgUnflipped.Bound.YMin - YShiftForZ3;
               y += 1076;
               return new Point2(x, y);
            }
         }

         /// <summary>
         /// Checks if the point is inside closed pli
         /// </summary>
         /// <param name="unflipped">If true, check against the unflipped dwg</param>
         internal bool LContains(bool unflipped, Point2 ptLocal, bool checkHoles = false) {
            //To avoid working w/ flipped drawings...
            if(unflipped) {
               // Tests the unflipped outline; Check calls this branch with checkHoles false.
               if(!OuterUnflipped.QContains(ptLocal)) return false;
               return !checkHoles || HolesUnflipped.Any(a => a.QContains(ptLocal));
            }

            // The point must be inside the outline and, when checkHoles is set, outside every
            // hole.
            if(!Outer.QContains(ptLocal)) return false;
            return !checkHoles || !Holes.Any(a => a.QContains(ptLocal));
         }

         /// <summary>
         /// Writes one PartStack element under parent through the Push/Add/Pop stack, with points
         /// in machine axes through AddP. Gauge data is written only when gauge points exist, and
         /// the module flags only when the modular head is configured.
         /// </summary>
         internal void Save(XElement parent, FoldMachine fmc) {
            mStack.Push(parent);
            Push("PartStack");
            Add("Id", Id);
            Add("ModelName", Path.GetFileName(File));
            Add("ModelPath", Path.GetDirectoryName(File) + "\\");
            Add("PositioningMode", "FlatBaseCenter");
            Add("CenteringMode", CenteringMode);
            if(mBGPos != null) {
               Push(CenteringMode == ECenterMode.BackCentering ? "BackCenteringData" : "FrontCenteringData");
               // Rotations are saved relative to mAngle0, normalized and in degrees.
               Add("CenteringRotation", DoubleExtensions.ToS(Geo.NormalizeAngle(CenteringTheta - mAngle0).R2D()));
               if(CenteringMode == ECenterMode.BackCentering) {
                  // Written only when a machine is given and its settings enable the TBC pusher.
                  if(fmc is {Settings: {TBCPusher: true}}) Add("ActivatePusher", mUsePusher);
                  Add("DeltaSheetReferenceSurface", 2);
                  Add("KeepRAxisInHighPosition", true);
                  Add("BlockSheetWithYAxis", true);
                  Add("DeltaX2Pusher", 0);
               }

               Add("DeltaPreCenteringZAxis", 4);
               Add("DeltaCenteringZAxis", 0.1);
               Push("GeometricalData");
               AddP("LeftBackGauge{0}Position", mBGPos[0]);
               AddP("RightBackGauge{0}Position", mBGPos[1]);
               var names = new[] { "FrontUntrimmed", "FrontTrimmed", "Diagonal" };
               // The index is clamped to 0..1 for front centering and 0..2 for back, so "Diagonal"
               // can only appear with back centering.
               Add("CenteringType", names[mScant.Clamp(0, CenteringMode == ECenterMode.BackCentering ? 2 : 1)]);
               Pop();
               Pop();
            }

            // Offset elements are omitted when the offset is zero.
            if(!mOffset.EQ(Point2.Zero))
               AddP("Offset{0}", mOffset);
            AddP("FlatBaseCenter{0}Coordinate", mPos);
            AddP("ReferencePoint{0}Coordinate", mRefPt);
            Add("Rotation", DoubleExtensions.ToS(Geo.NormalizeAngle(StackTheta - mAngle0).R2D()));
            if(IsFlipped) {
               Add("IsPartToBeTurned", IsFlipped);
               Add("CenteringFromOperatorToTbc", InvertTX1);
            }

            Add("StackQuantity", StackQuantity);
            Add("Lx1SCenteringOffset", mYShiftForZ3);
            Push("HeadPosition");
            AddP("{0}AxisPosition", mHeadPos);
            Add("EnableUpperVacuumModule", UpperVacuum);
            Add("EnableLowerVacuumModule", LowerVacuum);
            Add("EnableCentralVacuumModule", CentralVacuum);
           
            if(FX.Settings.Fold.KB40ModularCentralHead) {
               Add("CentralVacuumModule1", CentralVacuumM1);
               Add("CentralVacuumModule2", CentralVacuumM2);
               Add("CentralVacuumModule3", CentralVacuumM3);
            }
            Add("EnableRAxisMovement", RAxis);
            Add("EnableDoubleSheetDetection", DoubleSheet);
            Add("EnableStripper", Stripper);
            if(!AirBlow) Add("DisablePeelingAirBlow", true);
            Pop();
            Add("LoadingHeadCycleType", CycleType);
            Add("DeltaForPartLift", LiftDelta);
            Add("EnablePartTranslation", EnablePartMove);
            Add("ThicknessTolerance", 0.5);
            Add("OverrideThicknessTolerance", false);
            Add("EnableCenteringSuctionCups", CenteringCups);
            Add("EnableUpperCentralSuctionCups", UpperCenteringCups);
            if(CenteringCupsAirBlow) Add("EnableCenteringAirBlow", CenteringCupsAirBlow);
            if(LX1LZ2CycleType != 0) Add("CenteringSequence", LX1LZ2CycleType);
            Add("X3CenteringDisengagementDelta", 0);
            Pop();
            Pop();
         }

         #region Input Data
         /// <summary>
         /// Rebuilds the message only when the flags changed: one error line per set bit in bit
         /// order, or a single OK line. SheetMissed|ArmCrash gives two lines, sheet first.
         /// </summary>
         internal void StateChanged() {
            if(State == OldState) return;
            IsColliding = State != 0;
            var s = "";
            // i doubles from 1 up to Last (0x20000), visiting every flag bit below it.
            for(var i = 0b1; i < (int) EState.Last; i *= 0b10)
               if(((int) State & i) != 0) s += "{icon:err} " + EnumExtensions.XL((EState) i) + "\n";
            if(s == "") s = "{icon:ok} OK";
            this.Error = s.TrimEnd();
            OldState = State;
         }

         #endregion
         #region Output Data
         /// <summary>
         /// Unchanged values return early, which avoids a needless Check.
         /// </summary>
         public double YShiftForZ3 {
            get { return mYShiftForZ3; }
            set {
               if(mYShiftForZ3.EQ(value)) return;
               var yt = value;
               var xt = double.NaN;
               mYShiftForZ3 = yt;
               // XAdjust depends on the shift, so its cache is reset to NaN here.
               mXAdjust = xt;
               Pallet.Check();
               PFire(EProp.Z3Position);
            }
         }

         public EPage Page {
            get { return mPage; }
            set {
               mPage = value;
               PFire(EProp.Invalidate);
            }
         }

         public bool ShowUnflipped {
            // Only the Centering page shows the unflipped drawing.
            get { return mPage == EPage.Centering; }
         }

         internal Bound2 Bound {
            // Part bound in pallet coordinates.
            get { return Dwg.Bound.Translated(Pos.X, Pos.Y); }
         }

         internal Point2 StnRefPoint {
            get {
               if(mStnRef.IsNil)
                  mStnRef = Pallet.StnCorners.MinBy(p => p.DistTo(Pos + (Vector2) mRefPt));
               return mStnRef;
            }
            set {
               if(!BA.Set(ref mStnRef, value))
                  return;
               Pallet.Redraw();
               PFire(EProp.SuctionState);
            }
         }

         /// <summary>
         /// Both outlines are computed on first use and cached.
         /// </summary>
         internal Pline Outer => mOuter ?? (mOuter = GetOuter(Dwg));
         internal Pline OuterUnflipped => mOuterUnflipped ?? (mOuterUnflipped = GetOuter(DwgUnflipped));

         /// <summary>
         /// Marks inner and outer loops (quick pass first, slow pass as fallback) and collects the
         /// outer ones. With none, the drawing bound rectangle is used; with one, it is returned.
         /// Several are unioned after a 0.1 offset so touching pieces merge; if the union yields
         /// more than one loop, the largest-area piece is used.
         /// </summary>
         private static Pline GetOuter(Drawing2 dwg) {
            if(!dwg.DoQuickMarkInOut(false))
               dwg.DoSlowMarkInOut();

            var ptLocals = dwg.ClosedPlines.Where(a => a.Pline.IsOuter).Select(a => a.Pline.DiscretizeP(1)
               .Cleanup()).ToArray();
            if(ptLocals.Length == 0) ptLocals = new[] { Pline.MakeRectangle(dwg.Bound) };
            
            if(ptLocals.Length == 1) return ptLocals[0];

            var res = Boolean.Union(ptLocals.Select(a => a.DiscretizeP(0.1).QuickOffset(0.1)).ToList());
            return res.Count == 1 ? res[0] : ptLocals.MaxBy(a => a.Bound.Area);
         }


         public int CycleType {
            get { return mCycleType; }
            set {
               mCycleType = value;
               // Update(0) only syncs the memo; no Check or event.
               Update(0); //no invalidate
            }
         }

         public Point2 HeadPos {
            get { return mHeadPos; }
            set {
               mHeadPos = value;
               Update(EProp.HeadPos);
            }
         }

         public Mesh2 Mesh {
            get {
               // Built on first use from all plines of the drawing and cached.
               return mMesh ?? (mMesh = new Mesh2(Dwg.E2Plines.Select(a => a.Pline).ToArray(), true));
            }
         }

         public Mesh2 MeshUnflipped {
            get {
               return mMeshUnflipped ?? (mMeshUnflipped = new Mesh2(DwgUnflipped.E2Plines.Select(a => a.Pline).ToArray(), true));
            }
         }

         public Point2 Pos {
            get { return mPos; }
            set {
               mPos = value;
               Update(EProp.Pos);
            }
         }

         /// <summary>
         /// Always syncs the memo first. A nonzero prop then re-runs Check before firing, so
         /// listeners see fresh State.
         /// </summary>
         private void Update(EProp prop) {
            mMemo?.CopyFrom(mCentering, this);
            if(prop != 0) {
               Pallet?.Check();
               PFire(prop);
            }
         }

         public Point2 RefPt {
            get { return mRefPt; }
            set {
               // Equal values return early without syncing the memo or re-checking.
               if(mRefPt.EQ(value)) return;
               mRefPt = value;
               Update(EProp.SuctionState);
            }
         }

         public string Error {
            get { return mError; }
            set {
               // Fires only when the text actually changes.
               if(mError == value) return;
               mError = value;
               PFire(EProp.STATE);
            }
         }

         public int OutputXML {
            get { return mOutputXML; }
            set {
               mOutputXML = value;
               Update(0);
            }
         }

         public int StackQuantity {
            get { return mStackQuantity; }
            set {
               mStackQuantity = value;
               Update(0);
            }
         }

         public BitVector SuctionBits {
            get { return mSuctionBits; }
            set {
               // Fires only when the bits differ; Check assigns these on every run.
               if(mSuctionBits.EQ(value)) return;
               mSuctionBits = value;
               PFire(EProp.SuctionState);
            }
         }

         public BitVector CenterSuctionBits {
            get {
               return mCenterSuctionBits;
            }
            set {
               if(mCenterSuctionBits.EQ(value)) return;
               mCenterSuctionBits = value;
               PFire(EProp.CenterSuctionState);
            }
         }

         public BitVector UpperCenterSuctionBits {
            get {
               return mUpperCenterSuctionBits;
            }
            set {
               if(mUpperCenterSuctionBits.EQ(value)) return;
               mUpperCenterSuctionBits = value;
               PFire(EProp.UCenterSuctionState);
            }
         }

         public int LX1LZ2CycleType {
            get { return mLZ2CycleType; }
            set {
               mLZ2CycleType = value;
               Update(0);
            }
         }

         #endregion

         #endregion

         #region INotifyPropChanged Members

         /// <summary>
         /// The Caller attributes record where each watcher was registered.
         /// </summary>
         public void PWatch(PropChangedHandler handler,
             [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) {
            BA.PWatch(ref mPCHandler, handler, file, line);
         }

         public void PUnwatch(PropChangedHandler handler) {
            BA.PUnwatch(ref mPCHandler, handler);
         }

         public void PFire(EProp prop) {
            mPCHandler.Fire(this, prop);
         }

         #endregion

         #region BitProps          
         public bool IsSelected {
            get { return Get(EFlags.Selected); }
            set { Set(EFlags.Selected, value); }
         }

         public bool IsColliding {
            get { return Get(EFlags.Colliding); }
            set { Set(EFlags.Colliding, value); }
         }

         public bool IsFlipped {
            get { return Get(EFlags.Flipped); }
            set { Set(EFlags.Flipped, value); }
         }

         public bool InvertTX1 {
            get { return Get(EFlags.InvertTX1); }
            set { Set(EFlags.InvertTX1, value); }
         }

         public bool UpperVacuum {
            get { return Get(EFlags.Upper); }
            set { Set(EFlags.Upper, value); }
         }

         public bool CentralVacuum {
            get { return Get(EFlags.Central); }
            set { Set(EFlags.Central, value); }
         }
         
         public bool CentralVacuumM1 {
            get { return Get(EFlags.CentralM1); }
            set { Set(EFlags.CentralM1, value); }
         }
         public bool CentralVacuumM2 {
            get { return Get(EFlags.CentralM2); }
            set { Set(EFlags.CentralM2, value); }
         }

         public bool CentralVacuumM3 {
            get { return Get(EFlags.CentralM3); }
            set { Set(EFlags.CentralM3, value); }
         }

         public bool LowerVacuum {
            get { return Get(EFlags.Lower); }
            set { Set(EFlags.Lower, value); }
         }

         public bool DoubleSheet {
            get { return Get(EFlags.DoubleSheet); }
            set { Set(EFlags.DoubleSheet, value); }
         }

         public bool Stripper {
            get { return Get(EFlags.Stripper); }
            set { Set(EFlags.Stripper, value); }
         }

         public bool AirBlow {
            get { return Get(EFlags.AirBlow); }
            set { Set(EFlags.AirBlow, value); }
         }

         public bool RAxis {
            get { return Get(EFlags.RAxis); }
            set { Set(EFlags.RAxis, value); }
         }

         public bool CenteringCups {
            get { return Get(EFlags.CenteringCups); }
            set { Set(EFlags.CenteringCups, value); }
         }

         public bool UpperCenteringCups {
            get { return Get(EFlags.UpperCenteringCups); }
            set { Set(EFlags.UpperCenteringCups, value); }
         }

         public bool CenteringCupsAirBlow {
            get { return Get(EFlags.CenteringCupsAirBlow); }
            set { Set(EFlags.CenteringCupsAirBlow, value); }
         }

         /// <summary>
         /// Raw flag word; CopyFrom and the memo exchange flags through it.
         /// </summary>
         public KB40Pallet.Data.EFlags Flags => mFlags;

         private bool Get(EFlags flags) {
            // True when any bit of the mask is set.
            return (mFlags & flags) > 0;
         }

         /// <summary>
         /// No-op when unchanged. Otherwise the memo is synced, and vacuum, stripper, air-blow and
         /// cup flags re-run Check before firing. Colliding, Flipped, InvertTX1, RAxis and
         /// CenteringCupsAirBlow only sync the memo. Colliding is set from StateChanged inside
         /// Check, so leaving it out of the switch keeps Check from re-entering itself.
         /// </summary>
         private void Set(EFlags flags, bool value) {
            if(Get(flags) == value) return;
            if(value)
               mFlags |= flags;
            else
               mFlags &= ~flags;
            mMemo?.CopyFrom(mCentering, this);
            switch(flags) {
               case EFlags.Selected:
                  PFire(EProp.Selected);
                  break;
               case EFlags.Upper:
               case EFlags.Central:
               case EFlags.Lower:
               case EFlags.DoubleSheet:
               case EFlags.Stripper:
               case EFlags.AirBlow:
               case EFlags.CentralM1:
               case EFlags.CentralM2:
               case EFlags.CentralM3:
                  Pallet.Check();
                  PFire(EProp.SuctionState);
                  break;
               case EFlags.CenteringCups:
                  Pallet.Check();
                  PFire(EProp.CenterSuctionState);
                  break;
               case EFlags.UpperCenteringCups:
                  Pallet.Check();
                  PFire(EProp.UCenterSuctionState);
                  break;
            }
         }

         #endregion
         #region Data Members

         /// <summary>
         /// Evaluating Outer first makes GetOuter run its in/out marking on Dwg before IsOuter is
         /// read.
         /// </summary>
         private IEnumerable<Pline> Holes => (Outer, Dwg
            .ClosedPlines.Select(a => a.Pline).Where(a => !a.IsOuter)).Item2;
         /// <summary>
         /// Same ordering trick as Holes, for the unflipped drawing.
         /// </summary>
         private IEnumerable<Pline> HolesUnflipped => (OuterUnflipped, DwgUnflipped.ClosedPlines
            .Select(a => a.Pline).Where(a => !a.IsOuter)).Item2;
         #endregion

         #region Methods
         /// <summary>
         /// Joins plines that share a straight edge walked in opposite directions and rotates the
         /// result by StackTheta - mAngle0. The join tolerance is 0.75 of the narrowest bendline
         /// flat width, clamped to 0.01..0.1: a width of 0.1 gives 0.075 and a width of 1 gives
         /// 0.1. Without an owner drawing it is 0.1.
         /// </summary>
         private void StitchAndRotate(Part owner) {
            var offsToSeg = 0.1;
            if(owner?.Dwg != null) offsToSeg = (owner.Dwg.Bendlines.Select(a => a.FlatWidth).Min() * 0.75)
               .Clamp(0.01, 0.1);
            var plines = Dwg.E2Plines.Select(a => a.Pline).ToList();
            for(var i = 0; i < plines.Count; i++)
            {
               for(var j = 0; j < plines.Count; j++)
               {
                  var A = plines[i];
                  var B = plines[j];
                  if (i == j || A is null || B is null) continue;
                  // Bounds are compared with the tolerance added, so only nearby plines are
                  // searched for a shared edge.
                  if(A.Bound.InflatedL(offsToSeg).Intersects(B.Bound)) {
                     var merged = false;
                     for(var k = 0; k < A.Count && !merged; k++) {
                        var s1 = A[k];
                        if(s1.IsCurved) continue;
                        for(var l = 0; l < B.Count; l++) {
                           var s2 = B[l];
                           if(s2.IsCurved) continue;
                           if(s1.A.EQ(s2.B, offsToSeg) && s1.B.EQ(s2.A, offsToSeg)) {
                              // Opens each pline at its shared edge and joins the remainders into
                              // one closed loop. It replaces A, and B is nulled. A is re-read for
                              // every j, so the merged loop can absorb further plines.
                              var pRel = A.Slice(k + 1, k, true, true, false);
                              pRel.Append(B.Slice(l + 1, l, true, true, false), 1e-6);
                              pRel.Close();

                              plines[i] = pRel;
                              plines[j] = null;
                              merged = true;
                              break;
                           }
                        }
                     }
                  }
               }
            }

            var pRes = new List<Pline>();
            foreach(var p in plines) {
               if(p is null) continue;
               // Self-intersecting merges are split into simple loops.
               if(p.IsSelfIntersecting)
                  pRes.AddRange(p.CleanupLoops());
               else
                  pRes.Add(p);    
            }

            Dwg.Entities.Clear();
            var rot = Matrix2.Rotation(StackTheta - mAngle0);
            pRes.ForEach(a => Dwg.Add(a.Clone().Xform(rot)));
         }

         private void Add(string key, object value) {
            var x = new XElement(key, value);
            mStack.Peek().Add(x);
         }

         private void AddP(string key, Point2 value) {
            // Point2.Y is written under the X-axis name and Point2.X under the Z-axis name. For
            // example, FlatBaseCenter{0}Coordinate gives FlatBaseCenterXCoordinate = Pos.Y and
            // FlatBaseCenterZCoordinate = Pos.X, which is what the XML constructor reads back.
            Add(string.Format(key, 'X'), value.Y.ToS(3));
            Add(string.Format(key, 'Z'), value.X.ToS(3));
         }

         private void Push(string elemName) {
            var x = new XElement(elemName);
            mStack.Peek().Add(x);
            mStack.Push(x);
         }

         private void Pop() {
            mStack.Pop();
         }
         #endregion

         /// <summary>
         /// Stored in mFlags and exchanged with the memo. The Set switch decides which bits re-run
         /// Check.
         /// </summary>
         [Flags]
         public enum EFlags {
            Upper = 1,
            Central = 2,
            Lower = 4,
            Selected = 8,
            DoubleSheet = 16,
            Stripper = 32,
            RAxis = 64,
            CenteringCups = 128,
            Colliding = 256,
            UpperCenteringCups = 512,
            InvertTX1 = 1024,
            Flipped = 2048,
            AirBlow = 4096,
            CenteringCupsAirBlow = 8192,
            CentralM1 = 16384,
            CentralM2 = 32768,
            CentralM3 = 65536,
            NoUpperCentering = 131072,
            GeoUnvalidated = 262144,
            NoUpper = 524288,
         }

         /// <summary>
         /// The page selected in the part editor; Centering switches ShowUnflipped on.
         /// </summary>
         public enum EPage {
            Part,
            Head,
            Centering
         }
      }
   }
}
