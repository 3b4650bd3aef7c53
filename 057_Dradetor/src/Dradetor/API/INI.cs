/*
 * Reads and writes INI-style key/value settings through one facade that holds either a disk-file
 * backend or an in-memory list of lines. The facade keeps a current section as shared, mutable
 * state: the indexer and SetSection change it and return the same instance, so chained calls read
 * from whichever section was set last. Every typed getter parses the string that GetS returns and
 * falls back to its default when parsing fails. The file backend calls the Win32 profile
 * functions. The memory backend scans and edits its line list itself, caching where the current
 * section's header sits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

// ReSharper disable InconsistentNaming

namespace Dradetor.API
{
   /// <summary>
   /// ini class for both normal files and memory-resident data (a sequence of text lines)
   /// </summary>
   public sealed class INI
   {
      /// <summary>
      /// Contract shared by both backends: a section cursor, string lookups within it,
      /// whole-section reads by name, and writes into the current section.
      /// </summary>
      private interface Ini
      {
         string Filename { get; }
         string Section { get; set; }
         string GetS( string key, string def );
         Dictionary<string, string> GetSection( string section );
         void Set( string key, object? value );
      }
      private Ini mIni;

      public INI( string filename )
         : this( filename, "" ) { }

      public INI( string filename, string section )
      {
         mIni = new FileIni( filename, section );
      }

      public INI( IEnumerable<string> text, string section = "" )
      {
         mIni = new MemIni( text, section );
      }

      public string Filename => mIni.Filename;
      /// <summary>
      /// Changes the section of this same instance rather than making a view, so the choice stays
      /// in force for later calls. For example, ini["Results"].Set(...) leaves the section at
      /// "Results".
      /// </summary>
      public INI this[ string sect ]
      {
         get
         {
            mIni.Section = sect;
            return this;
         }
      }

      public string Section
      {
         get => mIni.Section;
         set => mIni.Section = value;
      }

      public INI SetSection( string section )
      {
         mIni.Section = section;
         return this;
      }

      public string GetS( string key ) => mIni.GetS( key, "" );
      public string GetS( string key, string def ) => mIni.GetS( key, def );

      public Dictionary<string, string> GetSection( string section ) => mIni.GetSection( section );

      /// <summary>
      /// Tries plain decimal first, then a "0x" prefix parsed as hex. For example, "42" gives 42
      /// and "0x1F" gives 31. Anything else, including a missing key (read as ""), returns def.
      /// </summary>
      public int GetN( string key, int def )
      {
         var sval = GetS( key );
         if( int.TryParse( sval, out var retVal ) )
            return retVal;

         if( sval.StartsWith( "0x", StringComparison.OrdinalIgnoreCase ) )
         {
            if( int.TryParse( sval.AsSpan( 2 ), NumberStyles.HexNumber, null, out retVal ) )
               return retVal;
         }

         return def;
      }

      public int GetN( string key ) => GetN( key, 0 );

      /// <summary>
      /// Parses with the invariant culture and allows thousands separators, so "1,234.5" yields
      /// 1234.5 whatever the machine locale is.
      /// </summary>
      public double GetD( string key, double def )
      {
         return double.TryParse( GetS( key ), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var val ) ? val : def;
      }
      public double GetD( string key ) => GetD( key, 0 );

      public float GetF( string key, float def )
      {
         return float.TryParse( GetS( key ), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var val ) ? val : def;
      }

      public float GetF( string key ) => GetF( key, 0 );

      public INI Set( string key, object? value )
      {
         mIni.Set( key, value );
         return this;
      }

      /// <summary>
      /// Builds an in-memory INI from an embedded resource of the executing assembly. A missing
      /// resource gives an empty line list, so every lookup returns its default.
      /// </summary>
      public static INI FromResource( string resourceKey )
      {
         var resStream = Load( resourceKey );
         return new INI( resStream, "" );
      }

      /// <summary>
      /// Lazy iterator. The stream is opened only when the sequence is enumerated, which MemIni's
      /// constructor does at once through ToList. The reader is disposed when enumeration ends.
      /// </summary>
      static IEnumerable<string> Load( string resKey )
      {
         var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream( resKey );
         if( stream != null )
         {
            using var reader = new StreamReader( stream );
            while( reader.ReadLine() is { } l )
               yield return l;
         }
      }

      private sealed class FileIni : Ini
      {
         private const string KERNEL32 = "kernel32.dll";
         [DllImport( KERNEL32, CharSet = CharSet.Unicode )]
         public static extern uint GetPrivateProfileSection( string section, IntPtr pstr, uint nSize, string file );

         [DllImport( KERNEL32, CharSet = CharSet.Unicode )]
         public static extern int GetPrivateProfileString( string section,
             string key, string def, StringBuilder retVal, int size, string file );

         [DllImport( KERNEL32, CharSet = CharSet.Unicode )]
         public static extern bool WritePrivateProfileString( string section, string key, string val, string file );

         /// <summary>
         /// Capacity in UTF-16 characters for GetSection's native buffer, which is why the
         /// allocation is twice this many bytes.
         /// </summary>
         const uint BufLen = 1024 * 1024;
         public FileIni( string filename ) : this( filename, "" ) { }
         public FileIni( string filename, string section )
         {
            Filename = filename;
            Section = section;
         }

         StringBuilder mStr = new StringBuilder( 256 );
         private string mSection = "";

         public string Filename { get; }

         public string Section
         {
            get => mSection;
            set => mSection = value;
         }

         /// <summary>
         /// Values longer than 254 characters are cut off by the 255-character size passed to the
         /// API. A zero return, such as a missing key or an empty value, yields def.
         /// </summary>
         public string GetS( string key, string def )
         {
            mStr.Clear();
            return 0 < GetPrivateProfileString( Section, key, def, mStr, 255, Filename ) ? mStr.ToString() : def;
         }

         /// <summary>
         /// The API fills the buffer with "key=value" strings, each ended by a null character. rc
         /// is the count of characters written, not counting the final terminator. Example:
         /// "a=1\0b=2\0\0" gives rc 8. The first string moves offset to 8 bytes, the second to 16,
         /// which equals rc*2 and ends the loop. This method reads the named section, not the
         /// current one.
         /// </summary>
         public Dictionary<string, string> GetSection( string section )
         {
            var pAlloc = Marshal.AllocCoTaskMem( ( int )BufLen * 2 );
            try
            {
               var dict = new Dictionary<string, string>();
               var rc = GetPrivateProfileSection( section, pAlloc, BufLen, Filename );
               if( 0 == rc )
                  return dict;

               // Marshal the returned string to a string.

               int offset = 0;

               do
               {
                  var str = Marshal.PtrToStringUni( pAlloc + offset ) ?? string.Empty;
                  var split = str.Split( '=', 2 );

                  // Entries with no '=' are dropped; a value may itself contain '='.
                  if( 2 == split.Length )
                     dict[ split[ 0 ] ] = split[ 1 ];

                  // offset counts bytes: each UTF-16 character takes 2, plus 2 for the string's
                  // null terminator.
                  offset += ( str.Length + 1 ) * 2;

               } while( offset < rc * 2 );

               return dict;
            }
            finally
            {
               Marshal.FreeCoTaskMem( pAlloc );
            }
         }

         /// <summary>
         /// A null value writes an empty string, so the key stays in the file with no value rather
         /// than being deleted.
         /// </summary>
         public void Set( string key, object? value )
         {
            var tmp = value?.ToString();
            WritePrivateProfileString( Section, key, tmp ?? "", Filename );
         }
      }

      /// <summary>
      /// Keeps the whole text as a mutable list of lines. mnSecStart is the index of the current
      /// section's header line, or -1 when that header does not exist.
      /// </summary>
      private sealed class MemIni : Ini
      {
         public MemIni( IEnumerable<string> text, string section = "" )
         {
            mLines = text.ToList();
            Section = section;
         }

         private List<string> mLines;
         private int mnSecStart = -1;
         private string mSection = "";

         public string Filename => "";

         public string Section
         {
            get => mSection;
            set
            {
               // The header is searched for only when the name changes. Because mSection starts as
               // "", constructing with section "" does no search and leaves mnSecStart at -1.
               // Header matching is a case-insensitive prefix test, so "[abc]" also matches a line
               // like "[abc] note".
               if( mSection != value )
               {
                  var head = "[" + ( mSection = value ) + "]";

                  mnSecStart = mLines.FindIndex( a => a.StartsWith( head, StringComparison.OrdinalIgnoreCase ) );
               }
            }
         }

         public string GetS( string key, string def )
         {
            static string Unquote( string v )
            {
               if( v.Length >= 2 )
               {
                  var c0 = v[ 0 ];
                  var c1 = v[ ^1 ];

                  if( c0 == c1 && ( c0 == '"' || c0 == '\'' ) )
                     return v[ 1..^1 ];
               }

               return v;
            }

            // Scans from the line after the header up to the next line that starts with '['. The
            // key must be followed directly by '='. "KEY=v" matches, but "KEY = v" does not. Text
            // after the first ';' is dropped as a comment, then the value is trimmed and one layer
            // of matching quotes removed. For example, Width= "12" ;x gives 12.
            if( mnSecStart != -1 )
            {
               key = key.ToUpper() + "=";
               for( var idx = mnSecStart + 1; idx < mLines.Count; idx++ )
               {
                  var line = mLines[ idx ];
                  if( line.StartsWith( '[' ) )
                     break; // End of section
                  if( line.StartsWith( key, StringComparison.CurrentCultureIgnoreCase ) )
                  {
                     var val = line[ key.Length..];
                     var ips = val.IndexOf( ';' );
                     if( ips != -1 )
                        val = val[ ..ips ];

                     return Unquote( val.Trim() );
                  }
               }
            }

            return def;
         }

         public Dictionary<string, string> GetSection( string section )
         {
            var retVal = new Dictionary<string, string>();
            var osec = Section;

            try
            {
               Section = section;
               for( int idx = mnSecStart + 1; idx < mLines.Count; idx++ )
               {
                  var line = mLines[ idx ].Trim();

                  if( line.StartsWith( "[" ) )
                     break; // End of section

                  if( line.StartsWith( ";" ) )
                     continue; // Comment

                  var eqi = line.IndexOf( '=' );
                  if( eqi != -1 )
                  {
                     var key = line[ 0..eqi ];
                     var val = eqi + 1 >= line.Length ? "" : line[ ( eqi + 1 ).. ];
                     val = val.Trim();
                     if( val.StartsWith( "\"" ) && val.EndsWith( "\"" ) && val.Length >= 2 )
                        val = val[ 1..^1 ].Trim();

                     retVal[ key ] = val;
                  }
               }
            }
            finally
            {
               Section = osec;
            }

            return retVal;
         }

         /// <summary>
         /// Writing the same non-empty value the key already has (as GetS reads it, unquoted) is
         /// skipped. A missing section gets a header appended, after a blank separator line when
         /// the list is not empty.
         /// </summary>
         public void Set( string key, object? value )
         {
            if( value != null )
            {
               var sval = value.ToString() ?? "";
               if( sval != "" && sval == GetS( key, "" ) )
                  return;
            }

            if( mnSecStart == -1 )
            {
               if( mLines.Count > 0 )
                  mLines.Add( "" );

               mnSecStart = mLines.Count;
               mLines.Add( "[" + mSection + "]" );
            }

            int idx = -1;
            var str = key.ToUpper() + "=";

            string newRec = key + "=" + value;
            // secEnd follows the last non-blank line of the section, so a new key goes right after
            // it, ahead of any trailing blank lines.
            int secEnd = mnSecStart;
            for( var i = mnSecStart + 1; i < mLines.Count; i++ )
            {
               var line = mLines[ i ].ToUpper();
               if( line.StartsWith( "[" ) )
                  break;

               if( line.StartsWith( str ) )
               {
                  mLines[ i ] = newRec;
                  idx = i;
                  break;
               }

               if( !String.IsNullOrWhiteSpace( line ) )
                  secEnd = i;
            }

            // Insert new value
            if( value == null == idx >= 0 )
            {
               if( value == null )
                  mLines.RemoveAt( idx );
               else
                  mLines.Insert( secEnd + 1, newRec );
            }
         }
      }
   }
}
