/*
 * Runs once for each build of the FX assembly. It deletes cached machine and bend-tool files so
 * they are rebuilt, removes "Rollbend" dies from library 0 for older syncs, updates the
 * ValdanoAnalytics setting, and moves folders of obsolete machine ids. The build stamp is stored
 * in FX.Notes only at the end, so if a step throws, the whole sync runs again on the next call.
 */
using Auswerfen = Flux;
using System;
using System.Collections.Generic;
using System.IO;

namespace Flux {
    public class MachineSync
    {
        // A helper class to unify the sync of refresh of machine and tooling settings. Can be invoked from e.g. 
        // flux program or machine selection dialog

        public void Exec()
        {
            Version ver = typeof( FX ).Assembly.GetName().Version;
            // Build 302 with revision 8 gives 302008, the value compared with chk below.
            int     rev = ver.Build * 1000 + ver.Revision;
            int     chk = FX.Notes.GetN( "MCSyncBuild" );

            if( rev == chk ) return;

            // Delete manifests, so updated *.curl files will be reloaded
            string manifest = FX.DataDir + "/Machine/manifest.txt";
            BA.DeleteFile( manifest );

            if( Directory.Exists( FX.DataDir + "/BendTools" ) )
                foreach( string subRoot in Directory.GetDirectories( FX.DataDir + "/BendTools" ) )
                {
                    // Only numbered subfolders are processed, and folder 0 is skipped, so library
                    // 0's bendtools.curl is kept.
                    if( !int.TryParse( Path.GetFileName( subRoot ), out int num ) || num == 0 ) continue;
                    string sub = subRoot + "/bendtools.curl";
                    if( File.Exists( sub ) )
                        try
                        {
                            FX.SetMarker( subRoot, true );
                            BA.DeleteFile( sub );
                        }
                        catch { }
                }

            if( Directory.Exists( FX.DataDir + "/Machine" ) )
                foreach( string sub in Directory.GetDirectories( FX.DataDir + "/Machine" ) )
                {
                    // Unlike BendTools, folder 0 is included here.
                    if( !int.TryParse( Path.GetFileName( sub ), out int num ) ) continue;
                    string info = sub + "/machine.dat";
                    if( File.Exists( info ) )
                        try
                        {
                            FX.SetMarker( sub, true );
                            BA.DeleteFile( info );
                        }
                        catch { }
                }

            // After the introduction of BModeRolls, certain tools were accidentally saved in the machine-specific library
            // (should have been in the library on type 2, which is read-only). Remove them here.
            if( chk < 302008 )
            {
                var library0 = BToolLibrary.Get( 0 );
                if( library0 != null )
                {
                    library0.Tools.RemoveIf( a => a is BDie die && die.Group == "Rollbend" );
                    using( var stream = BA.OpenWrite( "btool:0/bendtools.curl" ) ) Auswerfen.AuCurl.Save( library0, stream );
                }
            }

            // ValdanoAnalytics state depends on VALDANO license; evaluate here at first run of a new build
            // to avoid having to check every time
            if( Permit.Valdano )
            {
                bool on = BA.GetEnvSwitch( ValdanoAnalytics.Switch );
                if( FX.Env.ValdanoAnalyticsOn != on ) { FX.Env.ValdanoAnalyticsOn = on; FX.SaveSettings(); }
            }

            // Move folders of obsolete machine ids to their replacements
            foreach( KeyValuePair<int, int> kvp in Machine.ObsoleteMC )
                if( Directory.Exists( $"{FX.DataDir}/Machine/{kvp.Key}" ) )
                    if( !Directory.Exists( $"{FX.DataDir}/Machine/{kvp.Value}" ) )
                        try { Directory.Move( $"{FX.DataDir}/Machine/{kvp.Key}", $"{FX.DataDir}/Machine/{kvp.Value}" ); }
                        catch { }

            FX.Notes.Set( "MCSyncBuild", rev );
        }

    }
}
