using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Flux;
using Xunit;

// Mono may miss Flux.Base's dllmap for glu32 when another thread is loading the assembly at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Flux
{
	// AuType's schema closure walks the types of the engine assembly, found through these two
	// of its class names; the tests stand in for that assembly.
	public class Entity2 { }
	public class Report { }
}

namespace Flux.Tests
{
	public class CurlSample
	{
		public string Name;
		public int Count;
		public double Width;
		public List<int> Ids = new List<int>();
		public Dictionary<string, double> Sizes = new Dictionary<string, double>();
		public CurlChild Child;
	}

	public class CurlChild
	{
		public string Label;
		public bool On;
	}

	public class CurlGrid
	{
		public List<List<int>> Rows = new List<List<int>>();
	}

	public class CurlLinks
	{
		public CurlChild Link, Item;
		public int LinkId { get; set; }
	}

	public class CurlPlate : CurlChild
	{
		public int Holes;
	}

	public class CurlPlateLinks
	{
		public CurlPlate Link, Item;
		public int LinkId { get; set; }
	}

	public class GeometryTests
	{
		[Fact]
		public void RectangleOffsetAndBoolean()
		{
			BA.InitB();
			var a = Pline.MakeRectangle(0, 0, 10, 10);
			Assert.Equal(100, Math.Abs(a.Area), 6);
			// A CCW outline grows outward with a negative distance (corners kept sharp) and
			// shrinks with a positive one.
			Assert.Equal(144, Math.Abs(a.OffsetOne(-1).Area), 6);
			Assert.Equal(64, Math.Abs(a.OffsetOne(1).Area), 6);
			// Four corners of a box face are planar, a tetrahedron is not.
			Assert.True(Geo.ArePlanar(new[] { new Point3(0, 0, 0), new Point3(5, 0, 0), new Point3(5, 5, 0), new Point3(0, 5, 0) }, 1e-6));
			Assert.False(Geo.ArePlanar(new[] { new Point3(0, 0, 0), new Point3(5, 0, 0), new Point3(0, 5, 0), new Point3(0, 0, 5) }, 1e-6));
			var b = Pline.MakeRectangle(5, 5, 15, 15);
			var union = PlineBoolean.DoOperation(PlineBoolean.EOp.Union, new[] { a, b }).ToList();
			Assert.Single(union);
			Assert.Equal(175, Math.Abs(union[0].Area), 6);
			var bound = union[0].Bound;
			Assert.Equal(0, bound.XMin, 6);
			Assert.Equal(15, bound.XMax, 6);
		}

		[Fact]
		public void MassProps_OfABoxAwayFromTheOrigin_HasNoProductsOfInertia()
		{
			// A 2x3x4 box at (10,20,30), two outward triangles a face; about its centre of mass
			// an axis-aligned box has no products of inertia.
			var c = new[] { 0, 0, 0, 1, 0, 0, 1, 1, 0, 0, 1, 0, 0, 0, 1, 1, 0, 1, 1, 1, 1, 0, 1, 1 };
			var tris = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 3, 7, 6, 3, 6, 2, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5 };
			var pts = tris.Select(i => new Point3f(10 + 2 * c[3 * i], 20 + 3 * c[3 * i + 1], 30 + 4 * c[3 * i + 2]));
			var mp = new MassProps(pts, 1e12);
			Assert.Equal(21.5, mp.CM.Y, 3);
			Assert.Equal(0, mp.XY, 3);
			Assert.Equal(0, mp.YZ, 3);
			Assert.Equal(0, mp.XZ, 3);
		}

		[Fact]
		public void HalfEquals_OfTwoAndMinusTwo_ReturnsFalse()
		{
			Assert.False(((Half)2f).Equals((Half)(-2f)));
		}

		[Fact]
		public void Union_OfTwoSeparateOutlines_ReturnsBoth()
		{
			BA.InitB();
			var a = new Pline(new[] { new Point2(0, 0), new Point2(10, 0), new Point2(5, 10) }).Close();
			var b = new Pline(new[] { new Point2(0, 100), new Point2(10, 100), new Point2(5, 110) }).Close();
			var union = PlineBoolean.DoOperation(PlineBoolean.EOp.Union, new[] { a, b }).ToList();
			Assert.Equal(2, union.Count);
			Assert.Equal(100, union.Sum(p => Math.Abs(p.Area)), 6);
		}

