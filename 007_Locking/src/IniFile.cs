/*
 * Reads and edits INI-style text kept as an in-memory list of lines. Each read or write works on
 * one current section, found by its header line. Callers select a section through Section or the
 * indexer, then call the GetX readers or Set. Set rewrites the file at once, or, with
 * DelayedWrite, only when Dispose is called. Keys match without regard to case, up to the first
 * '='.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Globalization;

namespace Locking
{
   /// <summary>
   /// A minimal Ini file reader and writer class
   /// </summary>
   /// <remarks>
   /// There's no need for a full ini parser class for ini files written for DOS
   /// where each keyword is unique, and each section has its own content.
   /// 
   /// The class allows setting of new entries. When DelayedWrite is set, writing of files back is delayed
   /// until the object is Disposed.
   /// </remarks>
   public sealed class IniFile : IDisposable
   {
      #region Ini reader
      bool mDelayedWrite;
      string mFilename;
      /// <summary>
      /// Index of the current section's header line in mLines, or -1 if that header does not exist
      /// yet.
      /// </summary>
      int mnSecStart = -1;
      string mSection = "";
      /// <summary>
      /// Set when a change was made under DelayedWrite and has not yet been written to the file.
      /// </summary>
      bool mWritePending;
      List<string> mLines;

      public IniFile( string fname, string section = "")
      {
         mFilename = fname;
         mLines = new List<string>();
         try {
            // A missing or unreadable file is ignored, leaving an empty list, so the first Set
            // creates the file.
            mLines.AddRange(File.ReadAllLines( mFilename));
         }catch { }
         Section = section;
      }

      public IniFile(IEnumerable<string> text, string section = "")
      {
         mLines = text.ToList();
         // This instance has no filename, so Dispose writes nothing.
         Section = section;
      }

      public void Dispose()
      {
         if ((mWritePending)&&(mFilename != null))
            File.WriteAllLines( mFilename, mLines.ToArray());
      }

      public bool DelayedWrite { 
         get { return mDelayedWrite; }
         set
         {
            mDelayedWrite = value;
         }
      }

      public string Filename { 
         get { return mFilename; }
      }

      public string Section
      {
         get { return mSection; }
         set
         {
            // A header is searched for only when the name changes. With the default "" section no
            // search runs, so reads return defaults and Set would add a "[]" header.
            if (mSection != value)
            {
               var head = "[" + (mSection = value) + "]";
               mnSecStart = mLines.FindIndex( a => a.StartsWithIC( head));
            }
         }
      }

      /// <summary>
      /// Selects the section and returns this, so calls can be chained, e.g.
      /// ini["Main"].GetS("Port").
      /// </summary>
      public IniFile this[string section] {
         get { Section = section; return this; }
      }

      /// <summary>
      /// Finds the first section with key == value
      /// </summary>
      /// <param name="key"></param>
      /// <param name="value"></param>
      /// <returns></returns>
      public bool FindSection(string key, string value)
      {
         for (int i = 0; i < mLines.Count; ++i)
         {
            var ln = mLines[i];
            if (ln.StartsWith("[")) {
               var end = ln.IndexOf(']');
               // Fields are assigned directly, bypassing the Section setter, so GetS searches the
               // header being scanned. If nothing matches, the last header stays as the current
               // section.
               mnSecStart = i;
               mSection = ln.Substring(1, end - 1);
               if (GetS(key).EqualsIC(value))
                  return true;
            }
         }
         return false;
      }

      public bool GetB(string key)
      {
         // Only a numeric value above zero is true, so "yes" parses as 0 and gives false.
         return GetN(key) > 0;
      }

      public string GetS(string key)
      {
         return GetS(key, "");
      }

      public string GetS(string key, string def)
      {
         if (mnSecStart != -1) { 
            // Lines are upper-cased before the prefix test, so "port=80" matches key "Port", but
            // "Port = 80" does not, because of the space before '='.
            key = key.ToUpper() + "=";
            for (int i = mnSecStart + 1; i < mLines.Count; ++i)
            {
               var ln = mLines[i];
               if (ln.StartsWith("["))
                  break;
               if (ln.ToUpper().StartsWith(key))
               {
                  var value = ln.Substring(key.Length);
                  // Text after ';' is an inline comment, e.g. "80 ; http" becomes "80".
                  var idx = value.IndexOf(';');
                  if (idx != -1)
                     value = value.Substring(0, idx);

                  return value.Trim().Unquote();
               }
            }
         }
         return def;
      }

      public Dictionary<string, string> GetSection( string section)
      {
         Dictionary<string, string> ret = new Dictionary<string, string>();

         // The current section is restored in the finally block, so the caller's selection
         // survives this call even if it fails.
         string oldSec = Section;

         try
         {
            Section = section;

            for (int i = mnSecStart + 1; i < mLines.Count; ++i)
            {
               var sLine = mLines[i].Trim();

               if (sLine.StartsWith("["))
                  break;
               if (sLine.StartsWith(";"))
                  continue;

               int nIndex = sLine.IndexOf('=');
               if (-1 != nIndex)
               {
                  // Keys keep their original case and any spaces before '='. A repeated key keeps
                  // its last value. Unlike GetS, ';' inside a value is kept.
                  var strKey = sLine.Substring(0, nIndex);
                  var strVal = sLine.Length >= (nIndex + 1) ? sLine.Substring(nIndex + 1) : "";
                  strVal = strVal.Trim();

                  if (strVal.StartsWith( "\"") && strVal.EndsWith( "\"") && (strVal.Length >= 2))
                     strVal = strVal.Substring( 1, strVal.Length - 2).Trim();

                  // set value read from ini file 
                  ret[strKey] = strVal;
               }
            }
         }
         finally
         {
            Section = oldSec;
         }
        
         return ret;
      }

      /// <summary>
      /// Obtains a numeric value. It returns the numeric equivalent
      /// of the string.
      /// HEX can be specified as a C/C++ style numeric (0x...).
      /// </summary>
      /// <param name="key"></param>
      /// <param name="def"></param>
      /// <returns></returns>
      public int GetN( string key, int def)
      {
         string ss = GetS(key);

         while (true)
         {
            int ival;
            // Decimal is tried first, then "0x" hex, e.g. "0x1F" gives 31. Text that is neither
            // gives def.
            if (int.TryParse(ss, out ival))
               return ival;
            // hex form "0x123"
            if ((ss.StartsWithIC("0x")) && int.TryParse(ss.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out ival))
               return ival;

            int end = ss.IndexOf(';');
            if (end == -1)
               break;
            ss = ss.Substring(0, end).Trim();
         }

         return def;
      }

      public int GetN( string key) { return GetN( key, 0); }

      public double GetD(string key, double def)
      {
         return DataLib.ToDouble(GetS(key), def);
      }

      public List<double> GetFs(string key, int min = 0)
      {
         // Empty items are dropped, so "1,,2" gives two entries. Each item that fails to convert
         // becomes 0.
         return GetS(key).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(a => a.ToDouble(0.0)).ToList(min);
      }

      public List<int> GetNs(string key, int min = 0)
      {
         return GetS(key).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(a => a.ToInt(0)).ToList(min);
      }

      public double GetD(string key) { return GetD(key, 0.0); }
      public float GetF(string key) { return (float)GetD(key); }
      public float GetF(string key, double def) { return (float)GetD(key, def); }
      #endregion

      #region Ini Writer

      public IniFile Set(string key, object value)
      {
         if (value != null) { 
            var text = value.ToString();
            var tt = GetS(key);
            // Setting the same non-empty text again returns early without touching the file.
            if ((text != "")&&(text == tt))
               return this;
         }

         // If we have no bounds of the current section, we need to create a new section
         if (mnSecStart == -1) { 
            // Add an empty line only if we already have content
            if (mLines.Count > 0)
               mLines.Add( "");
            // A missing section is appended at the end, after a blank separator line.
            mnSecStart = mLines.Count;
            mLines.Add( "[" + mSection + "]");
         }

         int nKeyLine = -1;
         bool bS0 = false;
         var fkeytouse = key.ToUpper() + "=";
         var fkeyval = key + "=" + (value ?? "");

         // nSecEnd tracks the last non-blank line of the section, so new keys go after the last
         // entry and before trailing blank lines. Example: "[A]","x=1","","[B]" with Set("y",2)
         // inserts at index 2.
         var nSecEnd = mnSecStart;
         for (int i = mnSecStart + 1; i < mLines.Count; ++i) { 
            var ln = mLines[i].ToUpper();
            if (ln.StartsWith("["))
               break;
            if (ln.StartsWith(fkeytouse)) {
               mLines[i] = fkeyval;
               nKeyLine = i;
               bS0 = true;
               break;
            }
            else if (!string.IsNullOrWhiteSpace(ln))
               nSecEnd = i;
         }

         // A null value with a found key removes that line. A new value for an absent key is
         // inserted. A null value for an absent key changes nothing.
         if ((value == null) == (nKeyLine >= 0))
         {
            if (value == null)
               mLines.RemoveAt(nKeyLine);
            else
               mLines.Insert( nSecEnd + 1, fkeyval);

            bS0 = true;
         }

         if (bS0) 
         {
            if (mDelayedWrite)
               mWritePending = true;
            else if (!mFilename.IsBlank())
            {
               File.WriteAllLines( mFilename, mLines.ToArray());
               mWritePending = false;
            }
         }
         return this;
      }

      /// <summary>
      /// Convert back to UTF-8 data
      /// </summary>
      /// <returns></returns>
      public byte[] ToRawData()
      {
         // Lines are joined with CRLF, and a final CRLF is added after the last line.
         return Encoding.UTF8.GetBytes( string.Join( "\r\n", mLines) + "\r\n");
      }
      #endregion
   }

}
