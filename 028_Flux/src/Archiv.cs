/*
 * Reads a windows-1252 text archive into named sections of key/value strings, then lets callers
 * pick one section and read typed values from it. Bracketed lines open a section, "key: value"
 * lines fill it, and an "attribname" line takes its value from the "attribvalue" line right after
 * it. Section names and keys ignore case. Section (or the indexer) sets the current section that
 * the Get methods read. GetAttachment walks the numbered attachment sections, hex-decodes the
 * matching data and then restores the previously selected section.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static System.FormattableString;

#pragma warning disable 1591

namespace Flux
   {
   /// <summary>Simple archiver for our Beta->2008 projects</summary>
   public class Archiv
      {
      public readonly int CAttachments;
      public readonly int CEntries;
      /// <summary>
      /// Keyed by section name; each inner dictionary maps keys to values with single quotes
      /// removed.
      /// </summary>
      readonly Dictionary<string, Dictionary<string, string>> mSections;
      /// <summary>
      /// Null when the selected section does not exist, so every Get returns "" or the default.
      /// </summary>
      Dictionary<string, string> mCurrentSection;
      string mSection = "";
      public readonly string Type;

      public Archiv(string file)
         {
         using (StreamReader sr = new StreamReader(file, System.Text.Encoding.GetEncoding("windows-1252")))
            {
            var lines = sr.ReadToEnd().Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim()).ToArray();

            mSections = new Dictionary<string, Dictionary<string, string>>(StringComparer.InvariantCultureIgnoreCase);
            Dictionary<string, string> section = null;
            for (int i = 0; i < lines.Length; ++i)
               {
               var line = lines[i];
               if (line.StartsWith("["))
                  {
                  // All brackets are removed, so "[Header]" becomes "Header"; a repeated section
                  // name replaces the earlier section.
                  var key = line.Replace("[", "").Replace("]", "");
                  mSections[key] = section = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
                  }
               else
                  {
                  // Lines before the first section header are ignored.
                  if (section != null)
                     {
                     // A line with more than one colon splits into three or more parts and is
                     // dropped; for example "a: b: c" gives three parts.
                     var arr = line.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim()).ToArray();
                     if (arr.Length == 2)
                        {
                        if (arr[0].StartsWith("attribname"))
                           {
                           string key = arr[1];
                           // Pre-increments i so the value line is consumed here and not parsed
                           // again as its own entry.
                           string line2 = lines[++i];
                           arr = line2.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim()).ToArray();
                           // "attribvalue:" with nothing after it splits into a single part, so it
                           // is padded before arr[1] is read.
                           if (arr.Length == 1)
                              arr = arr.SConcat("").ToArray();
                           if (arr[0].StartsWith("attribvalue"))
                              section[key] = arr[1].Replace("'", "");
                           }
                        else
                           section[arr[0]] = arr[1].Replace("'", "");
                        }
                     }
                  }
               }
            }
         // Header must be selected before the counts and type are read; this leaves Header as the
         // current section after construction.
         this.Section = "Header";
         CAttachments = GetN("attachements");
         CEntries = GetN("entries");
         Type = GetS("typ");
         }

      /// <summary>Change the section name</summary>
      public Archiv this[string section]
         {
         get
            {
            // Selects the section as a lasting side effect and returns this object, so
            // archiv["X"].GetS("k") leaves X selected afterwards.
            Section = section;
            return this;
            }
         }
      /// <summary>Change the section name</summary>
      public string Section
         {
         get
            {
            return mSection;
            }
         set
            {
            // TryGetValue sets mCurrentSection to null on a miss, while mSection still keeps the
            // requested name.
            mSections.TryGetValue(mSection = value, out mCurrentSection);
            }
         }

      /// <summary>Find an attachment</summary>
      public byte[] GetAttachment(string name)
         {
         string save = this.Section;
         try
            {
            // Attachment sections are numbered from 1 up to the Header count.
            for (int i = 1; i <= CAttachments; ++i)
               {
               this.Section = Invariant($"ATTACHEMENT_{i}");
               if (GetS("name").EqualsIC(name))
                  {
                  var strData = GetS("data");
                  int len = strData.Length;
                  // Each byte takes two hex characters, so an odd length cannot be decoded.
                  if ((len & 1) == 1)
                     {
                     throw new UnexpectedException("Hex-encoded binary string of odd length");
                     }

                  byte[] bin = new byte[len / 2];

                  for (int pos = 0; pos < bin.Length; ++pos)
                     {
                     char v1 = strData[pos * 2];
                     char v2 = strData[pos * 2 + 1];
                     if (v1 >= 'A')
                        v1 = (char)(v1 - 'A' + 10);
                     else
                        v1 = (char)(v1 - '0');
                     if (v2 >= 'A')
                        v2 = (char)(v2 - 'A' + 10);
                     else
                        v2 = (char)(v2 - '0');
                     // For "1F", '1' maps to 1 and 'F' maps to 15, so the byte is 1*16+15 = 31.
                     bin[pos] = (byte)(v1 * 16 + v2);
                     }
                  this.Section = save;
                  return bin;
                  }
               }
            }
         finally
            {
            // Runs on every exit, including the odd-length throw, so the caller's section is
            // always selected again.
            this.Section = save;
            }
         // Null means no attachment section had a matching name.
         return null;
         }
      /// <summary>Turns name/value pair into string value</summary>
      public string GetS(string key) => mCurrentSection?.SafeGet(key) ?? "";
      /// <summary>Reads an integer value</summary>
      public int GetN(string key) => GetS(key).ToInt();
      /// <summary>Reads a float point value</summary>
      public float GetF(string key) => GetS(key).ToFloat(0f);
      /// <summary>Reads a floating point value with default</summary>
      public float GetF(string key, float fDefault) => GetS(key).ToFloat(fDefault);
      }
   }
