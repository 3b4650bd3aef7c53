using Flux;
using System.Globalization;
using System.Text;
using Xunit;

namespace Flux.Tests
{
	/// <summary>MetaCAM's converted part files (.3dfx, .pdgfx) and the colours of DXF layers.</summary>
	public class ImportReaderTests
	{
		public ImportReaderTests() => Engine.Start();

		const uint Sign = 0xC3A019F3;

		/// <summary>Writes a MetaCAM part file as the readers read it (MReader): signature, version 3, the record kind, then the body.</summary>
		static string FxFile(string dir, string name, int kind, Action<BinaryWriter> body)
		{
			var file = Path.Combine(dir, name);
			using (var w = new BinaryWriter(File.Create(file)))
			{
				w.Write(Sign); w.Write(3); w.Write(kind);
				body(w);
			}
			return file;
		}

		/// <summary>A string as MReader.SW reads it: its length field, the UTF-16 text and a closing null.</summary>
		static void Str(BinaryWriter w, string s)
		{
			w.Write(2 * s.Length + 1); w.Write(Encoding.Unicode.GetBytes(s)); w.Write((short)0);
		}

		static void P3(BinaryWriter w, double x, double y, double z, int n = 0)
		{
			w.Write(x); w.Write(y); w.Write(z); w.Write(n);
		}

		static void Plane(BinaryWriter w, int uid, (double, double, double) dir, params (double X, double Y, double Z)[] loop)
		{
			w.Write(9); w.Write(0); w.Write(0u);			// FX_PLANE on layer 0, its colour
			w.Write(uid); P3(w, dir.Item1, dir.Item2, dir.Item3); w.Write((byte)0); w.Write((byte)0);
			P3(w, loop[0].X, loop[0].Y, loop[0].Z);
			w.Write(1); w.Write((byte)0); w.Write(loop.Length);	// one closed loop
			foreach (var p in loop) P3(w, p.X, p.Y, p.Z);
		}

		/// <summary>
		/// A 100 x 40 plate, thickness 2, of MetaCAM metal 7, with a 40 high flange bent up 90° at y = 40, inner radius 2
		/// (axis at y = 40, z = 4).
		/// </summary>
		static string BentPlate3dfx(string dir) => FxFile(dir, "bent.3dfx", 7, w =>
		{
			Str(w, "");
			w.Write(8); Str(w, "0"); w.Write(0xFF0000u); w.Write(0u); w.Write(7); w.Write(2.0);	// FX_LAYER3, metal 7
			Plane(w, 1, (0, 0, 1), (0, 0, 0), (100, 0, 0), (100, 40, 0), (0, 40, 0));
			Plane(w, 2, (0, -1, 0), (0, 44, 4), (100, 44, 4), (100, 44, 40), (0, 44, 40));
			w.Write(36); w.Write(1); w.Write(2);		// FX_NOVERLAP between planes 1 and 2
			P3(w, 0, 40, 4); P3(w, 100, 40, 4); P3(w, 0, 40, 4); P3(w, 100, 40, 4);
			P3(w, 0, 0, -1); P3(w, 0, 1, 0);			// from the axis to each plane
			w.Write(2.0); w.Write(4.0);				// inner and outer radius
			P3(w, 0, -1, 0);						// back across the bend, into plate 1
			w.Write(8 - 1.5 * Math.PI);				// bend deduction at k 0.5
			w.Write(2);								// FX_EOF
		});

		/// <summary>The config.dat that Flux copies from MetaCAM beside trek: its material list.</summary>
		static void MetaCamMetals() => File.WriteAllLines(Path.Combine(FX.TrekPath, "config.dat"), new[] {
			"[Metal 1]", "Name=Steel", "Data=1,5,0", "[Metal 7]", "Name=Stainless", "Data=1,5,0" });

		[Fact]
		public void MetaCam3dfx_BentPlateLoadsWithItsPlanesBendThicknessAndMetal()
		{
			MetaCamMetals();

			var part = FX.LoadPart(BentPlate3dfx(Engine.Dir));

			Assert.Equal(2, part.Model.Planes);
			var spine = Assert.IsType<AirBendSpine>(Assert.Single(part.Model.Flexes).Spine);
			Assert.Equal(Math.PI / 2, spine.Angle, 6);
			Assert.Equal(2, spine.Radius, 6);
			Assert.Equal(2, part.Thickness, 6);
			Assert.Equal("STAINLESS", part.Info.MatlName);
		}

		// A plate and a NURB surface record, which has no reader to step over its data: the file is refused as unreadable.
		[Fact]
		public void MetaCam3dfx_WithANurbSurface_IsRefusedAsUnreadable()
		{
			MetaCamMetals();
			var file = FxFile(Engine.Dir, "nurb.3dfx", 7, w =>
			{
				Str(w, "");
				w.Write(8); Str(w, "0"); w.Write(0xFF0000u); w.Write(0u); w.Write(7); w.Write(2.0);	// FX_LAYER3, metal 7
				Plane(w, 1, (0, 0, 1), (0, 0, 0), (100, 0, 0), (100, 40, 0), (0, 40, 0));
				w.Write(20); w.Write(0); w.Write(0u);	// FX_NURBSURFACE on layer 0, its colour
				w.Write(2);								// FX_EOF
			});

			Assert.Throws<IOException>(() => FX.LoadPart(file));
		}

