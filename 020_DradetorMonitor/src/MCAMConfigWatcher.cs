/*
 * Uses the same scheme as the data-folder config watcher, for the folder made by appending
 * "Machine" directly to PX.DataDir; Path.Combine with a single argument adds no separator. Init
 * subscribes to file events and loads mHashes from FX.GetConfig. Each debounced batch is filtered
 * by the ignore set and by unchanged hashes, and what remains is raised through ConfigChanged
 * before mHashes is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Dradetor;

namespace Dradetor.Monitor
{
    internal class MCAMConfigWatcher : PXWatcher
    {
        private Dictionary<string, string> mHashes = new Dictionary<string, string>();
        private static readonly StrSet sIgnore = new StrSet();
        public event Action<string[]> ConfigChanged;

        public MCAMConfigWatcher()
            : base( new WatchSettings() { FolderPath = System.IO.Path.Combine( PX.DataDir + "Machine" ), IncludeSubdirectories = true }, 3000 )
        {
            Init();
        }

        protected override void Init()
        {
            base.Init();
            FillHashes();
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

            // Walks backwards so that RemoveAt(i) on the copied list keeps matching items[i].
            for( int i = items.Length - 1; i >= 0; i-- )
            {
                string path = items[ i ];
                string dir = System.IO.Path.GetDirectoryName( path );
                string hash = null;

                // Because of &&, the hash is computed only for paths already known; unknown paths
                // count as changed.
                if( sIgnore.Contains( dir ) || sIgnore.Contains( path ) ||
                    mHashes.TryGetValue( path, out string oldHash ) && oldHash == ( hash = path.GetFileHash().ToS() ) )
                {
                    changed.RemoveAt( i );
                    continue;
                }

                if( hash.IsBlank() )
                    hash = path.GetFileHash().ToS();

                mHashes[ path ] = hash;
            }

            if( changed.IsBlank() )
                return;

            ConfigChanged?.Invoke( changed.ToArray() );
            // Replaces every hash stored in the loop above with the config list's values.
            FillHashes();
        }

        /// <summary>
        /// Set above zero stores the file hash; otherwise the path itself is stored.
        /// </summary>
        private string GetConfigHash( (string Path, string Tree, int Set) cfg )
        {
            if( cfg.Set > 0 )
            {
                return cfg.Path.GetFileHash().ToS();
            }

            return cfg.Path;
        }
    }
}
