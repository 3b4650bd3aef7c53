/*
 * Wraps OpenGL in static methods and cached state setters for code that holds a current rendering
 * context. Core functions are called through the SafeNativeMethods base class, while newer entry
 * points are fetched on first use with wglGetProcAddress and kept in static delegate fields whose
 * names start with "p"; ResetPointers clears those so they are fetched again. Property setters
 * keep a shadow copy of GL state and either skip redundant GL calls or write into a std140 uniform
 * block struct and set a dirty flag. LoadUniforms uploads that block to a buffer bound at uniform
 * index 0, and only when something changed. Generator wrappers record the highest id they hand
 * out, so EnumActiveObjects knows how far to probe for live objects.
 */
namespace Flux.OpenGL {
  using System;
  using System.Buffers;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Linq;
  using System.Linq.Expressions;
  using System.Reflection;
  using System.Reflection.Emit;
  using System.Runtime.InteropServices;
  using System.Text;
  using System.Text.RegularExpressions;
  using System.Threading;
  using System.Windows.Threading;
  using Flux;

  #pragma warning disable IDE1006
  public class GL:SafeNativeMethods {
// OpenGL Versions - https://en.wikipedia.org/wiki/OpenGL
// 
// Version  Date of
//   OpenGL   Release  Maj Min  glGetString                v.v.v 
//    2.1    2006-10-02  2   1  2.1.8 Build 5.10.5005       2.1.0
//    2.1    2006-10-02  2   1  2.1.9 Build 5.10.5017       2.1.0
//    2.1    2006-10-02  2   1  2.1.10 Build 5.10.5021      2.1.0
//    2.1    2006-10-02  2   1  2.1.10 Build 5.10.5037      2.1.0
//    2.1    2006-10-02  2   1  2.1.11 Build 5.10.5054      2.1.0
//    4.0    2010-03-11  4   0  4.0.11446 Core Profile Cont 4.0.0
//    3.2    2009-08-03  3   2  3.2.9591 Core Profile Conte 3.2.0
//    4.3    2012-08-06  4   3  4.3.14433 Core Profile Cont 4.3.0
//    4.4    2013-07-22  4   4  4.4.14471 Core Profile Cont 4.4.0
//    4.5    2014-07-29  4   5  4.5.15561 Core Profile Cont 4.5.0
//    4.6    2017-07-31  4   6  4.6.0 NVIDIA 516.59 

    #region Properties 
    internal static bool Antialias = true;

    /// <summary>
    /// Decides from the driver's vendor and version strings. It only returns true when the vendor
    /// matches the compared name and the third dot-separated field of the last space-separated
    /// version token parses to a number below 15. Every other case returns false.
    /// </summary>
    public static bool AltBezierDraw {
      get {
        // Upper-casing makes the vendor match case-insensitive. Both strings are queried from GL
        // on every get, so this needs a current context.
        if (GetString(EStringName.Vendor).ToUpper() == "INTEL") {
          string[] versionParts = GetString(EStringName.Version).Split(' ').Last().Split('.');
          // A last token with fewer than three fields, such as "4.6", has no third field to test.
          if (versionParts.Length < 3)
            return false;
          if (int.TryParse(versionParts[2], out int X))
            return X < 15;
        }
        return false; } }

    /// <summary>
    /// Converts each 0–255 channel to 0–1, so 255 becomes 1.0 and 128 becomes about 0.502. The
    /// shader only sees the new value after the next LoadUniforms.
    /// </summary>
    internal static Color32 BackColor { set {
        if (value != mBackColor) {
          mBlock.BackColor = new((double)value.R / 255, (double)value.G / 255, (double)value.B / 255, (double)value.A / 255);
          mBackColor = value;
          miBlockDirty = true; } } }
    /// <summary>
    /// Starts as Color32.Nil so the first real color differs from the cache and is written into the
    /// block.
    /// </summary>
    private static Color32 mBackColor = Color32.Nil;

    /// <summary>
    /// Shadows GL_CULL_FACE so glEnable or glDisable is only issued on a change. The cache must
    /// stay in step with GL, so enabling or disabling culling directly would make later sets be
    /// skipped wrongly.
    /// </summary>
    private static bool CullFace { set {
        if (mCullFace != value)
          Set(ECapability.CullFace, mCullFace = value); } }
    private static bool mCullFace = false;

    /// <summary>
    /// Same caching pattern for glDepthMask. The cache starts at true, which matches GL's default.
    /// </summary>
    private static bool DepthMask { set {
        if (mDepthMask != value)
          SafeNativeMethods.glDepthMask(mDepthMask = value); } }
    private static bool mDepthMask = true;

    /// <summary>
    /// Same caching pattern for GL_DEPTH_TEST. Reset puts the cache back to false, so a later true
    /// is sent to a fresh context.
    /// </summary>
    private static bool DepthTest { set {
        if (mDepthTest != value)
          Set(ECapability.DepthTest, mDepthTest = value); } }
    private static bool mDepthTest = false;

    /// <summary>
    /// Holds null until MarkUIThread has run.
    /// </summary>
    public static Dispatcher Dispatcher => sDispatcher;
    private static Dispatcher? sDispatcher;

    /// <summary>
    /// Sets both the draw and specular colors in the block to the same 0–1 values, so specular
    /// highlights take the draw color.
    /// </summary>
    internal static Color32 DrawColor { set {
        if (value != mDrawColor) {
          double r = (double)value.R / 255;
          double g = (double)value.G / 255;
          double b = (double)value.B / 255;
          double a = (double)value.A / 255;
          mBlock.DrawColor = new(r, g, b, a);
          mBlock.SpecularColor = new(r, g, b, a);
          mDrawColor = value;
          miBlockDirty = true; } } }
    private static Color32 mDrawColor = Color32.Nil;

    public static bool IsPicking = false;

