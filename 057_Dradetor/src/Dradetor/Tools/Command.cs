/*
 * Defines the result codes that the tool returns as process exit codes, the operations selectable
 * by the first command-line argument, and an exception that carries a result code up to the entry
 * point. Extension helpers classify codes and split "-key=value" arguments into a dictionary.
 * TryGet then converts those values to typed settings.
 */
using System;
using System.Collections.Generic;

namespace Dradetor.Tools
{
   public enum CmdCode
   {
      _ = -1,
      Success = 0,
      FileDoesNotExist = 1,
      UnsupportedFileType = 2,
      UnsupportedCommand = 3,
      FailedWithUnknownError = 4,
      ApplicationExited = 5,
      InvalidOrDamagedData = 6,
      InvalidOrMissingCommandFile = 7,
      ApplicationNotInstalled = 8,
      NoAPILicense = 9,
      UnsupportedAPIVersion = 10,
      ApplicationInstalledButConnectionFailed = 11,
      DriverConnectionFailure = 12,
      SessionExpired = 13,
      MetaCAMConnectionFailed = 14,
   }

   public enum CmdOp
   {
      Version = 0,
      GetArgs,
      Ping,
      Reset,
      PreImport,
      ImportTypes,
      CodeFinish,
      CodeSend,
      DeleteOutputs,
      AutoTool,
   }

   internal class CmdException : Exception
   {
      public CmdException( CmdCode code )
      {
         Code = code;
      }

      public CmdException( CmdCode code, string message ) : base( message )
      {
         Code = code;
      }

      public CmdCode Code { get; private set; }
   }

   internal static class CmdExtensions
   {
      public static bool OK( this CmdCode code ) => CmdCode.Success == code;
      /// <summary>
      /// True for codes 8 through 12, from ApplicationNotInstalled to DriverConnectionFailure
      /// inclusive.
      /// </summary>
      public static bool AppNotAvailable( this CmdCode cmd )
         => cmd >= CmdCode.ApplicationNotInstalled && cmd <= CmdCode.DriverConnectionFailure;
      public static int ToInt( this CmdCode code ) => ( int )code;

      /// <summary>
      /// Walks backwards so RemoveAt does not shift entries that have not been visited yet. Dashed
      /// arguments containing '=' are moved into the dictionary, and the rest stay in the list in
      /// order. Example: ["cmd.ini", "-FontSize=8"] leaves ["cmd.ini"] and returns {FontSize: "8"}.
      /// Only the text between the first and second '=' is kept as the value.
      /// </summary>
      public static Dictionary<string, string>? ParseArgs( this List<string> args )
      {
         Dictionary<string, string>? retVal = new Dictionary<string, string>();
         for( int idx = args.Count - 1; idx >= 0; idx-- )
         {
            string arg = args[ idx ];
            if( '-' == arg[ 0 ] )
            {
               arg = arg.TrimStart( '-' );
               var pair = arg.Split( '=' );
               if( 2 <= pair.Length )
               {
                  args.RemoveAt( idx );
                  retVal[ pair[ 0 ].Trim() ] = pair[ 1 ].Trim();
               }
            }
         }

         return retVal;
      }

      /// <summary>
      /// val keeps defVal unless the key is present. A present value is converted with
      /// Convert.ChangeType, so "8" becomes int 8 and "true" becomes bool true. A value that cannot
      /// be converted throws instead of falling back.
      /// </summary>
      public static bool TryGet<T>( this Dictionary<string, string>? dict, string key, out T val, T defVal )
      {
         val = defVal;
         if( dict?.TryGetValue( key, out string? rVal ) == true )
         {
            val = ( T )Convert.ChangeType( rVal, typeof( T ) );
            return true;
         }
         return false;
      }

      /// <summary>
      /// Trims and adds a leading dot when it is missing: " txt " gives ".txt", and ".txt" stays
      /// ".txt".
      /// </summary>
      public static string CleanExtension( this string ext )
      {
         if( ext == null )
            return "";

         ext = ext.Trim();
         if( ext.Length == 0 )
            return ext;

         return ext[ 0 ] != '.' ? "." + ext : ext;
      }
   }
}
