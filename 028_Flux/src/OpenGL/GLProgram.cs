using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Flux.OpenGL
{
    /// <summary>
    /// Compiles and links one shader program, reads its uniform locations, and builds the shared
    /// line-type and billboard textures once per context.
    /// </summary>
    public class GLProgram
    {
        public bool Blending;                       // Should blending be enabled when using this program.
        public bool CullFace;                       // Should back faces be culled. Set to false when using shaders using geometry shader.
        public bool DepthTest;                      // Should depth test be enabled.
        public bool DepthMask;                      // Should depth be written to frame buffer when using this program.
        public bool ForPicking;                     // This program is used for picking windows or VModels.
        public readonly int Id;                     // OpenGL Id.
        public readonly EBeginMode Mode;            // Display mode for this program.
        public readonly string Name;                // Normally the same as the last wad shader code path.
        public int PatchVertices;                   // When using tessellation.
        public bool PolygonOffset;                  // Should polygon offset be used.
        public int SortId;                          // Sort order greater numbers are drawn later.
        internal int ULTypeTexture;                 // Location of LTypeTexture sampler2D uniform.                   Scars internals, for now, until some abstraction is implemented.
        internal int UBillboardTexture;             // Location of BillboardTexture sampler2D uniform.               Scars internals, for now, until some abstraction is implemented.
        internal int UDecalTexture;                 // Location of DecalTexture sampler2D uniform.                   Scars internals, for now, until some abstraction is implemented.
        internal int UDecal2Texture;                // Location of Decal2Texture sampler2D uniform.                  Scars internals, for now, until some abstraction is implemented.
        internal int UDecal3Texture;                // Location of Decal3Texture sampler2D uniform.                  Scars internals, for now, until some abstraction is implemented.
        public readonly bool UsesColor = false;     // Indicates the use of U.DrawColor uniform field and therefore HLSL.U.DrawColor.
        public readonly bool UsesLineWidth = false; // Indicates the use of U.LineWidth uniform field and therefore HLSL.U.
        public readonly bool UsesLineType = false;  // Indicates the use of U.LineType uniform field and therefore HLSL.U.
        internal int UPrimeTexture;                 // Location of PrimeTexture sampler2D uniform.
        private GLProgram mPickProgram;             // Used whenever picking windows or VModels as opposed to drawing.
        internal GLArray.EType[] VertexAttribTypes; // Attribute types for each array index.

        // To run: GL.Program = this; GL.LoadUniforms(); GL.VAO = a.VAO; GL.DrawElementsOrArrays...

        public GLProgram(string name, EBeginMode mode, params string[] shaders)
        {
            Name = name;
            Mode = mode;
            Id = GL.CreateProgram();
            DepthMask = DepthTest = false;             // Enabling DepthTest means geometry closer to the camera obscures one further away.
            mShaders = shaders.ToArray();

            foreach (string f in shaders)
            {
                string ext = Path.GetExtension(f).ToLower();
                string a = LoadStdShader(f[1..]);
                // Each shader shares one std140 uniform block; this member order is the layout the
                // uniform upload must match.
                a = a.Replace("<stduniforms>",
                    "layout (std140) uniform GBlock {\r\n" +
                    "   mat4 Xfm;\r\n" +
                    "   mat4 ModelXfm;\r\n" +
                    "   mat4 NormalXfm;\r\n" +
                    "   mat4 ProjectionXfm;\r\n" +
                    "   vec4 DrawColor;\r\n" +
                    "   vec4 BackColor;\r\n" +
                    "   vec4 AmbientColor;\r\n" +
                    "   vec4 SpecularColor;\r\n" +
                    "   vec3 LightPosition;\r\n" +
                    "   vec2 Viewport;\r\n" +
                    "   vec2 InvViewport;\r\n" +
                    "   vec2 HalfViewport;\r\n" +
                    "   vec2 InvHalfViewport;\r\n" +
                    "   float LineWidth;\r\n" +
                    "   float LineHalfWidth;\r\n" +
                    "   float SpecularExponent;\r\n" +
                    "   float LineType;\r\n" +
                    "   float PixelsPerMM;\r\n" +
                    "   float ModelXfmAngle;\r\n" +
                    "   float LTScale;\r\n" +
                    "} U;");

                // The flags come from plain text search of the expanded source, so a mention
                // inside a comment also sets them.
                if (a.Contains("U.DrawColor")) UsesColor = true;
                if (a.Contains("U.LineWidth") || a.Contains("U.LineHalfWidth")) UsesLineWidth = true;
                if (a.Contains("U.LineType")) UsesLineType = true;

                // The stage comes from the file extension; only the extensions listed in sExt are
                // accepted.
                if (!sExt.TryGetValue(ext, out EShader eExt)) throw new GLException("Unknown shader type {0} in program {1}", f, name);
                int iShader = GL.CreateShader(eExt);
                GL.ShaderSource(iShader, a);
                GL.CompileShader(iShader);
                int i = GL.GetShader(iShader, EShaderParam.CompileStatus);
                if (i == 0) throw new GLException("GLShader compile error in program {1}:\r\n{0}", GL.GetShaderInfoLog(iShader), f);
                GL.AttachShader(Id, iShader);
            }

            GL.LinkProgram(Id);
            int b = GL.GetProgram(Id, EProgramParam.LinkStatus);
            if (b == 0) throw new GLException("GLProgram link error in program {1}:\r\n{0}", GL.GetProgramInfoLog(Id), Name);

            ULTypeTexture = GL.GetUniformLocation(Id, "LTypeTexture");
            UBillboardTexture = GL.GetUniformLocation(Id, "BillboardTexture");
            UPrimeTexture = GL.GetUniformLocation(Id, "PrimeTexture");
            UDecalTexture = GL.GetUniformLocation(Id, "DecalTexture");
            UDecal2Texture = GL.GetUniformLocation(Id, "Decal2Texture");
            UDecal3Texture = GL.GetUniformLocation(Id, "Decal3Texture");
            muActorFalseColor = GL.GetUniformLocation(Id, "ActorFalseColor");
            // The textures are shared statics made by the first program that declares the sampler;
            // Reset clears the flags so a new context makes them again.
            if (ULTypeTexture != -1 && !miLTypeTextureMade) MakeLTypeTexture();
            if (UBillboardTexture != -1 && !miBillboardTextureMade) MakeBillboardTexture();
        }

        public override string ToString() => "GLProgram:" + Name;

        /// <summary>
        /// Only used for pick programs. This converts the drawing batch id into the draw color - A picking.vert specific uniform.
        /// We also remember the last batch draw color, to avoid repeated calls to GL.Uniform with the exact same value.
        /// </summary>
        public int DrawingBatchId
        {
            set
            {
                if(mDrawingBatchId != value)
                {
                    // Values of 0 must not be used as they represent the cleared value of the frame buffer and vertex buffer. Thus we go from index 1..65535.
                    // The Picking.frag shader must not use subpixel antialiasing for this to work right, even though it is less pretty, because the vertices must be pulled not from midpoint but from the edge toward midpoint. Jan/02/2021
                    int r = ( value               & 63) << 2;
                    int g = ((value >> (4 + 2))   & 63) << 2;
                    int b = ((value >> (4 + 8))   & 63) << 2;
                    // The uniform is written only when the id changes, which saves repeated calls
                    // for consecutive batches.
                    GL.Uniform4(muActorFalseColor, r / 255f, g / 255f, b / 255f, 1);   // Uses the same uniform for both picking.vert and main file.
                    mDrawingBatchId = value;
                }
            }
        }

        public GLProgram PickProgram
        {
            get
            {
                if (mPickProgram == null && ForPicking)     // Creates the pick program if not already cached.
                {
                    string[] fs = mShaders.ToArray();
                    // The pick program keeps the earlier stages and swaps only the last shader,
                    // which must be the fragment shader.
                    fs[^1] = "#Picking.frag";                   // Replace the last shader with picking.frag.
                    mPickProgram = new GLProgram(Name + "(pick)", Mode, fs);
                    // Copying keeps the pick program sorted and depth-tested like the drawing
                    // program, so picking sees the same occlusion.
                    mPickProgram.CopySettingsFrom(this);
                }
                return mPickProgram;
            }
        }

        /// <summary>
        /// Only these modes can join primitives with restart indices; other arrays get no restart
        /// markers in End.
        /// </summary>
        public bool Restartable => Mode == EBeginMode.LineLoop || Mode == EBeginMode.LineStrip || Mode == EBeginMode.TriangleStrip
            || Mode == EBeginMode.TriangleFan || Mode == EBeginMode.QuadStrip || Mode == EBeginMode.Polygon || Mode == EBeginMode.LineStripAdjacency
            || Mode == EBeginMode.TriangleStripAdjacency;

        public static void Reset()
        {
            miBillboardTextureMade = false;
            miLTypeTextureMade = false;
        }

        private readonly int muActorFalseColor;       // picking.vert specific uniform.
        private static Dictionary<string, string> sStdShaders;
        private void CopySettingsFrom(GLProgram b)
        {
            Blending = b.Blending;
            SortId = b.SortId;
            PatchVertices = b.PatchVertices;
            DepthTest = b.DepthTest;
            PolygonOffset = b.PolygonOffset;
            DepthMask = b.DepthMask;
            VertexAttribTypes = b.VertexAttribTypes;
        }

        private int mDrawingBatchId = -1;
        private readonly string[] mShaders;
        private static readonly Dictionary<string, EShader> sExt = new()
        {
            { ".frag", EShader.Fragment }, { ".geom", EShader.Geometry }, { ".vert", EShader.Vertex },
            { ".tctrl", EShader.TessControl }, { ".teval", EShader.TessEvaluation }, { ".compute", EShader.Compute }
        };

        private static string LoadStdShader(string name)
        {
            // The library is parsed once and cached; a line starting with ">>" begins a section
            // named by its first word.
            if (sStdShaders == null)
            {
                sStdShaders = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
                string curName = null;
                StringBuilder sb = new();
                using (Stream ps = BA.OpenRead("wad:gl/stdshaders.txt"))
                {
                    var a = ps.ReadAllLines();
                    foreach (string line in a)
                    {
                        if (line.StartsWith(">>"))
                        {
                            if (curName != null) sStdShaders[curName] = sb.ToString();
                            sb.Remove(0, sb.Length);
                            // Splitting on an empty separator array splits on whitespace, so any
                            // text after the name is ignored.
                            curName = line[2..].Trim().Split(Array.Empty<char>())[0];
                        }
                        else sb.AppendLine(line);
                    }
                    // The final section has no closing header and is stored after the loop.
                    sStdShaders[curName] = sb.ToString();
                }
            }
            return sStdShaders[name];
        }

        private static void MakeBillboardTexture()
        {
            miBillboardTextureMade = true;
            // The billboard font is on texture unit 1 and the line types on unit 0; the shaders
            // expect these units.
            GL.ActiveTexture(ETexUnit.Texture1);
            int aTexture = GL.GenTexture();
            GL.BindTexture(ETexTarget.Texture2D, aTexture);
            // Rows are one byte wide, so unpack alignment 1 stops GL from expecting padded rows.
            GL.PixelStore(EPixelStoreParam.UnpackAlignment, 1);
            byte[] pData = new byte[256 * 256];
            using (Stream ps = BA.OpenRead("wad:gl/billboardfont.img"))
                ps.Read(pData, 0, pData.Length);
            
            GL.TexImage2D(ETexTarget.Texture2D, 0, EPixelInternalFormat.Red, 256, 256, 0, EPixelFormat.Red, EPixelType.UnsignedByte, pData);
            GL.TexParameter(ETexTarget.Texture2D, ETexParam.TextureWrapS, (int)ETexWrap.ClampToEdge);
            GL.TexParameter(ETexTarget.Texture2D, ETexParam.TextureWrapT, (int)ETexWrap.ClampToEdge);
            GL.TexParameter(ETexTarget.Texture2D, ETexParam.TextureMagFilter, (int)EBilin.Linear);
            GL.TexParameter(ETexTarget.Texture2D, ETexParam.TextureMinFilter, (int)EBilin.Linear);
        }

        private static readonly string[] mLTypeData = new string[]
        {
            "Phantom     xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx....xxxxxxxx....xxxxxxxx....",
            "Dash        xxxxxxxxxx.....xxxxxxxxxx.....xxxxxxxxxx.....xxxxxxxxxx.....",
            "DashDotDot  xxxxxxxxxxxxxxxxxxxxxxxxxxxx........xxxx........xxxx........",
            "Dot         xxx...xxx...xxx...xxx...xxx...xxx...xxx...xxx...xxx...xxx...",
            "Dash2       xxxxxxxxxxxxxxxxxx............xxxxxxxxxxxxxxxxxx............",
            "Hidden      xxxxxxx........xxxxxxx........xxxxxxx........xxxxxxx........",
            "Center      xxxxxxxxxx......xxxx......xxxxxxxxxxxxxx......xxxx......xxxx",
            "Border      xxxxxxxxxxxxxxxxx.....xxxxxxxxxxxxxxxxxx........xxxx........",
            "DashDot     xxxxxxxxxxxxxxxxxxxx....xx....xxxxxxxxxxxxxxxxxxxx....xx....",
            "Continuous  xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx"
        };
        private static bool miLTypeTextureMade;
        private static bool miBillboardTextureMade;
        private static void MakeLTypeTexture()
        {
            miLTypeTextureMade = true;
            GL.ActiveTexture(ETexUnit.Texture0);
            int aTexture = GL.GenTexture();
            GL.BindTexture(ETexTarget.Texture2D, aTexture);
            // Each row is one line type, placed at its ELType value, so the names must parse as
            // ELType members below 10.
            byte[,] data = new byte[10, 60];
            foreach(string line in mLTypeData)
            {
                string[] parts = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                int idx = (int)Enum.Parse(typeof(ELType), parts[0], true);
                // Each pattern has 60 characters, one byte per texel.
                for(int j = 0; j < 60; j++)
                    data[idx, j] = parts[1][j] == 'x' ? (byte)255 : (byte)0;
            }
            GL.PixelStore(EPixelStoreParam.UnpackAlignment, 1);
            GL.TexImage2D(ETexTarget.Texture2D, 0, EPixelInternalFormat.Red, 60, 10, 0, EPixelFormat.Red, EPixelType.UnsignedByte, data);
            GL.TexParameter(ETexTarget.Texture2D, ETexParam.TextureMagFilter, (int)EBilin.Linear);
            GL.TexParameter(ETexTarget.Texture2D, ETexParam.TextureMinFilter, (int)EBilin.Linear);
            // Wrapping repeats the pattern along the line, while the line-type rows are not
            // wrapped.
            GL.TexParameter(ETexTarget.Texture2D, ETexParam.TextureWrapS, (int)ETexWrap.Repeat);

        }
    }
}
