/*
 * Small helpers: resolving a path relative to the running program's folder, plus extension methods
 * for looping over a sequence and reading a number from a string.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;

namespace Local {
    /// <summary>
    /// Library containing useful functions
    /// </summary>
    static class Lib {

        /// <summary>
        /// Returns full path of local file
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static string GetLocalFile(string file) {
            Assembly asm = Assembly.GetEntryAssembly();
            // The entry assembly is null when managed code is hosted from unmanaged code; the
            // calling assembly's location is used then.
            if (asm == null) asm = Assembly.GetCallingAssembly();
            string parentDir = Path.GetDirectoryName(asm.Location);
            return Path.GetFullPath(Path.Combine(parentDir, file));
        }

        public static void ForEach<T>(this IEnumerable<T> collection, Action<T> pred){
            foreach(var a in collection) pred(a);
        }

        /// <summary>
        /// Unparsable text gives 0, since TryParse sets its output to 0 on failure.
        /// </summary>
        public static double ToDouble(this string s) {
            double x;
            double.TryParse(s, out x);
            return x;
        }
    }
}
