using System;
using System.IO;
using System.Linq;
using Dradetor;
using OpenMcdf;
using Xunit;

namespace Dradetor.Tests
{
	/// <summary>A .lyt layout is a compound file whose "MMF" stream holds the drawing; loading it begins by reading that stream.</summary>
	public class LayoutStorageTests
	{
		static string NewFile(string ext) => Path.Combine(Path.GetTempPath(), "lyt_" + Guid.NewGuid().ToString("N") + ext);

		[Fact]
		public void Layout_MMFStreamReadsFromTheLytFile()
		{
			var file = NewFile(".lyt");
			var mmf = Enumerable.Range(0, 5000).Select(i => (byte)(i % 251)).ToArray();
			using (var root = RootStorage.Create(file))
			using (var s = root.CreateStream("MMF"))
				s.Write(mmf, 0, mmf.Length);
			try
			{
				using (var store = new StorageStream(file, "MMF", true))
					Assert.Equal(mmf, store.ToMemoryStream().ToArray());
			}
			finally { File.Delete(file); }
		}

		[Fact]
		public void Layout_UnreadableLytThrowsIOException()
		{
			// GetLayoutGeometry deletes a layout it cannot read on an IOException and asks for it again.
			var file = NewFile(".lyt");
			File.WriteAllText(file, "not a compound file");
			try
			{
				var e = Assert.Throws<IOException>(() => new StorageStream(file, "MMF", true));
				Assert.Contains("Cannot open storage", e.Message);
			}
			finally { File.Delete(file); }
		}
	}
}
