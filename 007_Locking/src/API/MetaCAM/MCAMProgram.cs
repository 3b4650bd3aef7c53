/*
 * Command-line entry that answers license queries for the MetaCAM product (id 100) with encoded
 * integer replies. Run reads a nonzero hex value from the environment, together with an output
 * mapping name, a database path and a client version. Process splits that value into two 32-bit
 * halves and XORs each with a fixed constant: the high half decodes the numeric command argument
 * into an ECmd, and the low half is XORed into each reply by Sign. Init commands begin the
 * session, may register or show UI, take feature 0 and write a text line to a named memory-mapped
 * file. Other commands return single values.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Locking.UI;
using Locking.Net;

namespace Locking.API.MetaCAM
{
    public static class MCAMProgram
    {
        static readonly NumberStyles  Hex = NumberStyles.HexNumber;
        static readonly IFormatProvider Inv =  CultureInfo.InvariantCulture.NumberFormat;

        /// <summary>
        /// Values are matched after XOR decoding with the high half; any decoded value not listed
        /// here falls to the default case as a caps bit index.
        /// </summary>
        enum ECmd
        {
            Bogus    = 1,
            Init     = 41540 + 4,
            Init2    = 41540 + 3,
            IsValid  = 41540 + 2,
            LockIDHi = 41540 + 1,
            LockIDLo = 41540 + 0,
            CapsHi   = 41540 - 1,
            CapsLo   = 41540 - 2,
            ShutDown = 41540 - 3,
            ShowUI   = 41540 - 4
        }

        static LockFile? sLicFile;
        static String? sOutFile;
        const  int     MCAM = 0;
        /// <summary>
        /// Defaults to 1; version 2 or higher appends the session key to the Init response.
        /// </summary>
        static         int MCAMClientVersion = 1;

        public static int Run(string[] args)
        {
            // Returns 0 at once when the variable is missing, is not hex, or is zero.
            if (!ulong.TryParse(Environment.GetEnvironmentVariable("FLockingSalt", EnvironmentVariableTarget.Process), Hex, Inv, out var sign)
                || sign == 0)                                                               return 0;

            sOutFile         = Environment.GetEnvironmentVariable("LicOutFile",  EnvironmentVariableTarget.Process);
            var                strDB = Environment.GetEnvironmentVariable("LicDBFile",   EnvironmentVariableTarget.Process);
            var                strV  = Environment.GetEnvironmentVariable("MCAMClientVersion",   EnvironmentVariableTarget.Process);
            // A blank or non-numeric value leaves the default version in place.
            if (!strV.IsBlank() && int.TryParse(strV, out var v)) MCAMClientVersion = v;

            if (!String.IsNullOrEmpty(strDB))
                strDB = Path.GetFullPath(strDB);

            try         {
                            return Process(args, sign, strDB);
                        }
            catch (Exception ex)    { Log(ex.Message); }

            return 0;
        }

        private static void Log(string msg)
        {
        }

        private static int Process(string[] args, ulong sign, string strDB)
        {
            if (args.Length == 0)
            {
                System.Console.WriteLine("Insufficient arguments. Quitting.");
                return 0;
            }

            // Open the destination file
            MemoryMappedFile? mfile = null;
            if (!String.IsNullOrEmpty(sOutFile))
            {
                try
                {
                    // A failure to open the mapping is ignored; the Init commands then write no
                    // response and only return their reply.
                    mfile = MemoryMappedFile.OpenExisting(sOutFile);
                }
                catch (Exception)    { }
            }


            // For example, a value of 0x0000000100000002 gives hi 1 and lo 2. Both halves must be
            // nonzero before and after the XOR, or the reply is 0.
            var hi  = (uint)(sign >> 32);
            var lo  = (uint)sign;
            if (hi == 0 || lo == 0)                                                         return 0;

            hi ^= 0x5A2929DCu;
            lo ^= 0x9C2905ABu;

            if (hi == 0 || lo == 0)                                                         return 0;

            // With no database path given, the default file metacam.lock is used.
            if (String.IsNullOrEmpty(strDB))
                strDB = Utils.GetLocalFile("metacam.lock");

            sLicFile    = new LockFile(strDB);

            ILockSrc   src = sLicFile;

            var cmdStr = (args.FirstOrDefault() ?? "").ToLower();
            bool floating = false;
            // The whole argument is lowercased first, so "server=Host" yields a LockUrl of "host".
            // The next argument then becomes the command.
            if (cmdStr.StartsWith("server="))
            {
                src     = new LockUrl(cmdStr.Substring(7));
                floating = true;
                args    = args.Skip(1).ToArray();
                cmdStr  = (args.FirstOrDefault() ?? "").ToLower();
            }

            // Explicit mode stops License access from starting a session on its own. Init calls
            // BeginSession itself and ShutDown calls EndSession.
            Lib.InitSession(src, ELockSession.Explicit);
            // If MCAMVersion is missing or not numeric the version is 0.
            Int32.TryParse(Environment.GetEnvironmentVariable("MCAMVersion",   EnvironmentVariableTarget.Process), out Int32 mcamVersion);
            Lock     L = new Lock(new Product(100, "MetaCAM", mcamVersion));
            // A non-numeric command returns a plain 0 that is not passed through Sign.
            if (!uint.TryParse(cmdStr, out var _cmd))                                       return 0;

            // _cmd itself is overwritten with the decoded value; the CapsHi test, the default bit
            // index and the log lines all use the decoded value.
            var     cmd    = (ECmd)(_cmd ^= hi);
            ulong   caps   = 0;
            int     reply  = 0;
            switch (cmd)
            {
                case ECmd.ShowUI:
                {
                    Lock.ShowUI(L.Product);
                }                                                                           break;
                case ECmd.Init2:
                case ECmd.Init:
                {
                    L.BeginSession();
                    // Only Init tries recovery, not Init2: it runs registration when the license
                    // file does not exist, and otherwise shows the UI for a lock that is still
                    // invalid.
                    if (cmd == ECmd.Init)
                        if (L.Status != ELockError.OK)
                        {
                            if (src is LockFile && !sLicFile.Exists)
                                L = Lock.Register(L.Product);

                            if (L != null && L.Status != ELockError.OK) L.ShowUI();
                        }

                    // Reply 1 needs a valid status, feature 0 allowed and a seat for it taken.
                    if (L.Status == ELockError.OK && L.Check(0) && L.Take(0))
                        reply = 1;
                    if (mfile != null)     // write bits
                    {
                        // The lock id is written even when not licensed; caps then stays 0.
                        var lid = LockID(L.Serial);

                        if (reply == 1)
                        {
                            caps = L.GetCaps(0);
                            caps |= GetAddonMask(L);
                        }

                        var aegisKey = Environment.GetEnvironmentVariable("AegisSessionID", EnvironmentVariableTarget.Process) ?? "";
                        aegisKey = aegisKey.Replace(" ", "");
                        if (aegisKey.IsBlank())
                            aegisKey = "-";

                        // For example, caps 5, lock id [4779, 13517] and an expiry 30 days after
                        // today's network date give "5 4779 13517 30", plus " -" for version 2
                        // without a session id. The day count is truncated toward zero.
                        var resp  = $"{caps} {lid.FirstOrDefault()} {lid.LastOrDefault()} {(int)(L.Expiry - NetTime.Now().Date).TotalDays}";
                        if (MCAMClientVersion >= 2) resp += " " + aegisKey;
                        var b = resp.ToB();
                        // Writes from the start of the view, then disposes both the stream and the
                        // mapping.
                        var s     = mfile.CreateViewStream();
                        if (s != null)
                            using(mfile)
                                using (s)
                                    s.Write(b, 0, b.Length);        // send response
                    }
                }                                                                       return Sign(reply, lo);
                case ECmd.IsValid:  reply = L.CheckSession() ? 1 : 0;                   return Sign(reply, lo);
                case ECmd.LockIDLo:
                case ECmd.LockIDHi:
                    {
                        var lid     = LockID(L.Serial);
                        // LockIDLo maps to index 0 and LockIDHi to index 1, since their enum
                        // values differ by one. An index past the id's length leaves the reply at
                        // 0.
                        var lidIdx  = (int)cmd - (int)ECmd.LockIDLo;
                        if (lidIdx < (int)lid.Length)
                            reply = (int)lid[lidIdx];
                    }                                                                   return Sign(reply, lo);
                case ECmd.CapsHi:
                case ECmd.CapsLo:   caps  = L.GetCaps(0);
                                    caps |= GetAddonMask(L);
                                    // CapsHi returns the upper 32 bits and CapsLo the lower 32;
                                    // the cast to int is negative when bit 31 of that half is set.
                                    if (_cmd == (uint)ECmd.CapsHi)
                                        caps >>= 32;
                                    reply = (int)(caps & uint.MaxValue);                        return Sign(reply, lo);
                // Only a floating session is released; either way the reply is Sign(0, lo).
                case ECmd.ShutDown: if (floating)
                                    {
                                        L.Release(0);
                                        L.EndSession();
                                    }                                                   break;
                default:
                {
                        // The decoded command is used as a bit number into the caps, so a decoded
                        // 3 replies 1 when bit 3 of caps is set. Values outside 0 to 64 reply 0.
                        var mask = (int)_cmd;
                        if (mask < 0 || mask > 64)
                            reply = 0;
                        else
                            reply = ((1ul << mask) & L.GetCaps(0)) > 0 ? 1 : 0;
                }                                                                        break;
            }
            Log("Command: " + _cmd.ToString("X"));
            Log("Reply: " + reply.ToString("X"));
            return Sign(reply, lo);
        }
        /// <summary>
        /// Checks features 36 to 45 of product 101; each one allowed sets the bit with the same
        /// number. For example, feature 37 allowed adds 0x2000000000.
        /// </summary>
        static ulong GetAddonMask(Lock L)
        {
            ulong mask  = 0;

            for (int i = 1; i <= 10; i++)
            {
                int bit = 35 + i;
                if (L.Check(bit, 101))
                    mask |= 1ul << bit;
            }
            return mask;
        }

        /// <summary>
        /// XOR is its own inverse, so XORing the reply with the same bits again recovers it. For
        /// example, reply 1 with bits 6 gives 7.
        /// </summary>
        static int Sign(int v, uint bits)
        {
            return (int)v ^ (int)bits;
        }
        /// <summary>
        /// Splits on ':' or '-'. With four or more parts, parts 0+1 and 2+3 are joined, so
        /// "AB-CD-12-34" becomes ["ABCD", "1234"] and then [43981, 4660]. Each part is parsed as
        /// hex, and an unparseable part gives 0. An empty serial gives [0, 0], while a serial with
        /// no separator gives a single element.
        /// </summary>
        static int[] LockID(string serial)
        {
            if (String.IsNullOrEmpty(serial))   return new int[2];
            var strs  = serial.Split(new char[] { ':', '-' });
            if (strs.Length >= 4)   strs = new string[] { strs[0] + strs[1], strs[2] + strs[3] };
            return strs.Take(2).Select(str => {
                                    UInt32.TryParse(str, Hex, Inv, out var result);
                                    return (int)result;
            }).ToArray();
        }
    }
}
