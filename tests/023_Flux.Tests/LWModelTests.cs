using Flux;
using OpenMcdf;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace Flux.Tests
{
	public class LWModelTests
	{
		// The "Data" stream of a version-4 model: points, normals, layers and the opcode list, Lego compressed.
		static byte[] ModelData()
		{
			var raw = new MemoryStream();
			var w = new BinaryWriter(raw);
			w.Write(4);
			void Header(int mode, int count) { w.Write(mode); w.Write(mode); w.Write(count); w.Write(1); }
			Header(12, 3);
			foreach (var (x, y) in new[] { (0f, 0f), (10f, 0f), (0f, 5f) }) { w.Write(x); w.Write(y); w.Write(0f); }
			Header(12, 2);
			for (int i = 0; i < 2; i++) { w.Write(0f); w.Write(0f); w.Write(1f); }
			Header(154, 1);
			w.Write(Encoding.ASCII.GetBytes("Frame".PadRight(16, '\0')));
			for (int i = 0; i < 16; i++) w.Write(0.0);
			w.Write((byte)0); w.Write(0x0000FFu); w.Write(0); w.Write((byte)0);
			// Layer 0, normal 1, then one triangle of points 0, 1, 2.
			var ops = new[] { int.MaxValue - 4, 0, -1, 0, 1, 2 };
			Header(4, ops.Length);
			foreach (var op in ops) w.Write(op);
			w.Flush();

			var lego = new MemoryStream();
			var lw = new BinaryWriter(lego);
			lw.Write(998215846); lw.Write((int)raw.Length); lw.Write((byte)0x78); lw.Write((byte)0x9C);
			using (var z = new DeflateStream(lego, CompressionMode.Compress, true))
				z.Write(raw.ToArray(), 0, (int)raw.Length);
			return lego.ToArray();
		}

		[Fact]
		public void LWModel_LoadsMeshFromCompoundFile()
		{
			var file = Path.Combine(Path.GetTempPath(), "lw_" + Guid.NewGuid().ToString("N") + ".l3d");
			using (var root = RootStorage.Create(file))
			using (var s = root.CreateStream("Data")) {
				var data = ModelData();
				s.Write(data, 0, data.Length);
			}
			try {
				var model = LWModelReader.Load(file);

				var layer = Assert.Single(model.Layers);
				Assert.Equal("Frame", layer.Name);
				var mesh = Assert.Single(model.Entities.OfType<E3Mesh>());
				Assert.Equal(1, mesh.Mesh.TriangleCount);
			} finally {
				File.Delete(file);
			}
		}
	}
}
