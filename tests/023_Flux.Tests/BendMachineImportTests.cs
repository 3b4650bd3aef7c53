using Flux;
using Xunit;

namespace Flux.Tests
{
	/// <summary>A press brake imported from a folder of its own (bmachine.ini and STL models) and read back from the machine store.</summary>
	public class BendMachineImportTests
	{
		public BendMachineImportTests() => Engine.Start();

		/// <summary>A binary STL of the box between the two corners.</summary>
		static void Box(string dir, string name, double x0, double y0, double z0, double x1, double y1, double z1)
		{
			var p = new (double X, double Y, double Z)[8];
			for (var i = 0; i < 8; i++)
				p[i] = ((i & 1) == 0 ? x0 : x1, (i & 2) == 0 ? y0 : y1, (i & 4) == 0 ? z0 : z1);
			var quads = new[] { (0, 2, 3, 1), (4, 5, 7, 6), (0, 1, 5, 4), (2, 6, 7, 3), (0, 4, 6, 2), (1, 3, 7, 5) };
			using var w = new BinaryWriter(File.Create(Path.Combine(dir, name + ".stl")));
			w.Write(new byte[80]);
			w.Write(quads.Length * 2);
			foreach (var (a, b, c, d) in quads)
				foreach (var tri in new[] { (a, b, c), (a, c, d) })
				{
					w.Write(new byte[12]);
					foreach (var k in new[] { tri.Item1, tri.Item2, tri.Item3 })
					{
						w.Write((float)p[k].X); w.Write((float)p[k].Y); w.Write((float)p[k].Z);
					}
					w.Write((short)0);
				}
		}

