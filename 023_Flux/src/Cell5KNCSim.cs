/*
 * Checks a robot program from a BNC file for collisions between a simulated bending-cell mechanism
 * and an extruded table model. LoadBNC must run first: it fills the support-point and coordinate
 * tables, builds the cell and extracts the robot code lines. SetTable must run next to build the
 * table meshes and collider. Analyze then poses the mechanism at each referenced position, tags
 * each line OK or CRASH, and writes the annotated program and optional 3D dumps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Windows.Media;
using Flux.Hula;
// ReSharper disable InconsistentNaming
// ReSharper disable ReturnTypeCanBeEnumerable.Local

namespace Flux;

// ReSharper disable once InconsistentNaming
public class Cell5KNCSim {
	private class Basis {
		public readonly string Name;
		public readonly int ID;
		public readonly int Type;
		public readonly Point3 Pos; // Absolute pos

		/// <summary>
		/// Pos is read from columns 70, 80 and 90 as X, Y, Z.
		/// </summary>
		public Basis(BNCReader.Table t, int n) {
			ID = t[n, 20].ToInt();
			Type = t[n, 30].ToInt();
			Name = t[n, 50];
			Pos = Geo.P3(t[n, 70].ToDouble(), t[n, 80].ToDouble(), t[n, 90].ToDouble());
		}
	}

	private class SPoint {
		public readonly int ID;
		public readonly int NBasis; // Ref. to Basis
		public readonly int NTCP; // Ref. to 32-bit Pos.Record
		public readonly double X, A, B, C, D;

		public SPoint(BNCReader.Table t, int n) {
			var sid = t[n, 10];
			// Drops the first character of column 10 and parses the rest as the ID.
			ID = sid.Substring(1, sid.Length - 1).ToInt();

			X = t[n, 120].ToDouble();
			A = t[n, 130].ToDouble();
			B = t[n, 140].ToDouble();
			C = t[n, 150].ToDouble();
			D = t[n, 160].ToDouble();
			NBasis = t[n, 20].ToInt();
			NTCP = t[n, 340].ToInt();
		}
	}

	private readonly Dictionary<int, SPoint> mPoints = new();
	private readonly Dictionary<int, Basis> mBasis = new();
	/// <summary>
	/// Caches collision results per point ID, so a position used by several lines is simulated only
	/// once.
	/// </summary>
	private readonly Dictionary<int, string[]> mChecked = new();
	private BCellTech mCell;
	private string[] mCode;

	private CMesh[] _tableMeshes;
	private Collider _tableCollider;

	/// <param name="dumpModels">0=Off, 1=Crash, 2=All</param>
	public int Analyze(string outFolder, int dumpModels) {
		// Counts crashing lines, not distinct positions: a crashing point used on two lines adds
		// 2.
		var nstop = 0;
		Directory.CreateDirectory(outFolder);
		// Removes dumps from earlier runs so only this run's P*.fx files remain.
		foreach (var path in Directory.EnumerateFiles(outFolder, "P*.fx")) {
			try {
				File.Delete(path);
			}
			catch {
				// ignored
			}
		}

		string[] KWS = {
			"MOVE",
			"BEND_WITH_SUPPORT",
			"OPEN_WITH_SUPPORT"
		};

// ReSharper disable once ConvertToLocalFunction
		Func<string, bool> IsKWS = line => KWS.Any(a => line.StartsWith(a));

		for (var n = 0; n < mCode.Length; n++) {
			var line = mCode[n];
			if (IsKWS(line)) {
				var iP = line.IndexOf("(P");
				if (iP != -1) {
					// Takes the digits right after "(P". For example, "MOVE (P012,..." gives
					// "012", which becomes ID 12.
					var v = new string(line.Skip(iP + 2).TakeWhile(a => char.IsDigit(a)).ToArray());
					var id = v.ToInt();
					var crash = IsPositionOK(id);
					var isOK = crash.Length == 0;
					var dumpIt = !isOK;
					if (isOK) {
						line = $"   OK | " + line;
					}
					else {
						line = $"CRASH | " + line;
						nstop++;
					}

					//Repace current line with new text
					mCode[n] = line;

					//Dump model
					if (dumpModels == 0)
						dumpIt = false;
					else if (dumpModels == 2)
						dumpIt = true;

					// With dumpModels 1, only crashes are dumped. The name is zero-padded, so ID 7
					// writes P007.fx.
					if (dumpIt) {
						var path = $"{outFolder}/P{id:000}.fx";
						DumpModel(id, path, crash);
					}
				}
			}
		}
		
		for (var n = 0; n < mCode.Length; n++) {
			// Pads untagged lines with six spaces, the width of "CRASH ", so every " | " lines up
			// in result.txt.
			if (!mCode[n].Contains(" | ")) {
				mCode[n] = "      | " + mCode[n];
			}
		}

		File.WriteAllLines(outFolder + "/result.txt", mCode.ToArray());

		return nstop;
	}


	public void LoadBNC(string bncFile) {
		var bncReader = new BNCReader(bncFile);

		var t = bncReader.GetTable("STUETZPUNKTSTAMM");
		for (var n = 0; n < t.Rows.Count; n++) {
			var point = new SPoint(t, n);
			// Dictionary.Add throws on a duplicate ID.
			mPoints.Add(point.ID, point);
		}

		t = bncReader.GetTable("KOORDINATENSTAMM");
		for (var n = 0; n < t.Rows.Count; n++) {
			var point = new Basis(t, n);
			mBasis.Add(point.ID, point);
		}

		var cell = Sheaf.EBendCell.None;
		// First throws if no basis has Type 50. Its Z within 1 of 3195 selects BM150, within 1 of
		// 2577 selects BM60, and otherwise the cell stays None.
		var basis50 = mBasis.Values.First(a => a.Type == 50);
		if (basis50.Pos.Z.EQ(3195, 1))
			cell = Sheaf.EBendCell.BM150;
		else if (basis50.Pos.Z.EQ(2577, 1)) 
			cell = Sheaf.EBendCell.BM60;

		// BM60 uses machine 121050. BM150 and None both use 121028.
		var iBM = cell==Sheaf.EBendCell.BM60 ? 121050 : 121028;
		// The cell is only reachable through a bent part, so a dummy part is built to obtain it.
		mCell = MakePart(iBM.ToString(), cell).BendTech.Cell;

		var iStart = bncReader.Text.IndexOf(x => x.StartsWith("START_PROGRAM_ROBOTER"));
		var iEnd = bncReader.Text.IndexOf(x => x.StartsWith("STOP_PROGRAM_ROBOTER"));

		// Keeps only the lines strictly between the start and stop markers.
		mCode = bncReader.Text.Skip(iStart + 1).Take(iEnd - iStart - 1).ToArray();
	}

	public void SetTable(string tableGeo) {
		var posZero = Point2.Zero;
		var dwgTable = FX.LoadPart(tableGeo).Dwg;
		var po = dwgTable.Entities.OfType<E2Point>().FirstOrDefault();
		if (po != null)
			posZero = po.Pt;

		var closed = dwgTable.ClosedPlines.MaxBy(a => a.Pline.Area).Pline;
		closed = closed.Clone().Move(-posZero.X, -posZero.Y+100);

		var tech = mCell.Tech.BMachine;
		// The table extends symmetrically about zero over the full machine table length, extruded
		// 100 in Z.
		var drange = new DRange(-tech.TableLength / 2.0, tech.TableLength / 2.0);

		XExtrudedGeometry ext = new XExtrudedGeometry
			(tableGeo, drange, Geo.V3(0, 0, 100));

		_tableMeshes = ext.GetMeshes("", true);
		_tableCollider = new Collider(_tableMeshes);
	}

	void DumpModel(int idPosition, string outFile, string[] crash) {
		// Poses again because IsPositionOK may have returned a cached result without moving the
		// mechanism.
		PoseRobot(idPosition);
		var mech = mCell.SimMech;
		var model = new Model3();

		foreach (var mi in mech.EnumTree) {
			// Items without meshes and the rail are left out of the dump.
			if (mi.Meshes is not {Length:>0} || mi.Name=="Rail")
				continue;
			foreach (var mesh in mi.Meshes) {
				var mesh2 = mesh * mi.Xfm;
				var c = crash.Contains(mi.Name) ? Color32.Red : Color32.White;
				model.Entities.Add(new E3Mesh(mesh2){Color = c});
			}
		}

		// The table is drawn red whenever any part hits it.
		var c2 = crash.Length > 0 ? Color32.Red : Color32.White;
		foreach (var mesh in _tableMeshes) {
			model.Entities.Add(new E3Mesh(mesh){Color = c2});
		}

		Part part = new() {
			Model = model
		};

		part.SaveFX(outFile);
	}

	//Return empty array if OK
	private string[] IsPositionOK(int id) {
		string[] crash;
		if (!mChecked.TryGetValue(id, out crash)) {
			PoseRobot(id);
			var list=new List<string>();
			var mech = mCell.SimMech;
			foreach (var mi in mech.EnumTree) {
				// Records the name of every mechanism item whose collider intersects the table.
				if (Collider.Crash(mi.Collider, _tableCollider))
					list.Add(mi.Name);
			}

			mChecked[id] = crash = list.ToArray();
		}

		return crash;
	}

	private Part MakePart(string idBendMC, Sheaf.EBendCell cell) {
		Machine.Install(idBendMC);

		var dwg = new Drawing2();
		// A 200 by 200 rectangle with a 90-degree bend line through its centre, 2 thick.
		dwg.Add(Pline.MakeRectangle(-100, -100, 100, 100));
		dwg.Entities.Add(new E2Bendline(Geo.P2(0, -100, 0, 100), Math.PI/2, 2, 2));

		var part = new Part();
		part.Info.Thickness = 2;
		part.Info.MatlName = "St37";
		part.Dwg = dwg;

		part.DoFoldTo3D();
		var bm = BendMachine.Get(idBendMC);
		bm.Settings.Cell.EBCell = cell;
		part.DoSwitchToBending(EDoFlags.Default, bm);
		return part;
	}

	/// <summary>
	/// Setzt die mechanische Bewegungsbechreibung auf das Ziel (IDStuetz)
	/// </summary>
	private void PoseRobot(int id) {
		var mech = mCell.SimMech;
		// The Dictionary indexer throws if the program references an ID missing from the
		// support-point table.
		var pos = mPoints[id];

		// X is shifted by the machine's NCXCenter. The other axes are used unchanged.
		mech.FindChild("AxisX").JValue = pos.X-mCell.Tech.BMachine.NCXCenter;
		mech.FindChild("AxisA").JValue = pos.A;
		mech.FindChild("AxisB").JValue = pos.B;
		mech.FindChild("AxisC").JValue = pos.C;
		mech.FindChild("AxisD").JValue = pos.D;
	}
}
