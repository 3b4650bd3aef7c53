using Flux;
using System.Text;
using Xunit;

namespace Flux.Tests
{
	/// <summary>MetaCAM's converted part files (.3dfx, .pdgfx).</summary>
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
	}
}
