/*
 * Wraps Windows hook handles for interop. HookProcedureHandle unhooks when released, Point lays
 * out two 32-bit integers at fixed offsets, and Hook gives subclasses error and chaining helpers
 * plus HookResult, which ties a handle to its delegate.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Flux.Win32 {
   internal class HookProcedureHandle : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid {
      static bool _closing;
      static HookProcedureHandle() {
      }

      public HookProcedureHandle() : base(true) {
      }

      /// <summary>
      /// Returns true without unhooking while _closing is set; otherwise success means
      /// UnhookWindowsHookEx returned nonzero.
      /// </summary>
      protected override bool ReleaseHandle() {
         return _closing ? true : NativeMethods.UnhookWindowsHookEx(this.handle) != 0;
      }
   }

   [StructLayout(LayoutKind.Explicit)]
   public struct Point {
      [FieldOffset(0)] public int X;
      [FieldOffset(4)] public int Y;

      public Point(int x, int y) { X = x; Y = y;}
   }

   public class Hook {
      protected static void ThrowLastUnmanagedErrorAsException() {
         int error = Marshal.GetLastWin32Error();
         throw new Win32Exception(error);
      }

      /// <summary>
      /// Passes zero for the hook handle and forwards the other arguments unchanged.
      /// </summary>
      protected static IntPtr CallNextHookEx(int nCode, IntPtr wParam, IntPtr lParam) { return NativeMethods.CallNextHookEx(IntPtr.Zero, nCode, wParam, lParam); }

      protected class HookResult : IDisposable {
         readonly Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid Handle;
         /// <summary>
         /// Holding the delegate keeps it reachable for as long as this result is.
         /// </summary>
         readonly HookProcedure Procedure;
         internal HookResult(Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid handle, HookProcedure proc) {
            Handle = handle;
            Procedure = proc;
         }

         public void Dispose() { Handle.Dispose(); }
      }
   }
}
