using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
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

		/// <summary>Notifications: a message goes over SMTP to the mail server named in the settings, with its inline images whatever their order.</summary>
		[Fact]
		public void Email_SendsToTheSmtpServer()
		{
			var dir = NewDir();
			using var smtp = new SmtpStandIn.SmtpServer(0, dir);
			var set = new NotificationSettings(new Site()) { SMTPServer = "127.0.0.1", PortNumber = smtp.Port };
			var gif = Convert.ToBase64String(new byte[] { 71, 73, 70 });
			var png = Convert.ToBase64String(new byte[] { 137, 80, 78 });
			var body = $"<p>All parts cut.</p><img src=\"data:image/gif;base64,{gif}\" /><img src=\"data:image/png;base64,{png}\" />";
			Net.Email.Send("Job 1001 completed", body, new[] { "planner@example.com" }, html: true, set: set);
			var eml = Directory.GetFiles(dir).Single();
			var text = File.ReadAllText(eml);
			Assert.Contains("Job 1001 completed", text);
			Assert.Contains("planner@example.com", text);
			Assert.Contains("image/gif", text);
			Assert.Contains("image/png", text);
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

		/// <summary>Labels: every Code 128 symbol is 11 modules wide, values 66 ("b") and 78 ("n") included.</summary>
		[Fact]
		public void Report_Barcode128SymbolsAreElevenModulesWide()
		{
			foreach (var text in new[] { "b", "n" })
			{
				var pts = Barcode.Encode(text, 20).Data.SelectMany(b => b.Segs.Select(s => s.A)).ToList();
				// A quiet zone of 10, then 3 * 11 + 13 modules.
				Assert.Equal(56, pts.Max(p => p.X), 3);
			}
		}

		/// <summary>Labels: digits, one symbol, then digits switch to set B and back to set C.</summary>
		[Fact]
		public void Report_Barcode128SwitchesBackToSetC()
		{
			var pts = Barcode.Encode("1234-5678", 20).Data.SelectMany(b => b.Segs.Select(s => s.A)).ToList();
			// Start C, 12, 34, Code B, "-", Code C, 56, 78, checksum: 9 * 11 + 13 after the quiet zone.
			Assert.Equal(122, pts.Max(p => p.X), 3);
		}

		/// <summary>Expressions: a number in exponent notation is read whole.</summary>
		[Fact]
		public void Eval_ReadsExponentNotation()
		{
			Assert.Equal(DEval.EStatus.OK, new DEval().Evaluate("2e3+1", out var val));
			Assert.Equal(2001, val, 6);
		}

		/// <summary>Routing: a direct edge from start to end is a route, and an earlier search hides no route.</summary>
		[Fact]
		public void Graph_FindRoutesIncludesTheDirectEdge()
		{
			var g = new Graph();
			g.AddEdge(1, 2);
			g.AddEdge(1, 3);
			g.AddEdge(3, 2);
			g.AddEdge(3, 5);
			g.AddEdge(5, 4);
			Assert.Equal(2, g.FindRoutes(1, 2).Count);
			Assert.Single(g.FindRoutes(1, 4));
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

		/// <summary>Queries: an AND block inside an OR block stays inside that OR group.</summary>
		[Fact]
		public void Query_NestedBlockJoinsItsEnclosingBlock()
		{
			var qb = new QueryBuilder();
			using (qb.OrBlock())
			{
				qb.AppendWhere("A=1");
				using (qb.AndBlock())
				{
					qb.AppendWhere("B=2");
					qb.AppendWhere("C=3");
				}
			}
			Assert.Equal("(A=1 OR (B=2 AND C=3))", qb.CONDITIONS);
		}

		/// <summary>Localisation: an enum's table key is its type and value name, without the namespace.</summary>
		[Fact]
		public void XLKey_IsTypeAndValueName()
		{
			Assert.Equal("EPermit.EditSite", EPermit.EditSite.XLKey());
			Assert.Equal("EWork.Custom", Net.EWork.Custom.XLKey());
		}

		/// <summary>Binary values: a permission mask and a DBNull in a sequence read back as written.</summary>
		[Fact]
		public void DataLib_ValuesReadBackAsWritten()
		{
			Assert.Equal(EPermit.ALL, EPermit.ALL.ToB().ToEnum<EPermit>());
			var ms = new MemoryStream();
			var w = new BinaryWriter(ms);
			DataLib.Write(w, TypeCode.DBNull, DBNull.Value);
			DataLib.Write(w, TypeCode.Int32, 7);
			ms.Position = 0;
			var r = new BinaryReader(ms);
			Assert.Equal(DBNull.Value, DataLib.Read(r, TypeCode.DBNull));
			Assert.Equal(7, DataLib.Read(r, TypeCode.Int32));
		}

		/// <summary>Binary store: a class first written without fields for ambient fields reads its fields where it is streamed later.</summary>
		[Fact]
		public void AuStream_PartialTypeStreamedLater_ReadsItsFields()
		{
			AuType.MakeForTest(typeof(AuTarget));
			AuType.MakeForTest(typeof(AuHolder)).Fields.Where(f => f.Name != "Item").ToList().ForEach(f => f.Tag = EFieldTag.Ambient);
			var data = new AuWriter(new AuHolder { Item = new AuTarget { Label = "c" } }).Save().Data;
			var back = (AuHolder)AuStream.Load(new MemoryStream(data));
			Assert.Equal("c", back.Item.Label);
		}

		/// <summary>Binary store: a derived class first written without fields for an ambient field reads its base fields too where it is streamed later.</summary>
		[Fact]
		public void AuStream_PartialDerivedTypeStreamedLater_ReadsItsBaseFields()
		{
			AuType.MakeForTest(typeof(AuTarget));
			AuType.MakeForTest(typeof(AuPlate));
			AuType.MakeForTest(typeof(AuPlateHolder)).Fields.First(f => f.Name == "Ctx").Tag = EFieldTag.Ambient;
			var data = new AuWriter(new AuPlateHolder { Item = new AuPlate { Label = "c", Holes = 4 } }).Save().Data;
			var back = (AuPlateHolder)AuStream.Load(new MemoryStream(data));
			Assert.Equal("c", back.Item.Label);
			Assert.Equal(4, back.Item.Holes);
		}

		/// <summary>Engine scheduler: a task queued before the stop still runs, so its waiting caller gets the result.</summary>
		[Fact]
		public void Scheduler_RunsTasksQueuedBeforeTheStop()
		{
			using var s = new STAScheduler();
			var t = new Task<int>(() => 42);
			s.Stop();
			s.Exec((Task)t);
			s.Run();
			Assert.True(t.Wait(1000));
			Assert.Equal(42, t.Result);
		}

		/// <summary>Engine scheduler: a task on the scheduler's thread that asks it for a result gets it.</summary>
		[Fact]
		public void Scheduler_ExecForAResultFromItsOwnTask_Returns()
		{
			int got = 0;
			var t = new System.Threading.Thread(() =>
			{
				using var s = new STAScheduler();
				s.Exec(() => { got = s.Exec(() => 42); s.Stop(); });
				s.Run();
			}) { IsBackground = true };
			t.Start();
			Assert.True(t.Join(5000));
			Assert.Equal(42, got);
		}

		/// <summary>Query results: a body cut short is an error, not a shorter table.</summary>
		[Fact]
		public void QueryResult_CutShort_IsAnError()
		{
			var dt = new System.Data.DataTable("Data");
			dt.Columns.Add("Name", typeof(string));
			dt.Rows.Add("Bracket");
			dt.Rows.Add("Hinge");
			var msg = new Dradetor.Net.PXTableData(dt);
			msg.Data.SetLength(msg.Data.Length - 3);
			Assert.Throws<EndOfStreamException>(() => msg.Deserialize());
		}

		[Fact]
		public void Printf_ZeroFilledNegativeNumber_PutsTheZerosAfterTheSign()
		{
			Assert.Equal("-0003.50", (-3.5).Printf("%08.2f"));
		}

		public class AuTarget { public string Label; }
		public class AuHolder { public AuTarget Ctx, Ctx2, Item; }
		public class AuPlate : AuTarget { public int Holes; }
		public class AuPlateHolder { public AuPlate Ctx, Item; }

		internal class Site : ISheafSite
		{
			public string SHName => "Test";
			public System.Collections.Generic.Dictionary<SH, object> SHDict { get; set; }
			public ISheafSite SHParent => null;
		}
	}
}