		[Fact]
		public void MetaCamPdgfx_PlateLoadsWithItsOutlineAndBendLine()
		{
			var file = FxFile(Engine.Dir, "plate.pdgfx", 6, w =>
			{
				w.Write(3); Str(w, "CUT"); w.Write(0xFF0000u); w.Write(0); w.Write((byte)1); w.Write((byte)0);	// layer
				w.Write(4); w.Write(0); w.Write((byte)0); w.Write(4);	// closed outline on layer 0
				foreach (var (x, y) in new[] { (0, 0), (100, 0), (100, 60), (0, 60) })
				{
					w.Write((double)x); w.Write((double)y); w.Write(0.0); w.Write(0.0); w.Write(0);
				}
				w.Write(42);						// bend line across at y = 30: 90° (included angle 90°), k 0.5
				w.Write(0.0); w.Write(30.0); w.Write(100.0); w.Write(30.0);
				w.Write(2.0); w.Write(0.0); w.Write(Math.PI / 2); w.Write(0.5);
				w.Write((short)0); w.Write((short)0); w.Write((short)1);
				w.Write(2);							// end
			});

			var dwg = FX.LoadPart(file).Dwg;

			var outline = Assert.Single(dwg.ClosedPlines);
			Assert.Equal("CUT", outline.Layer.Name);
			Assert.Equal(100, outline.Bound.Width, 6);
			Assert.Equal(60, outline.Bound.Height, 6);
			var bend = Assert.Single(dwg.Bendlines);
			Assert.Equal(Math.PI / 2, bend.Angle, 6);
			Assert.Equal(new[] { Geo.P2(0, 30), Geo.P2(100, 30) }, bend.Pts);
		}

		[Fact]
		public void DxfLayerColours_ReadAsTheirIndexColoursAndRedWritesIndex1()
		{
			var sb = new StringBuilder();
			void G(int c, object v) => sb.Append(c).Append('\n').Append(Convert.ToString(v, CultureInfo.InvariantCulture)).Append('\n');
			G(0, "SECTION"); G(2, "TABLES"); G(0, "TABLE"); G(2, "LAYER");
			foreach (var (name, aci) in new[] { ("R", 1), ("G", 3), ("B", 5) })
			{
				G(0, "LAYER"); G(2, name); G(70, 0); G(62, aci); G(6, "CONTINUOUS");
			}
			G(0, "ENDTAB"); G(0, "ENDSEC");
			G(0, "SECTION"); G(2, "ENTITIES");
			foreach (var (name, x) in new[] { ("R", 0), ("G", 20), ("B", 40) })
			{
				G(0, "CIRCLE"); G(8, name); G(10, x); G(20, 0); G(30, 0); G(40, 5);
			}
			G(0, "ENDSEC"); G(0, "EOF");
			var dir = Engine.Dir;
			var dxf = Path.Combine(dir, "layers.dxf");
			File.WriteAllText(dxf, sb.ToString());

			var layers = FX.LoadPart(dxf).Dwg.Layers;
			Assert.Equal(Color32.Red, layers.Single(l => l.Name == "R").Color);
			Assert.Equal(Color32.Green, layers.Single(l => l.Name == "G").Color);
			Assert.Equal(Color32.Blue, layers.Single(l => l.Name == "B").Color);

			var dwg = new Drawing2();
			dwg.Layers.Clear();
			var cut = new Layer2("CUT", Color32.Red);
			dwg.Layers.Add(cut);
			dwg.Entities.Add(new E2Pline(Pline.MakeCircle(Geo.P2(0, 0), 5)) { Layer = cut });
			var saved = Path.Combine(dir, "red.dxf");
			DXFWriter.Save(dwg, saved, EUnit.MM);

			var lines = File.ReadAllLines(saved).Select(l => l.Trim()).ToList();
			var layer = Enumerable.Range(1, lines.Count - 1).First(n => lines[n - 1] == "2" && lines[n] == "CUT");
			Assert.Equal("1", lines[lines.IndexOf("62", layer) + 1]);
			Assert.Equal(Color32.Red, FX.LoadPart(saved).Dwg.Layers.Single(l => l.Name == "CUT").Color);
		}

		// A TEXT whose string holds a '|' is written as one value, so the saved file reads back with the text whole.
		[Fact]
		public void DxfSave_TextWithAPipe_ReadsBackWhole()
		{
			var dwg = new Drawing2();
			dwg.Entities.Add(new E2Pline(Pline.MakeCircle(Geo.P2(0, 0), 5)));
			dwg.Entities.Add(new E2Text("A|B", Geo.P2(10, 20), 5, "simplex"));
			var saved = Path.Combine(Engine.Dir, "pipe.dxf");
			DXFWriter.Save(dwg, saved, EUnit.MM);

			Assert.Equal("A|B", Assert.Single(FX.LoadPart(saved).Dwg.Entities.OfType<E2Text>()).Text);
		}

