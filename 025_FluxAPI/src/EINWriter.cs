/*
 * Fills a report template with a bent part's details and tool, bend, gripper and pallet tables.
 * The template is read once and cached for all later calls. GenerateEIN wraps the part, and the
 * constructor picks out the part's bend tech, setup, cell and machine. Generate then passes an
 * ordered list of values to string.Format, so the list order must match the template's numbered
 * placeholders. Each table helper builds text rows and joins them with CRLF.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flux;

namespace Flux.API;

public partial class EINWriter
{
   /// <summary>
   /// Shared by every writer once the first Generate call has loaded it.
   /// </summary>
   private static string sTemplate;

   private BendMachine mMC;

   private Flux.BCellTech mCell;

   private PartInfo mInfo;

   private BendTech mTech;

   private BendSetup mSetup;

   private Part mPart;

   public static string GenerateEIN(Flux.Part part) => new EINWriter(new(part)).Generate();

   private EINWriter(Part part) {
      mInfo = (mPart = part).Info;
      mSetup = (mTech = mPart.BendTech).Setup;
      mCell = mTech.Q.Cell;
      mMC = mTech.Machine;
   }

   private string Generate() {
      if (sTemplate is null) {
         // Loaded only when no template is cached yet.
         using var s = BA.OpenRead("wad:cell/template.ein");
         sTemplate = s.ReadAllText();
      }
      var size2 = mInfo.FlatSize;
      var size3 = mInfo.ModelSize;
      // Position in this list is the placeholder index: {0} is CodeFileNameRoot, {9} is Thickness
      // and {24} is the deposit pallet table.
      List<object> objs = new () {
         mInfo.CodeFileNameRoot,
         mInfo.SrcFilename,
         mInfo.CodeTimestamp.ToString("dd.MM.yyyy HH:mm:ss"),
         mInfo.Comments,
         mInfo.PartID,
         mInfo.JobNumber,
         mInfo.Customer,
         mInfo.Author,
         mInfo.NCMaterial,
         mInfo.Thickness,
         size2.X,
         size2.Y,
         size3.X,
         size3.Y,
         size3.Z,
         mInfo.Weight,
         BNCWriter.CleanMCName(mMC.NCName),
         GetStations(true),
         GetStations(false),
         GetBends(),
         GetGripper(),
         GetRegripStn(true),
         GetRegripStn(false),
         GetPallet(true),
         GetPallet(false)
      };
      // string.Format throws FormatException if the template uses an index above 24, and any
      // literal braces in the template must be doubled.
      return string.Format(sTemplate, objs.ToArray());
   }

   /// <summary>
   /// Writes three rows per bend: the 1-based number, kind, angle, first and last punch station and
   /// first backgauge point, then the negated deduction and second backgauge point, then a
   /// separator.
   /// </summary>
   private string GetBends() {
      List<string> text = new();
      for (var i = 0; i < mTech.Ops.Length; i++) {
         BendOp op = mTech.Ops[i];
         int[] punchMounts = op.PunchMounts;
         var c1 = mSetup.GetStationNumber(punchMounts[0]);
         var c2 = mSetup.GetStationNumber(punchMounts.Final());
         Point3 bGData = op.BGData[0].Position;
         Point3 bGData2 = op.BGData[1].Position;
         // Z is shown relative to the die height, so a Z of 120.00 with DieHeight 100 prints
         // 20.00.
         text.Add($"| {i + 1,2} | {op.Kind.XL(),-28} | {op.IntAngle,6:F1} | {c1 + 1,2} - {c2 + 1,2} | {bGData.X,7:F2} {bGData.Y,6:F2} {bGData.Z - op.DieHeight,6:F2} |");
         text.Add($"|    | ({-op.Deduction,7:F3} )                   |        |         | {bGData2.X,7:F2} {bGData2.Y,6:F2} {bGData2.Z - op.DieHeight,6:F2} |");
         text.Add("|----|------------------------------|--------|---------|-----------------------|");
      }
      return Join(text);
   }

   private string GetStations(bool upper) {
      List<string> items = new();
      // Upper and lower stations are numbered separately, by their order in this filtered list.
      List<BMStation> source = (from a in mSetup.Stations where a.IsUpper == upper
         select a).ToList();
      BendOp[] ops = mTech.Ops;
      foreach (BMStation s in source) {
         List<BendMount> mounts = (from a in s.Mounts select mSetup.Mounts[a]).ToList();
         // 1-based sequence numbers of the bends that use any mount on this station.
         List<int> bendNumbers = (from a in ops where a.Mounts.Intersects(mounts)
            select a.SeqNo + 1).ToList();
         List<string> bendCells = new();
         // Packs the numbers two per cell, with a comma after every number but the last, so bends
         // 1, 3 and 4 give the cells "1,3," and "4".
         for (var i = 0; i < bendNumbers.Count; i++) {
            if (i % 2 == 0) {
               bendCells.Add("");
            }
            var last = bendCells.Count - 1;
            bendCells[last] += bendNumbers[i];
            if (i < bendNumbers.Count - 1) {
               bendCells[last] += ",";
            }
         }
         var stationNo = source.IndexOf(s) + 1;
         foreach (BendMount item in mounts) {
            for (var i = 0; i < item.Pieces.Count; i++) {
               var text = "|";
               BMPiece piece = item.Pieces[i];
               var toolName = item.ToolName.Trim(24);
               // Only a mount's first piece row shows the station, tool, position and flip flag.
               if (i == 0) {
                  text += $"{stationNo,2} | {toolName,-24} | {item.LPosition.RoundN(),4} | {(item.IsFlipped ? "Yes" : "No ")}  |";
               }
               else {
                  text += "   |                          |      |      |";
               }
               text += $" {piece.Length.RoundN(),5} | {piece.Kind.XL(),-13} | {piece.OrderNo,7} | ";
               // Each mount's piece rows start again from the first cell. Cells beyond the piece
               // count are not printed, and extra rows stay blank.
               var bendCell = i >= bendCells.Count ? "" : bendCells[i];
               text += $"{bendCell,-7} |";
               items.Add(text);
            }
            items.Add("|   |                          |      |      | ----- |               |         |         |");
            items.Add($"|   |                          |      |      | {item.Length.RoundN(),5} | Total         |         |         |");
            items.Add("|---|--------------------------|------|------|-------|---------------|---------|---------|");
         }
      }
      return Join(items);
   }

   private string GetGripper() {
      List<string> list = new ();
      var name = mCell.Gripper.Name.Trim(21);
      // The gripper covers every bend, so 5 bends give "0-6".
      string text = $"0-{mTech.Ops.Length + 1}";
      if (mCell.Gripper is Flux.BCupGrip item) {
         BGripConfig gripConfig = mCell.Pickup.GripConfig;
         if (!gripConfig.Name.IsBlank())
            name = gripConfig.Name.Trim(21);
         BCupGripConfig cupGrip = gripConfig as BCupGripConfig;
         for (var i = 0; i < item.NCups; i++) {
            var active = 1;
            // The cup index is clamped to the last listed type. A cup pickup config replaces this
            // type, and any state other than 1 marks the cup inactive.
            var cupType = item.CupType[Math.Min(i, item.CupType.Length - 1)];
            if (cupGrip is not null) {
               cupType = cupGrip.CupType[i];
               if (cupGrip.CupState[i] != 1)
                  active = 0;
            }
            string pattern = "| {0,-21} | {1,-7} | {2,-11} |   {3} | {4,7:F2} {5,7:F2} {6,7:F2}   0.00 |";
            var cupPos = item.CupPos[i];
            list.Add(string.Format(pattern, i == 0 ? name : (object)"", (i == 0) ? text : (object)"", cupType, active, cupPos.X, cupPos.Y, item.DZCup));
        }
      } else {
         string pattern2 = "| {0,-21} | {1,-7} |             |     |                                |";
         list.Add(string.Format(pattern2, name, text));
      }
      return Join(list);
   }

   private string GetPallet(bool pickup) {
      List<string> list = new ();
      // The pickup pallet reports 1 part. The deposit side uses the first deposit's shelf and the
      // plan's total part count.
      var shelf = pickup ? mCell.Pickup.Shelf : mCell.Deposits[0].Shelf;
      Flux.Point3 corner = shelf.Corner;
      var value = pickup ? 1 : mCell.DPlan.CTotalParts;
      list.Add(string.Format("| 1 | {0,-25} | {1}    |{2,9:F2} {3,9:F2} |    1   |  {4,3}  |", shelf.Item.Name.Trim(25), shelf.IsTurned90 ? "Yes" : "No ", corner.X, corner.Y, value));
      list.Add("|   |                           |        |                    |        | ----- |");
      list.Add(string.Format("|   |                           |        |                Total number |  {0,3}  |", value));
      return Join(list);
   }

   private string Join(List<string> text) => string.Join("\r\n", text);
}
