/*
 * Sends log text to a separate viewer process over a named pipe, framing each message as a
 * two-byte length, high byte first, followed by its UTF-8 bytes; 300 bytes gives 1 and 44. Whether
 * logging is on is worked out once from the FLUXLOG variable, the FluxLog ini value and developer
 * mode, and logging is also off during parallel tests.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace Flux;

public static class Log {
    private static bool? mEnabled;
    private static NamedPipeClientStream sStm;

    public static void Out(string fmt, params object[] args) { if (Enabled) WriteString(string.Format(fmt, args)); }

    public static void OutL(string fmt, params object[] args) { if (Enabled) WriteString(string.Format(fmt + "\n", args)); }

    public static void OutL() { if (Enabled) WriteString("\n"); }

    static bool Enabled {
        get {
            if (mEnabled == null) {
                string logEnv = (Environment.GetEnvironmentVariable("FLUXLOG") ?? "").ToUpper();
                mEnabled = logEnv == "1" || logEnv == "TRUE";
                switch (BA.Ini.GetN("FluxLog", -1)) { case 0: mEnabled = false; break; case 1: mEnabled = true; break; }
                // Developer mode being off, or FLUXLOG=0, overrides both the variable and the ini
                // setting.
                if (!BA.DeveloperMC || logEnv == "0") mEnabled = false;
            }
            return !BA.ParallelTest && mEnabled.Value;
        }
    }

    private static void WriteString(string str) {
        var stm = GetStream();
        if (stm == null) { Console.WriteLine(str); return; }
        var bytes = Encoding.UTF8.GetBytes(str);
        int n = bytes.Length;
        stm.WriteByte((byte)(n / 256));
        stm.WriteByte((byte)(n & 255));
        stm.Write(bytes, 0, n);
    }

    [DebuggerNonUserCode]
    private static System.IO.Stream GetStream() {
        if (sStm == null) {
            ProcessStartInfo startInfo = new() { FileName = "Flux.Log.exe", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Normal };
            // The viewer is started only when its mutex does not exist; after a timed-out connect
            // it is started once more and given 250 ms before a final try.
            if (!Mutex.TryOpenExisting("FluxLogMutex", out _)) Process.Start(startInfo);
            var stm = new NamedPipeClientStream(".", "FluxLogPipe", PipeDirection.InOut);
            try {
                try { stm.Connect(500); }
                catch (TimeoutException) { Process.Start(startInfo); Thread.Sleep(250); stm.Connect(250); }
            } catch { stm.Dispose(); throw; }
            // The stream is stored before the separator is written, so the OutL call reuses it
            // instead of connecting again.
            sStm = stm;
            OutL("----------------------------");
        }
        return sStm;
    }
}
