/*
 * Helpers for finding a file beside the application's executable, running an action over each
 * item, and lenient string-to-double conversion.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Local {
    static class Lib {
        public static string GetLocalFile(string file) {
            var assembly = System.Reflection.Assembly.GetEntryAssembly();
            // GetEntryAssembly can return null, so the assembly calling this method supplies the
            // base directory instead.
            if (assembly == null)
                assembly = System.Reflection.Assembly.GetCallingAssembly();
            var appDir = Path.GetDirectoryName(assembly.Location);
            return Path.GetFullPath(Path.Combine(appDir, file));
        }
        public static void ForEach<T>(this IEnumerable<T> collection, Action<T> pred) {
            foreach (var a in collection)
                pred(a);
        }
        public static double ToDouble(this string s) {
            double ret;
            // A failed parse leaves ret at 0, so bad or empty text yields 0 instead of an
            // exception.
            double.TryParse(s, out ret);
            return ret;
        }
    }
}
