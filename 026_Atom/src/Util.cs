/*
 * Independent static helpers with no shared state: clamping, deep cloning, a packed 1980-based
 * timestamp and its inverse, text extraction from DXF drawings, directory and file enumeration,
 * path helpers, hidden process launching and masked console input.
 */
namespace Atom {
    using System;
    using System.Text;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;

    public static class Util {
        /// <summary>
        /// Calls are removed entirely unless DEBUG is defined. Throws when TypeDescriptor finds no
        /// property of that name on obj.
        /// </summary>
        [Conditional("DEBUG")]
        [DebuggerStepThrough()]
        public static void VerifyPropertyName<T>(T obj, String propertyName) {
            if (TypeDescriptor.GetProperties(obj)[propertyName] == null)
                throw new Exception(String.Format("Property {0} is not defined on Type {1}",
                    propertyName, obj.GetType().FullName));
        }

        /// <summary>
        /// max is checked last, so it wins when min exceeds max: value 5 with min 10 and max 3
        /// becomes 10, then 3.
        /// </summary>
        public static void Clamp<T>(ref T value, T min, T max) where T : IComparable {
            if (value.CompareTo(min) < 0)
                value = min;
            if (value.CompareTo(max) > 0)
                value = max;
        }

        /// <summary>
        /// The same checks in reverse order, so min wins when min exceeds max: value 5 with min 10
        /// and max 3 becomes 3, then 10.
        /// </summary>
        public static void ClampMin<T>(ref T value, T min, T max) where T : IComparable {
            if (value.CompareTo(max) > 0)
                value = max;
            if (value.CompareTo(min) < 0)
                value = min;
        }

        /// <summary>
        /// Delegates to Swizzle.DeepClone and casts the result back to T.
        /// </summary>
        public static T Clone<T>(T obj) where T : class {
            Swizzle sw = new Swizzle();
            return (T)sw.DeepClone(obj);
        }

        /// <summary>
        /// Splits a mixed-radix count of seconds in which every month has 32 days and every year
        /// has 12 such months, counted from 1980. Example: 0 gives 1980-01-01 00:00:00, and
        /// 33177600 (12*32*86400) gives 1981-01-01. A day slot that does not exist in that month,
        /// such as 31 February, makes the DateTime constructor throw.
        /// </summary>
        public static DateTime DateTimeFromTimeStamp(UInt32 ts) {
            UInt32 t = ts / (12 * 32 * 24 * 60 * 60);
            ts -= t * (12 * 32 * 24 * 60 * 60);

            UInt32 month = ts / (32 * 24 * 60 * 60);
            ts -= month * (32 * 24 * 60 * 60);

            UInt32 day = ts / (24 * 60 * 60);
            ts -= day * (24 * 60 * 60);

            UInt32 hour = ts / (60 * 60);
            ts -= hour * (60 * 60);

            UInt32 minutes = ts / 60;
            ts -= minutes * 60;

            UInt32 seconds = ts;

            return new DateTime((int)t + 1980, (int)month + 1, (int)day + 1, (int)hour, (int)minutes, (int)seconds);
        }