    /// <summary>
    /// Computed once and cached in sIsVM. The FLUXVM environment switch forces true. Otherwise the
    /// running processes are scanned a single time.
    /// </summary>
    public static bool IsVM {
      get {
        if (sIsVM == null) {
          if (BA.GetEnvSwitch("FLUXVM"))
            sIsVM = true;
          else {
            var a = Process.GetProcesses();
            // True only when some process name matches sExpr and no process has the other name
            // checked here.
            sIsVM = a.Any(a => sExpr.IsMatch(a.ProcessName)) && a.None(a => a.ProcessName.Equals("NVDisplay.Container")); 
          } 
        }
        return sIsVM.Value; } }
    private static bool? sIsVM;
    /// <summary>
    /// Anchored at both ends, so it must match the whole process name. The trailing "d" is
    /// optional.
    /// </summary>
    private static Regex sExpr = new("^vmtoolsd?$");

    /// <summary>
    /// Asks GL directly rather than the cached flags, so it reflects changes made outside these
    /// setters too.
    /// </summary>
    public static bool IsEnabled(ECapability cap) => SafeNativeMethods.glIsEnabled((uint)cap) != 0;

    /// <summary>
    /// Encodes the integer as (value + 0.5) / 10 before comparing with the block. For example, 2
    /// becomes 0.25 and 0 becomes 0.05. A repeated value leaves the dirty flag alone.
    /// </summary>
    internal static int LineType { set {
      float x = (float)(((double)value + 0.5) / 10);
      if (mBlock.LineType != x) {
        mBlock.LineType = x;
        miBlockDirty = true; } } }

    /// <summary>
    /// The width is scaled by BA.DPIScale first, so 2 at a scale of 1.5 stores 3 and a half-width
    /// of 1.5. A zero width is ignored and the previous width is kept.
    /// </summary>
    internal static float LineWidth { set {
        value *= BA.DPIScale;
        if (mBlock.LineWidth != value && value != 0) {
          mBlock.LineWidth = value;
          mBlock.LineHalfWidth = value / 2;
          miBlockDirty = true; } } }

    /// <summary>
    /// ExactSame skips the upload when the matrix is unchanged. NormalXfm is always derived from
    /// the same value through ExtractRotation, so the two fields never go out of step.
    /// </summary>
    internal static Matrix3f ModelXfm { set {
        if (mBlock.ModelXfm.ExactSame(ref value))
          return;
        mBlock.ModelXfm = value;
        mBlock.NormalXfm = value.ExtractRotation();
        miBlockDirty = true; } }

    public static bool Simulating = false;
    public static bool NormalDebug = false;

    /// <summary>
    /// Uses EQ for the comparison, unlike the matrix setters, which use ExactSame.
    /// </summary>
    internal static float ModelXfmAngle { set {
        if (mBlock.ModelXfmAngle.EQ(value))
          return;
        mBlock.ModelXfmAngle = value;
        miBlockDirty = true; } }

    internal static float PixelsPerMM { set {
        if (mBlock.PixelsPerMM.EQ(value))
          return;
        mBlock.PixelsPerMM = value;
        miBlockDirty = true; } }

    /// <summary>
    /// Switching to a non-null program makes it current and then applies the program's own blend,
    /// polygon-offset, depth and cull settings plus its sampler units. Setting null only clears the
    /// cache and issues no GL call, so the next non-null assignment always runs the full setup.
    /// </summary>
    internal static GLProgram? Program { 
      get => mPgm; set {
        if (mPgm == value)
          return;
        if ((mPgm = value) != null) {
          UseProgram(mPgm.Id);
          // Patch vertex count is only sent for programs with PatchVertices above zero.
          if (mPgm.PatchVertices > 0)
            PatchParameter(EPatchParam.PatchVertices, mPgm.PatchVertices);
          // Blend and polygon offset have no cache here, so they are issued on every program
          // switch. Depth and cull go through the cached setters.
          Set(ECapability.Blend, mPgm.Blending);
          Set(ECapability.PolygonOffsetFill, mPgm.PolygonOffset);
          DepthTest = mPgm.DepthTest;
          DepthMask = mPgm.DepthMask;
          CullFace = mPgm.CullFace;
          // A location of -1 means the program has no such active uniform. Each sampler gets a
          // fixed texture unit: LType 0, Billboard 1, Prime 2, Decal 3, Decal2 4, Decal3 5.
          if (mPgm.UBillboardTexture != -1)
            Uniform1i(mPgm.UBillboardTexture, 1);
          if (mPgm.ULTypeTexture != -1)
            Uniform1i(mPgm.ULTypeTexture, 0);
          if (mPgm.UPrimeTexture != -1)
            Uniform1i(mPgm.UPrimeTexture, 2);
          if (mPgm.UDecalTexture != -1)
            Uniform1i(mPgm.UDecalTexture, 3);
          if (mPgm.UDecal2Texture != -1)
            Uniform1i(mPgm.UDecal2Texture, 4);
          if (mPgm.UDecal3Texture != -1)
            Uniform1i(mPgm.UDecal3Texture, 5); } } }
    private static GLProgram? mPgm;

    /// <summary>
    /// Only marks the block dirty when the matrix really differs.
    /// </summary>
    internal static Matrix3f ProjectionXfm { set {
        if (mBlock.ProjectionXfm.ExactSame(ref value))
          return;
        mBlock.ProjectionXfm = value;
        miBlockDirty = true; } }

    /// <summary>
    /// Cached, so the restart index is only sent on a change. The cache is updated even when the
    /// restart entry point is missing and the call does nothing.
    /// </summary>
    internal static uint RestartIndex { set {
        if (mRestartIdx != value)
          PrimitiveRestartIndex(mRestartIdx = value); } }
    private static uint mRestartIdx;

    internal static int ThreadId => sidThread;
    private static int sidThread;

    /// <summary>
    /// Only changes the uniform block and does not call glViewport (Viewport4 does that). It also
    /// stores the reciprocal, half and inverse-half sizes. For example, 800×600 gives InvViewport
    /// (0.00125, 0.001667), HalfViewport (400, 300) and InvHalfViewport (0.0025, 0.00333).
    /// </summary>
    internal static Point2f Viewport { get => mBlock.Viewport; set {
        if (mBlock.Viewport.X != value.X || mBlock.Viewport.Y != value.Y) {
          mBlock.Viewport = value;
          mBlock.InvViewport = new(1 / value.X, 1 / value.Y);
          mBlock.HalfViewport = new(value.X / 2, value.Y / 2);
          mBlock.InvHalfViewport = new(2 / value.X, 2 / value.Y);
          miBlockDirty = true; } } }

