using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;
using static Geom.Tests.Shapes;

namespace Geom.Tests
{
	public class PlineSetDxfTests
	{
		[Fact]
		public void SaveAndLoadDxf_KeepsLinesArcsAndOpenFlag()
		{
			var slot = new Pline();
			slot.AddLine(20, 0);
			slot.AddLine(30, 0);
			slot.AddArc(30, 10, 25, 10, true);
			slot.AddLine(20, 10);
			slot.Open = false;
			var open = new Pline();
			open.AddLine(0, 20);
			open.AddLine(40, 20);
			open.AddLine(40, 30);
			var file = Path.Combine(Path.GetTempPath(), "geom-" + Guid.NewGuid().ToString("N") + ".dxf");

			Set(Rect(0, 0, 10, 10), slot, open).SaveDXF(file);
			var loaded = new PlineSet();
			loaded.LoadDXF(file);

			Assert.Equal(3, loaded.Count);
			Assert.Equal(new[] { "0,0", "10,0", "10,10", "0,10", "0,0" }, Points(loaded.GetPline(0)));
			var arc = loaded.GetPline(1).GetSeg(2);
			Assert.True(arc.Curved);
			Assert.True(arc.CCW);
			Assert.Equal(25, arc.XC, 6);
			Assert.Equal(10, arc.YC, 6);
			Assert.False(loaded.GetPline(1).Open);
			Assert.True(loaded.GetPline(2).Open);
			Assert.Equal(new[] { "0,20", "40,20", "40,30" }, Points(loaded.GetPline(2)));
		}

		[Fact]
		public void LoadDxf_ReadsOnlyPolylinesOfTheEntitiesSection()
		{
			var file = Path.Combine(Path.GetTempPath(), "geom-" + Guid.NewGuid().ToString("N") + ".dxf");
			File.WriteAllLines(file, new[] {
				"0", "SECTION", "2", "ENTITIES",
				"0", "LINE", "8", "0", "10", "0", "20", "0", "11", "5", "21", "5",
				"0", "POLYLINE", "8", "0", "66", "1", "70", "1",
				"0", "VERTEX", "8", "0", "10", "0", "20", "0", "42", "1",
				"0", "VERTEX", "8", "0", "10", "10", "20", "0", "42", "1",
				"0", "SEQEND", "8", "0",
				"0", "ENDSEC", "0", "EOF" });

			var set = new PlineSet();
			set.LoadDXF(file);

			// a closed pline of two half circles: a circle of radius 5 round (5,0)
			Assert.Equal(1, set.Count);
			Assert.False(set.GetPline(0).Open);
			var seg = set.GetPline(0).GetSeg(0);
			Assert.True(seg.Curved);
			Assert.Equal(5, seg.XC, 6);
			Assert.Equal(0, seg.YC, 6);
		}

		[Fact]
		public void LoadDxf_KeepsAPolylineClosedWhenItsVerticesCarryFlags()
		{
			var file = Path.Combine(Path.GetTempPath(), "geom-" + Guid.NewGuid().ToString("N") + ".dxf");
			File.WriteAllLines(file, new[] {
				"0", "SECTION", "2", "ENTITIES",
				"0", "POLYLINE", "8", "0", "66", "1", "70", "1",
				"0", "VERTEX", "8", "0", "10", "0", "20", "0", "70", "0",
				"0", "VERTEX", "8", "0", "10", "10", "20", "0", "70", "0",
				"0", "VERTEX", "8", "0", "10", "10", "20", "10", "70", "0",
				"0", "SEQEND", "8", "0",
				"0", "ENDSEC", "0", "EOF" });

			var set = new PlineSet();
			set.LoadDXF(file);

			Assert.False(set.GetPline(0).Open);
		}

		[Fact]
		public void SaveAndLoadDxf_UseDecimalPointsUnderACommaCulture()
		{
			var culture = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				var file = Path.Combine(Path.GetTempPath(), "geom-" + Guid.NewGuid().ToString("N") + ".dxf");
				Set(Rect(0, 0, 10.5, 10)).SaveDXF(file);
				var loaded = new PlineSet();
				loaded.LoadDXF(file);

				Assert.Contains("10.5", File.ReadAllLines(file));
				Assert.Equal(10.5, loaded.GetPline(0).GetSeg(0).X2, 6);
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = culture;
			}
		}

		[Fact]
		public void LoadDxf_OfAMissingFile_Throws()
		{
			var file = Path.Combine(Path.GetTempPath(), "geom-" + Guid.NewGuid().ToString("N") + ".dxf");
			Assert.Throws<FileNotFoundException>(() => new PlineSet().LoadDXF(file));
		}
	}
}
