/*
 * Console entry point: prints a banner, sets the split flag from the arguments, then passes that
 * flag to XMigrate and starts it with Go.
 */
using System;

namespace XMigrate {

   class Program {
      private static void Main( string[] args ) {
         Console.WriteLine( "XMigrate build 3: Migrates MetaCAM settings to XML files." );
         var split = false;
         // Split is enabled only when "-s" is the single argument; any other argument list leaves
         // it off silently.
         if ( args.Length == 1 && args[ 0 ] == "-s" ) {
            Console.WriteLine( "  In addition, output clamp info and material info to XML files." );
            split = true;
         }
         var migrate = new XMigrate( split );
         migrate.Go();
      }
   }
}