    /// <summary>
    /// Forgets per-context state. Zeroing midUBuffer makes the next LoadUniforms create and bind a
    /// new uniform buffer, and the dirty flag makes it upload the whole block.
    /// </summary>
    internal static void Reset() {
      miBlockDirty = true;
      midUBuffer = 0;
      mDepthTest = false;
      mRestartIdx = 0;
      GLProgram.Reset();
    }

    /// <summary>
    /// Drops every loaded entry point so each is fetched again from the context current at its next
    /// use. The VSync probe and the primitive-restart probe are cleared as well.
    /// </summary>
    internal static void ResetPointers() {
      miVSyncAvailable = null;
      giPrimitiveRestartLoaded = false;
      // Uses reflection, so it nulls every static field of GL whose name starts with "p".
      // Function-pointer fields must keep that prefix, and no other static field should use it.
      foreach (var a in typeof(GL).GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
        if (a.Name.StartsWith("p"))
          a.SetValue(null, null);
    }

    /// <summary>
    /// The extension is looked up once. When it is missing, setting VSync does nothing. When
    /// present, 1 waits for vertical sync and 0 does not.
    /// </summary>
    internal static bool VSync { set {
        if (miVSyncAvailable == null) {
          pSwapIntervalEXT = (wglSwapIntervalEXT?)Load<wglSwapIntervalEXT>();
          miVSyncAvailable = pSwapIntervalEXT != null; }
        if (miVSyncAvailable.Value)
          pSwapIntervalEXT!(value ? 1 : 0); } }

    /// <summary>
    /// Caches the bound vertex array, so assigning the same id again skips glBindVertexArray.
    /// </summary>
    internal static int VAO { get => mVAO; set {
        if (mVAO != value)
          BindVertexArray(mVAO = value); } }
    private static int mVAO;

    /// <summary>
    /// Same skip-on-equal pattern as the other matrix setters.
    /// </summary>
    internal static Matrix3f Xfm { set {
        if (mBlock.Xfm.ExactSame(ref value))
          return;
        mBlock.Xfm = value;
        miBlockDirty = true; } }
    #endregion
    #region Uniform Block 

    /// <summary>
    /// Starts true so the first LoadUniforms uploads the defaults set in the static constructor.
    /// </summary>
    private static bool miBlockDirty = true;
    /// <summary>
    /// Zero means the uniform buffer has not been created yet for the current context.
    /// </summary>
    private static int midUBuffer;
    private static int mBlockSize;
    private static UBlock mBlock;

    /// <summary>
    /// GLSL text for shaders to include. Its members must stay in the same order as UBlock, because
    /// the struct's bytes are copied straight into the buffer.
    /// </summary>
    public const string StdUniformBlockText = "layout (std140) uniform GBlock {\r\n   mat4 Xfm;\r\n   mat4 ModelXfm;\r\n   mat4 NormalXfm;\r\n   mat4 ProjectionXfm;\r\n   vec4 DrawColor;\r\n   vec4 BackColor;\r\n   vec4 AmbientColor;\r\n   vec4 SpecularColor;\r\n   vec3 LightPosition;\r\n   vec2 Viewport;\r\n   vec2 InvViewport;\r\n   vec2 HalfViewport;\r\n   vec2 InvHalfViewport;\r\n   float LineWidth;\r\n   float LineHalfWidth;\r\n   float SpecularExponent;\r\n   float LineType;\r\n   float PixelsPerMM;\r\n   float ModelXfmAngle;\r\n   float LTScale;\r\n} U;";

    /// <summary>
    /// Pack = 1 stops the marshaller from adding padding, so the byte offsets follow std140 only
    /// because every field is already a multiple of its alignment. The non-matrix fields take 5×16
    /// + 4×8 + 7×4 = 140 bytes, so the 396-byte check in LoadUniforms leaves 256 bytes for the four
    /// matrices, 64 each, matching mat4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct UBlock {
      public Matrix3f Xfm;
      public Matrix3f ModelXfm;
      public Matrix3f NormalXfm;
      public Matrix3f ProjectionXfm;
      public Vector4f DrawColor;
      public Vector4f BackColor;
      public Vector4f AmbientColor;
      public Vector4f SpecularColor;
      /// <summary>
      /// Declared as vec3 in GLSL but four floats wide here. std140 gives a vec3 a 16-byte slot, so
      /// the following vec2 starts 16 bytes later either way.
      /// </summary>
      public Vector4f LightPosition;
      public Point2f Viewport;
      public Point2f InvViewport;
      public Point2f HalfViewport;
      public Point2f InvHalfViewport;
      public float LineWidth;
      public float LineHalfWidth;
      public float SpecularExponent;
      public float LineType;
      public float PixelsPerMM;
      public float ModelXfmAngle;
      public float LTScale;
    }

    /// <summary>
    /// Fills in the block fields that no setter covers (light, ambient, specular exponent, LTScale)
    /// and starting line and color values. LTScale and the line widths follow BA.DPIScale.
    /// </summary>
    static GL() {
      mBlock.LTScale = 60f * BA.DPIScale;
      mBlock.LineWidth = BA.DPIScale;
      mBlock.LineHalfWidth = BA.DPIScale / 2f;
      mBlock.LightPosition = new Vector4f(0f, 0f, 1f, 1f);
      mBlock.AmbientColor = new Vector4f(0.1, 0.1, 0.1, 1d);
      mBlock.DrawColor = new Vector4f(1f, 1f, 0f, 1f);
      mBlock.BackColor = new Vector4f(1f, 0f, 0f, 1f);
      mBlock.SpecularColor = new Vector4f(1f, 1f, 1f, 1f);
      mBlock.SpecularExponent = 100f;
    }

