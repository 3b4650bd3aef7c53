/*
 * Extension helpers for the command tool. They test and convert CmdCode values, pull "-key=value"
 * options out of an argument list into a dictionary, read typed values from that dictionary with a
 * fallback, and normalise file extensions to start with a dot.
 */
using System;
using System.Collections.Generic;


namespace Dradetor.Tools {
    static class CmdExtensions {
        public static bool OK(this CmdCode code) {
            return code == CmdCode.Success;
        }

        public static bool AppNotAvailable(this CmdCode cmd) {
            // The test is an inclusive range over the enum's numeric order, so it depends on every
            // "app not available" code lying between these two members.
            return cmd >= CmdCode.AppNotInstalled && cmd <= CmdCode.UnsupportedVersion;
        }

        public static int ToInt(this CmdCode code) {
            return (int)code;
        }

        public static Dictionary<string, string> ParseArgs(this List<string> args) {
            Dictionary<string, string> dict = new();

            // The loop walks backwards so that RemoveAt never shifts an index the loop has not yet
            // visited; matched options are taken out of the caller's list.
            for(int i  =args.Count - 1; i >= 0; i--) {
                var str = args[i];
                if(str[0] == '-') {
                    str = str.TrimStart('-');
                    // For example, "--out=a.csv" gives key "out" and value "a.csv"; any text after
                    // a second '=' is not kept, and an argument with no '=' stays in the list.
                    var kv = str.Split('=');
                    if(kv.Length >= 2) {
                        args.RemoveAt(i);
                        dict[kv[0].Trim()] = kv[1].Trim();
                    }
                }
            }

            return dict;
        }

        public static bool TryGet<T>(this Dictionary<string, string> dict, string key, out T val, T defVal) {
            val = defVal;
            string str;
            // A null dictionary or a missing key leaves val at defVal and returns false.
            if(dict?.TryGetValue(key, out str) == true) {
                // Convert.ChangeType throws when the text cannot be converted, such as "abc" read
                // as int.
                val = (T)Convert.ChangeType(str, typeof(T));
                return true;
            }
            return false;
        }

        /// <summary>
        /// For example, " csv " becomes ".csv", ".xls" is returned unchanged, and null or blank
        /// input gives "".
        /// </summary>
        public static string CleanExtension(this string ext) {
            if(ext == null) {
                return "";
            }

            ext = ext.Trim();
            if(ext.Length == 0) {
                return ext;
            }
            if(ext[0] != '.') {
                return "." + ext;
            }
            return ext;
        }
    }

}
