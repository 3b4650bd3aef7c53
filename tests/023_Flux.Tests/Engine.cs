using Flux;
using System.Globalization;
using System.Text;
using Xunit;

// The engine keeps its state in statics (locators, settings, licence): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Flux.Tests
{
	/// <summary>Starts the engine once as its callers do (FX.Init) and makes the input files of the tests.</summary>
	static class Engine
	{
		static Engine()
		{
			// Without a licence the engine asks the UI to show the licence dialog; here the user closes it.
			Hub.RunAegisDlg = _ => { };
			FX.Init();
		}

		public static void Start() { }

		public static string Dir
		{
			get
			{
				var dir = Path.Combine(Path.GetTempPath(), "flux-tests-" + Guid.NewGuid().ToString("N"));
				Directory.CreateDirectory(dir);
				return dir;
			}
		}

		/// <summary>A 100 x 60 plate with a hole of radius 5, if asked a 90° bend across it at y = 30, and a note (TEXT, height 5) if given.</summary>
		public static string Dxf(string dir, bool bend = true, string note = null)
		{
			var sb = new StringBuilder();
			void G(int c, object v) => sb.Append(c).Append('\n').Append(Convert.ToString(v, CultureInfo.InvariantCulture)).Append('\n');
			void Line(double x1, double y1, double x2, double y2)
			{
				G(0, "LINE"); G(8, "0"); G(10, x1); G(20, y1); G(30, 0); G(11, x2); G(21, y2); G(31, 0);
			}
			G(0, "SECTION"); G(2, "ENTITIES");
			G(0, "LWPOLYLINE"); G(8, "0"); G(90, 4); G(70, 1);
			foreach (var (x, y) in new[] { (0, 0), (100, 0), (100, 60), (0, 60) }) { G(10, x); G(20, y); }
			G(0, "CIRCLE"); G(8, "0"); G(10, 20); G(20, 15); G(30, 0); G(40, 5);
			if (bend)
			{
				Line(0, 30, 100, 30);
				G(0, "TEXT"); G(8, "0"); G(10, 50); G(20, 31); G(30, 0); G(40, 2); G(1, "A90 R1 K0.5");
			}
			if (note != null)
			{
				G(0, "TEXT"); G(8, "0"); G(10, 40); G(20, 40); G(30, 0); G(40, 5); G(1, note);
			}
			G(0, "ENDSEC"); G(0, "EOF");
			var file = Path.Combine(dir, "plate.dxf");
			File.WriteAllText(file, sb.ToString());
			return file;
		}
	
		/// <summary>A part of the name given: a closed outline through the points, and a hole of radius 6 at each centre.</summary>
		public static string OutlineDxf(string dir, string name, (int X, int Y)[] pts, params (int X, int Y)[] holes)
		{
			var sb = new StringBuilder();
			void G(int c, object v) => sb.Append(c).Append('\n').Append(Convert.ToString(v, CultureInfo.InvariantCulture)).Append('\n');
			G(0, "SECTION"); G(2, "ENTITIES");
			G(0, "LWPOLYLINE"); G(8, "0"); G(90, pts.Length); G(70, 1);
			foreach (var (x, y) in pts) { G(10, x); G(20, y); }
			foreach (var (x, y) in holes) { G(0, "CIRCLE"); G(8, "0"); G(10, x); G(20, y); G(30, 0); G(40, 6); }
			G(0, "ENDSEC"); G(0, "EOF");
			var file = Path.Combine(dir, name + ".dxf");
			File.WriteAllText(file, sb.ToString());
			return file;
		}

		/// <summary>A punch drawn for the tool library: its profile, the origin point and the labels given.</summary>
		public static string PunchDxf(string dir, params string[] labels)
		{
			var sb = new StringBuilder();
			void G(int c, object v) => sb.Append(c).Append('\n').Append(Convert.ToString(v, CultureInfo.InvariantCulture)).Append('\n');
			G(0, "SECTION"); G(2, "ENTITIES");
			G(0, "LWPOLYLINE"); G(8, "0"); G(90, 5); G(70, 1);
			foreach (var (x, y) in new[] { (-15, 0), (15, 0), (15, -60), (1, -100), (-1, -100) }) { G(10, x); G(20, y); }
			G(0, "POINT"); G(8, "0"); G(10, 0); G(20, 0); G(30, 0);
			var ty = -30;
			foreach (var label in labels)
			{
				G(0, "TEXT"); G(8, "0"); G(10, 0); G(20, ty -= 5); G(30, 0); G(40, 2); G(1, label);
			}
			G(0, "ENDSEC"); G(0, "EOF");
			var file = Path.Combine(dir, "punch.dxf");
			File.WriteAllText(file, sb.ToString());
			return file;
		}
	}
}