    /// <summary>
    /// Does nothing unless a setter marked the block dirty. On first use it creates the buffer,
    /// checks the struct size, allocates storage and binds the whole buffer to uniform binding
    /// point 0. Every call then re-specifies the buffer contents with the current block.
    /// </summary>
    internal static unsafe void LoadUniforms() {
      if (!miBlockDirty)
        return;
      if (midUBuffer == 0) {
        midUBuffer = GenBuffer();
        mBlockSize = Marshal.SizeOf(typeof(UBlock));
        // Guards the layout: a changed field type or order shows up as a different size here,
        // before any wrong data reaches shaders.
        if (mBlockSize != 396)
          throw new GLException("Unexpected size of GL.UBlock");
        BindBuffer(EBufferTarget.UniformBuffer, midUBuffer);
        // A null pointer allocates mBlockSize bytes without filling them. The real data follows
        // below.
        BufferData(EBufferTarget.UniformBuffer, mBlockSize, null, EBufferUsageHint.DynamicDraw);
        // Shader blocks read from binding point 0 see this buffer from now on.
        BindBufferRange(EBufferTarget.UniformBuffer, 0, midUBuffer, 0, mBlockSize);
      }
      // Pins the static struct so its address stays fixed during the copy. glBufferData writes to
      // whatever buffer is bound to the UniformBuffer target, so midUBuffer must still be bound
      // there when this runs.
      fixed (void* p = &mBlock)
        BufferData(EBufferTarget.UniformBuffer, mBlockSize, p, EBufferUsageHint.DynamicDraw);
      miBlockDirty = false;
    }
    #endregion
    #region Housekeeping 

    /// <summary>
    /// Lazily probes each id from 1 up to the highest id this class has generated for each kind and
    /// yields those GL still reports as live. It must be enumerated while the owning context is
    /// current.
    /// </summary>
    public static IEnumerable<(string, int)> EnumActiveObjects() {
      for (int i = 1; i <= snMaxTexture; i++)
        if (IsTexture(i))
          yield return ("Texture", i);
      for (int i = 1; i <= snMaxBuffer; i++)
        if (IsBuffer(i))
          yield return ("Buffer", i);
      for (int i = 1; i <= snMaxProgram; i++)
        if (IsProgram(i))
          yield return ("Program", i);
      for (int i = 1; i <= snMaxVertexArray; i++)
        if (IsVertexArray(i))
          yield return ("VertextArray", i);
      for (int i = 0; i <= snMaxShader; i++)
        if (IsShader(i))
          yield return ("Shader", i);
    }

    /// <summary>
    /// Records the calling thread and its dispatcher, which ThreadId and Dispatcher then expose.
    /// </summary>
    internal static void MarkUIThread() {
      sidThread = Thread.CurrentThread.ManagedThreadId;
      sDispatcher = Dispatcher.CurrentDispatcher;
    }

    /// <summary>
    /// Puts a context into this renderer's baseline state. The cached setters only emit calls that
    /// differ from their caches, so after Reset the depth test and restart index are sent again.
    /// </summary>
    public static void ResetToDefaults() {
      Enable(ECapability.PrimitiveRestart);
      Enable(ECapability.ProgramPointSize);
      // With all bits set, index 0xFFFFFFFF in an element buffer ends the current strip or fan and
      // starts a new one.
      RestartIndex = uint.MaxValue;
      PolygonOffset(1f, 1f);
      Enable(ECapability.PointSprite);
      BlendFunc(EBlendFactor.SrcAlpha, EBlendFactor.OneMinusSrcAlpha);
      FaceToCull(ECullFace.Back);
      // These go through the caching setters, so values that already match the caches produce no
      // GL calls.
      DepthMask = true;
      DepthTest = true;
      LineWidth = 1f;
      CullFace = false;
      PointSize(4f * BA.DPIScale);
      Disable(ECapability.Blend);
      // Clears the cached program so the next assignment reapplies all of its state.
      Program = null;
    }

    /// <summary>
    /// Throws GLException with the message formatted into "OpenGL error: {0}".
    /// </summary>
    private static void Error(string errmessage) => throw new GLException("OpenGL error: {0}", errmessage);

    /// <summary>
    /// Looks up the entry point named exactly like the delegate type, so each delegate must be
    /// named after the GL function it stands for. A zero address means the context does not export
    /// it, and null is returned.
    /// </summary>
    private static Delegate? Load<T>() {
      var type = typeof(T);
      nint proc = SafeNativeMethods.wglGetProcAddress(type.Name);
      if (proc == 0)
        return null;
      return Marshal.GetDelegateForFunctionPointer(proc, type);
    }
    #endregion
    #region Delegates 

    /// <summary>
    /// Takes a raw pointer so the pinned, zero-terminated attribute array can be passed as-is.
    /// </summary>
    private unsafe delegate nint wglCreateContextAttribsARB(nint dc, nint share, int* attribs);

    /// <summary>
    /// Each wrapper below fills its "p" field with ??= on first call and then invokes it through
    /// the null-forgiving operator. If the entry point cannot be loaded, the call throws
    /// NullReferenceException.
    /// </summary>
    private delegate void glActiveTexture(uint texture);
    private static glActiveTexture? pActiveTexture;

    private delegate void glAttachShader(uint program, uint shader);
    private static glAttachShader? pAttachShader;

    private delegate void glBindBuffer(uint target, uint buffer);
    private static glBindBuffer? pBindBuffer;

    private delegate void glBindBufferRange(uint target, uint index, uint buffer, int offset, int size);
    private static glBindBufferRange? pBindBufferRange;

    private delegate void glBindFramebuffer(uint target, uint buffer);
    private static glBindFramebuffer? pBindFrameBuffer;

    private delegate void glBindRenderbuffer(uint target, uint buffer);
    private static glBindRenderbuffer? pBindRenderBuffer;

    private delegate void glBindVertexArray(uint array);
    private static glBindVertexArray? pBindVertexArray;

    private delegate void glBufferData(uint target, int size, nint data, uint usage);
    private static glBufferData? pBufferData;

    private delegate uint glCheckFramebufferStatus(uint target);
    private static glCheckFramebufferStatus? pCheckFramebufferStatus;

    private delegate int glCreateProgram();
    private static glCreateProgram? pCreateProgram;
    /// <summary>
    /// Highest id returned so far. EnumActiveObjects uses these maxima as probe limits.
    /// </summary>
    private static int snMaxProgram = 0;

    private static wglCreateContextAttribsARB? pCreateContextAttribsARB;

    private delegate void glCompileShader(uint shader);
    private static glCompileShader? pCompileShader;

    private delegate uint glCreateShader(uint type);
    private static glCreateShader? pCreateShader;
    private static int snMaxShader = 0;

    private delegate void glDeleteBuffers(int n, int[] buffers);
    private static glDeleteBuffers? pDeleteBuffers;

