/*
 * Turns watched folders into live import folders. Start builds one watcher per enabled, existing
 * watch location, taken from the global settings and from each active folder with its own
 * settings, then turns them on; a database WatchSettingsChanged event runs Start again. Each
 * watcher first imports the files already present, then handles created or changed files: job
 * files through the spreadsheet import first, then other supported files as parts. Imported files
 * are moved or deleted, failed job files go to a folder named after the result, and unreadable
 * files wait in mPending for a retry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dradetor.Monitor
{
    internal class FolderWatcher : PXWatcher
    {
        private readonly Dradetor.WatchSettings mWatch;
        /// <summary>
        /// Files that could not be opened when tried; RetryPendingFiles feeds them back through
        /// ProcessEvents.
        /// </summary>
        private HashSet<string> mPending = new HashSet<string>();
        private static readonly List<FolderWatcher> Watchers = new List<FolderWatcher>();

        private FolderWatcher( Dradetor.WatchSettings set )
            : base( Get( set ), 500 )
        {
            mWatch = set;
            mProcessFSEventsInForeground = true;
            Init();
        }

        protected override void Init()
        {
            // Existing files are imported before the events are subscribed; no event arrives until
            // Start sets EnableRaisingEvents.
            ProcessDir();
            base.Init();
        }

        private void ProcessDir()
        {
            ProcessEvents( Directory.EnumerateFiles( mSet.FolderPath, "*.*", mSet.IncludeSubdirectories ?
                           SearchOption.AllDirectories : SearchOption.TopDirectoryOnly )
            .Where( x => x.IsFile() && PX.IsSupportedFile( x ) ).ToArray() );
        }

        protected override void ProcessEvents( string[] items )
        {
            List<string> files = new List<string>();

            // Two passes: job files are imported inside the loop and plain supported files only
            // afterwards, so CAD files a job moves or deletes are then skipped by the IsFile check
            // in ImportFile.
            foreach( string file in items )
            {
                if( !file.IsFile() )
                    continue;

                if( PX.IsSupportedJobFile( file ) )
                    ImportFile( file, true );
                else if( PX.IsSupportedFile( file ) )
                    files.Add( file );
            }

            foreach( string file in files )
            {
                ImportFile( file, false );
            }
        }

        private void ImportFile( string @file, bool isjob )
        {
            if( !file.IsFile() )
                return;

            Dradetor.WatchSettings set = mWatch;

            try
            {
                // A file that another process still holds cannot be opened; it is queued in
                // mPending instead of being imported.
                if( !CanReadFile( file ) )
                {
                    mPending.Add( file );
                    return;
                }

                FX.Init( PX.MainWin );
                bool imported = false;
                Act.Try( () =>
                {
                    if( isjob )
                    {
                        if( set.EnableSpreadsheetImport )
                        {
                            // Example: with AbortJobImportOnError set and the Orders option, the
                            // flags are FillIn | AbortOnMissing | ForceParts | AddRequest.
                            ENewJob import = ENewJob.FillIn;

                            if( set.AbortJobImportOnError )
                                import |= ENewJob.AbortOnMissing;

                            if( set.SpreadsheetImportOption == EImportOption.Orders )
                                import |= ENewJob.ForceParts | ENewJob.AddRequest;

                            if( set.SpreadsheetImportOption == EImportOption.Jobs )
                                import |= ENewJob.ForceJob | ENewJob.EditParts;

                            NewJob.CSVResult res = NewJob.ImportJob( file, import );

                            if( res.OK )
                            {
                                imported = true;

                                string dir = System.IO.Path.GetDirectoryName( file );

                                DBSet dbs = new DBSet();
                                {
                                    Job j = dbs.Jobs[ res.ID ];

                                    if( j != null )
                                    {
                                        dbs.Parts.Load( j.Items.Select( x => x.PartID ) );

                                        foreach( Part p in dbs.Parts )
                                        {
                                            if( !p.CADPath.IsBlank() )
                                            {
                                                // CADPath is taken relative to the job file's
                                                // folder; IsInFolder rejects results that leave it,
                                                // such as a path starting with "..".
                                                string cad = System.IO.Path.Combine( dir, p.CADPath );

                                                if( cad.IsFile() && IsInFolder( dir, cad ) )
                                                    ImportFile( cad );
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                if( !set.FailedTarget.IsBlank() )
                                {
                                    if( !res.OK )
                                    {
                                        MoveBadFiles( set, file, res.Result );
                                        // This leaves only the lambda; the move-or-delete step
                                        // below is skipped because the import did not succeed.
                                        return;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        DB.AddParts( new[] { file } );
                        imported = true;
                    }

                } );

                // Runs only when the import reported success.
                if( imported )
                    ImportFile( file );
                // Also reached after a failed import, so the file leaves the retry list unless an
                // exception was thrown.
                mPending.Remove( file );
            }
            catch( Exception x )
            {
                // Errors are only shown in developer mode; otherwise they are swallowed, and a
                // file already in mPending stays there.
                if( BA.DeveloperMC )
                    PXToast.Show( "Error", x.Message );
            }
            finally
            {
                // Whenever any file is still pending, including after an exception, a retry is
                // scheduled 5000 ms out.
                if( mPending.Count > 0 )
                    Act.Delay( RetryPendingFiles, 5000, int.MaxValue, true );

                if( !BA.Testing )
                    PX.PumpMessages();
            }

            // With Move, the file is copied over any same-named file in MoveTarget. A failed copy
            // leaves the source in place. Any other setting just deletes.
            void ImportFile( string file )
            {
                if( set.AfterImport == EAfterImport.Move )
                {
                    if( !set.MoveTarget.IsDir() )
                        Directory.CreateDirectory( set.MoveTarget );

                    string movefile = System.IO.Path.Combine( set.MoveTarget, System.IO.Path.GetFileName( file ) );

                    try
                    {
                        File.Copy( file, movefile, true );
                    }
                    catch
                    {
                        return;
                    }
                }

                file.DeletePath();
            }
        }

        private void MoveBadFiles( Dradetor.WatchSettings set, string file, NewJob.ECSVResult res )
        {
            if( file.IsBlank() )
                return;

            try
            {
                // Failed files are sorted into a subfolder of FailedTarget named after the
                // translated result.
                string target = System.IO.Path.Combine( set.FailedTarget, XLator.XL( res ) );

                if( !target.IsDir() )
                    Directory.CreateDirectory( target );

                try
                {
                    File.Copy( file, System.IO.Path.Combine( target, System.IO.Path.GetFileName( file ) ), true );
                }
                catch
                {
                    // A failed copy returns before the delete, so the source stays in place.
                    return;
                }

                file.DeletePath();
            }
            catch( Exception x )
            {
                if( BA.DeveloperMC )
                    PXToast.Show( "Error", x.Message );
            }
        }

        /// <summary>
        /// Opens the file and closes it at once; any exception, such as a sharing violation, gives
        /// false.
        /// </summary>
        private static bool CanReadFile( string file )
        {
            try
            {
                using( FileStream fs = File.OpenRead( file ) )
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        private static bool IsInFolder( string folder, string path )
        {
            string root = System.IO.Path.GetFullPath( folder );

            // The trailing separator keeps C:\Jobs from matching C:\Jobs2\a.step; GetFullPath
            // resolves ".." before the comparison.
            if( !root.EndsWith( System.IO.Path.DirectorySeparatorChar ) )
                root += System.IO.Path.DirectorySeparatorChar;

            return System.IO.Path.GetFullPath( path ).StartsWith( root, StringComparison.OrdinalIgnoreCase );
        }

        private void RetryPendingFiles()
        {
            if( mPending.Count == 0 )
                return;

            // Snapshot, then clear: files that are still unreadable are added back by ImportFile
            // during ProcessEvents.
            var todo = mPending.ToArray();
            mPending.Clear();

            if( todo != null )
                ProcessEvents( todo );
        }

        /// <summary>
        /// Runs once, before the class is first used, and subscribes to settings changes for the
        /// life of the process.
        /// </summary>
        static FolderWatcher()
        {
            Net.DBEvents.DBChanged += DBEvents_DBChanged;
            Net.DBEvents.Watch( Net.EventID.WatchSettingsChanged );
        }

        private static void DBEvents_DBChanged( Net.EventData[] obj )
        {
            if( obj.Any( x => x.Event == Net.EventID.WatchSettingsChanged ) )
            {
                FolderWatcher.Start();
            }
        }

        public static void Start()
        {
            // Bit 1 is set when watchers were running, bit 2 when at least one was created: 0
            // shows nothing, 1 (all removed) WatchRestart, 2 (none before) WatchCreated, 3
            // (replaced) WatchRestored.
            int mode = 0;
            void AddWatcher( Dradetor.WatchSettings set )
            {
                if( set == null || !set.EnableLiveFolder || !set.WatchLocation.IsDir() )
                    return;

                mode |= 2;

                // The outer lock on Watchers is held by the same thread, and Monitor locks allow
                // re-entry.
                lock( Watchers )
                {
                    Watchers.Add( new FolderWatcher( set ) );
                }
            }

            lock( Watchers )
            {
                if( !Watchers.IsBlank() )
                {
                    mode = 1;
                    Stop();
                }

                AddWatcher( PX.Settings.Watch );

                foreach( Id id in DB.QueryCol<Id>( "SELECT ID FROM Folders WHERE Folders.SettingsID > 0 AND Folders.Active='True'" ) )
                    AddWatcher( DB.GetFolder( id )?.Settings.Watch );

                if( !Watchers.IsBlank() )
                    Watchers.ForEach( x =>
                    {
                        // A FileSystemWatcher starts with EnableRaisingEvents false, so the new
                        // watchers only report changes from here on.
                        x.EnableRaisingEvents = true;  //start watching;
                    } );

                if( mode > 0 )
                {
                    Str s = Str.WatchRestart;

                    if( mode == 2 )
                        s = Str.WatchCreated;

                    if( mode == 3 )
                        s = Str.WatchRestored;

                    PXToast.Show( XLator.XL( Str.MsgWatchChanged ), XLator.XL( Str.MsgWatchStarted, s ) );
                }
            }
        }

        public static void Stop()
        {
            lock( Watchers )
            {
                if( Watchers.IsBlank() )
                    return;

                Watchers.ForEach( x =>
                {
                    x.EnableRaisingEvents = false; //stop watching
                } );

                Watchers.Clear();
            }
        }

        private static PXWatcher.WatchSettings Get( Dradetor.WatchSettings set )
        {
            PXWatcher.WatchSettings wset = new PXWatcher.WatchSettings();
            wset.FolderPath = set.WatchLocation;
            wset.IncludeSubdirectories = set.WatchRecursive;
            // Deletions are left out here, unlike the base default.
            wset.Changes = WatcherChangeTypes.Created | WatcherChangeTypes.Changed;
            return wset;
        }
    }
}
