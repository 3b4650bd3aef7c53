using System.Globalization;

namespace Dradetor.LST
{
   /// <summary>
   /// An LST (.lxf) program: its text lines and its tables by name and in file order.
   /// </summary>
   internal class LSTFile
   {
      /// <summary>The lines of the file; edits write back into them.</summary>
      public List<string> Text = new List<string>();

      public readonly Dictionary<string, LSTTable> Tables = new Dictionary<string, LSTTable>();

      public readonly List<LSTTable> SeqTables = new List<LSTTable>();

      /// <summary>The standard sled opening, used where a cut-info row does not give its own.</summary>
      public double StdSledOpening { get; set; }
   }

   /// <summary>
   /// A table of an LST file (BEGIN_name ... ENDE_name): its columns, its rows and the line numbers
   /// of its parts in the file text.
   /// </summary>
   internal class LSTTable
   {
      public LSTTable(LSTFile file, string name, int beginLine)
      {
         File = file;
         Name = name;
         BeginLine = beginLine;
      }

      public readonly LSTFile File;
      public readonly string Name;
      public readonly int BeginLine;
      public int ZAMMLine = -1, MMATLine = -1, EndLine = -1;

      public readonly List<LSTColumn> Cols = new List<LSTColumn>();
      public readonly List<LSTRow> Rows = new List<LSTRow>();

      /// <summary>The first text line of each row.</summary>
      public readonly List<int> DALines = new List<int>();

      /// <summary>The index of the column with the given id, or -1.</summary>
      public int FindColumn(int id) => Cols.FindIndex(c => c.ID == id);

      /// <summary>The index of the first row whose column colId holds value, or -1.</summary>
      public int FindRow(int colId, double value)
      {
         int ic = FindColumn(colId);
         if (ic < 0)
            return -1;
         return Rows.FindIndex(r => ic < r.Data.Length && r.Data[ic] is double d && d == value);
      }

      public override string ToString() => $"{Name} ({Cols.Count} columns, {Rows.Count} rows)";
   }

   /// <summary>
   /// A column of a table: its name, its numeric id and its type letter.
   /// </summary>
   internal class LSTColumn
   {
      public LSTColumn(string name, int id, char type)
      {
         Name = name;
         ID = id;
         Type = type;
      }

      public readonly string Name;
      public readonly int ID;
      public readonly char Type;

      public override string ToString() => $"{ID} {Name} ({Type})";
   }

   /// <summary>
   /// A row of a table: one value per column (numbers as double, text as string) and the program
   /// text that follows it, if any.
   /// </summary>
   internal class LSTRow
   {
      /// <summary>Bits of the VALID_PARAMS column of a LASER_CUT_INFO row.</summary>
      [Flags]
      public enum EValidMask
      {
         STD_OPENING = 1,
         SLED_GAP_SHUT_BIT1 = 2,
         SLED_GAP_SHUT_BIT2 = 4,
      }

      public LSTRow(LSTTable table, object[] data)
      {
         Table = table;
         Data = data;
      }

      public readonly LSTTable Table;
      public readonly object[] Data;
      public string[] Code;

      /// <summary>The value of the column with the given id, or null.</summary>
      public object Get(int colId)
      {
         int ic = Table.FindColumn(colId);
         return ic >= 0 && ic < Data.Length ? Data[ic] : null;
      }

      /// <summary>The number in the column with the given id (0 when missing or text).</summary>
      public double GetD(int colId) => Get(colId) switch
      {
         double d => d,
         string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) => v,
         _ => 0,
      };

      public int GetN(int colId) => (int)Math.Round(GetD(colId));

      public string GetS(int colId) => Get(colId) is { } o ? Convert.ToString(o, CultureInfo.InvariantCulture) : "";
   }
}