    private delegate void glDeleteVertexArrays(int n, int[] arrays);
    private static glDeleteVertexArrays? pDeleteVertexArrays;

    private delegate void glFramebufferTexture(uint target, uint attachment, uint texture, int level);
    private static glFramebufferTexture? pFramebufferTexture;

    private delegate void glFramebufferTexture2D(uint target, uint attachment, uint textarget, uint texture, int level);
    private static glFramebufferTexture2D? pFramebufferTexture2D;

    private delegate void glFramebufferRenderbuffer(uint target, uint attachment, uint rendertarget, int rbo);
    private static glFramebufferRenderbuffer? pFrameBufferRenderBuffer;

    private delegate void glEnableVertexAttribArray(uint index);
    private static glEnableVertexAttribArray? pEnableVertexAttribArray;

    private delegate void glGenBuffers(int n, uint[] buffers);
    private static glGenBuffers? pGenBuffers;
    private static int snMaxBuffer = 0;

    private delegate void glGenFramebuffers(int n, uint[] buffers);
    private static glGenFramebuffers? pGenFrameBuffers;

    private delegate void glGenRenderbuffers(int n, uint[] buffers);
    private static glGenRenderbuffers? pGenRenderBuffers;

    private delegate void glGenVertexArrays(int n, uint[] arrays);
    private static glGenVertexArrays? pGenVertexArrays;
    private static int snMaxVertexArray = 0;
    private static int snMaxTexture = 0;

    private delegate void glGetProgramiv(uint program, uint pname, int[] parameters);
    private static glGetProgramiv? pGetProgramiv;

    private delegate void glGetProgramInfoLog(uint program, int bufSize, nint length, StringBuilder infoLog);
    private static glGetProgramInfoLog? pGetProgramInfoLog;

    private delegate void glGetShaderiv(uint shader, uint pname, int[] parameters);
    private static glGetShaderiv? pGetShaderiv;

    private delegate void glGetShaderInfoLog(uint shader, int bufSize, nint length, StringBuilder infoLog);
    private static glGetShaderInfoLog? pGetShaderInfoLog;

    private delegate int glGetUniformLocation(uint program, string name);
    private static glGetUniformLocation? pGetUniformLocation;

    private delegate bool glIsBuffer(uint buffer);
    private static glIsBuffer? pIsBuffer;

    private delegate bool glIsProgram(uint program);
    private static glIsProgram? pIsProgram;

    private delegate bool glIsShader(uint shader);
    private static glIsShader? pIsShader;

    private delegate bool glIsVertexArray(uint array);
    private static glIsVertexArray? pIsVertexArray;

    private delegate void glLinkProgram(uint program);
    private static glLinkProgram? pLinkProgram;

    private delegate void glPatchParameteri(uint pname, int value);
    private static glPatchParameteri? pPatchParameteri;

    private delegate void glPrimitiveRestartIndex(uint index);
    private static glPrimitiveRestartIndex? pPrimitiveRestartIndex;
    /// <summary>
    /// Set before loading so a missing entry point is looked up only once rather than on every
    /// call.
    /// </summary>
    static bool giPrimitiveRestartLoaded = false;

    private delegate void glRenderbufferStorage(uint target, uint format, int cx, int cy);
    private static glRenderbufferStorage? pRenderBufferStorage;

    private delegate void glShaderSource(uint shader, int count, string[] source, int[] length);
    private static glShaderSource? pShaderSource;

    private delegate void glUniform1i(int location, int val);
    private static glUniform1i? pUniform1i;

    private delegate void glUniform4f(int location, float v0, float v1, float v2, float v3);
    private static glUniform4f? pUniform4f;

    private delegate void glUseProgram(uint program);
    private static glUseProgram? pUseProgram; 

    private delegate void glVertexAttribPointer(uint index, int size, uint type, bool normalized, int stride, nint pointer);
    private static glVertexAttribPointer? pVertexAttribPointer;

    private delegate void glVertexAttribIPointer(uint index, int size, uint type, int stride, nint pointer);
    private static glVertexAttribIPointer? pVertexAttribIPointer;

    private delegate int wglSwapIntervalEXT(int interval);
    private static wglSwapIntervalEXT? pSwapIntervalEXT = null;
    /// <summary>
    /// Null means not yet probed. After probing it records whether the extension exists.
    /// </summary>
    private static bool? miVSyncAvailable = null;
    #endregion
    #region Function Wrappers 

    public static void Accum(EAccum accum, double value) => SafeNativeMethods.glAccum((uint)accum, (float)value);

    public static void ActiveTexture(ETexUnit unit) {
      pActiveTexture ??= (glActiveTexture?)Load<glActiveTexture>();
      pActiveTexture!((uint)unit);
    }

    public static void AttachShader(int program, int shader) {
      pAttachShader ??= (glAttachShader?)Load<glAttachShader>();
      pAttachShader!((uint)program, (uint)shader);
    }

    public static void BindBuffer(EBufferTarget target, int buffer) {
      pBindBuffer ??= (glBindBuffer?)Load<glBindBuffer>();
      pBindBuffer!((uint)target, (uint)buffer);
    }

    private static void BindBufferRange(EBufferTarget target, int bindPoint, int idBuffer, int offset, int size) {
      pBindBufferRange ??= (glBindBufferRange?)Load<glBindBufferRange>();
      pBindBufferRange!((uint)target, (uint)bindPoint, (uint)idBuffer, offset, size);
    }

    public static void BindFrameBuffer(EFrameBufferTarget target, int buffer) {
      pBindFrameBuffer ??= (glBindFramebuffer?)Load<glBindFramebuffer>();
      pBindFrameBuffer!((uint)target, (uint)buffer);
    }


    public static void BindRenderBuffer(ERenderBufferTarget target, int buffer) {
      pBindRenderBuffer ??= (glBindRenderbuffer?)Load<glBindRenderbuffer>();
      pBindRenderBuffer!((uint)target, (uint)buffer); }

    public static void BindTexture(ETexTarget target, int texture) => SafeNativeMethods.glBindTexture((uint)target, (uint)texture);

    private static void BindVertexArray(int id) {
      pBindVertexArray ??= (glBindVertexArray?)Load<glBindVertexArray>();
      pBindVertexArray!((uint)id); 
    }
    private static void BlendFunc(EBlendFactor src, EBlendFactor dest) => SafeNativeMethods.glBlendFunc((uint)src, (uint)dest);

