using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Atom;
using Xunit;
using Assert = Xunit.Assert;

namespace AtomLibTests
{
	public class Item : IShiftable
	{
		public string Name;
		public int Count;
		public List<double> Values = new List<double>();
		public Dictionary<string, int> Map = new Dictionary<string, int>();
		public Item Next;

		public void Shift(Shifter s)
		{
			s.Shift(ref Name).Shift(ref Count).Shift(ref Values).Shift(ref Map);
			s.Shift(ref Next);
		}
	}

	public class Doc
	{
		public string Title;
		public int[,] Grid = new int[2, 3];
		public List<string> Lines = new List<string>();
		public Doc Self;
		public double? Maybe;
	}

	public class AtomTests
	{
		static string Temp(string name)
		{
			string dir = Path.Combine(Path.GetTempPath(), "AtomTests_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return Path.Combine(dir, name);
		}

		[Fact]
		public void IniFile_WritesAndReadsBack()
		{
			string file = Temp("a.ini");
			using (var ini = new IniFile(file, "Basic") { DelayedWrite = true })
				ini.Set("Count", 3).Set("Width", 2.5).Set("Name", "plate");
			var rd = new IniFile(file);
			Assert.Equal(3, rd.SetSection("Basic").GetN("count"));
			Assert.Equal(2.5, rd.GetF("Width"));
			Assert.Equal("plate", rd["basic"].GetS("NAME"));
			Assert.Equal(7, rd.GetN("Missing", 7));
			Assert.Equal("3", rd.GetSection("Basic")["COUNT"]);
		}

		[Fact]
		public void IniFile_ReloadsChangedFileAndFindsMovedSection()
		{
			string file = Temp("b.ini");
			File.WriteAllLines(file, new[] { "[S]", "K=1" });
			var ini = new IniFile(file, "S");
			Assert.Equal("1", ini.GetS("K"));
			// another program rewrites the file with the section further down
			File.WriteAllLines(file, new[] { "[Other]", "K=9", "[S]", "K=2" });
			File.SetLastWriteTime(file, DateTime.Now.AddMinutes(1));
			Assert.Equal("2", ini.GetS("K"));
		}

		[Fact]
		public void IniFile_ReloadsChangedFileBeforeReadingAddedSectionOrRemovingKey()
		{
			string file = Temp("c.ini");
			File.WriteAllLines(file, new[] { "[S]", "K=1" });
			var ini = new IniFile(file, "S");
			var added = new IniFile(file, "T");
			// another program adds a section and a key
			File.WriteAllLines(file, new[] { "[T]", "J=3", "[S]", "K=1", "L=4" });
			File.SetLastWriteTime(file, DateTime.Now.AddMinutes(1));
			Assert.Equal("3", added.GetS("J"));
			ini.Set("K", null);
			Assert.Equal(new[] { "[T]", "J=3", "[S]", "L=4" }, File.ReadAllLines(file));
		}

		[Fact]
		public void IniFile_DefaultSection_ReadsAndSetsUnderExistingEmptyHeader()
		{
			string file = Temp("d.ini");
			File.WriteAllLines(file, new[] { "[]", "K=1" });
			var ini = new IniFile(file);
			Assert.Equal("1", ini.GetS("K"));
			ini.Set("K", 2);
			Assert.Equal(new[] { "[]", "K=2" }, File.ReadAllLines(file));
		}

		[Fact]
		public void Shifter_RoundTripsObjectGraph()
		{
			var a = new Item { Name = "a", Count = 2, Values = { 1.5, -2 }, Map = { { "x", 1 } } };
			a.Next = new Item { Name = "b", Next = a };
			var ms = new MemoryStream();
			IShiftable o = a;
			new Shifter(ms, ShiftMode.Write, "Test", 1).Shift(ref o);
			ms.Position = 0;
			Assert.True(Shifter.IsShifterFile(ms));
			IShiftable r = null;
			new Shifter(ms, ShiftMode.Read, "Test", 1).Shift(ref r);
			var b = (Item)r;
			Assert.Equal("a", b.Name);
			Assert.Equal(new List<double> { 1.5, -2 }, b.Values);
			Assert.Equal(1, b.Map["x"]);
			Assert.Same(b, b.Next.Next);
		}

		[Fact]
		public void Shifter_RejectsOtherSignature()
		{
			var ms = new MemoryStream();
			new Shifter(ms, ShiftMode.Write, "Test", 1);
			ms.Position = 0;
			var e = Assert.Throws<ShifterException>(() => new Shifter(ms, ShiftMode.Read, "Other", 1));
		}

		[Fact]
		public void Swizzle_DeepClonesGraph()
		{
			var d = new Doc { Title = "t", Maybe = 4.5, Lines = { "x", "y" } };
			d.Grid[1, 2] = 7;
			d.Self = d;
			var c = (Doc)new Swizzle().DeepClone(d);
			Assert.NotSame(d, c);
			Assert.Equal("t", c.Title);
			Assert.Equal(7, c.Grid[1, 2]);
			Assert.Equal(new[] { "x", "y" }, c.Lines);
			Assert.Equal(4.5, c.Maybe);
			Assert.Same(c, c.Self);
		}

		[Fact]
		public void UndoStack_UndoesAndRedoesChange()
		{
			var d = new Doc { Title = "before" };
			var us = new UndoStack();
			us.Watch(d);
			d.Title = "after";
			d.Grid[0, 1] = 5;
			us.Commit("edit");
			Assert.Equal(1, us.UndoQueueLength);
			us.Undo();
			Assert.Equal("before", d.Title);
			Assert.Equal(0, d.Grid[0, 1]);
			us.Redo();
			Assert.Equal("after", d.Title);
			Assert.Equal(5, d.Grid[0, 1]);
		}

		[Fact]
		public void ExpressionEvaluator_EvaluatesAndBuildsTree()
		{
			var ev = new ExpressionEvaluator(System.Globalization.CultureInfo.InvariantCulture);
			double v = 0;
			Assert.Equal(ExpressionEvaluator.teResult.eOK, ev.Evaluate("2*(3+4)-1", ref v));
			Assert.Equal(13, v);
			Assert.NotEqual(ExpressionEvaluator.teResult.eOK, ev.Evaluate("2*(3+", ref v));
			Assert.NotNull(ExprExtensions.CreateExpressionTree("1+2*3", ev));
		}

		[Fact]
		public void Rivet_EvaluatesExpressionsOverObjects()
		{
			var r = new Rivet();
			r.SetVar("s", "hello");
			Assert.Equal("HELLO", r.Eval("s.ToUpper()"));
			Assert.Equal(7.0, Convert.ToDouble(r.Eval("3+4")));
		}

		[Fact]
		public void Shifter_ShiftRaw_RoundTripsAnArray()
		{
			var ms = new MemoryStream();
			object o = new[] { 3, 1, 4 };
			new Shifter(ms, ShiftMode.Write, "Test", 1).ShiftRaw(ref o);
			ms.Position = 0;
			object r = null;
			new Shifter(ms, ShiftMode.Read, "Test", 1).ShiftRaw(ref r);
			Assert.Equal(new[] { 3, 1, 4 }, r);
		}

		[Fact]
		public void Rivet_LessThanOfEqualNumbers_IsFalse()
		{
			Assert.Equal(0.0, Convert.ToDouble(new Rivet().Eval("2<2")));
		}

		[Fact]
		public void Rivet_ThreeNestedParentheses_EvaluateInnermostFirst()
		{
			Assert.Equal(12.0, Convert.ToDouble(new Rivet().Eval("((4*(1+2)))")));
		}

		[Fact]
		public void FlateDecode_WithColumns_ReadsToTheEndOfTheStream()
		{
			var ms = new MemoryStream();
			ms.WriteByte(0x78); ms.WriteByte(0x9C); // zlib header
			// two rows of two columns, each row with the Up filter byte 2
			using (var def = new DeflateStream(ms, CompressionMode.Compress, true))
				def.Write(new byte[] { 2, 1, 2, 2, 1, 1 }, 0, 6);
			ms.Position = 0;
			var fd = new FlateDecode(ms, new Dictionary<string, object> { { "Columns", 2 } });
			Assert.Equal(new byte[] { 1, 2, 2, 3 }, fd.ReadAll());
		}

		[Fact]
		public void LegoDecode_ReadsCompressedStream()
		{
			byte[] text = Encoding.ASCII.GetBytes("Lego stream payload, Lego stream payload.");
			var ms = new MemoryStream();
			ms.Write(0x3B7F90A6).Write(0);
			ms.WriteByte(0x78); ms.WriteByte(0x9C); // zlib header
			using (var def = new DeflateStream(ms, CompressionMode.Compress, true))
				def.Write(text, 0, text.Length);
			ms.Position = 0;
			Assert.Equal(text, new LegoDecode(ms).ReadAll());
		}

		[Fact]
		public void LegoDecode_RejectsWrongSignature()
		{
			var ms = new MemoryStream();
			ms.Write(1).Write(0);
			ms.Position = 0;
			var e = Assert.Throws<IOException>(() => new LegoDecode(ms));
			Assert.Contains("Lego", e.Message);
		}

		[Fact]
		public void AsciiDecoders_Decode()
		{
			var hex = new ASCIIHexDecode(new MemoryStream(Encoding.ASCII.GetBytes("48 65 6C6C6F>")));
			Assert.Equal("Hello", Encoding.ASCII.GetString(hex.ReadAll()));
			var a85 = new ASCII85Decode(new MemoryStream(Encoding.ASCII.GetBytes("87cURD]i,\"Ebo80~>")));
			Assert.Equal("Hello World!", Encoding.ASCII.GetString(a85.ReadAll()));
		}

		[Fact]
		public void Decoders_ReadPartialLastGroupAndToTheEndMarker()
		{
			var a85 = new ASCII85Decode(new MemoryStream(Encoding.ASCII.GetBytes("6ZmJnF(f,rF<EAVD'2b41Go~>")));
			Assert.Equal("Cut sheet 3mm S235", Encoding.ASCII.GetString(a85.ReadAll()));
			// literal "abc", 'z' four times, then the end marker 128
			var rl = new RunLengthDecode(new MemoryStream(new byte[] { 2, (byte)'a', (byte)'b', (byte)'c', 253, (byte)'z', 128 }));
			Assert.Equal("abczzzz", new StreamReader(rl).ReadToEnd());
		}

		[Fact]
		public void Zip_WritesAndReadsEntries()
		{
			string file = Temp("t.zip");
			using (var fs = File.Create(file))
			using (var zw = new ZIPWriter(fs))
			{
				zw.AddFile("a.txt", Encoding.ASCII.GetBytes("alpha alpha alpha"));
				zw.AddFile("b.txt", Encoding.ASCII.GetBytes("beta"));
			}
			using (var zr = new ZIPReader(file))
			{
				Assert.Equal(new[] { "a.txt", "b.txt" }, zr.GetFileNames().ToArray());
				Assert.Equal("alpha alpha alpha", Encoding.ASCII.GetString(zr.GetStream("a.txt").ReadAll()));
			}
			// the archive is a standard ZIP
			using (var za = new ZipArchive(File.OpenRead(file)))
			using (var sr = new StreamReader(za.GetEntry("b.txt").Open()))
				Assert.Equal("beta", sr.ReadToEnd());
		}

		[Fact]
		public void Zip_EmptyFileReadsBackEmpty()
		{
			string file = Temp("e.zip");
			using (var fs = File.Create(file))
			using (var zw = new ZIPWriter(fs))
				zw.AddFile("empty.txt", new byte[0]);
			using (var zr = new ZIPReader(file))
				Assert.Empty(zr.GetStream("empty.txt").ReadAll());
			using (var za = new ZipArchive(File.OpenRead(file)))
				Assert.Equal(-1, za.GetEntry("empty.txt").Open().ReadByte());
		}

		[Fact]
		public void DeleteFileService_DeletesAndDropsQueuedPaths()
		{
			string db = Temp("q_DFS_.dat");
			string f = Temp("gone.txt");
			File.WriteAllText(f, "x");
			DeleteFileService.SetDBFile(db);
			DeleteFileService.DeleteFile(f);
			Assert.False(File.Exists(f));
			File.WriteAllLines(db, new[] { "p1", "p2" });
			DeleteFileService.RemovePath("P1");
			Assert.Equal(new[] { "p2" }, File.ReadAllLines(db));
		}

		[Fact]
		public void Log_SendsLinesToLoggerFromItsFolder()
		{
			string dir = Path.GetDirectoryName(new Uri(typeof(AtomTests).Assembly.CodeBase).LocalPath);
			string logfile = Temp("log.txt"), cwd = Environment.CurrentDirectory;
			bool win = Environment.OSVersion.Platform == PlatformID.Win32NT;
			var psi = new ProcessStartInfo(win ? Path.Combine(dir, "logger.exe") : "mono")
			{
				Arguments = (win ? "" : "\"" + Path.Combine(dir, "logger.exe") + "\" ") + "\"" + logfile + "\"",
				UseShellExecute = false,
				RedirectStandardOutput = true,
			};
			using (var p = Process.Start(psi))
			{
				try
				{
					Assert.Equal("logger: listening on tcp://localhost:8080/LogRemoting", p.StandardOutput.ReadLine());
					// Mono shares no named mutex between processes, so Log starts logger.exe from the
					// working folder, then connects to the running logger; elsewhere the start fails and
					// the line is dropped.
					Log.Appname = "AtomTests";
					Environment.CurrentDirectory = Path.GetDirectoryName(logfile);
					Log.Write("part {0} lost", 11);
					Environment.CurrentDirectory = dir;
					Log.Write("part {0} cut", 12);
					Assert.Contains("[AtomTests] part 12 cut", File.ReadAllText(logfile));
				}
				finally
				{
					Environment.CurrentDirectory = cwd;
					// Log's own logger.exe (a child of this process) exits when it finds the port taken:
					// wait for that before stopping the logger above.
					if (!win)
						Process.Start("bash", $"-c \"while pgrep -P {Process.GetCurrentProcess().Id} -f 'logger\\.exe$' >/dev/null; do sleep 0.1; done\"").WaitForExit(10000);
					if (!p.HasExited)
						p.Kill();
				}
			}
		}
	}
}
