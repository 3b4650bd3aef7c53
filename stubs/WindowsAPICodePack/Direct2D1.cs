// Stand-in for the Direct2D wrappers of the Windows API Code Pack (Microsoft.WindowsAPICodePack.DirectX.Direct2D1).
// Direct2D is a Windows-only renderer that can't be had here. Geometries and their sinks check the order of calls but
// keep no figures; a render target drawing on a texture's surface clears it to a colour, but fill and stroke calls
// draw nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.WindowsAPICodePack.DirectX.Graphics;

namespace Microsoft.WindowsAPICodePack.DirectX.Direct2D1
{
	public enum D2DFactoryType { SingleThreaded, MultiThreaded }
	public enum FillMode { Alternate, Winding }
	public enum FigureBegin { Filled, Hollow }
	public enum FigureEnd { Open, Closed }
	[Flags]
	public enum PathSegmentOptions { None = 0, ForceUnstroked = 1, ForceRoundLineJoin = 2 }
	public enum SweepDirection { CounterClockwise, Clockwise }
	public enum ArcSize { Small, Large }
	public enum CapStyle { Flat, Square, Round, Triangle }
	public enum LineJoin { Miter, Bevel, Round, MiterOrBevel }
	public enum DashStyle { Solid, Dash, Dot, DashDot, DashDotDot, Custom }
	public enum AlphaMode { Unknown, Premultiplied, Straight, Ignore }
	public enum RenderTargetType { Default, Software, Hardware }
	[Flags]
	public enum RenderTargetUsages { None = 0, ForceBitmapRemoting = 1, GdiCompatible = 2 }
	public enum FeatureLevel { Default = 0, Direct3D9 = 0x9100, Direct3D10 = 0xa000 }

	public struct Point2F
	{
		public Point2F(float x, float y)
		{
			X = x;
			Y = y;
		}

		public float X;
		public float Y;
	}

	public struct SizeF
	{
		public SizeF(float width, float height)
		{
			Width = width;
			Height = height;
		}

		public float Width;
		public float Height;
	}

	public struct DpiF
	{
		public DpiF(float x, float y)
		{
			X = x;
			Y = y;
		}

		public float X;
		public float Y;
	}

	public struct ColorF
	{
		public ColorF(float red, float green, float blue, float alpha = 1)
		{
			Red = red;
			Green = green;
			Blue = blue;
			Alpha = alpha;
		}

		public float Red;
		public float Green;
		public float Blue;
		public float Alpha;
	}

	public struct Matrix3x2F
	{
		public float M11, M12, M21, M22, M31, M32;

		public Matrix3x2F(float m11, float m12, float m21, float m22, float m31, float m32)
		{
			M11 = m11;
			M12 = m12;
			M21 = m21;
			M22 = m22;
			M31 = m31;
			M32 = m32;
		}

		public static Matrix3x2F Identity => new Matrix3x2F(1, 0, 0, 1, 0, 0);

	}

	public struct ArcSegment
	{
		public ArcSegment(Point2F point, SizeF size, float rotationAngle, SweepDirection sweepDirection, ArcSize arcSize)
		{
			Point = point;
			Size = size;
			RotationAngle = rotationAngle;
			SweepDirection = sweepDirection;
			ArcSize = arcSize;
		}

		public Point2F Point;
		public SizeF Size;
		public float RotationAngle;
		public SweepDirection SweepDirection;
		public ArcSize ArcSize;
	}

	public struct BezierSegment
	{
		public BezierSegment(Point2F point1, Point2F point2, Point2F point3)
		{
			Point1 = point1;
			Point2 = point2;
			Point3 = point3;
		}

		public Point2F Point1, Point2, Point3;
	}

	public struct QuadraticBezierSegment
	{
		public QuadraticBezierSegment(Point2F point1, Point2F point2)
		{
			Point1 = point1;
			Point2 = point2;
		}

		public Point2F Point1, Point2;
	}

	public struct StrokeStyleProperties
	{
		public StrokeStyleProperties(CapStyle startCap, CapStyle endCap, CapStyle dashCap, LineJoin lineJoin, float miterLimit, DashStyle dashStyle, float dashOffset)
		{
			StartCap = startCap;
			EndCap = endCap;
			DashCap = dashCap;
			LineJoin = lineJoin;
			MiterLimit = miterLimit;
			DashStyle = dashStyle;
			DashOffset = dashOffset;
		}

		public CapStyle StartCap, EndCap, DashCap;
		public LineJoin LineJoin;
		public float MiterLimit;
		public DashStyle DashStyle;
		public float DashOffset;
	}

	public struct PixelFormat
	{
		public PixelFormat(Format format, AlphaMode alphaMode)
		{
			Format = format;
			AlphaMode = alphaMode;
		}

		public Format Format;
		public AlphaMode AlphaMode;
	}

	public struct RenderTargetProperties
	{
		public RenderTargetProperties(RenderTargetType renderTargetType, PixelFormat pixelFormat, float dpiX, float dpiY, RenderTargetUsages usage, FeatureLevel minLevel)
		{
			RenderTargetType = renderTargetType;
			PixelFormat = pixelFormat;
			DpiX = dpiX;
			DpiY = dpiY;
			Usage = usage;
			MinLevel = minLevel;
		}

		public RenderTargetType RenderTargetType;
		public PixelFormat PixelFormat;
		public float DpiX, DpiY;
		public RenderTargetUsages Usage;
		public FeatureLevel MinLevel;
	}

