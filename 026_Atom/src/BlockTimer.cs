/*
 * Times a using block by wall-clock time: the constructor starts a stopwatch, and Dispose stops it
 * and prints the message with the elapsed milliseconds to the console.
 */
using System;
using System.Diagnostics;

namespace Atom
{
    public class BlockTimer : IDisposable
    {
        string mMessage;
        Stopwatch mWatch;

        public BlockTimer(string message)
        {
            mMessage = message;
            mWatch = new Stopwatch();
            mWatch.Start();
        }

        #region IDisposable Members

        public void Dispose()
        {
            mWatch.Stop();
            Console.WriteLine("{0}: {1}ms", mMessage, mWatch.ElapsedMilliseconds);
        }

        #endregion
    }
}
