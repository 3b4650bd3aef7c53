/*
 * Deletes files or directories right away; when a deletion throws, the path is added to a list
 * file with one path per line, and a timer retries the list every 20 seconds. Every access to that
 * list goes through DoSafe, which holds a named system-wide mutex so that processes sharing the
 * list file take turns. The in-memory set sToDo is reloaded from the file before each change and
 * written back afterwards, so the file is the record that counts. The timer and the mutex are
 * created only when the first failed deletion is queued, and Stop releases them at process exit.
 */
namespace Atom
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Timers;
    using System.Threading;
    using System.Reflection;
    using System.Collections.Generic;

    public static class DeleteFileService
    {
        private static System.Timers.Timer sTimer;
        private static string sDBFile;

        /// <summary>
        /// Set the file that keeps the list of paths still to be removed
        /// </summary>
        /// <param name="strfile">Full path</param>
        public static void SetDBFile(string strfile)
        {
            // Empty or unchanged paths are ignored. The folder is created under the mutex before
            // the path is adopted, so if CreateDirectory throws, the exception reaches the caller
            // and sDBFile keeps its old value.
            if (string.IsNullOrEmpty(strfile) || strfile.Equals(sDBFile))
                return;
            DoSafe(() =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(strfile));
                sDBFile = strfile;
            });
        }

        /// <summary>
        /// Drop a path from the list of paths still to be removed
        /// </summary>
        /// <param name="path">Full path</param>
        public static void RemovePath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;
            DoSafe(() =>
            {
                // Reloading first keeps entries that other processes appended since the last read;
                // the file is rewritten only when the path was actually in the list.
                ReadAll();
                if (sToDo.Remove(path))
                    WriteAll();
            });
        }

        /// <summary>
        /// Remove a file
        /// </summary>
        /// <param name="filepath">Full path</param>
        public static void DeleteFile(string filepath)
        {
            DeleteFileAsync(filepath, true);
        }

        /// <summary>
        /// Remove a directory
        /// </summary>
        /// <param name="dirpath">Full path</param>
        public static void DeleteDirectory(string dirpath)
        {
            DeleteFileAsync(dirpath, false);
        }

        /// <summary>
        /// Runs synchronously, whatever its name. A missing path, or a path of the other kind, is
        /// ignored without error; only a deletion that throws is queued for the timer.
        /// </summary>
        static void DeleteFileAsync(string filepath, bool isfile)
        {
            if (string.IsNullOrEmpty(filepath))
                return;
            try
            {
                if (isfile && File.Exists(filepath))
                    File.Delete(filepath);     
                else if (!isfile && Directory.Exists(filepath))
                    Directory.Delete(filepath, true);
            }
            catch (Exception)
            {
                Append(filepath);
            }
        }

        private static void Start()
        {
            // Only the first queued failure starts the timer; later calls return here.
            if (sTimer != null)
                return;

            AppDomain.CurrentDomain.ProcessExit += (sender, args) => Stop();

            // The assembly's file name is the prefix of the default list file. If no assembly is
            // found, no timer starts, and the next Append tries Start again.
            Assembly assembly = Assembly.GetCallingAssembly();
            if (assembly == null)
                assembly = Assembly.GetEntryAssembly();
            if (assembly == null)
                return;

            string name = Path.GetFileNameWithoutExtension(assembly.Location);
            // A path set earlier through SetDBFile takes precedence; otherwise the list sits
            // beside the assembly that Util.GetLocalFile resolves.
            if (string.IsNullOrEmpty(sDBFile))
                sDBFile = Util.GetLocalFile(name + "_DFS_.dat");

            // 20000 ms, so a retry pass every 20 seconds on a thread-pool thread.
            sTimer = new System.Timers.Timer(20000);
            sTimer.Elapsed += DeleteAndRemove;
            sTimer.Start();
        }

        private static void AcquireMutex()
        {
            // Opens the mutex if another process already created it, otherwise creates it without
            // taking ownership; the instance is kept until Stop.
            if (SyncMutex != null)
                return;
            bool createdNew = false;
            try
            {
                SyncMutex = Mutex.OpenExisting("Atom.DeleteFileServiceMutex");
            }
            catch (Exception)
            {
                SyncMutex = new Mutex(false, "Atom.DeleteFileServiceMutex", out createdNew);
            }
        }

        private static void Stop()
        {
            if (sTimer != null)
            {
                sTimer.Stop();
                sTimer = null;
            }
            if (SyncMutex != null)
            {
                SyncMutex.Dispose();
                SyncMutex = null;
            }
        }

        private static void DeleteAndRemove(object obj, ElapsedEventArgs e)
        {
            DoSafe(() =>
            {
                ReadAll();
                bool changed = false;
                // Iterates over a copy because entries are removed from sToDo inside the loop.
                foreach (string path in sToDo.ToArray())
                {
                    // Stays true when the path no longer exists, so entries for vanished paths are
                    // dropped too; a path that still fails stays for the next tick.
                    bool removed = true;
                    try
                    {
                        if (File.Exists(path))
                            File.Delete(path);
                        else if (Directory.Exists(path))
                            Directory.Delete(path, true);
                    }
                    catch
                    {
                        removed = false;
                    }
                    if (removed)
                        changed |= sToDo.Remove(path);
                }
                if (changed)
                    WriteAll();
            });
        }

        /// <summary>
        /// Appends lines without reading the file first, so the same path can appear twice; ReadAll
        /// merges duplicates in the set. Write errors are swallowed.
        /// </summary>
        private static void Append(params string[] paths)
        {
            if (paths == null || paths.Length == 0)
                return;
            // Start runs before the write so that sDBFile has its default value when none was set.
            Start();
            DoSafe(() =>
            {
                try
                {
                    if (!File.Exists(sDBFile))
                        File.WriteAllLines(sDBFile, paths);
                    else
                        File.AppendAllLines(sDBFile, paths);
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Runs act while holding the named mutex, so each read-modify-write of the list happens in
        /// turn across processes. An AbandonedMutexException from WaitOne still grants ownership,
        /// so act runs in the handler. When the handle cannot be opened, nothing was acquired and
        /// the release is skipped. Other exceptions from act reach the caller after the mutex is
        /// released.
        /// </summary>
        private static void DoSafe(Action act)
        {
            AcquireMutex();
            bool release = true;
            try
            {
                try
                {
                    SyncMutex.WaitOne();
                    act();
                }
                catch (AbandonedMutexException)
                {
                    act();
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    release = false;
                }
            }
            finally
            {
                if (release)
                    SyncMutex.ReleaseMutex();
            }
        }

        private static void ReadAll()
        {
            try
            {
                // Cleared first so the set mirrors the file exactly. A missing file leaves the set
                // empty, and read errors are swallowed.
                sToDo.Clear();
                if (File.Exists(sDBFile))
                    File.ReadAllLines(sDBFile).ForEach(x => sToDo.Add(x));
            }
            catch
            {
            }
        }

        private static void WriteAll()
        {
            try
            {
                // An empty list deletes the file rather than leaving an empty one. Errors are
                // swallowed, so the file can lag behind the set until the next successful write.
                if (sToDo.Count > 0)
                    File.WriteAllLines(sDBFile, sToDo);
                else
                    File.Delete(sDBFile);
            }
            catch
            {
            }
        }

        private static Mutex SyncMutex = null;
        /// <summary>
        /// Ordinal, case-insensitive matching, so paths that differ only in letter case count as
        /// one entry.
        /// </summary>
        private static HashSet<string> sToDo = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}
