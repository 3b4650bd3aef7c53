using System;
using System.IO;
using System.Linq;
using Atom;
using OpenMcdf;
using Xunit;
using Assert = Xunit.Assert;

namespace AtomLibTests
{
	public class StorageTests
	{
		static string MakeCompoundFile(byte[] small, byte[] big)
		{
			string file = Path.Combine(Path.GetTempPath(), "atom_" + Guid.NewGuid().ToString("N") + ".stg");
			using (var root = RootStorage.Create(file))
			{
				using (var s = root.CreateStream("Header"))
					s.Write(new byte[] { 1, 2, 3 }, 0, 3);
				var sub = root.CreateStorage("Parts");
				foreach (var name in new[] { "Alpha", "Zeta", "Mid" })
					using (var s = sub.CreateStream(name))
						s.Write(new byte[] { 9 }, 0, 1);
				using (var s = sub.CreateStream("Data"))
					s.Write(small, 0, small.Length);
				using (var s = sub.CreateStream("Bulk"))
					s.Write(big, 0, big.Length);
			}
			return file;
		}

		[Fact]
		public void StorageStream_ReadsStreamsInSubStorage()
		{
			var small = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
			var big = Enumerable.Range(0, 9000).Select(i => (byte)(i * 7)).ToArray();
			string file = MakeCompoundFile(small, big);
			try
			{
				// Names match without regard to case, as in the compound file format.
				using (var stm = new StorageStream(file, "PARTS\\data"))
				{
					Assert.Equal(small.Length, stm.Length);
					var buf = new byte[small.Length + 10];
					Assert.Equal(small.Length, stm.Read(buf, 5, small.Length + 5));
					Assert.Equal(small, buf.Skip(5).Take(small.Length).ToArray());
				}
				using (var stm = new StorageStream(file, "Parts\\Bulk"))
				{
					stm.Seek(-1000, SeekOrigin.End);
					var buf = new byte[2000];
					Assert.Equal(1000, stm.Read(buf, 0, buf.Length));
					Assert.Equal(big.Skip(8000).ToArray(), buf.Take(1000).ToArray());
					Assert.Equal(big.Length, stm.Position);
				}
			}
			finally { File.Delete(file); }
		}

		[Fact]
		public void StorageStream_MissingEntriesThrowIOException()
		{
			string file = MakeCompoundFile(new byte[10], new byte[10]);
			try
			{
				var e = Assert.Throws<IOException>(() => new StorageStream(file, "Parts\\Nope"));
				Assert.Contains("Cannot open stream", e.Message);
				e = Assert.Throws<IOException>(() => new StorageStream(file, "Header\\Data"));
				Assert.Contains("Cannot open sub-storage", e.Message);
				e = Assert.Throws<IOException>(() => new StorageStream(file + ".none", "Parts\\Data"));
				Assert.Contains("Cannot open storage", e.Message);
			}
			finally { File.Delete(file); }
		}
	}
}