	public class D2DFactory : DirectUnknown
	{
		D2DFactory() { }

		public static D2DFactory CreateFactory() => new D2DFactory();
		public static D2DFactory CreateFactory(D2DFactoryType factoryType) => new D2DFactory();

		public PathGeometry CreatePathGeometry() => new PathGeometry();

		public TransformedGeometry CreateTransformedGeometry(Geometry sourceGeometry, Matrix3x2F transform) =>
			new TransformedGeometry(sourceGeometry, transform);

		public StrokeStyle CreateStrokeStyle(StrokeStyleProperties properties, float[] dashes) =>
			new StrokeStyle(properties, dashes);

		/// <summary>A render target drawing on a texture's surface.</summary>
		public RenderTarget CreateGraphicsSurfaceRenderTarget(Surface surface, RenderTargetProperties renderTargetProperties) =>
			new RenderTarget(surface.Texture, renderTargetProperties);
	}

	public abstract class Geometry : DirectUnknown { }

	public class PathGeometry : Geometry
	{
		internal FillMode FillMode;
		bool mOpened;

		internal PathGeometry() { }

		/// <summary>The sink that fills the geometry; a geometry is opened once.</summary>
		public GeometrySink Open()
		{
			if (mOpened)
				throw new InvalidOperationException("The path geometry was opened before.");
			mOpened = true;
			return new GeometrySink(this);
		}
	}

	public class TransformedGeometry : Geometry
	{
		internal TransformedGeometry(Geometry source, Matrix3x2F transform)
		{
			SourceGeometry = source;
			Transform = transform;
		}

		public Geometry SourceGeometry { get; }
		public Matrix3x2F Transform { get; }
	}

	public class GeometrySink : DirectUnknown
	{
		readonly PathGeometry mPath;
		bool mClosed;

		internal GeometrySink(PathGeometry path) { mPath = path; }

		void Add(Point2F p)
		{
			if (mClosed)
				throw new InvalidOperationException("The geometry sink is closed.");
		}

		public void SetFillMode(FillMode fillMode) => mPath.FillMode = fillMode;
		public void SetSegmentFlags(PathSegmentOptions vertexFlags) { }
		public void BeginFigure(Point2F startPoint, FigureBegin figureBegin) => Add(startPoint);
		public void AddLine(Point2F point) => Add(point);

		public void AddLines(Point2F[] points)
		{
			foreach (var p in points)
				Add(p);
		}

		public void AddArc(ArcSegment arc) => Add(arc.Point);

		public void AddBezier(BezierSegment bezier)
		{
			Add(bezier.Point1);
			Add(bezier.Point2);
			Add(bezier.Point3);
		}

		public void AddQuadraticBezier(QuadraticBezierSegment bezier)
		{
			Add(bezier.Point1);
			Add(bezier.Point2);
		}

		public void EndFigure(FigureEnd figureEnd) { }
		public void Close() => mClosed = true;
	}

	public abstract class Brush : DirectUnknown { }

	public class SolidColorBrush : Brush
	{
		internal SolidColorBrush(ColorF color) { Color = color; }
		public ColorF Color { get; set; }
	}

	public class StrokeStyle : DirectUnknown
	{
		readonly float[] mDashes;

		internal StrokeStyle(StrokeStyleProperties properties, float[] dashes)
		{
			Properties = properties;
			mDashes = dashes?.ToArray() ?? new float[0];
		}

		public StrokeStyleProperties Properties { get; }
		public float[] Dashes => mDashes.ToArray();
	}

	/// <summary>Draws on a texture: Clear fills its pixels (BGRA, premultiplied); geometry calls draw nothing.</summary>
	public class RenderTarget : DirectUnknown
	{
		readonly Direct3D10.Texture2D mTexture;
		bool mDrawing;

		internal RenderTarget(Direct3D10.Texture2D texture, RenderTargetProperties properties)
		{
			mTexture = texture;
			Dpi = new DpiF(properties.DpiX == 0 ? 96 : properties.DpiX, properties.DpiY == 0 ? 96 : properties.DpiY);
		}

		public Matrix3x2F Transform { get; set; } = Matrix3x2F.Identity;
		public DpiF Dpi { get; set; }

		public void BeginDraw() => mDrawing = true;

		public void EndDraw()
		{
			if (!mDrawing)
				throw new InvalidOperationException("EndDraw without BeginDraw.");
			mDrawing = false;
		}

		public unsafe void Clear(ColorF clearColor)
		{
			byte C(float v) => (byte)Math.Round(Math.Max(0, Math.Min(1, v)) * clearColor.Alpha * 255);
			byte b = C(clearColor.Blue), g = C(clearColor.Green), r = C(clearColor.Red);
			byte a = (byte)Math.Round(Math.Max(0, Math.Min(1, clearColor.Alpha)) * 255);
			var p = (byte*)mTexture.Memory;
			for (long i = 0; i < mTexture.Size; i += 4)
			{
				p[i] = b;
				p[i + 1] = g;
				p[i + 2] = r;
				p[i + 3] = a;
			}
		}

		public SolidColorBrush CreateSolidColorBrush(ColorF color) => new SolidColorBrush(color);

		public void FillGeometry(Geometry geometry, Brush brush) { }
		public void DrawGeometry(Geometry geometry, Brush brush, float strokeWidth) { }
		public void DrawGeometry(Geometry geometry, Brush brush, float strokeWidth, StrokeStyle strokeStyle) { }
	}
}