    /// <summary>
    /// Pins the managed array for the length of the call and frees the handle in finally, even if
    /// the driver call throws.
    /// </summary>
    public static void BufferData<T>(EBufferTarget target, int cBytes, [In] T[] data, EBufferUsageHint usage) where T:struct {
      pBufferData ??= (glBufferData?)Load<glBufferData>();
      // A byte count of zero means the whole array. For example, 10 floats at 4 bytes each give 40
      // bytes.
      if (cBytes == 0)
        cBytes = data.Length * Marshal.SizeOf<T>();
      var hdl = GCHandle.Alloc(data, GCHandleType.Pinned);
      try {
        pBufferData!((uint)target, cBytes, hdl.AddrOfPinnedObject(), (uint)usage);
      } finally {
        hdl.Free();
      }
    }

    /// <summary>
    /// Pointer form used by LoadUniforms for the pinned struct or a null pointer.
    /// </summary>
    private static unsafe void BufferData(EBufferTarget target, int size, void* ptr, EBufferUsageHint usage) {
      pBufferData ??= (glBufferData?)Load<glBufferData>();
      pBufferData!((uint)target, size, (nint)ptr, (uint)usage);
    }

    public static EFrameBufferStatus CheckFrameBufferStatus(EFrameBufferTarget target) {
      pCheckFramebufferStatus ??= (glCheckFramebufferStatus?)Load<glCheckFramebufferStatus>();
      uint res = pCheckFramebufferStatus!((uint)target);
      return (EFrameBufferStatus)res; }

    public static void ClearColor(byte r, byte g, byte b, byte a) => SafeNativeMethods.glClearColor((float)r / 255, (float)g / 255, (float)b / 255, (float)a / 255);

    public static void Clear(EClearBuffers mask) => SafeNativeMethods.glClear((uint)mask);

    /// <summary>
    /// Zero is GL's failure result and raises GLException. Otherwise the id raises the probe limit
    /// used by EnumActiveObjects.
    /// </summary>
    public static int CreateProgram() {
      pCreateProgram ??= (glCreateProgram?)Load<glCreateProgram>();
      var r = pCreateProgram!();
      if (r == 0)
        Error("CreateProgram failed");
      snMaxProgram = Math.Max(snMaxProgram, r);
      return r;
    }

    /// <summary>
    /// Returns 0 when the extension is unavailable, leaving the caller to fall back. The context
    /// version, profile and debug flag come from the arguments.
    /// </summary>
    public static unsafe nint CreateContextAttribsARB(nint dc, nint share, int major, int minor, bool debug, bool core) {
      nint r = 0;
      pCreateContextAttribsARB ??= (wglCreateContextAttribsARB?)Load<wglCreateContextAttribsARB>();
      if (pCreateContextAttribsARB != null) {
        // Key/value pairs in order. The trailing zeros end the list, as the extension requires.
        int[] attribs = new int[] {
          (int)ERenderAttrib.MajorVersion, major,
          (int)ERenderAttrib.MinorVersion, minor,
          (int)ERenderAttrib.Profile, core ? (int)ERenderProfile.Core_Profile : (int)ERenderProfile.Compatibility_Profile,
          (int)ERenderAttrib.Flags, debug ? (int)ERenderAttribFlags.Debug : 0,
          0, 0
        }; // 0 term
        // Pins the array so the pointer stays valid during the native call.
        fixed (int* pAttribs = attribs)
          r = pCreateContextAttribsARB(dc, share, pAttribs);
      }
      return r;
    }

    public static void CompileShader(int idShader) {
      pCompileShader ??= (glCompileShader?)Load<glCompileShader>();
      pCompileShader!((uint)idShader); }

    /// <summary>
    /// Same zero-check and probe-limit tracking as CreateProgram.
    /// </summary>
    public static int CreateShader(EShader type) {
      pCreateShader ??= (glCreateShader?)Load<glCreateShader>();
          int r = (int)pCreateShader!((uint)type);
      if (r == 0)
        Error("CreateShader failed");
      snMaxShader = Math.Max(snMaxShader, r);
      return r; }

    private static void FaceToCull(ECullFace face) => SafeNativeMethods.glCullFace((uint)face);

    /// <summary>
    /// Deleting does not lower snMaxBuffer. EnumActiveObjects simply stops finding the deleted ids.
    /// </summary>
    public static void DeleteBuffers(params int[] buffers) {
      pDeleteBuffers ??= (glDeleteBuffers?)Load<glDeleteBuffers>();
      pDeleteBuffers!(buffers.Length, buffers);
    }

    public static void DeleteVertexArrays(params int[] data) {
      pDeleteVertexArrays ??= (glDeleteVertexArrays?)Load<glDeleteVertexArrays>();
      pDeleteVertexArrays!(data.Length, data);
    }

    public static void DepthRange(double near, double far) => SafeNativeMethods.glDepthRange(near, far);

    public static void Disable(ECapability cap) => SafeNativeMethods.glDisable((uint)cap);

    public static void DrawBuffer(EDrawBuffer mode) => SafeNativeMethods.glDrawBuffer((uint)mode);

    /// <summary>
    /// start is a byte offset into the bound element array buffer, passed in GL's pointer argument.
    /// For example, 6 uint indices in gives a start of 24.
    /// </summary>
    public static void DrawElements(EBeginMode mode, uint count, EIndexType idxtype, uint start) => SafeNativeMethods.glDrawElements((uint)mode, (int)count, (uint)idxtype, (IntPtr)start);

    public static void Enable(ECapability cap) => SafeNativeMethods.glEnable((uint)cap);

    public static void Flush() => SafeNativeMethods.glFlush();

    public static void Finish() => SafeNativeMethods.glFinish();

    public static void FrameBufferTexture(EFrameBufferTarget target, EFrameBufferAttachment attachment, int texture, int level) {
      pFramebufferTexture ??= (glFramebufferTexture?)Load<glFramebufferTexture>();
      pFramebufferTexture!((uint)target, (uint)attachment, (uint)texture, level);
    }

