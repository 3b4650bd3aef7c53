/*
 * Remoting target whose DoLog passes each message to the static Handlers event in the hosting
 * process; with no subscribers the message is dropped.
 */
using System;

namespace Atom
{
    public class LogRemoting : MarshalByRefObject
    {
        public delegate void Handler(string color, string app, string msg);

        public static event Handler Handlers;

        public void DoLog(string color, string app, string message)
        {
            if (Handlers != null)
                Handlers(color, app, message);
        }
    }
}
