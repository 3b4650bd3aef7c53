/*
 * Sends formatted log lines by .NET Remoting to a separate logger process. It launches logger.exe
 * when that process's named mutex is missing and reaches the LogRemoting object over TCP on
 * localhost port 8080. Color, Appname and Timestamp are process-wide settings read by every Write;
 * the WriteColor helpers change them for a single call. The proxy and the channel are cached, and
 * they are dropped after a failed call so the next attempt reconnects.
 */
using System;
using System.Threading;
using System.Diagnostics;

namespace Atom
{
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Channels;
    using System.Runtime.Remoting.Channels.Tcp;
    using System.Runtime.Remoting.Activation;

    static public class Log
    {
        public static string Color   { get; set; }
        public static string Appname { get; set; }
        public static bool Timestamp { get; set; }

        static Log()
        {
            Color = "White";
            Appname = "Log";
            Timestamp = false;
        }

        /// <summary>
        /// String formatting for log output
        /// </summary>
        /// <param name="fmt">String format</param>
        /// <param name="obj">Objects</param>
        static public void Write(string fmt, params object[] obj)
        {
            string text = string.Format(fmt, obj);
            if (Timestamp)
                text = DateTime.Now.ToString("HH:mm:ss ") + text;

            // At most two attempts. A failed call unregisters the channel and clears the proxy so
            // that the second pass reconnects, and a second failure drops the message without
            // error. A bad format string throws earlier, before this loop.
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    GetRemote().DoLog(Color, Appname, text);
                }
                catch (Exception)
                {
                    if (mChannel != null)
                        ChannelServices.UnregisterChannel(mChannel);
                    mChannel = null;
                    mRemote = null;
                    continue;
                }
                return;
            }
        }

        static public void WriteColor(string color, string fmt, params object[] obj)
        {
            // Color goes back to White afterwards, not to its earlier value.
            Color = color;
            Write(fmt, obj);
            Color = "White";
        }

        static public void WriteColorAppname(string color, string appname, string fmt, params object[] obj)
        {
            // Appname is restored to its earlier value, but Color is reset to White.
            var prevappname = Appname;
            Appname = appname;
            Color = color;
            Write(fmt, obj);
            Color = "White";
            Appname = prevappname;
        }

        private static LogRemoting mRemote;
        private static TcpChannel mChannel;

        private static LogRemoting GetRemote()
        {
            if (mRemote == null)
            {
                Mutex mtx = null;
                try
                {
                    // Only whether a mutex named LogRemoting exists is checked, as the sign that
                    // the logger is running; any failure to open it counts as absent.
                    mtx = System.Threading.Mutex.OpenExisting(@"LogRemoting");
                }
                catch (Exception)
                {
                }

                // It doesn't exist
                if (mtx == null)
                    System.Diagnostics.Process.Start("logger.exe");

                // Connect to the remote
                mChannel = new TcpChannel();
                ChannelServices.RegisterChannel(mChannel, false);
                // GetObject only builds a proxy. A logger that is still starting or cannot be
                // reached shows up as an exception at DoLog, and Write's second attempt handles
                // it.
                mRemote = ((LogRemoting)Activator.GetObject(typeof(LogRemoting),
                    "tcp://localhost:8080/LogRemoting"));
            }

            return mRemote;
        }
    }
}
