/*
 * Declares plain data types with no behaviour: a partial struct holding tessellated-face fields
 * and a flags enum, two parametrization structs of doubles, a partial transform struct, and enums
 * that number curve, surface and tessellation kinds and tessellation detail levels.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Flux.Hula
{
	public partial struct TessFace
	{
		public EUsed	Used;
		public uint		StartTriangulated;
		public uint		StartWire;
		public uint[]	SizesTriangulated;
		public ushort[]	SizesWire;

		/// <summary>
		/// Each member is a single distinct bit, so several can be combined with | and tested with
		/// HasFlag, for example Triangle | TriangleFan gives 0x6.
		/// </summary>
		[Flags] public enum EUsed { Triangle = 0x2, TriangleFan = 0x4, TriangleStrip = 0x8, TriangleOneNormal = 0x20, TriangleFanOneNormal = 0x40, TriangleStripOneNormal = 0x80, TriangleTextured = 0x200, TriangleFanTextured = 0x400, TriangleStripTextured = 0x800, TriangleOneNormalTextured = 0x2000, TriangleFanOneNormalTextured = 0x4000, TriangleStripOneNormalTextured = 0x8000, }
	}

	public struct HTParametrization
	{
		public double	Factor;
		public double	Offset;
		public   double T0;
		public   double T1;
	}

	public struct HUVParametrization
	{
		public bool		SwapUV;
		public double	UFactor; 
		public double	UOffset; 
		public double	U0; 
		public double	U1; 
		public double	VFactor; 
		public double	VOffset; 
		public double	V0; 
		public double	V1;
	}

	public partial struct Transform
	{
		public byte		Behavior;
		public Vec3		Org; 
		public Vec3		XAxis; 
		public Vec3		YAxis; 
		public Vec3		Scale;
	}

	public enum ECurve
	{
		Unknown = 1,
		Base = 11,
		Blend02Boundary = 12,
		Nurb = 13,
		Circle = 14,
		Composite = 15,
		OnSurface = 16,
		Ellipse = 17,
		Equation = 18,
		Helix = 19,
		Hyperbola = 20,
		Intersection = 21,
		Line = 22,
		Offset = 23,
		Parabola = 24,
		Polyline = 25,
		Transform = 26,
		// Names of the upper-case API
		LINE = Line, CIRCLE = Circle, NURB = Nurb, ELLIPSE = Ellipse, HYPERBOLA = Hyperbola,
		PARABOLA = Parabola, POLYLINE = Polyline, UNMANAGED = Unknown,
		/// <summary>
		/// These three values have no mixed-case counterpart, and ESurface reuses 101 to 103 for
		/// other members, so these raw numbers alone do not tell a curve kind from a surface kind.
		/// </summary>
		POLYNURB = 101, POLYCIRCLE = 102, DEFINED = 103,
	}

	public enum ESurface
	{
		Unknown = 1,
		Base = 76,
		Blend01 = 77,
		Blend02 = 78,
		Blend03 = 79,
		Nurb = 80,
		Cone = 81,
		Cylinder = 82,
		Cylindrical = 83,
		Offset = 84,
		Pipe = 85,
		Plane = 86,
		Ruled = 87,
		Sphere = 88,
		Revolution = 89,
		Extrusion = 90,
		FromCurves = 91,
		Torus = 92,
		Transform = 93,
		Blend04 = 94,
		// Names of the upper-case API
		PLANE = Plane, CONE = Cone, CYLINDER = Cylinder, TORUS = Torus, NURB = Nurb, SPHERE = Sphere,
		REVOLVED = Revolution, TRANSLATIONAL = Extrusion, RULED = Ruled, UNMANAGED = Unknown,
		OFFSET = Offset, BLENDED_EDGE = Blend02, BLEND01 = Blend01, PIPE = Pipe,
		/// <summary>
		/// The curve enum reuses the value 1 and the values 101 to 103, while the other surface
		/// values from 76 to 94 appear in no other enum here.
		/// </summary>
		NUBUS = 101, QUILT = 102, SWUNG = 103,
	}

	public enum ETess
	{
		Unknown = 1,
		Base = 171,
		Tess3D = 172,
		Face = 174,
		Wire = 175,
		Markup = 176,
	}

	public enum ETessLOD
	{
		/// <summary>
		/// Levels from 0 to 4 rise in order, so numeric comparisons rank detail.
		/// </summary>
		ExtraLow = 0,
		Low = 1,
		Medium = 2,
		High = 3,
		ExtraHigh = 4,
		/// <summary>The level suited to display.</summary>
		OGL = 5,
	}
}
