using System;
using System.Runtime.InteropServices;

namespace Dradetor
{
    /// <summary>user32 calls of the MetaCAM add-in.</summary>
    internal static class Native
    {
        /// <summary>Gets the id of the process that created the window; returns the creating thread's id.</summary>
        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, ref IntPtr lpdwProcessId);
    }
}