		[Fact]
		public void RemoveSlices_WithASliceStartingWhereThePreviousEnded_YieldsEachPieceOnce()
		{
			BA.InitB();
			var pl = new Pline(new[] { new Point2(0, 0), new Point2(1, 1), new Point2(2, 0), new Point2(3, 1), new Point2(4, 0) });
			var pieces = pl.RemoveSlices(new List<(double, double)> { (1, 2), (2, 3) }).ToList();
			Assert.Equal(2, pieces.Count);
			Assert.Equal(2, pieces.Sum(p => p.Count));
		}

		[Fact]
		public void Reversed_OfAFullCircle_KeepsItsLength()
		{
			BA.InitB();
			var circle = Pline.MakeCircle(Point2.Zero, 5)[0];
			Assert.Equal(10 * Math.PI, circle.Reversed().Length, 6);
		}
	}

	public class TransformTests
	{
		[Fact]
		public void QuaternionRotation()
		{
			var q = new Quaternion4(Vector3.ZAxis, Math.PI / 2);
			var m = Matrix3.Rotation(q);
			var p = new Point3(1, 0, 0) * m;
			Assert.True(p.EQ(new Point3(0, 1, 0)), p.ToString());
			var back = m.ToQuaternion();
			Assert.Equal(Math.PI / 2, back.Angle, 6);
			Assert.True(back.Axis.EQ(Vector3.ZAxis) || back.Axis.EQ(-Vector3.ZAxis));
			// Composition: two quarter turns make a half turn.
			Assert.Equal(Math.PI, (q * q).Angle, 6);
		}
	}

	public class ShapeTests
	{
		[Fact]
		public void MadeShapeIsRecognized()
		{
			BA.InitB();
			var pl = ShapeMaker.Make(ShapeId.RoundRectangle, 20, 10, 2);
			var desc = new ShapeRecognizer(pl).Recognize();
			Assert.Equal(ShapeId.RoundRectangle, desc.Id);
			Assert.Equal(new[] { 20.0, 10, 2 }, desc.Args.Select(a => Math.Round(a, 6)));
		}

		[Fact]
		public void Form22_MadeAroundTheOrigin_IsRecognizedWithItsCentroidThere()
		{
			BA.InitB();
			var desc = new ShapeRecognizer(ShapeMaker.Make(ShapeId.Form22, 30, 40, 2)).Recognize();
			Assert.Equal(ShapeId.Form22, desc.Id);
			Assert.Equal(0, desc.Cen.X, 6);
			Assert.Equal(0, desc.Cen.Y, 6);
		}

		[Fact]
		public void SingleD_WithItsFlatOnTheRim_IsACircleOfTheGivenDiameter()
		{
			BA.InitB();
			var pl = ShapeMaker.Make(ShapeId.SingleD, 10, 10);
			Assert.Equal(25 * Math.PI, Math.Abs(pl.Area), 6);
		}

		[Fact]
		public void Form17_WithAFilletTooLargeForItsCorners_ReturnsNull()
		{
			BA.InitB();
			Assert.Null(ShapeMaker.Make(ShapeId.Form17, 10, 60, 100));
		}

		[Fact]
		public void LinearPattern_OfAnOffCentreShape_StartsAtItsCentre()
		{
			BA.InitB();
			var desc = new StdShapeDesc(ShapeId.Square, new Point2(100, 50), 0, 10);
			var copies = ShapeMaker.MakePattern(desc, EPattern.LAA, 20, 3, 0).ToList();
			Assert.Equal(new[] { 100.0, 120, 140 }, copies.Select(p => Math.Round((double)p.Bound.Midpoint.X, 3)));
		}
	}

	public class LoopTests
	{
		[Fact]
		public void UnloopDropsSmallLoop()
		{
			BA.InitB();
			// A 10x10 square whose top edge runs back through itself, leaving a 2x2 loop above it
			// and a notch of area 3 below.
			var pl = new Pline(new[] { new Point2(0, 0), new Point2(10, 0), new Point2(10, 10), new Point2(4, 10),
				new Point2(4, 12), new Point2(6, 12), new Point2(6, 9), new Point2(0, 10) }).Close();
			Assert.True(pl.IsSelfIntersecting);
			var un = PlineUnlooper.Unloop(pl);
			Assert.False(un.IsSelfIntersecting);
			Assert.Equal(97, Math.Abs(un.Area), 6);
			Assert.False(Pline.MakeRectangle(0, 0, 10, 10).IsSelfIntersecting);
		}
	}

	public class ExportTests
	{
		[Fact]
		public void SatOfRectangleFace()
		{
			BA.InitB();
			var pts = new[] { new Point3(0, 0, 0), new Point3(10, 0, 0), new Point3(10, 5, 0), new Point3(0, 5, 0) };
			var sw = new StringWriter();
			new SATWriter(new Surface[] { new Polygon3(pts, Vector3.ZAxis).ToPlane() }).Write(sw);
			var lines = sw.ToString().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
			var ents = lines.Skip(3).TakeWhile(l => l != "End-of-ACIS-data").ToList();
			Assert.StartsWith("body $-1 $1 ", ents[0]);
			Assert.Equal(4, ents.Count(l => l.StartsWith("coedge ")));
			// Every entity reference points at an entity of the file.
			foreach (var l in ents)
				foreach (var w in l.Split(' ').Where(w => w.StartsWith("$")))
					Assert.InRange(int.Parse(w.Substring(1)), -1, ents.Count - 1);
		}
	}

	public class AuTests
	{
		[Fact]
		public void CurlRoundTrip()
		{
			AuType.MakeForTest(typeof(CurlSample));
			AuType.MakeForTest(typeof(CurlChild));
			var obj = new CurlSample { Name = "Plate: A \"1\"", Count = 7, Width = 2.5, Child = new CurlChild { Label = "x", On = true } };
			obj.Ids.AddRange(new[] { 3, 1, 4 });
			obj.Sizes["a"] = 1.5;
			var sw = new StringWriter();
			AuCurl.Save(obj, sw);
			var text = sw.ToString();
			var back = (CurlSample)AuCurl.Load(new StringReader(text));
			Assert.Equal(obj.Name, back.Name);
			Assert.Equal(7, back.Count);
			Assert.Equal(2.5, back.Width);
			Assert.Equal(new[] { 3, 1, 4 }, back.Ids);
			Assert.Equal(1.5, back.Sizes["a"]);
			Assert.Equal("x", back.Child.Label);
			Assert.True(back.Child.On);
		}

		[Fact]
		public void CurlLoad_KeepsEveryInnerListOfAListOfLists()
		{
			AuType.MakeForTest(typeof(CurlGrid));
			var obj = new CurlGrid();
			obj.Rows.Add(new List<int> { 1, 2 });
			obj.Rows.Add(new List<int> { 3 });
			var sw = new StringWriter();
			AuCurl.Save(obj, sw);
			var back = (CurlGrid)AuCurl.Load(new StringReader(sw.ToString()));
			Assert.Equal(2, back.Rows.Count);
			Assert.Equal(new[] { 1, 2 }, back.Rows[0]);
			Assert.Equal(new[] { 3 }, back.Rows[1]);
		}

		[Fact]
		public void BinaryRoundTrip()
		{
			AuType.MakeForTest(typeof(CurlSample));
			AuType.MakeForTest(typeof(CurlChild));
			var obj = new CurlSample { Name = "n", Count = 3, Child = new CurlChild { Label = "c" } };
			obj.Ids.Add(9);
			var data = new AuWriter(obj).Save().Data;
			var back = (CurlSample)AuStream.Load(new MemoryStream(data));
			Assert.Equal("n", back.Name);
			Assert.Equal(3, back.Count);
			Assert.Equal(new[] { 9 }, back.Ids);
			Assert.Equal("c", back.Child.Label);
		}

		[Fact]
		public void BinaryRoundTrip_TypeFirstWrittenForAnIdLink_ReadsItsFieldsWhereStreamed()
		{
			AuType.MakeForTest(typeof(CurlChild));
			AuType.MakeForTest(typeof(CurlLinks)).Fields.First(f => f.Name == "Link").Tag = EFieldTag.ById;
			var data = new AuWriter(new CurlLinks { Item = new CurlChild { Label = "c" } }).Save().Data;
			var back = (CurlLinks)AuStream.Load(new MemoryStream(data));
			Assert.Equal("c", back.Item.Label);
		}

		[Fact]
		public void BinaryRoundTrip_DerivedTypeFirstWrittenForAnIdLink_ReadsItsBaseFieldsToo()
		{
			AuType.MakeForTest(typeof(CurlChild));
			AuType.MakeForTest(typeof(CurlPlate));
			AuType.MakeForTest(typeof(CurlPlateLinks)).Fields.First(f => f.Name == "Link").Tag = EFieldTag.ById;
			var data = new AuWriter(new CurlPlateLinks { Item = new CurlPlate { Label = "c", Holes = 4 } }).Save().Data;
			var back = (CurlPlateLinks)AuStream.Load(new MemoryStream(data));
			Assert.Equal("c", back.Item.Label);
			Assert.Equal(4, back.Item.Holes);
		}
	}

	public class MeshTests
	{
		[Fact]
		public void TessellateRingWithHole()
		{
			BA.InitB();
			var outer = Pline.MakeRectangle(0, 0, 10, 10);
			var hole = Pline.MakeRectangle(3, 3, 6, 6);
			var mesh = new Mesh2(new[] { outer, hole }, false);
			var pts = mesh.Pts;
			var idx = mesh.Indices;
			Assert.Equal(0, idx.Count % 3);
			double area = 0;
			for (int i = 0; i < idx.Count; i += 3)
			{
				Point2 a = pts[idx[i]], b = pts[idx[i + 1]], c = pts[idx[i + 2]];
				area += Math.Abs((b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X)) / 2;
			}
			Assert.Equal(91, area, 3);
		}

		[Fact]
		public void Tess3DThroughGlu()
		{
			// The native GLU tessellator (libGLU under Mono).
			var pts = new List<Point3f> { new Point3f(0, 0, 0), new Point3f(10, 0, 0), new Point3f(10, 10, 0), new Point3f(0, 10, 0),
				new Point3f(3, 3, 0), new Point3f(3, 6, 0), new Point3f(6, 6, 0), new Point3f(6, 3, 0) };
			var idx = new Tess3D(pts, new List<int> { 0, 4, 8 }) { NeedEdgeFlags = true }.Tesselate(Vector3.ZAxis);
			double area = 0;
			for (int i = 0; i < idx.Count; i += 3)
			{
				Point3 a = pts[idx[i] & 0xffffff], b = pts[idx[i + 1] & 0xffffff], c = pts[idx[i + 2] & 0xffffff];
				area += ((b - a) * (c - a)).Length / 2;
			}
			Assert.Equal(91, area, 3);
			Assert.Contains(idx, i => (i & Mesh3.EdgeFlag) != 0);
		}

		[Fact]
		public void ObjLoads()
		{
			var obj = "v 0 0 0\nv 1 0 0\nv 0 1 0\nv 0 0 1\nf 1 3 2\nf 1 2 4\nf 1 4 3\nf 2 3 4\n";
			var mesh = Mesh3.LoadObj(new StringReader(obj));
			Assert.Equal(12, mesh.Indices.Count());
		}

		[Fact]
		public void ObjReader_QuadFace_KeepsBothTriangles()
		{
			var obj = "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nf 1 2 3 4\n";
			var mesh = new OBJReader(new MemoryStream(System.Text.Encoding.ASCII.GetBytes(obj))).Load();
			Assert.Equal(6, mesh.Indices.Count());
		}

		[Fact]
		public void LoadObj_WithTextureAndNormalRecords_ReadsOnlyThePositions()
		{
			var obj = "v 0 0 0\nv 1 0 0\nv 0 1 0\nvt 0.5 0.5\nvn 0 0 1\nf 1/1/1 2/1/1 3/1/1\n";
			var mesh = Mesh3.LoadObj(new StringReader(obj));
			Assert.Equal(3, mesh.Position.Count);
			Assert.Equal(3, mesh.Indices.Count());
		}

		[Fact]
		public void YSlice_AtTheHeightOfOneVertexBetweenTheOthers_SplitsTheTriangleThere()
		{
			var mesh = new Mesh2d(new[] { new Point2(0, 0), new Point2(1, 2), new Point2(2, 1) }, new[] { 0, 1, 2 });
			var sliced = mesh.YSlice(new[] { 1.0 });
			Assert.Equal(6, sliced.Indices.Count);
			for (int i = 0; i < sliced.Indices.Count; i += 3)
			{
				var ys = Enumerable.Range(i, 3).Select(k => sliced.Pts[sliced.Indices[k] & Mesh2d.INDEX].Y).ToList();
				Assert.True(ys.Max() <= 1 + 1e-9 || ys.Min() >= 1 - 1e-9, string.Join(",", ys));
			}
		}
	}

	public class StreamTests
	{
		[Fact]
		public void LegoStreamDecodes()
		{
			var text = System.Text.Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("flange 90 ", 40)));
			var ms = new MemoryStream();
			ms.Write(BitConverter.GetBytes(998215846), 0, 4);
			ms.Write(BitConverter.GetBytes(text.Length), 0, 4);
			ms.WriteByte(0x78); ms.WriteByte(0x9C);
			using (var z = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Compress, true))
				z.Write(text, 0, text.Length);
			ms.Position = 0;
			var back = new LegoDecode(ms).ReadBytes(text.Length);
			Assert.Equal(text, back);
			var bad = new MemoryStream(new byte[16]);
			Assert.Throws<IOException>(() => new LegoDecode(bad));
		}

		[Fact]
		public void ReadInt32_PastTheEndOfTheStream_ThrowsIOException()
		{
			var stm = new MemoryStream(new byte[] { 1, 2 });
			Assert.Throws<IOException>(() => stm.ReadInt32());
		}
	}

	public class CalcTests
	{
		[Fact]
		public void ConvexHull_OfFourPoints_BuildsATetrahedronInEitherHandedness()
		{
			foreach (double z in new[] { 5.0, -5.0 })
			{
				var pts = new[] { new Point3(0, 0, 0), new Point3(5, 0, 0), new Point3(0, 5, 0), new Point3(0, 0, z) };
				var hull = new ConvexHullMaker(pts).Process();
				Assert.Equal(4, hull.Faces.Count(f => f != null));
			}
		}

		[Fact]
		public void Coverage_ThirdFragmentOverlappingOnlyTheLongOne_IsMergedToFullCoverage()
		{
			var cov = new Coverage(Pline.MakeRectangle(0, 0, 10, 10));
			cov.AddFrag(0, 3);
			cov.AddFrag(1, 2);
			cov.AddFrag(2.5, 4);
			Assert.True(cov.IsComplete, cov.ToString());
		}

		[Fact]
		public void Evaluate_UnaryMinusBeforeAFunction_ReturnsTheNegatedValue()
		{
			Assert.Equal(DEval.EStatus.OK, new DEval().Evaluate("-abs(2)", out var val));
			Assert.Equal(-2, val, 6);
		}

		[Fact]
		public void Printf_ZeroFilledNegativeNumber_PutsTheZerosAfterTheSign()
		{
			Assert.Equal("-0003.50", (-3.5).Printf("%08.2f"));
		}
	}

	public class IniTests
	{
		[Fact]
		public void IniWriteRead()
		{
			var file = Path.Combine(Path.GetTempPath(), "flux-ini-" + Guid.NewGuid().ToString("N") + ".ini");
			try
			{
				using (var ini = new IniFile(file, "Machine"))
				{
					ini.Set("Speed", 12.5);
					ini.Set("Name", "Press 1");
				}
				using (var ini = new IniFile(file, "Machine"))
				{
					Assert.Equal(12.5, ini.GetD("Speed"));
					Assert.Equal("Press 1", ini.GetS("Name"));
				}
			}
			finally { File.Delete(file); }
		}

		[Fact]
		public void SetWithDefault_BackToDefault_ReadsTheDefault()
		{
			var file = Path.Combine(Path.GetTempPath(), "flux-ini-" + Guid.NewGuid().ToString("N") + ".ini");
			try
			{
				using (var ini = new IniFile(file, "Machine"))
					ini.Set("Height", 120, 100).Set("Height", 100, 100);
				using (var ini = new IniFile(file, "Machine"))
					Assert.Equal(100, ini.GetD("Height", 100));
			}
			finally { File.Delete(file); }
		}

		[Fact]
		public void DeleteSection_BeforeAnotherSection_RemovesItsLastKey()
		{
			var file = Path.Combine(Path.GetTempPath(), "flux-ini-" + Guid.NewGuid().ToString("N") + ".ini");
			try
			{
				File.WriteAllLines(file, new[] { "[A]", "a=1", "b=2", "[B]", "c=3" });
				using (var ini = new IniFile(file))
					ini.DeleteSection("A");
				Assert.Equal(new[] { "[B]", "c=3" }, File.ReadAllLines(file));
			}
			finally { File.Delete(file); }
		}
	}
}
