using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Dradetor;

/// <summary>
/// A file time as Windows keeps it (100 ns ticks since 1601, UTC), in two 32-bit halves.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct FILE_TIME {
    public uint dwLowDateTime;
    public uint dwHighDateTime;

    public FILE_TIME(long fileTime) {
        dwLowDateTime = (uint)(fileTime & 0xFFFFFFFF);
        dwHighDateTime = (uint)(fileTime >> 32);
    }
}

/// <summary>
/// The Windows functions the suite calls (kernel32, user32). Under Mono the INI profile functions
/// come from the kernel32 stand-in the build maps kernel32.dll to.
/// </summary>
public class SafeNativeMethods {
    protected SafeNativeMethods() { }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern uint GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, uint size, string filePath);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern uint GetPrivateProfileSection(string section, nint retBuffer, uint size, string filePath);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool WritePrivateProfileString(string section, string key, string value, string filePath);

    [DllImport("kernel32.dll")]
    public static extern bool AllocConsole();

    [DllImport("kernel32.dll")]
    public static extern nint GetConsoleWindow();

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern unsafe bool SetFileTime(SafeFileHandle hFile, FILE_TIME* lpCreationTime, FILE_TIME* lpLastAccessTime, FILE_TIME* lpLastWriteTime);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern nint FindWindow(string lpClassName, string lpWindowName);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool IsWindow(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll")]
    public static extern int ShowWindow(nint hWnd, int nCmdShow);
}
