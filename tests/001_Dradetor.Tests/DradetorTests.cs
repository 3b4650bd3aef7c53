using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Dradetor;
using Xunit;

namespace Dradetor.Tests
{
	public class DradetorTests
	{
		static string NewDir()
		{
			var dir = Path.Combine(Path.GetTempPath(), "DradetorTests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>Settings: Dradetor.ini is read and written through the INI profile functions.</summary>
		[Fact]
		public void Settings_IniKeepsSectionsApart()
		{
			var file = Path.Combine(NewDir(), "Dradetor.ini");
			new INI(file, "Database").Set("DataDir", "/data/db").Set("DBName", "DradetorDB");
			new INI(file, "Service").Set("Port", 7371);
			var db = new INI(file, "Database");
			Assert.Equal("/data/db", db.GetS("DataDir"));
			Assert.Equal(7371, new INI(file, "Service").GetN("Port"));
			Assert.Equal("", db.GetS("Port"));
		}

		/// <summary>Part import: the properties a CAD add-in writes beside the part (.ppi) are read with it.</summary>
		[Fact]
		public void PartImport_ReadsTheAddinPropertiesBesideThePart()
		{
			var dir = NewDir();
			var part = Path.Combine(dir, "Bracket.dxf");
			File.WriteAllText(part, "0\nEOF\n");
			File.WriteAllText(Path.ChangeExtension(part, "ppi"), "(+PARTNO Bracket+)\n(+pxRawMaterial S235 Sheet+)\n(+pxThickness 2+)\n");
			var props = PEngine.LoadMiscProps(part);
			Assert.Equal("S235 Sheet", props["pxRawMaterial"]);
			Assert.Equal("2", props["pxThickness"]);
		}

		/// <summary>Notifications: a message goes over SMTP to the mail server named in the settings.</summary>
		[Fact]
		public void Email_SendsToTheSmtpServer()
		{
			var dir = NewDir();
			using var smtp = new SmtpStandIn.SmtpServer(0, dir);
			var set = new NotificationSettings(new Site()) { SMTPServer = "127.0.0.1", PortNumber = smtp.Port };
			Net.Email.Send("Job 1001 completed", "<p>All parts cut.</p>", new[] { "planner@example.com" }, html: true, set: set);
			var eml = Directory.GetFiles(dir).Single();
			var text = File.ReadAllText(eml);
			Assert.Contains("Job 1001 completed", text);
			Assert.Contains("planner@example.com", text);
		}

		/// <summary>Reports: a QR code has its three finder patterns inside the quiet zone.</summary>
		[Fact]
		public void Report_QRCodeHasFinderPatterns()
		{
			var qr = QRCode.Encode("PX-1001", QRCode.ECC.M);
			// Version 1 is 21 modules, with 4 modules of padding on each side.
			Assert.Equal(29, qr.Data.GetLength(0));
			Assert.Equal(29, qr.Data.GetLength(1));
			foreach (var (x, y) in new[] { (4, 4), (4 + 14, 4), (4, 4 + 14) })
			{
				Assert.True(qr.Data[y, x] && qr.Data[y + 6, x + 6], "finder corner");
				Assert.False(qr.Data[y + 1, x + 1], "finder ring");
				Assert.True(qr.Data[y + 3, x + 3], "finder centre");
			}
			Assert.False(qr.Data[0, 0]);
		}

		/// <summary>Labels: Code 128 of "PX1" is start, three characters, checksum and stop.</summary>
		[Fact]
		public void Report_Barcode128()
		{
			var code = Barcode.Encode("PX1", 20);
			// Three bars per symbol (five symbols) and four in the stop pattern.
			Assert.Equal(19, code.Data.Count);
			var pts = code.Data.SelectMany(b => b.Segs.Select(s => s.A)).ToList();
			// A quiet zone of 10, then 5 * 11 + 13 modules.
			Assert.Equal(10, pts.Min(p => p.X), 3);
			Assert.Equal(78, pts.Max(p => p.X), 3);
			Assert.Equal(20, pts.Max(p => p.Y) - pts.Min(p => p.Y), 3);
		}

		/// <summary>Animations: with a fixed palette every pixel of a GIF frame takes the nearest palette colour.</summary>
		[Fact]
		public void Gif_FramesUseThePalette()
		{
			var palette = new[] { new Color32(0, 0, 0), new Color32(255, 255, 255), new Color32(200, 0, 0) };
			using var bm = new Bitmap(4, 2);
			bm.SetPixel(0, 0, Color.FromArgb(10, 10, 10));
			bm.SetPixel(1, 0, Color.FromArgb(250, 240, 245));
			bm.SetPixel(2, 0, Color.FromArgb(180, 30, 20));
			var ms = new MemoryStream();
			using (var gif = new GifEncoder(ms, palette: palette))
				gif.AddFrame(bm);
			using var img = new Bitmap(new MemoryStream(ms.ToArray()));
			Assert.Equal(Color.FromArgb(0, 0, 0).ToArgb(), img.GetPixel(0, 0).ToArgb());
			Assert.Equal(Color.FromArgb(255, 255, 255).ToArgb(), img.GetPixel(1, 0).ToArgb());
			Assert.Equal(Color.FromArgb(200, 0, 0).ToArgb(), img.GetPixel(2, 0).ToArgb());
		}

		/// <summary>Licence: without the server there is no session, so no feature is granted.</summary>
		[Fact]
		public void Licence_NoServerNoFeatures()
		{
			Assert.ThrowsAny<Exception>(() => Lic.Valid);
			Assert.Equal(Net.ERes.NotConnected, Lic.Status);
		}

		class Site : ISheafSite
		{
			public string SHName => "Test";
			public System.Collections.Generic.Dictionary<SH, object> SHDict { get; set; }
			public ISheafSite SHParent => null;
		}
	}
}
