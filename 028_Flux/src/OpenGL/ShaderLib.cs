namespace Flux.OpenGL {
	/// <summary>
	/// The standard GL programs of the viewer, each built on first use from the shaders of the
	/// same name in wad:gl/stdshaders.txt and dropped by ResetPointers when the GL context goes.
	/// Lux draws polylines as strips broken by restart indices and mesh edges as index pairs.
	/// </summary>
	public static class ShaderLib {
		static readonly Dictionary<string, GLProgram> sPrograms = new Dictionary<string, GLProgram>();

		/// <summary>Forgets every program, so the next use builds it again in the current context.</summary>
		public static void ResetPointers() => sPrograms.Clear();

		// The vertex layout of each vertex shader, in the order Lux's Draw calls add a vertex's fields.
		static readonly Dictionary<string, GLArray.EType[]> sVertex = new Dictionary<string, GLArray.EType[]> {
			["Point3"] = new[] { GLArray.EType.Float3 },
			["Triangle3D"] = new[] { GLArray.EType.Float3 },
			["Triangle3DNoHLR"] = new[] { GLArray.EType.Float3 },
			["Quad3D"] = new[] { GLArray.EType.Float3 },
			["Line3D"] = new[] { GLArray.EType.Float3 },
			["Fill3D"] = new[] { GLArray.EType.Float3, GLArray.EType.Half3 },
			["Line2D"] = new[] { GLArray.EType.Float2 },
			["Bezier2D"] = new[] { GLArray.EType.Float2 },
			["Triangle2D"] = new[] { GLArray.EType.Float2 },
			["Point2D"] = new[] { GLArray.EType.Float2 },
			["ArrowHead2DOnLine"] = new[] { GLArray.EType.Float2 },
			["PointMarker"] = new[] { GLArray.EType.Float2, GLArray.EType.Float, GLArray.EType.Float, GLArray.EType.UShort },
			["ArrowHead2D"] = new[] { GLArray.EType.Float2, GLArray.EType.Float, GLArray.EType.Float, GLArray.EType.Float },
			["BillboardCircle"] = new[] { GLArray.EType.Float3, GLArray.EType.Float },
			["Billboard"] = new[] { GLArray.EType.Half3, GLArray.EType.Float, GLArray.EType.Float, GLArray.EType.Float, GLArray.EType.UShort },
			["Decal"] = new[] { GLArray.EType.Float3, GLArray.EType.Half3, GLArray.EType.Float2 },
		};

		static GLProgram Get(string name, EBeginMode mode, bool depth, bool blend, bool pick, string vert = null, string geom = null) {
			if (sPrograms.TryGetValue(name, out var pgm)) return pgm;
			var shaders = new List<string> { "#" + (vert ?? name) + ".vert" };
			if (geom != null) shaders.Add("#" + geom + ".geom");
			shaders.Add("#" + name + ".frag");
			pgm = new GLProgram(name, mode, shaders.ToArray()) {
				DepthTest = depth, DepthMask = depth && !blend, Blending = blend, ForPicking = pick,
				CullFace = false, SortId = blend ? 2 : 1, VertexAttribTypes = sVertex[vert ?? name],
			};
			sPrograms[name] = pgm;
			return pgm;
		}

		// 3D
		public static GLProgram Point3 => Get("Point3", EBeginMode.Points, true, false, true);
		public static GLProgram Triangle3D => Get("Triangle3D", EBeginMode.Triangles, true, false, true);
		public static GLProgram Triangle3DNoHLR => Get("Triangle3DNoHLR", EBeginMode.Triangles, false, false, true);
		public static GLProgram Quad3D => Get("Quad3D", EBeginMode.LinesAdjacency, true, false, true, "Quad3D", "Quad3D");
		public static GLProgram Quad3DNoHLR => Get("Quad3DNoHLR", EBeginMode.LinesAdjacency, false, false, true, "Quad3D", "Quad3D");
		public static GLProgram AALine3D => Get("AALine3D", EBeginMode.LineStrip, true, true, true, "Line3D", "AALine3D");
		public static GLProgram AALine3DNoDepthTest => Get("AALine3DNoDepthTest", EBeginMode.LineStrip, false, true, true, "Line3D", "AALine3D");
		public static GLProgram AABlackGlassLine3D => Get("AABlackGlassLine3D", EBeginMode.Lines, true, true, false, "Line3D", "AALine3D");
		public static GLProgram AABlackLine3D => Get("AABlackLine3D", EBeginMode.Lines, true, true, false, "Line3D", "AALine3D");
		public static GLProgram AAColorLine3D => Get("AAColorLine3D", EBeginMode.Lines, true, true, false, "Line3D", "AALine3D");
		public static GLProgram BlackLine3D => Get("BlackLine3D", EBeginMode.Lines, true, false, false, "Line3D");
		public static GLProgram ColorLine3D => Get("ColorLine3D", EBeginMode.Lines, true, false, false, "Line3D");
		public static GLProgram NoFill => Get("NoFill", EBeginMode.Triangles, true, false, true, "Fill3D");
		public static GLProgram FlatFill => Get("FlatFill", EBeginMode.Triangles, true, false, true, "Fill3D");
		public static GLProgram ADSFill => Get("ADSFill", EBeginMode.Triangles, true, false, true, "Fill3D");
		public static GLProgram ADS2SideFill => Get("ADS2SideFill", EBeginMode.Triangles, true, false, true, "Fill3D");
		public static GLProgram ADS2SideReverseFill => Get("ADS2SideReverseFill", EBeginMode.Triangles, true, false, true, "Fill3D");
		public static GLProgram ADSGlassFill => Get("ADSGlassFill", EBeginMode.Triangles, true, true, true, "Fill3D");

		// 2D
		public static GLProgram Line2D => Get("Line2D", EBeginMode.LineStrip, false, false, true);
		public static GLProgram AALine2D => Get("AALine2D", EBeginMode.LineStrip, false, true, true, "Line2D", "AALine2D");
		public static GLProgram AAStippleLine2D => Get("AAStippleLine2D", EBeginMode.LineStrip, false, true, true, "Line2D", "AALine2D");
		public static GLProgram Bezier2D => Get("Bezier2D", EBeginMode.LinesAdjacency, false, false, true, "Bezier2D", "Bezier2D");
		public static GLProgram AABezier2D => Get("AABezier2D", EBeginMode.LinesAdjacency, false, true, true, "Bezier2D", "AABezier2D");
		public static GLProgram AAStippleBezier2D => Get("AAStippleBezier2D", EBeginMode.LinesAdjacency, false, true, true, "Bezier2D", "AABezier2D");
		public static GLProgram Triangle2D => Get("Triangle2D", EBeginMode.Triangles, false, false, true);
		public static GLProgram FlatFill2D => Get("FlatFill2D", EBeginMode.Triangles, false, false, false, "Triangle2D");
		public static GLProgram FlatFill2DPickable => Get("FlatFill2DPickable", EBeginMode.Triangles, false, false, true, "Triangle2D");
		public static GLProgram Point2D => Get("Point2D", EBeginMode.Points, false, false, true);
		public static GLProgram PointMarker => Get("PointMarker", EBeginMode.Points, false, true, true, "PointMarker", "PointMarker");
		public static GLProgram ArrowHead2D => Get("ArrowHead2D", EBeginMode.Points, false, true, true, "ArrowHead2D", "ArrowHead2D");
		public static GLProgram ArrowHead2DOnLine => Get("ArrowHead2DOnLine", EBeginMode.Lines, false, true, true, "ArrowHead2DOnLine", "ArrowHead2D");
		public static GLProgram BillboardCircle => Get("BillboardCircle", EBeginMode.Points, false, true, true, "BillboardCircle", "BillboardCircle");
		public static GLProgram BillboardEllipse => Get("BillboardEllipse", EBeginMode.Points, false, true, true, "BillboardCircle", "BillboardEllipse");
		public static GLProgram Billboard => Get("Billboard", EBeginMode.Points, false, true, true, "Billboard", "Billboard");
		public static GLProgram BillboardHard => Get("BillboardHard", EBeginMode.Points, false, false, true, "Billboard", "Billboard");
		public static GLProgram Decal => Get("Decal", EBeginMode.Triangles, false, true, false);
		public static GLProgram Decal2 => Get("Decal2", EBeginMode.Triangles, false, true, false, "Decal");
		public static GLProgram Decal3 => Get("Decal3", EBeginMode.Triangles, false, true, false, "Decal");
	}
}
