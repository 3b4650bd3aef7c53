using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Dradetor.Monitor;
using Xunit;

namespace DradetorMonitor.Tests
{
    public class LiveFolderTests
    {
        /// <summary>The live-folder watcher under FolderWatcher, with its import step replaced by a list.</summary>
        class Recorder : PXWatcher
        {
            public readonly List<string> Seen = new List<string>();

            public Recorder(string dir) : base(new WatchSettings { FolderPath = dir }, 2000)
            {
                mProcessFSEventsInForeground = false;
                Init();
                EnableRaisingEvents = true;
            }

            protected override void ProcessEvents(string[] items)
            {
                lock (Seen) Seen.AddRange(items);
            }
        }

        [Fact]
        public void FileDroppedInLiveFolder_IsHandedOnOnce()
        {
            var dir = Path.Combine(Path.GetTempPath(), "livefolder-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                using var watcher = new Recorder(dir);
                var file = Path.Combine(dir, "job.csv");
                File.WriteAllText(file, "Part,Qty\nA,1\n");
                File.AppendAllText(file, "B,2\n");

                var sw = Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < 15000)
                {
                    lock (watcher.Seen) if (watcher.Seen.Count > 0) break;
                    Thread.Sleep(100);
                }
                Thread.Sleep(1000);

                lock (watcher.Seen) Assert.Equal(new[] { file }, watcher.Seen);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
