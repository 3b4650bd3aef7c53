/*
 * Timestamps a formatted message and passes it to Trace subscribers, making up to ten attempts
 * with a 100 ms pause whenever a handler throws.
 */
using System;
using System.Threading;

namespace Locking.Net
{
    public static class Log
    {
        public static event Action<string> Trace;

        public static void Out(string fmt, params object[] args)
        {
            string text = DateTime.Now.ToString("yyMMdd.hhmmss ") + string.Format(fmt, args);
            for (int num = 0; num < 10; num++)
            {
                try
                {
                    // With no subscribers this does nothing and the loop exits; if a handler
                    // throws, the retry invokes every handler again.
                    Trace?.Invoke(text);
                }
                catch (Exception)
                {
                    Thread.Sleep(100);
                    continue;
                }
                break;
            }
        }
    }
}