    public static void FrameBufferTexture2D(EFrameBufferTarget target, EFrameBufferAttachment attachment, ETexTarget textarget, int texture, int level) {
      pFramebufferTexture2D ??= (glFramebufferTexture2D?)Load<glFramebufferTexture2D>();
      pFramebufferTexture2D!((uint)target, (uint)attachment, (uint)textarget, (uint)texture, level);
    }

    public static void FrameBufferRenderBuffer(EFrameBufferTarget ftarget, EFrameBufferAttachment attachment, ERenderBufferTarget target, int rbo) {
      pFrameBufferRenderBuffer ??= (glFramebufferRenderbuffer?)Load<glFramebufferRenderbuffer>();
      pFrameBufferRenderBuffer!((uint)ftarget, (uint)attachment, (uint)target, rbo);
    }
    public static void EnableVertexAttribArray(int index) {
      pEnableVertexAttribArray ??= (glEnableVertexAttribArray?)Load<glEnableVertexAttribArray>();
      pEnableVertexAttribArray!((uint)index);
    }

    /// <summary>
    /// Generates one buffer, throws on a zero id and records the highest id.
    /// </summary>
    public static int GenBuffer() {
      pGenBuffers ??= (glGenBuffers?)Load<glGenBuffers>();
      var b = new uint[1];
      pGenBuffers!(1, b);
      if (b[0] == 0)
        Error("GenBuffer failed");
      snMaxBuffer = Math.Max(snMaxBuffer, (int)b[0]);
      return (int)b[0];
    }

    /// <summary>
    /// Framebuffer ids are not tracked, so EnumActiveObjects never lists them. The same holds for
    /// render buffers.
    /// </summary>
    public static int GenFrameBuffer() {
      pGenFrameBuffers ??= (glGenFramebuffers?)Load<glGenFramebuffers>();
      var b = new uint[1];
      pGenFrameBuffers!(1, b);
      if (b[0] == 0)
        Error("GenFrameBuffer failed");
      return (int)b[0];
    }

    public static int GenRenderBuffer() {
      pGenRenderBuffers ??= (glGenRenderbuffers?)Load<glGenRenderbuffers>();
      var b = new uint[1];
      pGenRenderBuffers!(1, b);
      if (b[0] == 0)
        Error("GenRenderBuffer failed");
      return (int)b[0]; }

    public static int GenVertexArray() {
      pGenVertexArrays ??= (glGenVertexArrays?)Load<glGenVertexArrays>();
      var b = new uint[1];
      pGenVertexArrays!(1, b);
      if (b[0] == 0)
        Error("GenVertexArray failed");
      snMaxVertexArray = Math.Max(snMaxVertexArray, (int)b[0]);
      return (int)b[0];
    }

    /// <summary>
    /// Goes through the base import rather than a loaded pointer, and tracks the highest texture
    /// id.
    /// </summary>
    public static int GenTexture() {
      var b = new uint[1];
      SafeNativeMethods.glGenTextures(1, b);
      if (b[0] == 0)
        Error("GenTexture failed");
      snMaxTexture = Math.Max(snMaxTexture, (int)b[0]);
      return (int)b[0]; }

    public static EGLError GetError() => (EGLError)(int)SafeNativeMethods.glGetError();

    /// <summary>
    /// Builds a managed string from the zero-terminated text GL returns for the query.
    /// </summary>
    public static unsafe string GetString(EStringName name) {
      var r = SafeNativeMethods.glGetString((uint)name);
      return new string(r); }

    public static int GetProgram(int program, EProgramParam pname) {
      pGetProgramiv ??= (glGetProgramiv?)Load<glGetProgramiv>();
      var parm = new int[1];
      pGetProgramiv!((uint)program, (uint)pname, parm);
      return parm[0];
    }

    /// <summary>
    /// Asks GL for the log length first and returns an empty string when there is no log. The
    /// builder gets two spare characters beyond that length.
    /// </summary>
    public static unsafe string GetProgramInfoLog(int program) {
      pGetProgramInfoLog ??= (glGetProgramInfoLog?)Load<glGetProgramInfoLog>();
      var length = GetProgram(program, EProgramParam.InfoLogLength);
      if (length == 0)
        return "";
      var str = new StringBuilder(length + 2);
      // GL writes the number of characters it copied into length. The result comes from the
      // builder.
      pGetProgramInfoLog!((uint)program, str.Capacity, (nint)(&length), str);
      return str.ToString();
    }

    public static int GetShader(int shader, EShaderParam pname) {
      pGetShaderiv ??= (glGetShaderiv?)Load<glGetShaderiv>();
      var parm = new int[1];
      pGetShaderiv!((uint)shader, (uint)pname, parm);
      return parm[0]; }

    /// <summary>
    /// Same two-step length-then-text read as GetProgramInfoLog, for a shader.
    /// </summary>
    public static unsafe string GetShaderInfoLog(int shader) {
      pGetShaderInfoLog ??= (glGetShaderInfoLog?)Load<glGetShaderInfoLog>();
      var length = GetShader(shader, EShaderParam.InfoLogLength);
      if (length == 0)
        return "";
      var str = new StringBuilder(length + 2);
      pGetShaderInfoLog!((uint)shader, str.Capacity, (nint)(&length), str);
      return str.ToString(); }

    /// <summary>
    /// GL returns -1 for names that are not active uniforms, which is the value the Program setter
    /// tests for.
    /// </summary>
    public static int GetUniformLocation(int program, string name) {
      pGetUniformLocation ??= (glGetUniformLocation?)Load<glGetUniformLocation>();
      return pGetUniformLocation!((uint)program, name); }

    private static bool IsBuffer(int n) {
      pIsBuffer ??= (glIsBuffer?)Load<glIsBuffer>();
      return pIsBuffer!((uint)n); }

    private static bool IsProgram(int n) {
      pIsProgram ??= (glIsProgram?)Load<glIsProgram>();
      return pIsProgram!((uint)n); }

    private static bool IsShader(int n) {
      pIsShader ??= (glIsShader?)Load<glIsShader>();
      return pIsShader!((uint)n); }

    private static bool IsTexture(int n) => SafeNativeMethods.glIsTexture((uint)n) != 0;

    private static bool IsVertexArray(int n) {
      pIsVertexArray ??= (glIsVertexArray?)Load<glIsVertexArray>();
      return pIsVertexArray!((uint)n); }