		[Fact]
		public void CommandFile_ImportBendMachine_InstallsTheMachineTheIniGives()
		{
			var dir = Engine.Dir;
			Box(dir, "frame", -1200, 100, 0, 1200, 400, 1500);
			Box(dir, "bed", -1000, -50, 0, 1000, 50, 400);
			Box(dir, "rail", -1000, -20, 400, 1000, 20, 450);
			Box(dir, "beam", -1000, -50, 0, 1000, 50, 300);
			Box(dir, "clamp", -50, -30, -60, 50, 30, 0);
			Box(dir, "finger", -10, 0, 0, 10, 30, 20);
			File.WriteAllLines(Path.Combine(dir, "bmachine.ini"), new[] {
				"[MacData]", "Version=1", "ID=401951", "MachineName=PB2000", "Brand=Test", "Name=Press brake 2000", "NCName=PB",
				"OpenHeight=500", "ClosedHeight=200", "TableLength=2000", "Tonnage=100", "PunchValency=PValdano", "DieValency=DValdano", "ToolMap=tools",
				"[NCCode]", "Extension=esa", "Type=ESA",
				"[Frame]", "Model=frame.stl", "[DieBed]", "Model=bed.stl", "[DieRail]", "Model=rail.stl", "[Beam]", "Model=beam.stl",
				"[BGSystem]", "Count=2", "MinXSpacing=50", "Kinematic=Floating",
				"[BG1]", "Model=finger.stl", "Stroke=-900,-100,0,600,-20,150", "SurfaceCount=1", "S0Type=FLAT", "S0Params=0,10,0,0,20", "S0Support=1",
				"[BG2]", "Model=finger.stl", "Stroke=100,900,0,600,-20,150", "SurfaceCount=1", "S0Type=FLAT", "S0Params=0,10,0,0,20",
				"[Clamp]", "Model=clamp.stl", "Count=10", "MinPitch=100", "Pitch=200",
				"[Materials]", "Names=Steel,Alu", "ST37=Steel",
				"[ToolMap]", "P88=PUNCH88", "D12=DIE12" });
			File.WriteAllLines(Path.Combine(dir, "tools.ini"), new[] { "[ToolID]", "W1=WILA1" });
			var file = Path.Combine(dir, "job.fxcmd");
			File.WriteAllLines(file, new[] { "[Header]", "Type=FLUXCOMMANDFILE", "[Command]", "Type=IMPORTBENDMC", "InputFolder=" + dir, "Overwrite=1" });
			var installed = Path.Combine(FX.DataDir, "Machine", "401951");
			try
			{
				Assert.True(CmdProcessor.Process(file, out _, out _));
				Assert.Contains("Status=0, OK", File.ReadAllText(file));

				// As Machine.Get reads the machine, before its licence check.
				BendMachine bm;
				using (var s = BA.OpenRead("mc:401951/machine.curl"))
					bm = (BendMachine)AuCurl.Load(s);
				Mechanism mech;
				using (var s = BA.OpenRead("mc:401951/mechanism.curl"))
					mech = Mechanism.LoadFrom(s, "mc:401951/");

				Assert.Equal(("401951", "Press brake 2000", "PB", "wad:Post/Bend/ESA.hx"), (bm.Id, bm.Name, bm.NCName, bm.Post));
				Assert.Equal((100.0, 2000.0, 500.0, 200.0), (bm.Tonnage, bm.TableLength, bm.OpenHeight, bm.ClosedHeight));
				Assert.Equal((BendMachine.EBGSystem.T6Axis, "Floating", 2), (bm.BGSystem, bm.BGKinematic, bm.Gauges.Length));
				Assert.Equal(new Bound3(-900, 0, -20, -100, 600, 150), bm.Gauges[0].Stroke);
				Assert.Equal(new Bound3(100, 0, -20, 900, 600, 150), bm.Gauges[1].Stroke);
				Assert.Equal((50.0, 0.0), (bm.Gauges[0].GapToNext, bm.Gauges[1].GapToNext));
				Assert.All(bm.Gauges, g =>
				{
					var flat = Assert.IsType<FlatBGSurfDef>(Assert.Single(g.Surfaces));
					Assert.Equal((0.0, 0.0, 0.0, 20.0, 10.0), (flat.Cen.X, flat.Cen.Y, flat.Cen.Z, flat.DX, flat.DZ));
				});
				Assert.Equal(new[] { true, false }, bm.Gauges.Select(g => g.Surfaces[0].Support));
				Assert.True(bm.HasPunchClamps);
				Assert.Equal((10, 100.0, 200.0), (bm.Clamp.Count, bm.Clamp.MinPitch, bm.Clamp.Pitch));
				Assert.Equal("Model/Clamp.mesh", Assert.IsType<FileGeometry>(bm.Clamp.Geometry).File);
				Assert.Equal(new[] { "Steel", "Alu" }, bm.Materials);
				Assert.Equal("Steel", bm.MaterialMap["ST37"]);
				Assert.Equal(new Dictionary<string, string> { ["P88"] = "PUNCH88", ["D12"] = "DIE12", ["W1"] = "WILA1" }, bm.ToolMap);

				// The model tree: frame, die bed with its rail, the beam between the closed and open heights, and each
				// gauge finger on its X, Y and Z wagons, each wagon sliding over its stroke.
				Assert.Equal(new[] { "Frame", "DieBed", "Beam", "BGSystem" }, mech.Children.Select(c => c.Name));
				Assert.Same(mech["DieBed"], mech["DieRail"].Parent);
				var beam = mech["Beam"];
				Assert.Equal((Mechanism.EJoint.Translate, Vector3.ZAxis, 200.0, 500.0), (beam.Joint, beam.JVector, beam.JMin, beam.JMax));
				Assert.Equal(Mechanism.EJoint.None, mech["Frame"].Joint);
				foreach (var (g, stroke) in new[] { (1, bm.Gauges[0].Stroke), (2, bm.Gauges[1].Stroke) })
				{
					var (x, y, z) = (mech["BG" + g + "X"], mech["BG" + g + "Y"], mech["BG" + g + "Z"]);
					Assert.Same(mech["BGSystem"], x.Parent);
					Assert.Same(x, y.Parent);
					Assert.Same(y, z.Parent);
					Assert.Same(z, mech["BG" + g].Parent);
					Assert.Equal((Vector3.XAxis, stroke.XMin, stroke.XMax), (x.JVector, x.JMin, x.JMax));
					Assert.Equal((Vector3.YAxis, stroke.YMin, stroke.YMax), (y.JVector, y.JMin, y.JMax));
					Assert.Equal((Vector3.ZAxis, stroke.ZMin, stroke.ZMax), (z.JVector, z.JMin, z.JMax));
				}
				Assert.Equal(new Bound3(-1200, 100, 0, 1200, 400, 1500), mech["Frame"].Bound);
			}
			finally
			{
				BA.DeleteDirectory(installed);
			}
		}
	}
}
