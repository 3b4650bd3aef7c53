/*
 * Hosts a Windows Forms OpenGL surface inside a WPF control and brackets each render pass.
 * BeginRender makes the surface current and picks either the window's back buffer or an offscreen
 * framebuffer; EndRender then either swaps buffers or reads the offscreen pixels back. Only one
 * panel exists at a time, tracked by It, which the constructor sets and OnUnloaded clears. The
 * surface is created on Loaded and disposed on Unloaded, so rendering needs the panel to be
 * loaded. Create can also build a hidden off-screen window to host the panel, so rendering works
 * without a visible view.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Forms.Integration;
using System.Windows.Interop;

namespace Flux {
    public class LuxPanel : UserControl {

        static Window sWin;
        Internal.LuxSurface mSurface;
        /// <summary>
        /// -1 means the framebuffer and its two renderbuffers have not been generated yet;
        /// BeginRender generates them once, on the first offscreen pass.
        /// </summary>
        int midFrameBuffer = -1;
        int midColorBuffer;
        int midDepthBuffer;
        NPoint2 mBufferViewport;
        /// <summary>
        /// Size the renderbuffer storage was last allocated for; storage is reallocated only when a
        /// viewport exceeds it in width or height.
        /// </summary>
        NPoint2 mFrameBufferSize;
        /// <summary>
        /// The picking read-back arrays are static and reused across passes; mPickSize is their
        /// capacity in pixels.
        /// </summary>
        static int mPickSize;
        static byte[] mPickPixel;
        static float[] mPickDepth;

        LuxPanel() {
            It = this;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }
        /// <summary>
        /// With createHost, returns the existing panel if there is one, otherwise shows a
        /// borderless 500x500 window far off-screen and makes it the main window; without it,
        /// creating a second panel while one exists throws.
        /// </summary>
        public static LuxPanel Create(bool createHost = false) {
            if (createHost) {
                if (It != null) return It;
                sWin = new Window() { Title = "Snapshot", ShowInTaskbar = false, ShowActivated = false, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, Width = 500, Height = 500, Top = 0, Left = -5000 };
                sWin.Show();
                sWin.Content = new LuxPanel();
                BA.MainWin = sWin;
                // Pumps messages so the window can load its content, and returns only once
                // Lux.Ready is set.
                while (!Lux.Ready) {
                    BA.PumpMessages();
                }
                return It;
            } else {
                if (It != null) throw new GLException("Multiple LuxPanel objects cannot be created");
                return new LuxPanel();
            }
        }
        public static LuxPanel It { get; private set; }
        internal NPoint2 Size { get {
                // Falls back to 64x64 before the surface exists or after it is disposed.
                return mSurface == null ? Geo.P2N(64, 64) : new NPoint2(mSurface.Width, mSurface.Height);
            } }
        internal void BeginRender(NPoint2 viewport, Lux.ERenderTarget target) {
            mSurface.MakeCurrent();
            Flux.OpenGL.GL.Viewport4(0, 0, viewport.X, viewport.Y);
            Flux.OpenGL.GL.Viewport = new Point2f(viewport.X, viewport.Y);
            // Buffer and Picking render offscreen; any other target draws to the default
            // framebuffer 0.
            if (target == Lux.ERenderTarget.Buffer || target == Lux.ERenderTarget.Picking) {
                // Remembered so EndRender reads back exactly this area.
                mBufferViewport = viewport;
                if (midFrameBuffer == -1) {
                    midFrameBuffer = OpenGL.GL.GenFrameBuffer();
                    midColorBuffer = OpenGL.GL.GenRenderBuffer();
                    midDepthBuffer = OpenGL.GL.GenRenderBuffer();
                }
                OpenGL.GL.BindFrameBuffer(OpenGL.EFrameBufferTarget.DrawAndRead, midFrameBuffer);
                // Example: with storage at 800x600, a 400x900 viewport reallocates both
                // renderbuffers to 400x900, while a 300x300 viewport reuses the 800x600 storage
                // and draws into its lower-left corner.
                if (viewport.X > mFrameBufferSize.X || viewport.Y > mFrameBufferSize.Y) {
                    mFrameBufferSize = viewport;
                    OpenGL.GL.BindRenderBuffer(Flux.OpenGL.ERenderBufferTarget.RenderBuffer, midColorBuffer);
                    OpenGL.GL.RenderBufferStorage(Flux.OpenGL.ERenderBufferTarget.RenderBuffer, Flux.OpenGL.ERenderBufferFormat.RGBA8, viewport.X, viewport.Y);
                    OpenGL.GL.BindRenderBuffer(OpenGL.ERenderBufferTarget.RenderBuffer, midDepthBuffer);
                    OpenGL.GL.RenderBufferStorage(OpenGL.ERenderBufferTarget.RenderBuffer, Flux.OpenGL.ERenderBufferFormat.Depth24Stencil8, viewport.X, viewport.Y);
                    OpenGL.GL.FrameBufferRenderBuffer(Flux.OpenGL.EFrameBufferTarget.DrawAndRead, OpenGL.EFrameBufferAttachment.Color0, OpenGL.ERenderBufferTarget.RenderBuffer, midColorBuffer);
                    OpenGL.GL.FrameBufferRenderBuffer(Flux.OpenGL.EFrameBufferTarget.DrawAndRead, OpenGL.EFrameBufferAttachment.Depth, OpenGL.ERenderBufferTarget.RenderBuffer, midDepthBuffer);
                    // An incomplete framebuffer throws instead of being rendered into.
                    if (OpenGL.GL.CheckFrameBufferStatus(OpenGL.EFrameBufferTarget.Draw) != OpenGL.EFrameBufferStatus.Complete)
                        throw new NotImplementedException();
                }
            } else OpenGL.GL.BindFrameBuffer(Flux.OpenGL.EFrameBufferTarget.DrawAndRead, 0);
        }
        internal void Redraw() {
            try {
                mSurface?.Invalidate();
            } catch (Exception) {
            }
        }
        internal object EndRender(Lux.ERenderTarget target) {
            switch (target) {
                case Lux.ERenderTarget.Screen:
                    mSurface.SwapBuffers();
                    return null;
                case Lux.ERenderTarget.Buffer:
                case Lux.ERenderTarget.Picking: {
                        int cx = mBufferViewport.X, cy = mBufferViewport.Y;
                        // Four bytes per BGRA pixel at pack alignment 4 leaves rows unpadded; a
                        // 500x500 read is 2000 bytes per row and 1,000,000 in all.
                        int stride = cx * 4;
                        OpenGL.GL.PixelStore(Flux.OpenGL.EPixelStoreParam.PackAlignment, 4);
                        if (target == Lux.ERenderTarget.Buffer) {
                            byte[] ret = new byte[stride * cy];
                            OpenGL.GL.ReadPixels<byte>(0, 0, cx, cy, Flux.OpenGL.EPixelFormat.Bgra, Flux.OpenGL.EPixelType.UnsignedByte, ret);
                            Figure fig = new Figure(Figure.EFmt.PixelRGBA, ret, cx, cy, stride);
                            // ReadPixels returns the bottom row first, so the image is flipped
                            // into top-down order.
                            fig.FlipY();
                            return fig;
                        } else {
                            int cb = cx * cy;
                            // The arrays only grow. The tuple holds the shared static arrays,
                            // which can be longer than cx*cy and are overwritten by the next
                            // picking pass, so callers must read them before then.
                            if (cb > mPickSize) {
                                mPickSize = cb;
                                mPickPixel = new byte[cb * 4];
                                mPickDepth = new float[cb];
                            }
                            OpenGL.GL.ReadPixels<byte>(0, 0, cx, cy, Flux.OpenGL.EPixelFormat.Bgra, Flux.OpenGL.EPixelType.UnsignedByte, mPickPixel);
                            OpenGL.GL.ReadPixels<float>(0, 0, cx, cy, Flux.OpenGL.EPixelFormat.DepthComponent, OpenGL.EPixelType.Float, mPickDepth);
                            return Tuple.Create(mPickPixel, mPickDepth);
                        }
                    }
                case Lux.ERenderTarget.Null:
                    return null;
                default:
                    return null;
            }
        }
        /// <summary>
        /// Disposes the surface and its host and clears It, which lets Create build a new panel
        /// afterwards.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e) {
            if (mSurface != null) {
                mSurface.Dispose();
                mSurface = null;
                (Content as WindowsFormsHost)?.Dispose();
                Content = null;
            }
            It = null;
        }
        private void OnLoaded(object sender, RoutedEventArgs e) {
            mSurface = new Internal.LuxSurface();
            // Focusable is false so the WPF host does not take keyboard focus.
            var host = new WindowsFormsHost() { Child = mSurface, Focusable = false };
            Content = host;
        }
        public System.Windows.Forms.UserControl Surface { get { return mSurface; } }
    }
}
