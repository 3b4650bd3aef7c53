using System;
using System.Windows.Forms;
using Flux.OpenGL;
using static Flux.OpenGL.GL;

namespace Flux.Internal {
   /// <summary>
   /// Control that owns an OpenGL context for its window. The context is made when the handle is
   /// created and freed when it is destroyed.
   /// </summary>
   internal class LuxSurface : UserControl {
      
      nint
         mDC,
         mGLRC;
      PixelFormatDescriptor mPFD=PixelFormatDescriptor.Default;
      internal LuxSurface() {
         //initialization happens in OnHandleCreated
         SuspendLayout();
         // Opaque, with no double buffering, so GDI does not erase or blit over the frames OpenGL
         // swaps in.
         SetStyle(ControlStyles.Opaque, true); //prevent GDI redraw
         SetStyle(ControlStyles.UserPaint, true);     // custom painting
         SetStyle(ControlStyles.AllPaintingInWmPaint, true);
         SetStyle(ControlStyles.OptimizedDoubleBuffer, false);  // GDI double-buffering
         SetStyle(ControlStyles.Selectable, false);
         DoubleBuffered=false;
         AutoScaleDimensions=new System.Drawing.SizeF(6F, 13F);
         AutoScaleMode=AutoScaleMode.Font;
         BackColor=System.Drawing.Color.Black;
         Name="LuxSurface";
         ResumeLayout(false);
         }//ctor

      internal void MakeCurrent() {
         SafeNativeMethods.wglMakeCurrent(mDC, mGLRC);
         }//MakeCurrent

      internal void SwapBuffers() {
         SafeNativeMethods.SwapBuffers(mDC);
         }//SwapBuffers

      protected override CreateParams CreateParams {
         get {
            var cp=base.CreateParams;
            //Class styles
            //#define CS_VREDRAW          0x0001
            //#define CS_HREDRAW          0x0002
            //#define CS_OWNDC            0x0020
            cp.ClassStyle|=0x23;
            return cp;
            }//get
         }//CreateParams

      protected override void OnHandleCreated(EventArgs e) {
         base.OnHandleCreated(e);
         // This records the thread that creates the context as the UI thread.
         GL.MarkUIThread();
         //Bounds are initially set before WM_CREATE ever gets dispatched (and so OnHandleCreated)
         mDC=SafeNativeMethods.GetDC(Handle);
         var pixelFormatDescriptor=mPFD;
         //Choose and set the closest available pixel format
         var selectedPixelFormat=SafeNativeMethods.ChoosePixelFormat(mDC, ref pixelFormatDescriptor);
         // Virtual machines use the wgl entry point to set the pixel format.
         if (GL.IsVM)
            SafeNativeMethods.wglSetPixelFormat(mDC, selectedPixelFormat, ref pixelFormatDescriptor);
         else
            SafeNativeMethods.SetPixelFormat(mDC, selectedPixelFormat, ref pixelFormatDescriptor);
         // A legacy context must be current before the ARB creation call can be made.
         mGLRC=SafeNativeMethods.wglCreateContext(mDC);
         SafeNativeMethods.wglMakeCurrent(mDC, mGLRC);

         // Versions are tried from newest down, coded as major*10+minor, so 33 means 3.3.
         var contexts=new int[] { 40, 33, 32, 31, 30, 21, 20, 15, 14, 13, 12, 11, 10 };

         foreach(var c in contexts) {
            var major=c/10;
            var minor=c%10;
            var temp=GL.CreateContextAttribsARB(mDC, System.IntPtr.Zero, major, minor, false, false);
            if(temp!=System.IntPtr.Zero) {
               // The legacy context is only replaced when a versioned one succeeds. Otherwise it
               // stays in use.
               SafeNativeMethods.wglMakeCurrent(IntPtr.Zero, IntPtr.Zero);
               SafeNativeMethods.wglDeleteContext(mGLRC);
               SafeNativeMethods.wglMakeCurrent(mDC, mGLRC=temp);
               break;
               }
            }
         // Ready is only set once GL state and the mouse panel are set up.
         GL.ResetToDefaults();
         GLMouse.SetPanel(this);
         Lux.Ready=true;
         }//OnHandleCreated

      protected override void OnHandleDestroyed(EventArgs e) {
         // Shader and GL state are reset with the context, since they belong to it.
         if(mGLRC!=System.IntPtr.Zero) {
            SafeNativeMethods.wglMakeCurrent(System.IntPtr.Zero, System.IntPtr.Zero);
            SafeNativeMethods.wglDeleteContext(mGLRC);
            ShaderLib.ResetPointers();
            GL.Reset();
            Lux.Reset();
            Lux.Ready=false;
            }
         }//OnHandleDestroyed

      protected override void OnPaint(PaintEventArgs e) {
         //We can try drawing if handle is created, but then we end up with render to nowhere type error on load
         if(BA.RightAngle && Lux.UIScene==null) return;
         Lux.RenderToScreen(Lux.UIScene ?? Scene.Blank);
         }//OnPaint

      }//class

   }//namespace