        /// <summary>
        /// Reads the file as pairs of lines: a group code, then its value. A code-0 value of TEXT
        /// or MTEXT arms the scan, and the next code-1 value is trimmed and kept, after which the
        /// scan disarms. Other code-0 values leave the state unchanged. For MTEXT, each run from a
        /// backslash to the next semicolon is cut out, so `\A1;Hello` becomes Hello. Empty results
        /// are skipped. Any read or parse error ends the scan and returns what was found so far.
        /// </summary>
        public static List<string> GetStringsFromDXF(string dxffile)
        {
            List<string> sl = new List<string>();
            int state = 0;

            try
            {
                StringBuilder sb = new StringBuilder();
                using (StreamReader sr = new StreamReader(dxffile))
                {
                    while (!sr.EndOfStream)
                    {
                        int cmd = int.Parse(sr.ReadLine());
                        string str = sr.ReadLine();
                        if (state > 0 && cmd == 1)
                        {
                            str = str.Trim();

                            if (state == 2)
                            {
                                sb.Clear();
                                int pos = 0;
                                while (pos < str.Length)
                                {
                                    int slash = str.IndexOf("\\", pos);
                                    if (slash == -1)
                                        break;
                                    int colon = str.IndexOf(";", slash + 1);
                                    if (colon == -1)
                                        break;
                                    sb.Append(str.Substring(pos, slash - pos));
                                    pos = colon + 1;
                                }
                                if (pos < str.Length)
                                    sb.Append(str.Substring(pos));
                                str = sb.ToString();
                            }

                            if (str.Length > 0)
                                sl.Add(str);
                            state = 0;
                        }
                        else if (cmd == 0)
                        {
                            if (str == "TEXT")
                                state = 1;
                            else if (str == "MTEXT")
                                state = 2;
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }
            return sl;
        }

        /// <summary>
        /// Simple recursive directory search.
        /// </summary>
        /// <param name="root"></param>
        /// <returns>IEnumerable</returns>
        public static IEnumerable<string> FindDirectories(string root)
        {
            // Depth-first preorder. The last entry is popped, and its subdirectories are inserted
            // at that index so that the first one ends up last and is visited next. Example: a
            // root with A and B yields root, then A and its whole subtree, then B. GetDirectories
            // runs before each yield, so an unreadable folder throws out of the enumeration.
            List<string> directories = new List<string>() { root };
            while (directories.Count > 0)
            {
                // Take last directory and remove before pushing frame.
                var i = directories.Count - 1;
                var p = directories[i];
                directories.RemoveAt(i);
                var dirs = Directory.GetDirectories(p);
                for (int j = 0; j < dirs.Length; ++j)
                    directories.Insert(i, dirs[j]);

                yield return p;
            }
        }

        /// <summary>
        /// Simple file search that recurses below directories.
        /// </summary>
        /// <param name="root">Search root begin path</param>
        /// <param name="spec">Wildcard search spec (*.ext)</param>
        /// <param name="iRecurse">Whether to perform shallow or recursive search</param>
        public static IEnumerable<string> FindFiles(string root, string spec, bool iRecurse)
        {
            // Without recursion, only root itself is searched.
            var folders = iRecurse ? FindDirectories(root) : new List<string>() { root };
            foreach (var d in folders)
            {
                foreach (var f in Directory.GetFiles(d, spec))
                    yield return f;
            }
        }

        /// <summary>
        /// Resolves the name against the folder of the assembly that called this method, not the
        /// running program's folder.
        /// </summary>
        public static string GetLocalFile(string file)
        {
            string path = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
            return Path.GetFullPath(Path.Combine(path, file));
        }

        /// <summary>
        /// basePath needs a trailing separator to count as a folder: base C:\a\b\ with file
        /// C:\a\b\c\d.txt gives c\d.txt, but base C:\a\b gives b\c\d.txt. Escapes such as %20 are
        /// decoded and slashes become backslashes.
        /// </summary>
        public static string AbsToRelativePath(string fileToSave, string basePath)
        {
            Uri bUri = new Uri(basePath);
            Uri fUri = new Uri(fileToSave);
            if (bUri.IsAbsoluteUri && fUri.IsAbsoluteUri)
                return Uri.UnescapeDataString(bUri.MakeRelativeUri(fUri).ToString()).Replace('/', '\\');
            throw new Exception("Absolute path expected");
        }

        /// <summary>
        /// Blocks until the program exits. Output is not captured and the exit code is ignored.
        /// </summary>
        public static void RunProgram(string exe, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe);
            psi.Arguments = args;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            Process p = Process.Start(psi);
            if (p == null)
                throw new IOException(string.Format("Unable to execute {0}", exe));
            p.WaitForExit();
        }

        public static string[] RunHiddenCommandLineApp(string exe, string args, out int nExit)
        {
            return RunHiddenCommandLineApp(exe, args, out nExit, null);
        }

        /// <summary>
        /// Standard output and standard error are merged into one list in arrival order; the
        /// handlers run on other threads, hence the locks. The parameterless WaitForExit also waits
        /// for both redirected streams to end, so the list is complete before ExitCode is read. The
        /// encoding applies to standard output only, and null keeps the default.
        /// </summary>
        public static string[] RunHiddenCommandLineApp(string exe, string args, out int nExit, Encoding encoding)
        {
            List<string> output = new List<string>();

            ProcessStartInfo psi = new ProcessStartInfo()
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                Arguments = args,
                WorkingDirectory = Directory.GetCurrentDirectory(),
                FileName = exe,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = encoding
            };
            Process p = Process.Start(psi);
            if (p == null)
                throw new IOException(string.Format("Unable to execute {0}", exe));
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            p.WaitForExit();

            nExit = p.ExitCode;
            p.Close();

            lock (output)
                return output.ToArray();
        }

        public static void Swap<T>(ref T a, ref T b)
        {
            T tmp = a;
            a = b;
            b = tmp;
        }

        /// <summary>
        /// Builds the inverse of DateTimeFromTimeStamp. Years before 1980 are clamped to 0 while
        /// month, day and time are kept. The year product is computed in int and can wrap after 64
        /// years, but the UInt32 cast recovers it while it still fits in 32 bits, which lasts into
        /// 2109.
        /// </summary>
        public static UInt32 TimeStampFromDateTime(DateTime dt)
        {
            int years = dt.Year - 1980;
            if (years < 0)
                years = 0;

            return (UInt32)(dt.Second +
                dt.Minute * 60 +
                dt.Hour * 60 * 60 +
                (dt.Day - 1) * 24 * 60 * 60 +
                (dt.Month - 1) * 32 * 24 * 60 * 60 +
                (long)(UInt32)(years * 12 * 32 * 24 * 60 * 60));
        }

        /// <summary>
        /// Reads keys without echo and shows each printable character as a star. Backspace drops
        /// the last character and erases its star by stepping back, writing a space and stepping
        /// back again. Other control keys are ignored, and Enter ends input.
        /// </summary>
        public static string ReadConsolePassword() {
            StringBuilder password = new StringBuilder();
            while (true) {
                ConsoleKeyInfo key = Console.ReadKey(true);
                if (key.Key == ConsoleKey.Enter) {
                    Console.WriteLine();
                    break;
                }

                if (key.Key == ConsoleKey.Backspace) {
                    if (password.Length > 0) {
                        password.Remove(password.Length - 1, 1);
                        Console.SetCursorPosition(Console.CursorLeft - 1, Console.CursorTop);
                        Console.Write(" ");
                        Console.SetCursorPosition(Console.CursorLeft - 1, Console.CursorTop);
                    }
                }
                else if (!char.IsControl(key.KeyChar)) {
                    password.Append(key.KeyChar);
                    Console.Write("*");
                }
            }

            return password.ToString();
        }
    }
}