		/// <summary>A DXF file of one HATCH (elevation point at the origin) whose boundary loops are written by the action given.</summary>
		static string HatchDxf(string name, int loops, Action<Action<int, object>> boundary) => Engine.EntitiesDxf(name, G =>
		{
			G(0, "HATCH"); G(8, "0"); G(10, 0); G(20, 0); G(30, 0); G(2, "SOLID"); G(70, 1); G(71, 0); G(91, loops);
			boundary(G);
			G(75, 0); G(76, 1); G(98, 0);
		});

		// A hatch edge arc of radius 10 about the origin from 0° to 90° (DXF angles are in degrees) ends on the Y axis.
		[Fact]
		public void DxfHatch_ArcEdge_ReadsItsAnglesInDegrees()
		{
			var file = HatchDxf("hatcharc.dxf", 1, G =>
			{
				G(92, 1); G(93, 1);
				G(72, 2); G(10, 0); G(20, 0); G(40, 10); G(50, 0); G(51, 90); G(73, 1);
				G(97, 0);
			});

			var arc = Assert.Single(DXFReader.Load(file).Entities.OfType<E2Pline>()).Pline;

			Assert.Equal(Geo.P2(10, 0), arc.P1);
			Assert.Equal(Geo.P2(0, 10), arc.P2);
		}

		// A hatch of a 100 square with a triangle island 20 wide: each polyline loop takes its own vertices.
		[Fact]
		public void DxfHatch_TwoPolylineLoops_EachKeepsItsOwnPoints()
		{
			var file = HatchDxf("hatchloops.dxf", 2, G =>
			{
				foreach (var loop in new[] { new[] { (0, 0), (100, 0), (100, 100), (0, 100) }, new[] { (40, 40), (60, 40), (50, 60) } })
				{
					G(92, 2); G(72, 0); G(73, 1); G(93, loop.Length);
					foreach (var (x, y) in loop) { G(10, x); G(20, y); }
					G(97, 0);
				}
			});

			var widths = DXFReader.Load(file).Entities.OfType<E2Pline>().Select(a => a.Pline.Bound.Width).OrderBy(a => a);

			Assert.Equal(new float[] { 20, 100 }, widths);
		}

		// The right half of an ellipse 20 x 10 about the origin: its parameters run from 3π/2 through 0 to π/2.
		[Fact]
		public void DxfEllipse_ArcThroughParameterZero_IsTheHalfBetweenItsEnds()
		{
			var file = Engine.EntitiesDxf("ellipse.dxf", G =>
			{
				G(0, "ELLIPSE"); G(8, "0"); G(10, 0); G(20, 0); G(30, 0); G(11, 10); G(21, 0); G(31, 0);
				G(40, 0.5); G(41, 1.5 * Math.PI); G(42, Math.PI / 2);
			});

			var bound = Assert.Single(DXFReader.Load(file).Entities.OfType<E2Pline>()).Pline.Bound;

			Assert.Equal((10f, 10f), (bound.Width, bound.Height));
		}

		// A one-segment LWPOLYLINE across a plate at y = 30 whose extended data gives a 90° bend is read as a bend line.
		[Fact]
		public void DxfLwPolyline_OneSegmentWithBendData_IsABendLine()
		{
			var file = Engine.EntitiesDxf("lwbend.dxf", G =>
			{
				G(0, "LWPOLYLINE"); G(8, "0"); G(90, 2); G(70, 0); G(10, 0); G(20, 30); G(10, 100); G(20, 30);
				G(1001, "BEND"); G(1000, "BEND_ANGLE:90");
			});

			var bend = Assert.Single(DXFReader.Load(file).Bendlines);

			Assert.Equal(Math.PI / 2, bend.Angle, 6);
			Assert.Equal(new[] { Geo.P2(0, 30), Geo.P2(100, 30) }, bend.Pts);
		}

		// An IGES surface of revolution (120) on its own: the line from (10, 0, 0) to (5, 0, 10) turned a quarter round
		// the z axis, from 0 to π/2.
		[Fact]
		public void IgesSurfaceOfRevolution_Untrimmed_SpansItsSweepAngles()
		{
			var file = Engine.Iges(Path.Combine(Engine.Dir, "cone.igs"), new[] { (110, 0, "110,0,0,0,0,0,10;"), (110, 0, "110,10,0,0,5,0,10;"),
				(120, 0, "120,1,3,0," + (Math.PI / 2).ToString("R", CultureInfo.InvariantCulture) + ";") });

			var surface = Assert.IsType<E3Surface>(Assert.Single(new IGESReader(file).Load().Entities)).Surface;

			Assert.Equal((0, Math.PI / 2), (surface.Domain.U0, surface.Domain.U1));
		}
	}
}
