/*
 * Parses a text export made of BEGIN_/ENDE_ tables and an optional START_PROGRAM_ROBOTER block
 * into Table objects and an annotated robot program listing. The constructor does all the parsing
 * in one pass over mText, after joining continuation lines. The program pass reads the tables
 * STUETZPUNKTSTAMM and KOORDINATENSTAMM, so both must already be loaded when the program block is
 * reached. Dump then writes each table transposed, one output line per column, and afterwards the
 * program. Xlate loads the translation file on first use, and Enum depends on the data that load
 * fills in.
 */
using System.Text.RegularExpressions;

namespace Flux;

public class BNCReader {
   public enum ETable {
      Configuration = 0,  // KONFIGURATIONSDATEN
      Coordinates = 1,  // KOORDINATENSTAMM
      }
   /// <summary>
   /// Maps the enum to the German table names used in the file.
   /// </summary>
   static Dictionary<ETable, string> sNames = new Dictionary<ETable, string> {
      [ETable.Configuration] = "KONFIGURATIONSDATEN",
      [ETable.Coordinates] = "KOORDINATENSTAMM",
      };
   public class Table {
      public override String ToString() => $"{German},{Cols.Count}x{Rows.Count}";
      public string German;
      public List<Column> Cols = new();
      public List<List<String>> Rows = new();
      /// <summary>
      /// Looks up a cell by column Id, not by position. FindIndex gives the list position of the
      /// column with that Id, and that position indexes the row's value list.
      /// </summary>
      public string this[int row, int id] {
         get {
            var col = Cols.FindIndex(a => a.Id == id);
            return Rows[row][col];
            }
         }
      }
   public class Column {
      public override string ToString() => $"{Id},{English}";
      public int Id;
      public string English;
      public string German;
      }
////////////////////////////////////////
////////////////////////////////////////
   string[] mRobotProgram;
   List<Table> mTables = new();
   public BNCReader(string bncFile)
      : this(BA.ReadAllLines(bncFile)) { }
   public BNCReader(string[] txt) {
      // Process continuation lines
      var clean = txt.Select(a => a.Trim()).ToArray();
      var lines = new List<String>();
      foreach (var line in clean) {
         // A line starting with "*" continues the previous line. For example, "ABC" followed by "*
         // DEF" becomes "ABCDEF".
         if (line.StartsWith("*")) {
            lines[^1] = lines[^1] + line[1..].Trim();
            }
         else lines.Add(line);
         }
      mText = lines.ToArray();
      var rows = 0;
      // Load into tables
      for (int i = 0; i < mText.Length; i++) {
         var line = mText[i];
         if (line.StartsWith("BEGIN_")) {
            var table = new Table { German = line[6..] };
            while (true) {
               // Header lines are read until the ZA,DA line, whose third field gives the expected
               // row count used in the check after the data loop.
               line = mText[++i];
               if (line.StartsWith("ZA,DA")) {
                  rows = line.SplitCSV(',')[2].ToInt();
                  break;
                  }
               if (line.StartsWith("MM,AT,")) {
                  var toks = line.Split(',');
                  // Field 7 of an MM,AT line holds the quoted German column name and field 3 holds
                  // the column Id.
                  var de = toks[7].Trim().Unquote();
                  var en = Xlate(de);
                  table.Cols.Add(new Column { Id = toks[3].ToInt(), English = en, German = de });
                  }
               }
            while (true) {
               line = mText[++i];
               if (line.StartsWith("ENDE_"))
                  break;
               if (line.StartsWith("DA,")) {
                  // The leading "DA" token is skipped, so the value at index k lines up with
                  // Cols[k]. For example, DA,1,"x" gives ["1","x"].
                  table.Rows.Add(line.SplitCSV(',').Select(a => a.Trim().Unquote()).Skip(1).ToList());
                  }
               if (line.StartsWith("GE,PA")) {    // double-length line
                  // Everything after the third field of a GE,PA line is rejoined with commas and
                  // appended as one extra cell to the most recent row.
                  var overflow = line.Split(',').Skip(3).Select(a => a.Trim().Unquote()).ToArray();
                  table.Rows.Final().Add(string.Join(",", overflow));
                  }
               }
            if (table.Rows.Count != rows)
               throw new Exception("Row count wrong: " + table.German);
            mTables.Add(table);
            }
         if (line.StartsWith("START_PROGRAM_ROBOTER")) {
            var bits = 0;
            var prog = new List<String>();
            // Matches a point reference such as "(P012)" or "(P012," in a program line.
            var rxPoint = new Regex(@"\(P\d\d\d[\),]", RegexOptions.Compiled);
            var geom = GetTable("STUETZPUNKTSTAMM");
            var coords = GetTable("KOORDINATENSTAMM");
            double[] val = null;
            while (true) {
               line = mText[++i];
               if (line.StartsWith("STOP_PROGRAM_ROBOTER"))
                  break;
               line = line.Replace("**   ", "").Replace("**** ", "").Replace("****", "").Replace("**", "").Replace("\t", " ").Replace("//  ", "// ");
               if (line == "//") continue;
               // Tracks two bits from the MOVE_TOOL codes. 001 sets bit 0 and 002 clears it, while
               // 004 sets bit 1 and 003 clears it. The bits later decide which gripper counts as
               // the default.
               if (line.StartsWith("MOVE_TOOL")) {
                  if (line.Contains("001"))
                     bits |= 1;
                  if (line.Contains("002"))
                     bits &= ~1;
                  if (line.Contains("004"))
                     bits |= 1 << 1;
                  if (line.Contains("003"))
                     bits &= ~(1 << 1);
                  }
               // Text after "|" is treated as a remark. It is cut from the line and only re-added
               // to lines that carry a point reference.
               var ibar = line.IndexOf('|');
               string remark = "";
               if (ibar != -1) {
                  remark = line[(ibar + 1)..].Trim();
                  line = line[..ibar].TrimEnd();
                  }
               var m = rxPoint.Match(line);
               if (m.Success) {
                  // Pads the statement to 40 characters so the appended annotations after " | "
                  // line up in a column.
                  while (line.Length < 40)
                     line += " ";
                  line += " | ";
                  if (!BA.Testing && !remark.IsBlank()) {
                     line += " " + remark;
                     }
                  // Turns the three digits after "(P" into a zero-based row index. For example,
                  // "(P012)" gives 12 - 1 = 11.
                  var p = m.Value.Substring(2, 3).ToInt() - 1;
                  var g = geom[p, 330].ToInt();
                  // Column 330 of the point row gives 2 for " G0", stays silent for 1, and adds "
                  // G??" for anything else.
                  if (g == 2)
                     line += " G0";
                  else if (g != 1)
                     line += " G??";
                  // Column 20 is a one-based row number into the coordinates table. That row's
                  // column 50 gives the name and column 40 gives the instance, which is shown as
                  // "/n" unless it is "1".
                  var c = geom[p, 20].ToInt() - 1;
                  var s = coords[c, 50];
                  if (s == "BendTool") s = "Stn";
                  if (s == "TransmittedLight") s = "Backlight";
                  if (s == "RegrippingStation") s = "Regrip";
                  var n = coords[c, 40];
                  if (n != "1")
                     s += "/" + n;
                  if (s != "Stn")
                     line += " " + s;
                  var sp = geom[p, 310].ToInt();
                  // Values in columns 310 and 300 are printed only when they differ from 5 and 25.
                  if (sp != 5)
                     line += $" S{sp}";
                  var rp = geom[p, 300].ToInt();
                  if (rp != 25)
                     line += $" R{rp}";
                  c = geom[p, 340].ToInt() - 1;
                  s = coords[c, 50];
                  // Column 340 names the gripper row. The name is suppressed when it equals the
                  // gripper implied by the tool bits, so with bits = 0 "Grip/1" is not printed.
                  if (s == "Gripper" || s == "Grip003") s = "Grip";
                  if (s != "Camera")
                     s += "/" + coords[c, 40];
                  if (s != $"Grip/{bits + 1}" && s != "Camera/1")
                     line += " " + s;
                  var ss = geom[p, 390].ToInt();
                  // Adds " off" when bit 1 of column 390 is clear.
                  if ((ss & 2) == 0) {
                     line += " off";
                     }
                  var rg0 = geom[p, 420].ToDouble().Round(0);
                  var rg1 = geom[p, 430].ToDouble().Round(0);
                  // The first point only seeds val, so RG:a,b is printed only when the rounded
                  // pair changes from the previous point.
                  if (val == null)
                     val = new[] { rg0, rg1 };
                  if (rg0 != val[0] || rg1 != val[1]) {
                     line += $" RG:{rg0},{rg1}";
                     val[0] = rg0; val[1] = rg1;
                     }
                  }
               prog.Add(line);
               if (line == "END_PROGRAM")
                  prog.Add("// .........................");
               }
            mRobotProgram = prog.ToArray();
            }
         }
      }
   public void Dump(string outfile, bool trimZeroes=false) {
      using var m = new StreamWriter(outfile);
      foreach (var table in mTables) {
         m.WriteLine(Xlate(table.German));
         var len = table.Cols.MaxOrDefault(a => a.English.Length);
         // Widths are indexed by data row because the output is transposed: each column becomes
         // one text line and each data row becomes one padded cell.
         var widths = new int[table.Rows.Count];
         // Pass 0 measures the widest cell of each data row and pass 1 writes the cells padded to
         // those widths. Both passes must format cells the same way.
         for (int pass = 0; pass < 2; pass++) {
            for (int c = 0; c < table.Cols.Count; c++) {
               var col = table.Cols[c];
               if (pass == 1)
                  m.Write("{0,3} {1}|", col.Id, col.English.PadRight(len));
               for (int r = 0; r < table.Rows.Count; r++) {
                  var row = table.Rows[r];
                  string text = row[c];
                  if (trimZeroes && BA.TryParse(text, out double d))
                     text = d.ToS();
                  // Xlate has already run above, so the enum data that Enum needs is loaded by the
                  // time it is called.
                  text = Enum(table.German, col.German, text);
                  if (col.English.EndsWith("*")) {
                     // For a column whose English name ends in "*", the next column's value is
                     // taken as a CSV list, and the last three characters of each item are read as
                     // numbers. For example, P001,P002,P003 gives 1..3. Two items or fewer, or a
                     // run that is not consecutive, are listed with ToCSV instead.
                     var nums = table.Rows[r][c + 1].SplitCSV(',').Select(a => a[^3..].ToInt()).ToArray();
                     bool consecutive = true;
                     for (int i = 1; i < nums.Length; i++) {
                        if (nums[i] != nums[0] + i)
                           consecutive = false;
                        }
                     if (consecutive && nums.Length > 2)
                        text = $"{nums[0]}..{nums.Final()}";
                     else
                        text = nums.ToCSV(",", "'");
                     }
                  if (pass == 0)
                     widths[r] = Math.Max(widths[r], text.Length);
                  else
                     m.Write(text.PadRight(widths[r]) + "|");
                  }
               if (pass == 1)
                  m.WriteLine();
               }
            }
         m.WriteLine();
         }
      if (mRobotProgram != null) {
         m.WriteLine("Robot Program");
         m.WriteLine("-------------");
         // Every program line except the final one is written.
         foreach (var item in mRobotProgram.Take(mRobotProgram.Length - 1))
            m.WriteLine(item);
         }
      }
   public Drawing2 GetRecogDwg(int n) {
      var temp = FX.DataDir + @"\temp.dxf";
      try {
         var beg = mText.IndexOf("START_ERKENNUNGSDATEI_Pict00" + n);
         var end = mText.IndexOf("STOP_ERKENNUNGSDATEI_Pict00" + n);
         File.WriteAllLines(temp, mText.Skip(beg + 1).Take(end - beg - 2));
         return DXFReader.Load(temp, new Dictionary<string, object>());
         }
      catch {
         // Any failure, including a missing marker, yields null. The finally block deletes the
         // temporary file either way.
         return null;
         }
      finally {
         BA.DeleteFile(temp);
         }
      }
   public Table GetTable(string name) => mTables.First(a => a.German == name);
   public string[] Text => mText;
   string[] mText;
   ///////////////////////////////////////////
   static Dictionary<string, string> sDict;
   static Dictionary<string, string> sEnums;
   /// <summary>
   /// On first call, loads both dictionaries, ignoring case. Lines starting with "~" hold
   /// "table.field~data" enum definitions, and lines of the form "a,b" are word translations.
   /// Unknown text is returned unchanged.
   /// </summary>
   static String Xlate(string text) {
      if (sDict == null) {
         sDict = new(StringComparer.InvariantCultureIgnoreCase);
         sEnums = new(StringComparer.InvariantCultureIgnoreCase);
         var lines = BA.OpenRead("wad:io/bnc/bnctranslate.txt").ReadAllLines();
         foreach (var line in lines) {
            if (line.StartsWith("~")) {
               var toks = line[1..].Split('~');
               sEnums[toks[0].Trim()] = toks[1].Trim();
               continue;
               }
            var c2 = line.Split(',');
            if (c2.Length == 2)
               sDict[c2[0].Trim()] = c2[1].Trim();
            }
         }
      if (sDict.TryGetValue(text, out var translation))
         return translation;
      return text;
      }
   /// <summary>
   /// Turns a numeric cell into "n.label" using the enum data for table.field. Data such as
   /// "3=x,5=y" is searched for an "n=" entry, so 5 gives "5.y". Plain data such as "a,b,c" is
   /// indexed by position, so 1 gives "1.b". A missing entry or non-numeric text returns the text
   /// unchanged.
   /// </summary>
   static String Enum(string table, string field, string text) {
      var pair = table + "." + field;
      if (!sEnums.TryGetValue(pair, out var data))
         return text;
      if (!int.TryParse(text, out int n))
         return text;
      var toks = data.Split(',');
      if (toks[0].Contains('=')) {
         var item = toks.FirstOrDefault(a => a.StartsWith(n + "="));
         if (item != null)
            return item.Replace('=', '.');
         }
      else if (n >= 0 && n < toks.Length)
         return $"{n}.{toks[n]}";
      return text;
      }
   }
