/*
 * Watches the FX data folder and its subfolders and reports config files whose content has
 * actually changed. Init hooks the base file events, then fills mHashes from FX.GetConfig, keyed
 * by path with the Compare.StrIC comparer. After each debounced batch, ProcessEvents drops ignored
 * paths and paths whose current file hash equals the stored one, and records the hashes of the
 * rest. It then raises ConfigChanged with what is left and rebuilds mHashes from the config list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dradetor.Monitor
{
    internal class FluxConfigWatcher : PXWatcher
    {
        private Dictionary<string, string> mHashes = new Dictionary<string, string>();
        /// <summary>
        /// Shared by every instance; each construction adds the same entries again, and the set
        /// keeps them single. Entries are matched against a changed file's folder, its full path or
        /// its bare file name.
        /// </summary>
        private static readonly StrSet sIgnore = new StrSet();
        public event Action <string[]> ConfigChanged;

        public FluxConfigWatcher()
            : base( new WatchSettings() { FolderPath = FX.DataDir, IncludeSubdirectories = true }, 3000 )
        {
            // The base constructor subscribes to no file events, so Init must run here for any
            // batch to arrive.
            Init();
        }

        protected override void Init()
        {
            base.Init();
            FillHashes();
            // Compared with the folder of a change, so only files directly inside Recent are
            // skipped, not files deeper down.
            sIgnore.Add( System.IO.Path.Combine( FX.DataDir, "Recent" ) );
            // A bare file name, matched wherever it sits in the tree.
            sIgnore.Add( "manifest.ini" );
        }

        private void FillHashes()
        {
            IEnumerable<(string Path, string Tree, int Set)> configs = FX.GetConfig();

            mHashes = configs.ToDict(
                          x => x.Path,
                          x => GetConfigHash( x ),
                          Compare.StrIC );
        }

        protected override void ProcessEvents( string[] items )
        {
            if( items.IsBlank() )
                return;

            List<string> changed = items.ToList();

            // Walks backwards so RemoveAt(i) on changed, which starts as a copy of items, still
            // hits the same entry: with items [a,b,c] and b ignored, index 1 is removed and [a,c]
            // is reported.
            for( int i = items.Length - 1; i >= 0; i-- )
            {
                string path = items[ i ];
                string dir = System.IO.Path.GetDirectoryName( path );
                string fn = System.IO.Path.GetFileName( path );
                string hash = null;

                // Because of &&, the hash is computed only for paths already in mHashes; an
                // unknown path that is not ignored always counts as changed.
                if( sIgnore.Contains( dir ) || sIgnore.Contains( path ) || sIgnore.Contains( fn ) ||
                    mHashes.TryGetValue( path, out string oldHash ) && oldHash == ( hash = path.GetFileHash().ToS() ) )
                {
                    changed.RemoveAt( i );
                    continue;
                }

                // Reached with hash still null for paths that were not yet in mHashes.
                if( hash.IsBlank() )
                    hash = path.GetFileHash().ToS();

                mHashes[ path ] = hash;
            }

            if( changed.IsBlank() )
                return;

            ConfigChanged?.Invoke( changed.ToArray() );
            // Rebuilding replaces every hash the loop stored, including those of paths outside the
            // config list; when nothing changed, the early return keeps them.
            FillHashes();
        }

        /// <summary>
        /// Entries with Set above zero store their file's hash; others store their own path, so for
        /// them ProcessEvents compares a fresh hash against path text.
        /// </summary>
        private string GetConfigHash( (string Path, string Tree, int Set) cfg )
        {
            if( cfg.Set > 0 )
            {
                return cfg.Path.GetFileHash().ToS() ;
            }

            return cfg.Path;
        }
    }
}
