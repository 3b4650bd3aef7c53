using System.Runtime.InteropServices;
using System.Security;
using Flux.Internal;

namespace Flux {
	/// <summary>
	/// The Windows calls of the library: OpenGL 1.1 and WGL (opengl32), the GLU tessellator
	/// (glu32), pixel formats and buffer swaps (gdi32), the cursor (user32) and structured storage
	/// (ole32). Later OpenGL entry points are loaded by GL through wglGetProcAddress.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	public class SafeNativeMethods {
		protected SafeNativeMethods() { }

		const string GL32 = "opengl32.dll", GLU32 = "glu32.dll", GDI32 = "gdi32.dll", USER32 = "user32.dll", OLE32 = "ole32.dll";

		[StructLayout(LayoutKind.Sequential)]
		public struct POINT {
			public int X;
			public int Y;
		}

		// user32
		[DllImport(USER32)] public static extern bool GetCursorPos(ref POINT pt);
		[DllImport(USER32)] public static extern IntPtr WindowFromPoint(POINT pt);
		[DllImport(USER32)] public static extern IntPtr GetDC(IntPtr hwnd);

		// gdi32
		[DllImport(GDI32)] public static extern int ChoosePixelFormat(IntPtr hdc, ref PixelFormatDescriptor pfd);
		[DllImport(GDI32)] public static extern bool SetPixelFormat(IntPtr hdc, int format, ref PixelFormatDescriptor pfd);
		[DllImport(GDI32)] public static extern bool SwapBuffers(IntPtr hdc);

		// ole32
		[DllImport(OLE32, CharSet = CharSet.Unicode)]
		internal static extern int StgOpenStorage(string pwcsName, IStorage pstgPriority, STGM grfMode, IntPtr snbExclude, uint reserved, out IStorage ppstgOpen);

		// WGL
		[DllImport(GL32)] public static extern IntPtr wglCreateContext(IntPtr hdc);
		[DllImport(GL32)] public static extern bool wglDeleteContext(IntPtr hglrc);
		[DllImport(GL32)] public static extern bool wglMakeCurrent(IntPtr hdc, IntPtr hglrc);
		[DllImport(GL32, CharSet = CharSet.Ansi)] public static extern IntPtr wglGetProcAddress(string name);
		[DllImport(GL32)] public static extern bool wglSetPixelFormat(IntPtr hdc, int format, ref PixelFormatDescriptor pfd);

		// OpenGL 1.1
		[DllImport(GL32)] public static extern void glAccum(uint op, float value);
		[DllImport(GL32)] public static extern void glBindTexture(uint target, uint texture);
		[DllImport(GL32)] public static extern void glBlendFunc(uint sfactor, uint dfactor);
		[DllImport(GL32)] public static extern void glClear(uint mask);
		[DllImport(GL32)] public static extern void glClearColor(float r, float g, float b, float a);
		[DllImport(GL32)] public static extern void glCullFace(uint mode);
		[DllImport(GL32)] public static extern void glDepthMask(bool flag);
		[DllImport(GL32)] public static extern void glDepthRange(double near, double far);
		[DllImport(GL32)] public static extern void glDisable(uint cap);
		[DllImport(GL32)] public static extern void glDrawBuffer(uint mode);
		[DllImport(GL32)] public static extern void glDrawElements(uint mode, int count, uint type, IntPtr indices);
		[DllImport(GL32)] public static extern void glEnable(uint cap);
		[DllImport(GL32)] public static extern void glFinish();
		[DllImport(GL32)] public static extern void glFlush();
		[DllImport(GL32)] public static extern void glGenTextures(int n, uint[] textures);
		[DllImport(GL32)] public static extern uint glGetError();
		[DllImport(GL32)] public static extern unsafe sbyte* glGetString(uint name);
		[DllImport(GL32)] public static extern byte glIsEnabled(uint cap);
		[DllImport(GL32)] public static extern byte glIsTexture(uint texture);
		[DllImport(GL32)] public static extern void glPixelStorei(uint pname, int param);
		[DllImport(GL32)] public static extern void glPointSize(float size);
		[DllImport(GL32)] public static extern void glPolygonOffset(float factor, float units);
		[DllImport(GL32)] public static extern void glReadPixels(int x, int y, int width, int height, uint format, uint type, IntPtr pixels);
		[DllImport(GL32)] public static extern void glTexImage2D(uint target, int level, uint internalformat, int width, int height, int border, uint format, uint type, IntPtr pixels);
		[DllImport(GL32)] public static extern void glTexParameteri(uint target, uint pname, int param);
		[DllImport(GL32)] public static extern void glViewport(int x, int y, int width, int height);

		// GLU tessellator
		[DllImport(GLU32)] public static extern IntPtr gluNewTess();
		[DllImport(GLU32)] public static extern void gluDeleteTess(IntPtr tess);
		[DllImport(GLU32)] public static extern void gluTessProperty(IntPtr tess, uint which, double value);
		[DllImport(GLU32)] public static extern void gluTessNormal(IntPtr tess, double x, double y, double z);
		[DllImport(GLU32)] public static extern unsafe void gluTessBeginPolygon(IntPtr tess, void* data);
		[DllImport(GLU32)] public static extern void gluTessBeginContour(IntPtr tess);
		[DllImport(GLU32)] public static extern unsafe void gluTessVertex(IntPtr tess, double* coords, void* data);
		[DllImport(GLU32)] public static extern void gluTessEndContour(IntPtr tess);
		[DllImport(GLU32)] public static extern void gluTessEndPolygon(IntPtr tess);
		[DllImport(GLU32)] public static extern unsafe void gluTessCallback(IntPtr tess, uint which, void* fn);
		[DllImport(GLU32)] public static extern void gluTessCallback(IntPtr tess, uint which, Tesselator.BeginCallback fn);
		[DllImport(GLU32)] public static extern void gluTessCallback(IntPtr tess, uint which, Tesselator.VertexCallback fn);
		[DllImport(GLU32)] public static extern void gluTessCallback(IntPtr tess, uint which, Tesselator.CombineCallback fn);
		[DllImport(GLU32)] public static extern void gluTessCallback(IntPtr tess, uint which, Tesselator.ErrorCallback fn);
		[DllImport(GLU32)] public static extern void gluTessCallback(IntPtr tess, uint which, Tesselator.EdgeFlagCallback fn);
	}
}
