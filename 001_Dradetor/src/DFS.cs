/*
 * Deletes files and directories at once when it can, and otherwise records their paths, one per
 * line, in a shared list file that a 20-second timer retries until each deletion succeeds. The
 * public delete calls try the deletion directly. A failure appends the path to the list and starts
 * the timer. The timer handler reloads the list into sToDo, deletes what it can and rewrites the
 * file without the removed entries. Every read or write of the list file runs inside DoSafe, which
 * holds a named system mutex so that processes sharing the file do not interleave their updates.
 */
using System;
using System.Threading;
using System.Linq;


using System.IO;
using System.Collections.Generic;

namespace Dradetor
{
    /// <summary>
    /// Wrapper class around the deferred file and directory deletion service
    /// </summary>
    public static class DFS
    {
        /// <summary>
        /// In-memory copy of the list file, rebuilt by ReadAll before each change. The
        /// case-insensitive comparer collapses paths that differ only in letter case, so duplicate
        /// lines written by Append disappear on the next rewrite.
        /// </summary>
        static HashSet<string> sToDo = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// An empty path or the current path is ignored. The directory is created before sDBFile
        /// changes, so if CreateDirectory throws, the exception leaves through DoSafe and the old
        /// path stays.
        /// </summary>
        public static void SetDBFile(string strfile)
        {
            if (String.IsNullOrEmpty(strfile) || strfile.Equals(sDBFile))
                return;
            DoSafe(() =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(strfile));
                sDBFile = strfile;
            });
        }
        /// <summary>
        /// Drops a pending path from the list without deleting anything. The file is rewritten only
        /// when the path was actually listed, matched without regard to case.
        /// </summary>
        public static void RemovePath(string path)
        {
            if (String.IsNullOrEmpty(path))
                return;
            DoSafe(() =>
            {
                ReadAll();
                if (sToDo.Remove(path))
                    WriteAll();
            });
        }
        /// <summary>
        /// mark file for Delete
        /// </summary>
        /// <param name="filepath">string : actual filepath to file</param>
        public static void DeleteFile(string filepath)
        {
            if (String.IsNullOrEmpty(filepath))
                return;
            // Any exception from the immediate delete is kept from the caller; the path is queued
            // instead and retried by the timer.
            try
            {
                if (File.Exists(filepath))
                    File.Delete(filepath);
            }
            catch (Exception)
            {
                Append(filepath);
            }
        }
        public static void DeleteDirectory(string dirpath)
        {
            if (String.IsNullOrEmpty(dirpath))
                return;
            try
            {
                // The directory is removed with its contents; on failure the whole directory path
                // is queued, not the entries that resisted.
                if (Directory.Exists(dirpath))
                    Directory.Delete(dirpath, true);
            }
            catch (Exception)
            {
                Append(dirpath);
            }
        }
        #region private
        /// <summary>
        /// Created by Start and cleared by Stop; non-null means retries are already scheduled.
        /// </summary>
        private static System.Timers.Timer sTimer = null;
        private static string sDBFile = null;
        /// <summary>
        /// Named handle shared across processes, opened lazily by AcquireMutex and disposed by
        /// Stop.
        /// </summary>
        private static Mutex SyncMutex = null;
        private static void Start()
        {
            // Multiple calls to launch should be ignored
            if (sTimer != null)
                return;
            // Registered only together with the timer, so on exit the timer stops and the mutex
            // handle is disposed.
            AppDomain.CurrentDomain.ProcessExit += (o, e) => Stop();
            var assembly = System.Reflection.Assembly.GetCallingAssembly();
            if (assembly == null)
                assembly = System.Reflection.Assembly.GetEntryAssembly();
            // Without an assembly no timer is created, so a later Append calls Start again.
            if (assembly == null)
                return;
            var name = Path.GetFileNameWithoutExtension(assembly.Location);
            // The default name comes from the assembly file, e.g. Tool.exe gives Tool_DFS_.dat; a
            // path already set through SetDBFile is kept.
            if (String.IsNullOrEmpty(sDBFile))
                sDBFile = Path.Combine(BA.GetLocalFile(name + "_DFS_.dat"));
            // Elapsed runs on thread-pool threads, so retries can overlap with calls from other
            // threads; DoSafe serializes them.
            sTimer = new System.Timers.Timer(20000);
            sTimer.Elapsed += DeleteAndRemove;
            sTimer.Start();
            return;
        }
        private static void AcquireMutex()
        {
            // Opens the mutex if another process created it, otherwise creates it unowned; the
            // handle is reused until Stop.
            if (SyncMutex != null)
                return;
            bool iscreated;
            // As mutexes are system-wide and per-user, opening shouldn't throw from a user-progess
            try { SyncMutex = Mutex.OpenExisting("Atom.DeleteFileServiceMutex"); }
            // Not existing yet, create it
            catch (Exception) { SyncMutex = new Mutex(false, "Atom.DeleteFileServiceMutex", out iscreated); }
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
            return;
        }
        private static void DeleteAndRemove(Object obj, System.Timers.ElapsedEventArgs e)
        {
            DoSafe(() =>
            {
                ReadAll();
                // Take a copy
                var deletedone = false;
                // Enumerating a snapshot lets entries be removed from sToDo inside the loop.
                foreach (var path in sToDo.ToArray())
                {
                    var success = true;
                    try
                    {
                        // A path that is neither a file nor a directory counts as done and is
                        // dropped.
                        if (File.Exists(path))
                            File.Delete(path);
                        else if (Directory.Exists(path))
                            Directory.Delete(path, true);
                    }
                    catch { success = false; }
                    if (success)
                        deletedone |= sToDo.Remove(path);
                }
                // The file is rewritten only when something was removed.
                if (deletedone)
                    WriteAll();
            });
        }

        private static void Append(params string[] paths)
        {
            if (paths == null || paths.Length == 0)
                return;
            // Start runs before the write so that sDBFile has its default name. Write errors are
            // swallowed and leave the path unrecorded.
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
                catch { }
            });
            Start();
        }

        private static void DoSafe(Action act)
        {
            AcquireMutex();
            var isrelease = true;
            try
            {
                // If the previous owner ended without releasing, WaitOne throws
                // AbandonedMutexException but this thread still holds the mutex, so the handler
                // runs act and the finally block releases it. Exceptions from act propagate after
                // the release.
                SyncMutex.WaitOne();
                act();
            }
            catch (AbandonedMutexException)
            {
                act();
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // The wait did not take the mutex, so releasing it is skipped.
                isrelease = false;
            }
            finally
            {
                if (isrelease)
                    SyncMutex.ReleaseMutex();
            }
        }
        private static void ReadAll()
        {
            try
            {
                // A missing file yields an empty set; read errors are swallowed and also leave the
                // set empty.
                sToDo.Clear();
                if (File.Exists(sDBFile))
                    File.ReadAllLines(sDBFile).ForEach(x => sToDo.Add(x));
            }
            catch { }
        }
        private static void WriteAll()
        {
            try
            {
                // An empty list deletes the file, so an absent file means nothing is pending; I/O
                // errors are ignored.
                if (sToDo.Count > 0)
                    File.WriteAllLines(sDBFile, sToDo);
                else
                    File.Delete(sDBFile);
            }
            catch { }
        }
        #endregion
    }
}
