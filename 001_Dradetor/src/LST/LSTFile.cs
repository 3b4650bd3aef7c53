using Flux.API;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Dradetor.LST
{
   /// <summary>
   /// A named block holding contours and inserted blocks.
   /// </summary>
   internal class LSTBlock
   {
      /// <summary>
      /// Block name.
      /// </summary>
      public readonly string Name;

      /// <summary>
      /// Contours in this block.
      /// </summary>
      public readonly List<LSTContour> Contours;

      /// <summary>
      /// Inserted blocks in this block.
      /// </summary>
      public readonly List<LSTInsert> Inserts;

      /// <summary>
      /// Create a block.
      /// </summary>
      /// <param name="name">Block name.</param>
      public LSTBlock(string name)
      {
         Name = name;
         Contours = new List<LSTContour>();
         Inserts = new List<LSTInsert>();
      }

      /// <summary>
      /// Enumerates all contours of the block, including those in nested blocks.
      /// </summary>
      public IEnumerable<LSTContour> EnumContours
      {
         get
         {
            // The block's own contours come first, and then those of each insert in order, depth
            // first; no insert position or rotation is applied.
            foreach (var cont in Contours)
            {
               yield return cont;
            }
            foreach (var ins in Inserts)
            {
               foreach (var cont in ins.Block.EnumContours)
               {
                  yield return cont;
               }
            }
         }
      }
   }

   /// <summary>
   /// Identifies a block and a position and rotation for insertion.
   /// </summary>
   internal class LSTInsert
   {
      /// <summary>
      /// Block being inserted.
      /// </summary>
      public readonly LSTBlock Block;

      /// <summary>
      /// Position.
      /// </summary>
      public readonly Point2 Pos;

      /// <summary>
      /// Angle (degs).
      /// </summary>
      public readonly double Rotate;

      /// <summary>
      /// Create a block insert.
      /// </summary>
      /// <param name="block">The block.</param>
      /// <param name="pos">Position</param>
      /// <param name="rotate">Angle (degs)</param>
      public LSTInsert(LSTBlock block, Point2 pos, double rotate)
      {
         Block = block;
         Pos = pos;
         Rotate = rotate;
      }
      public override string ToString() => $"{Block.Name} ({Pos}), {Math.Round(Rotate,3)}";
   }

   /// <summary>
   /// The Block - Segment parsing entity.
   /// </summary>
   internal class LSTParser
   {
      private enum EState
      {
         General,
         InString,
         AddedString,
      }
      private readonly List<string> mText;
      private int mn;

      /// <summary>
      /// Provides a Parser for an LST format input stream.
      /// </summary>
      /// <param name="input">The LST (.lxf) input file.</param>
      public LSTParser(Stream input)
      {
         // The whole stream is read into memory, and every parse step then works on line indexes
         // into this list.
         mText = input.ReadAllLines().ToList();
      }

      /// <summary>
      /// Parses the LST (.lxf) file from a stream.
      /// </summary>
      /// <returns>A <see cref="LSTFile"/>.</returns>
      public LSTFile Parse()
      {
         // mn is the index of the last line read, so it starts at -1 and each step pre-increments
         // it.
         mn = -1;
         var ret = new LSTFile() { Text = mText };

         // Copy through to Store - everything will be overwritten whenever new data is written.
         ret.Text = mText.ToList();

         while (mn < mText.Count - 1)
         {
            string line = mText[++mn].Trim();
            if (line.StartsWith("BEGIN_"))
            {
               var table = ParseTable(ret, line.Substring(6));
               // A later table with the same name takes the dictionary slot, while SeqTables keeps
               // every table in file order.
               ret.Tables[table.Name] = table;
               ret.SeqTables.Add(table);
            }
         }
         return ret;
      }

      /// <summary>
      /// Parses a table
      /// </summary>
      /// <param name="file">The file being built.</param>
      /// <param name="tableName">The table name.</param>
      /// <returns>The parsed table.</returns>
      private LSTTable ParseTable(LSTFile file, string tableName)
      {
         var table = new LSTTable(file, tableName, mn);
         int colCount = 0;
         LSTRow currRow = null;
         while (mn < mText.Count - 1)
         {
            string text = mText[++mn].Trim();
            // The number after ZA,MM, gives how many column-definition lines follow.
            if (text.StartsWith("ZA,MM,"))
            {
               colCount = int.Parse(text.Substring(6));
               table.ZAMMLine = mn;
               break;
            }
         }
         // Exactly colCount lines are read; lines with 10 or fewer fields are used up but add no
         // column.
         for (int i = 0; i < colCount; i++)
         {
            string text = mText[++mn];
            var fields = text.Split(',');
            if (fields.Length > 10)
            {
               // The fields used are 7 for the name (quotes removed), 3 for the id, and the first
               // character of field 10.
               var col = new LSTColumn(fields[7].Unquote(), fields[3].ToInt(), fields[10][0]);
               table.Cols.Add(col);
               table.MMATLine = mn;
            }
         }

         while (mn < mText.Count - 1)
         {
            string text = mText[++mn].Trim();
            if (text.StartsWith("ZA,DA,"))
            {
               // The row count after ZA,DA, is parsed only for its format check; rows are counted
               // as they are read.
               _ = int.Parse(text.Substring(6));
               break;
            }
         }

         var data = new List<object>();
         // This loop only stops at an ENDE_ line; without one it reads past the end of the text
         // and throws.
         while (true)
         {
            string text = mText[++mn].Trim();
            if (text.StartsWith("DA,"))
            {
               table.DALines.Add(mn);
               string line = text;
               // A trailing comma means the row goes on to the next line, whose leading * marker
               // is removed before the line is joined.
               while (text.EndsWith(","))
               {
                  text = mText[++mn].Trim();
                  if (text.StartsWith("*"))
                     text = text.Substring(1).Trim();
                  line += text;
               }
               // The DA, prefix is removed and a comma is added so the last field is closed like
               // the others.
               ParseRow(line.Substring(3) + ",", data);
               table.Rows.Add(currRow = new LSTRow(table, data.ToArray()));
               data.Clear();
            }
            else if (text.StartsWith("START_TEXT"))
            {
               var lines = new List<string>();
               while (true)
               {
                  text = mText[++mn].Trim();
                  if (text.StartsWith("STOP_TEXT"))
                     break;
                  lines.Add(text);
               }
               // A text block sets Code on the most recent row and is dropped when no row has been
               // read yet.
               if (currRow != null)
               {
                  currRow.Code = lines.ToArray();
               }
            }
            else if (text.StartsWith("ENDE_"))
               break;
         }
         // Eat up any stupid final C's
         if (mText.Count > mn + 1 && mText[mn + 1].Trim() == "C")
         {
            mn++;
         }
         table.EndLine = mn;
         return table;
      }

      private static void ParseRow(string text, List<object> data)
      {

         int start = 0;

         var state = EState.General;
         // Quoted text goes in as a string, the comma after it adds nothing, and other fields are
         // parsed as invariant-culture doubles; commas inside quotes do not end a field.
         for (int i = 0; i < text.Length; i++)
         {
            char c = text[i];
            switch (c)
            {
               case '\'':
                  if (state is EState.General)
                  {
                     state = EState.InString;
                     start = i + 1;
                     continue;
                  }
                  // The closing quote adds the text as it is; quotes inside the string cannot be
                  // escaped.
                  data.Add(text.Substring(start, i - start));
                  state = EState.AddedString;
                  continue;
               case ',':
                  break;
               default:
                  continue;
            }
            if (state is not EState.InString)
            {
               if (state is EState.General)
                  data.Add(double.Parse(text.Substring(start, i - start), CultureInfo.InvariantCulture));
               state = EState.General;
               start = i + 1;
            }
         }
      }
   }
}