    public static void LinkProgram(int program) {
      pLinkProgram ??= (glLinkProgram?)Load<glLinkProgram>();
      GL.pLinkProgram!((uint)program); }

    private static void PatchParameter(EPatchParam param, int value) {
      pPatchParameteri ??= (glPatchParameteri?)Load<glPatchParameteri>();
      pPatchParameteri!((uint)param, value); }

    public static void PixelStore(EPixelStoreParam param, int value) => SafeNativeMethods.glPixelStorei((uint)param, value);

    private static void PointSize(float size) => SafeNativeMethods.glPointSize(size);

    private static void PolygonOffset(float factor, float units) => SafeNativeMethods.glPolygonOffset(factor, units);

    /// <summary>
    /// Loaded at most once per pointer reset. When the entry point is missing, setting the restart
    /// index does nothing.
    /// </summary>
    private static void PrimitiveRestartIndex(uint index) {
      if (!giPrimitiveRestartLoaded) {
        giPrimitiveRestartLoaded = true;
        pPrimitiveRestartIndex = (glPrimitiveRestartIndex?)Load<glPrimitiveRestartIndex>();
      }
      if (pPrimitiveRestartIndex != null)
        pPrimitiveRestartIndex(index);
    }

    /// <summary>
    /// Pins the destination array while GL writes into it. The array must be large enough for width
    /// × height pixels in the given format and type.
    /// </summary>
    public static void ReadPixels<T>(int x, int y, int width, int height, EPixelFormat format, EPixelType ptype, [Out] T[] data) where T:struct {
      var hdl = GCHandle.Alloc(data, GCHandleType.Pinned);
      try {
        SafeNativeMethods.glReadPixels(x, y, width, height, (uint)format, (uint)ptype, hdl.AddrOfPinnedObject());
      } finally {
        hdl.Free();
      }
    }

    public static void RenderBufferStorage(ERenderBufferTarget target, ERenderBufferFormat format, int cx, int cy) {
      pRenderBufferStorage ??= (glRenderbufferStorage?)Load<glRenderbufferStorage>();
      GL.pRenderBufferStorage!((uint)target, (uint)format, cx, cy);
    }

    /// <summary>
    /// Maps a flag onto glEnable or glDisable without consulting any cache.
    /// </summary>
    private static void Set(ECapability cap, bool value) { if (value) Enable(cap); else Disable(cap); }

    /// <summary>
    /// Passes one source string with its explicit length, so GL reads exactly that many characters.
    /// </summary>
    public static void ShaderSource(int shader, string source) {
      pShaderSource ??= (glShaderSource?)Load<glShaderSource>();
      pShaderSource!((uint)shader, 1, [source], [source.Length]);
    }

    public static void TexParameter(ETexTarget target, ETexParam param, int value) => SafeNativeMethods.glTexParameteri((uint)target, (uint)param, value);

    /// <summary>
    /// Null data passes a zero pointer, which allocates the texture storage without uploading
    /// pixels.
    /// </summary>
    public static void TexImage2D<T>(ETexTarget target, int level, EPixelInternalFormat intFormat, int width, int height, int border, EPixelFormat pixFormat, EPixelType ptype, [In] T[]? data) where T:struct {
      if (data == null)
        SafeNativeMethods.glTexImage2D((uint)target, level, (uint)intFormat, width, height, border, (uint)pixFormat, (uint)ptype, (IntPtr)0);
      else {
        var hdl = GCHandle.Alloc(data, GCHandleType.Pinned);
        try {
          SafeNativeMethods.glTexImage2D((uint)target, level, (uint)intFormat, width, height, border, (uint)pixFormat, (uint)ptype, hdl.AddrOfPinnedObject());
        } finally {
          hdl.Free();
        }
      }
    }

    /// <summary>
    /// Two-dimensional arrays are pinned as one contiguous block, so the pixels go to GL in
    /// row-major order.
    /// </summary>
    public static void TexImage2D<T>(ETexTarget target, int level, EPixelInternalFormat intFormat, int width, int height, int border, EPixelFormat pixFormat, EPixelType ptype, [In] T[,] data) where T:struct {
      var hdl = GCHandle.Alloc(data, GCHandleType.Pinned);
      try {
        SafeNativeMethods.glTexImage2D((uint)target, level, (uint)intFormat, width, height, border, (uint)pixFormat, (uint)ptype, hdl.AddrOfPinnedObject());
      } finally {
        hdl.Free();
      }
    }

    private static void Uniform1i(int location, int n) {
      pUniform1i ??= (glUniform1i?)Load<glUniform1i>();
      pUniform1i!(location, n);
    }

    public static void Uniform4(int location, float v0, float v1, float v2, float v3) {
      pUniform4f ??= (glUniform4f?)Load<glUniform4f>();
      pUniform4f!(location, v0, v1, v2, v3);
    }

    private static void UseProgram(int program) {
      pUseProgram ??= (glUseProgram?)Load<glUseProgram>();
      pUseProgram!((uint)program); 
    }
    /// <summary>
    /// offset is a byte offset into the currently bound array buffer, widened to GL's pointer
    /// parameter.
    /// </summary>
    public static void VertexAttribPointer(int index, int size, EVertexAttribPointer type, bool normalized, int stride, int offset) {
      pVertexAttribPointer ??= (glVertexAttribPointer?)Load<glVertexAttribPointer>();
      pVertexAttribPointer!((uint)index, size, (uint)type, normalized, stride, offset);
    }
    /// <summary>
    /// Integer form: the attribute data stays integral in the shader instead of being converted to
    /// float.
    /// </summary>
    public static void VertexAttribIPointer(int index, int size, EVertexAttribPointer type, int stride, int offset) {
      pVertexAttribIPointer ??= (glVertexAttribIPointer?)Load<glVertexAttribIPointer>();
      pVertexAttribIPointer!((uint)index, size, (uint)type, stride, offset);
    } 
    /// <summary>
    /// Sets GL's real viewport rectangle. The Viewport property only updates the uniform block, so
    /// callers keep the two in step themselves.
    /// </summary>
    public static void Viewport4(int x, int y, int width, int height) => SafeNativeMethods.glViewport(x, y, width, height);
    #endregion
  }
}
