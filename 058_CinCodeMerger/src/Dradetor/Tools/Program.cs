/*
 * Support code for a command-line tool: an exception that carries a CmdCode result, tests on that
 * code, and parsing of "-key=value" arguments into a dictionary with typed lookup and extension
 * normalising.
 */
using System;
using System.Collections.Generic;

using Flux;
using Dradetor;

namespace Dradetor.Tools
{
    internal class CmdException : Exception
    {
        public CmdException(CmdCode code) => Code = code;
        public CmdException(CmdCode code, string message) : base(message) => Code = code;
        public CmdCode Code {get; private set;}
    }

    static class CmdExtensions
    {
        public static bool OK(this CmdCode code) => code == CmdCode.Success;
        /// <summary>
        /// Depends on the numeric order of CmdCode: every value from ProcAborted through
        /// ProcFailedToRespond, inclusive, counts as unavailable.
        /// </summary>
        public static bool AppNotAvailable(this CmdCode cmd) => cmd >= CmdCode.ProcAborted && cmd <= CmdCode.ProcFailedToRespond;
        public static int ToInt(this CmdCode code) => (int)code;

        public static Dictionary<string, string> ParseArgs(this List<string> args)
        {
            Dictionary<string, string> dict = new Dictionary<string,string>();
            
            // Walks backwards so RemoveAt never shifts entries still to be visited; for a repeated
            // key the earliest argument is written last and wins.
            for(int i=args.Count-1;i>=0;--i)
            {
                string s = args[i];
                if(s.Length > 0 && s[0] == '-')
                {
                    s = s.TrimStart('-');
                    // All leading dashes are stripped and every '=' splits, keeping only the first
                    // two parts: "--out=a=b" gives key "out" and value "a". Dash arguments without
                    // '=' stay in the list.
                    string[] kvp = s.Split('=');
                    if(kvp.Length >= 2)
                    {
                        args.RemoveAt(i);
                        dict[kvp[0].Trim()] = kvp[1].Trim();
                    }
                }
            }

            return dict;
        }

        public static bool TryGet<T>(this Dictionary<string, string> dict, string key, out T val, T defVal)
        {
            val = defVal;
            if(dict?.TryGetValue(key, out string v) == true)
            {
                // Convert.ChangeType throws when the text cannot convert, such as "abc" to int,
                // instead of returning false.
                val = (T)Convert.ChangeType(v, typeof(T));
                return true;
            }
            return false;
        }

        /// <summary>
        /// " txt " becomes ".txt"; a leading dot is kept, and null gives an empty string.
        /// </summary>
        public static string CleanExtension(this string ext)
        {
            if (ext == null)
                return ""; 

            ext = ext.Trim();
            if (ext.Length == 0)
                return ext;

            if (ext[0] != '.')
                ext = '.' + ext;

            return ext;
        }
    }
}
