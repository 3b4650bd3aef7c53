using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using MetaCAMLib;
using Xunit;

namespace PriveTia.Tests
{
	/// <summary>
	/// Program.Run against a MetaCAM running in this process, with one part open: a 100 x 50
	/// rectangle at the origin. Tests of one class run one after another, so the ini file next to the
	/// program is not shared between runs.
	/// </summary>
	public class ShearMacroTests
	{
		static readonly Assembly Macro = Assembly.Load("PriveTia");
		static string IniPath => Path.Combine(Path.GetDirectoryName(Macro.Location), "mcamauto.ini");

		static string MakePart(int macroId, string tools = "")
		{
			var file = Path.Combine(Path.GetTempPath(), $"privetia-{Guid.NewGuid():N}.pdg");
			File.WriteAllText(file, $"[Part]\nNum14={macroId}\n[Entity]\nType=Pline\nSeg=0,0,100,0\nSeg=100,0,100,50\nSeg=100,50,0,50\nSeg=0,50,0,0\n{tools}");
			return file;
		}

		/// <summary>Runs the macro on the part and returns the code lines of its placed tools.</summary>
		static string[] RunOn(string partFile)
		{
			var mc = new MetaCAM();
			var nc = Path.ChangeExtension(partFile, ".nc");
			try
			{
				mc.OpenPart(partFile);
				Macro.GetType("PriveTia.Program").GetMethod("Run").Invoke(null, null);
				IaPart part = mc.GetActivePart();
				part.GenerateCode(nc);
				return File.ReadAllLines(nc);
			}
			finally
			{
				mc.Close();
				File.Delete(partFile);
				File.Delete(nc);
			}
		}

		[Fact]
		public void PlacesCentredShearOnRightEdgeSizedFromIni()
		{
			File.WriteAllText(IniPath, "[Options]\nIxdalinBusShearWidth=10\nIxdalinBusShearLength=30\n");
			try
			{
				var code = RunOn(MakePart(19740));
				// Edge x 100 plus half the width 10, centred on the edge span 0..50.
				Assert.Contains("TShear X105 Y25 A90", code);
			}
			finally
			{
				File.Delete(IniPath);
			}
		}

		[Fact]
		public void FallsBackToDefaultWidthWithoutIni()
		{
			Assert.Contains("TShear X104 Y25 A90", RunOn(MakePart(9996)));
		}

		[Fact]
		public void LeavesPartWithShearAlone()
		{
			var code = RunOn(MakePart(9996, "[Tool]\nName=Shear\nAngle=90\nX=104\nY=10\n"));
			Assert.Equal(new[] { "TShear X104 Y10 A90" }, Array.FindAll(code, l => l.StartsWith("T")));
		}

		[Fact]
		public void LeavesPartOfOtherMacroAlone()
		{
			Assert.DoesNotContain(RunOn(MakePart(1234)), l => l.StartsWith("T"));
		}

		[Fact]
		public void MainWindowBamlLiesAtApplicationRootWhereStartupUriFindsIt()
		{
			// App.xaml's StartupUri="MainWindow.xaml" is resolved from the application root.
			using var reader = new ResourceReader(Macro.GetManifestResourceStream("PriveTia.g.resources"));
			Assert.Contains("mainwindow.baml", reader.Cast<System.Collections.DictionaryEntry>().Select(e => (string)e.Key));
		}
	}
}
