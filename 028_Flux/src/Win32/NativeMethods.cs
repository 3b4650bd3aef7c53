/*
 * P/Invoke declarations that install, chain and remove Windows hooks, plus one that reads the
 * current thread id.
 */
using System;
using System.Runtime.InteropServices;

namespace Flux.Win32;

internal static class NativeMethods
{
    [DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
    internal static extern IntPtr CallNextHookEx(IntPtr idHook, int nCode, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Native code keeps only a function pointer, so the lpfn delegate must stay referenced while
    /// hooked.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern HookProcedureHandle SetWindowsHookEx(int idHook, HookProcedure lpfn, IntPtr hMod, int dwThreadId);

    /// <summary>
    /// Passing its result as dwThreadId scopes a hook to this thread.
    /// </summary>
    [DllImport("kernel32")]
    internal static extern int GetCurrentThreadId();

    /// <summary>
    /// Returns nonzero on success; Marshal.GetLastWin32Error explains failures.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern int UnhookWindowsHookEx(IntPtr idHook);
}
