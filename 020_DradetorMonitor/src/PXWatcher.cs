/*
 * Base class for the monitor's folder watchers: a FileSystemWatcher that collects changed file
 * paths and hands them in batches to ProcessEvents. Each event adds its path to mItems and
 * schedules HandleEvents after the trigger delay. HandleEvents waits until a full delay has passed
 * since the last processed batch, then takes and clears the set under a lock and calls
 * ProcessEvents. Subclasses call Init to subscribe and override ProcessEvents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dradetor.Monitor
{
    internal class PXWatcher : FileSystemWatcher
    {
        /// <summary>
        /// Start time of the last processed batch; it starts at default(DateTime), so the first
        /// batch is never held back.
        /// </summary>
        private DateTime mTSLast;
        protected readonly WatchSettings mSet;
        private readonly int mTriggerDelay;
        protected bool mProcessFSEventsInForeground = true;

        protected readonly StrSet mItems = new StrSet();

        protected PXWatcher( WatchSettings set, int delayTrigger = 3000 )
            : base( set.FolderPath )
        {
            // Keeps the delay between 250 and 10000 ms: 20000 becomes 10000, while 500 stays 500.
            mTriggerDelay = IntExtensions.Clamp( delayTrigger, 250, 10000 );
            mSet = set;
            IncludeSubdirectories = set.IncludeSubdirectories;
        }

        /// <summary>
        /// Subscribes only the event kinds set in mSet.Changes; the constructor leaves this step to
        /// the subclasses, each of which calls it from its own constructor.
        /// </summary>
        protected virtual void Init()
        {
            if( mSet.Changes.HasFlag( WatcherChangeTypes.Created ) )
                Created += OnFSEvent;

            if( mSet.Changes.HasFlag( WatcherChangeTypes.Changed ) )
                Changed += OnFSEvent;

            if( mSet.Changes.HasFlag( WatcherChangeTypes.Deleted ) )
                Deleted += OnFSEvent;
        }

        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );
        }

        private void OnFSEvent( object sender, FileSystemEventArgs e )
        {
            if( e.FullPath.IsDir() )
                return;

            lock( mItems )
            {
                // The set drops repeats, so many writes to one file give one entry per batch.
                mItems.Add( e.FullPath );
            }

            // Every event schedules its own HandleEvents call; a call that finds the set already
            // emptied returns at once.
            Act.Delay( HandleEvents, mTriggerDelay, int.MaxValue, mProcessFSEventsInForeground );
        }

        private void HandleEvents()
        {
            DateTime ts = DateTime.Now;

            // Example with 3000 ms: after a batch at t=0, a call at t=1000 is rescheduled, so the
            // next batch runs no earlier than t=3000.
            if( ( ts - mTSLast ).TotalMilliseconds < mTriggerDelay )
            {
                Act.Delay( HandleEvents, mTriggerDelay, int.MaxValue, mProcessFSEventsInForeground );
                return;
            }

            string[] todo = null;

            lock( mItems )
            {
                todo = mItems.ToArray();
                mItems.Clear();
            }

            if( todo.IsBlank() )
                return;

            ProcessEvents( todo );
            // ts was taken before processing, so the gap is counted from the start of the batch.
            mTSLast = ts;

            PX.PumpMessages();
        }

        protected virtual void ProcessEvents( string[] items )
        {
        }

        protected class WatchSettings
        {
            public string FolderPath;
            public bool IncludeSubdirectories;
            public WatcherChangeTypes Changes = WatcherChangeTypes.Created | WatcherChangeTypes.Deleted | WatcherChangeTypes.Changed;
        }

        /// <summary>
        /// A string set that uses the Compare.StrIC comparer for lookups and duplicates.
        /// </summary>
        protected class StrSet : HashSet<string>
        {
            public StrSet() : base( Compare.StrIC )
            {
            }
        }
    }
}
