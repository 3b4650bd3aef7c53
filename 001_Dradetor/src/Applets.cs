/*
 * Finds helper executables named like *.Cmd.exe next to the program and in an Apps subfolder, and
 * runs each one as a hidden process given an operation name and at most one quoted argument. A
 * tool describes itself through its Version output: a number on the first line, then
 * Op=extension-list lines that decide which operations and files it serves. Before a real
 * operation, Do pings the tool and keeps the key=value pairs it prints as context for later runs.
 * The exit code and output of the latest run of any tool sit in static fields.
 */
using Dradetor.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dradetor
{
    public class Applets
    {

        /// <summary>
        /// One external tool. Reading Ops or Version for the first time runs the tool's Version
        /// operation, so sorting or querying tools starts processes.
        /// </summary>
        public class Cmd : IComparable<Cmd>
        {
            public string Name { get; }
            public string FName { get; }
            public string Exe { get; }

            public Dictionary<CmdOp, string[]> Ops { get { Init(); return mOps; } }
            public double Version { get { Init(); return mVersion; } }

            private Dictionary<CmdOp, string[]> mOps;

            /// <summary>Whether the tool does the operation on the file (by its extension).</summary>
            public bool CanDo(CmdOp op, string file)
                => Ops.TryGetValue(op, out var exts) && exts != null && exts.Any(e => file?.EndsWith(e.Trim(), StringComparison.OrdinalIgnoreCase) == true);
            private double mVersion;
            private readonly Dictionary<string, string> mExtra = new();
            /// <summary>
            /// Pairs from the last successful ping. Exec exports them on every run, and Reset
            /// clears them.
            /// </summary>
            private readonly Dictionary<string, string> mContext = new();
            /// <summary>
            /// Stays null until a ping, a Reset and a second ping have all failed; it is then set
            /// from mExitCode.AppNotAvailable(), and when true ConnectionOK stops trying for the
            /// life of this object.
            /// </summary>
            private bool? mNotAvailable;
            private bool mConnectionOK;

            public Cmd(string exe)
            {
                Exe = exe;
                Name = Path.GetFileName(exe);
                FName = Name.Split('.').FirstOrDefault(); // Full name stops before the first '.'
            }

            /// <summary>
            /// Connects first, then runs op once. A SessionExpired result makes CheckOK clear the
            /// connection flag, so the second ConnectionOK pings again and the operation is retried
            /// a single time; any other failure returns false at once.
            /// </summary>
            public bool Do(CmdOp op, string arg, string workdir = null)
            {
                if (!ConnectionOK())
                {
                    return false;
                }
                if (CheckOK(Exec(op, arg, workdir)))
                {
                    return true;
                }
                if (mExitCode == CmdCode.SessionExpired)
                {
                    if (!ConnectionOK())
                    {
                        return false;
                    }
                    return CheckOK(Exec(op, arg, workdir));
                }
                return false;
            }

            /// <summary>
            /// mOut and mExitCode are static, so this returns the last Exec of whichever tool ran
            /// most recently; read it straight after the run of interest.
            /// </summary>
            public static (CmdCode Code, string[] Out) GetStatus()
            {
                return (mExitCode, mOut);
            }

            private static string[] mOut;
            private static CmdCode mExitCode;

            private void Init()
            {
                if (mOps != null)
                {
                    return;
                }
                mOps = new();
                // The parse reads the shared mOut right after Exec. On failure or blank output
                // mOps stays empty rather than null, so the tool is not asked again, offers no
                // operations and keeps Version 0.
                if (!CheckOK(Exec(CmdOp.Version)) || mOut.IsBlank())
                {
                    return;
                }

                double.TryParse(mOut.FirstOrDefault(), out mVersion);

                foreach (var l in mOut.Skip(1))
                {
                    var kv = l.Split('=');
                    if (Enum.TryParse(kv[0], out CmdOp op))
                    {
                        IEnumerable<string> opv = kv.Last().SplitCSV();
                        if (op == CmdOp.PreImport)
                        {
                            // Adds a dotted copy of each extension so CanDo matches either form:
                            // "job,.tx" becomes job, .tx, .job, .tx.
                            opv = opv.Concat(opv.Select(x => x[0] == '.' ? x : "." + x));
                        }
                        mOps[op] = opv.ToArray();
                    }
                    else
                    {
                        mExtra[kv[0]] = kv.Last();
                    }
                }
            }

            /// <summary>
            /// Besides testing the code, drops the connection flag on SessionExpired so the next
            /// ConnectionOK pings again.
            /// </summary>
            private bool CheckOK(CmdCode code)
            {
                if (code.OK())
                {
                    return true;
                }
                if (code == CmdCode.SessionExpired)
                {
                    mConnectionOK = false;
                }
                return false;
            }

            /// <summary>
            /// Skips the ping when already connected. A failed ping triggers Reset, which also
            /// forgets the stored context, and then one more ping before giving up.
            /// </summary>
            private bool ConnectionOK()
            {
                if (mConnectionOK)
                {
                    return true;
                }
                if (mNotAvailable == true)
                {
                    return false;
                }

                if (!CheckOK(Exec(CmdOp.Ping)))
                {
                    Reset();
                    if (!CheckOK(Exec(CmdOp.Ping)))
                    {
                        mNotAvailable = mExitCode.AppNotAvailable();
                        return false;
                    }
                }

                // mOut holds the successful ping's output here; only lines that split into exactly
                // two parts on '=' become context.
                if (!mOut.IsBlank())
                {
                    foreach (var l in mOut)
                    {
                        var @var = l.Split('=');
                        if (@var.Length == 2)
                        {
                            mContext[@var[0]] = @var[1];
                        }
                    }
                }

                mConnectionOK = true;
                return true;
            }

            /// <summary>
            /// Runs the tool hidden as "Op" or 'Op "arg"'; callers join several arguments with '" "'
            /// inside arg, so the tool receives them apart. The stored context, the parent window
            /// handle and the emulation flag are passed through this process's environment, so they
            /// stay set for later runs of other tools too.
            /// </summary>
            public CmdCode Exec(CmdOp op, string args = null, string workdir = null)
            {
                mOut = null;
                if (!workdir.IsBlank())
                {
                    try
                    {
                        Directory.CreateDirectory(workdir);
                    }
                    catch { }
                }
                mContext.ForEach(x => Environment.SetEnvironmentVariable(x.Key, x.Value));
                if (PX.MainWin != null)
                {
                    Environment.SetEnvironmentVariable("ParentWindow", PX.TopWindow.GetHandle().ToString());
                }
                if (BA.Testing)
                {
                    Environment.SetEnvironmentVariable("Emulation", "1");
                }
                // Example: PreImport with arg C:\a.job gives the command line PreImport
                // "C:\a.job".
                args = args == null ? $"{op}" : $"{op} \"{args}\"";
                int exitCode;
                mOut = BA.RunHiddenCommandLineApp(Exe, args, out exitCode, null, workdir);
                var code = (CmdCode)exitCode;
                mExitCode = code;
                return code;
            }

            private bool Reset()
            {
                Exec(CmdOp.Reset);
                mContext.Clear();
                return mExitCode.OK();
            }

            public override string ToString()
            {
                return Name;
            }

            /// <summary>
            /// Reading Version runs Init, so comparing two tools can start both processes. Exe
            /// breaks the remaining ties.
            /// </summary>
            public int CompareTo(Cmd other)
            { // Sort by name ascending followed by version ascending
                int comp = Name.CompareTo(other.Name);
                if (comp != 0)
                {
                    return comp;
                }
                comp = Version.CompareTo(other.Version);
                if (comp != 0)
                {
                    return comp;
                }
                return Exe.CompareTo(other.Exe);
            }
        }

        /// <summary>
        /// Filled on the first use of Cmds and never reloaded.
        /// </summary>
        private static List<Cmd> sCmds;

        public static Cmd ByName(string name) => Cmds.FirstOrDefault(x => x.Name == name);

        /// <summary>
        /// The task's extension list must contain tech and, when brand is given, brand as well;
        /// both are looked up in that same list.
        /// </summary>
        public static IEnumerable<Cmd> GetApps(string tech, CmdOp task, string brand)
        {
            foreach (var c in Cmds)
            {
                if (c.Ops.TryGetValue(task, out var t))
                {
                    if (t.ContainsIC(tech))
                    {
                        if (brand.IsBlank() || t.ContainsIC(brand))
                        {
                            yield return c;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the first discovered tool whose PreImport list matches the end of the file name;
        /// returns false when none matches or the run fails.
        /// </summary>
        public static bool PreImport(string file, string workdir)
        {
            if (Cmds.IsBlank())
            {
                return false;
            }
            var app = Cmds.FirstOrDefault(x => x.CanDo(CmdOp.PreImport, file));
            if (app == null)
            {
                return false;
            }
            return app.Do(CmdOp.PreImport, file, workdir);
        }

        /// <summary>
        /// Runs Version again for each tool that can pre-import. Lines are walked from the last one
        /// down to the second, so the version line is skipped and a PreImport line only counts when
        /// an ImportTypes line listing job comes after it. Example: output 2.1 / PreImport=tx /
        /// ImportTypes=job, with exit code Success, adds .tx.
        /// </summary>
        public static List<string> GetJobFileTypes()
        {
            List<string> knownExts = new();
            foreach (var c in Cmds.Where(x => x.Ops.ContainsKey(CmdOp.PreImport)))
            {
                c.Exec(CmdOp.Version);
                // Get output from last cmd
                var (code, output) = Cmd.GetStatus();
                if (code != CmdCode.Success)
                {
                    continue;
                }
                bool defJob = false;
                for (int i = output.Length - 1; i > 0; --i)
                {
                    var parts = output[i].Split('=');
                    if (parts.IsBlank())
                    {
                        continue;
                    }
                    if (!Enum.TryParse(parts[0], out CmdOp op))
                    {
                        continue;
                    }
                    var args = parts.Last();
                    if (op == CmdOp.ImportTypes)
                    {
                        // A value with a colon after its first character goes through
                        // GetSupportedJobExtensionsAsCSV, and each resulting extension gets a
                        // leading dot.
                        if (args.IndexOf(":") > 0)
                        {
                            knownExts.AddRange(args.GetSupportedJobExtensionsAsCSV().SplitCSV().Select(x => x.Trim()).Select(x => x[0] == '.' ? x : "." + x));
                        }
                        else if (args.SplitCSV().ContainsIC("job"))
                        {
                            defJob = true;
                        }
                        continue;
                    }
                    if (defJob && op == CmdOp.PreImport)
                    {
                        knownExts.AddRange(args.SplitCSV().Select(x => x[0] == '.' ? x : "." + x));
                    }
                }
            }
            return knownExts.Distinct().ToList();
        }

        private static List<Cmd> Cmds => LoadApps();

        private static List<Cmd> LoadApps()
        {
            if (sCmds != null)
            {
                return sCmds;
            }
            sCmds = new();
            var dirs = new List<string> { BA.GetLocalFile(""), BA.GetLocalFile("Apps") };
            if (!dirs.Last().IsDir())
            {
                dirs.RemoveLast();
            }
            foreach (var wild in "*.Cmd.exe|*.Cmd.*.exe".Split('|'))
            {
                foreach (var dir in dirs)
                {
                    foreach (var f in Directory.GetFiles(dir, wild))
                    {
                        sCmds.Add(new Cmd(f));
                    }
                }
            }
            // Sorting by name, version and path, then keeping the last entry for each name, leaves
            // the highest version of each tool file name. The same file found by both patterns, or
            // the same name found in both folders, also collapses to one entry. The sort reads
            // Version, so each tool runs here.
            if (sCmds.Count > 1)
            {
                // Remove old versions of files
                sCmds = sCmds.Sorted().GroupBy(x => x.Name).Select(x => x.Last()).ToList();
            }
            return sCmds;
        }
    }
}
