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

		/// <summary>Press brake 400001 as Machine.Get reads it before its licence check; tool library 1 installed as
		/// Machine.Install installs it.</summary>
		public static BendMachine PressBrake()
		{
			BendMachine bmc;
			using (var s = BA.OpenRead("mc:400001/machine.curl"))
				bmc = (BendMachine)AuCurl.Load(s);
			bmc.Id = "400001";
			if (BTLIndex.Installed.All(a => a.Id != 1))
				BToolLibrary.Install(1);
			return bmc;
		}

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

		/// <summary>A DXF file of the entities the action writes.</summary>
		public static string EntitiesDxf(string name, Action<Action<int, object>> entities)
		{
			var sb = new StringBuilder();
			void G(int c, object v) => sb.Append(c).Append('\n').Append(Convert.ToString(v, CultureInfo.InvariantCulture)).Append('\n');
			G(0, "SECTION"); G(2, "ENTITIES");
			entities(G);
			G(0, "ENDSEC"); G(0, "EOF");
			var file = Path.Combine(Dir, name);
			File.WriteAllText(file, sb.ToString());
			return file;
		}

		/// <summary>A punch drawn for the tool library: its profile, the origin point and the labels given.</summary>
		public static string PunchDxf(string dir, params string[] labels) =>
			ToolDxf(dir, new (double, double, double)[] { (-15, 0, 0), (15, 0, 0), (15, -60, 0), (1, -100, 0), (-1, -100, 0) }, labels);

		/// <summary>A tool drawn for the tool library: a closed profile through the points, each with the bulge of the
		/// segment it starts, the origin point and the labels given.</summary>
		public static string ToolDxf(string dir, (double X, double Y, double Bulge)[] profile, params string[] labels)
		{
			var sb = new StringBuilder();
			void G(int c, object v) => sb.Append(c).Append('\n').Append(Convert.ToString(v, CultureInfo.InvariantCulture)).Append('\n');
			G(0, "SECTION"); G(2, "ENTITIES");
			G(0, "LWPOLYLINE"); G(8, "0"); G(90, profile.Length); G(70, 1);
			foreach (var (x, y, bulge) in profile) { G(10, x); G(20, y); if (bulge != 0) G(42, bulge); }
			G(0, "POINT"); G(8, "0"); G(10, 0); G(20, 0); G(30, 0);
			var ty = -30;
			foreach (var label in labels)
			{
				G(0, "TEXT"); G(8, "0"); G(10, 0); G(20, ty -= 5); G(30, 0); G(40, 2); G(1, label);
			}
			G(0, "ENDSEC"); G(0, "EOF");
			var file = Path.Combine(dir, "tool.dxf");
			File.WriteAllText(file, sb.ToString());
			return file;
		}

		/// <summary>
		/// An L bracket in IGES as a manifold solid B-rep (186): 2 thick, 60 wide (y), base 100 and flange 40 outside,
		/// bent 90° with an inner radius of 2 about x = 96, z = 4. Ten faces: six plane strips, the R4 and R2 bend
		/// cylinders and the two L-shaped sides; each edge is in one shared edge list, and its second face uses it
		/// reversed.
		/// </summary>
		public static string LBracketIges(string dir)
		{
			var ents = new List<(int Type, int Xfm, string Pars)>();
			string N(double v) => v.ToString("R", CultureInfo.InvariantCulture);
			int Add(int type, string pars, int xfm = 0)
			{
				ents.Add((type, xfm, type + "," + pars + ";"));
				return ents.Count * 2 - 1;
			}
			string P3((double X, double Y, double Z) p) => $"{N(p.X)},{N(p.Y)},{N(p.Z)}";

			// The profile in x, z, run counter-clockwise seen from y < 0; edges 1 (outer) and 5 (inner) are the bends.
			var prof = new (double X, double Z)[] { (0, 0), (96, 0), (100, 4), (100, 40), (98, 40), (98, 4), (96, 2), (0, 2) };
			var normals = new (double, double, double)[] { (0, 0, -1), (0, 0, 0), (1, 0, 0), (0, 0, 1), (-1, 0, 0), (0, 0, 0), (0, 0, 1), (-1, 0, 0) };
			(double, double, double) At(int i, int side) => (prof[i % 8].X, side * 60, prof[i % 8].Z);

			// Edges 1-16: the profile at y = 0 and y = 60; 17-24: along y at each profile point. The inner bend's arc
			// (counter-clockwise about its own z) runs from point 6 to point 5.
			var curves = new List<int>();
			var ends = new List<(int, int)>();
			for (int side = 0; side < 2; side++)
				for (int i = 0; i < 8; i++)
				{
					int v0 = side * 8 + i + 1, v1 = side * 8 + (i + 1) % 8 + 1;
					if (i == 1 || i == 5)
					{
						// Local x, y, z are x, z, -y.
						var xfm = Add(124, $"1,0,0,0,0,0,-1,{side * 60},0,1,0,0");
						var (s, e) = i == 1 ? (prof[1], prof[2]) : (prof[6], prof[5]);
						curves.Add(Add(100, $"0,96,4,{N(s.X)},{N(s.Z)},{N(e.X)},{N(e.Z)}", xfm));
						ends.Add(i == 1 ? (v0, v1) : (v1, v0));
					}
					else
					{
						curves.Add(Add(110, P3(At(i, side)) + "," + P3(At(i + 1, side))));
						ends.Add((v0, v1));
					}
				}
			for (int i = 0; i < 8; i++)
			{
				curves.Add(Add(110, P3(At(i, 0)) + "," + P3(At(i, 1))));
				ends.Add((i + 1, i + 9));
			}
			var verts = Add(502, "16," + string.Join(",", Enumerable.Range(0, 16).Select(k => P3(At(k % 8, k / 8)))));
			var edges = Add(504, "24," + string.Join(",", curves.Select((c, k) => $"{c},{verts},{ends[k].Item1},{verts},{ends[k].Item2}")));

			// A loop of (edge, run from its start vertex to its end vertex) pairs.
			int Loop(params (int Edge, bool Along)[] run) =>
				Add(508, run.Length + "," + string.Join(",", run.Select(r => $"0,{edges},{r.Edge},{(r.Along ? 1 : 0)},0")));
			var faces = new List<int>();
			void Face(int surface, int loop) => faces.Add(Add(510, $"{surface},1,1,{loop}"));
			int Plane((double, double, double) pt, (double, double, double) normal) => Add(190, $"{Add(116, P3(pt))},{Add(123, P3(normal))}");

			// The sides: y = 0 along the profile, y = 60 against it (the inner bend's arc runs against the profile).
			Face(Plane(At(0, 0), (0, -1, 0)), Loop(Enumerable.Range(0, 8).Select(i => (i + 1, i != 5)).ToArray()));
			Face(Plane(At(0, 1), (0, 1, 0)), Loop(Enumerable.Range(0, 8).Reverse().Select(i => (i + 9, i == 5)).ToArray()));
			// Each strip between profile points i and i + 1: along y at i, the profile edge at y = 60, back along y at i + 1.
			for (int i = 0; i < 8; i++)
			{
				var bend = i == 1 || i == 5;
				var surface = bend
					? Add(192, $"{Add(116, "96,0,4")},{Add(123, "0,1,0")},{(i == 1 ? 4 : 2)}")
					: Plane(At(i, 0), normals[i]);
				Face(surface, Loop((17 + i, true), (i + 9, !bend || i == 1), (17 + (i + 1) % 8, false), (i + 1, bend && i == 5)));
			}
			var shell = Add(514, faces.Count + "," + string.Join(",", faces.Select(f => f + ",1")));
			Add(186, shell + ",1,0");
			return Iges(Path.Combine(dir, "bracket.igs"), ents);
		}

		/// <summary>
		/// An IGES file of the entities given, each its type, transform and parameters; the last is the independent one
		/// that uses the others. The sections: start, global (mm), directory (two lines an entity), parameters (64
		/// columns and the entity's pointer), terminate.
		/// </summary>
		public static string Iges(string file, IList<(int Type, int Xfm, string Pars)> ents)
		{
			var lines = new List<string>();
			void Line(string text, char section, int seq) => lines.Add(text.PadRight(72) + section + seq.ToString().PadLeft(7));
			Line(Path.GetFileNameWithoutExtension(file), 'S', 1);
			var global = "1H,,1H;,1HL,5HL.igs,4HTest,3H1.0,32,38,6,308,15,1HL,1.0,2,2HMM,1,0.1,15H20240101.000000,1E-06,1000.0,1HA,1HA,11,0,15H20240101.000000;";
			var g = 0;
			for (int k = 0; k < global.Length; k += 72)
				Line(global.Substring(k, Math.Min(72, global.Length - k)), 'G', ++g);
			string F(object v) => v.ToString().PadLeft(8);
			var pars = new List<string>();
			var d = 0;
			foreach (var (type, xfm, p) in ents)
			{
				var de = d + 1;
				var chunks = Enumerable.Range(0, (p.Length + 63) / 64).Select(k => p.Substring(k * 64, Math.Min(64, p.Length - k * 64))).ToList();
				var status = de == 2 * ents.Count - 1 ? "00000000" : "00010000";
				Line(F(type) + F(pars.Count + 1) + F(0) + F(0) + F(0) + F(0) + F(xfm) + F(0) + status, 'D', ++d);
				Line(F(type) + F(0) + F(0) + F(chunks.Count) + F(0) + F("") + F("") + F("") + F(0), 'D', ++d);
				foreach (var c in chunks)
					pars.Add(c.PadRight(64) + F(de));
			}
			for (int k = 0; k < pars.Count; k++)
				Line(pars[k], 'P', k + 1);
			Line($"S{1,7}G{g,7}D{d,7}P{pars.Count,7}", 'T', 1);
			File.WriteAllText(file, string.Join("\r\n", lines) + "\r\n");
			return file;
		}
	}
}
