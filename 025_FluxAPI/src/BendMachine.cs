/*
 * Presents a bend machine to API callers as a subclass of Machine, holding the same internal
 * object in Q2 so bend-specific members need no cast. Most members pass straight through to Q2.
 * Collections and value types are wrapped or copied on each read. ToolMap keeps a cached copy with
 * normalized keys. Static Get and Default look up and wrap machines, and return null when no bend
 * machine is found.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Immutable;
using Flux;
using Flux.API;


namespace Flux.API {
	public class BendMachine : Machine {
		public static BendMachine Get(string id) {
			// A null result or a machine of another kind both fail the pattern match, so Get
			// returns null instead of throwing.
			if (Flux.Machine.Get(id, false, false, false, false) is not Flux.BendMachine q) {
				return null;
			}
			return new BendMachine(q);
		}

		public static BendMachine Default {
			get { return Wrap(Flux.BendMachine.Default); }
			// Assigning null clears the internal default, because value?.Q2 yields null.
			set { Flux.BendMachine.Default = value?.Q2; }
		}

		public string MachineType {
			get { return Q2.Extra.SafeGet("MachineType"); }
		}
		
		public string NCName {
			get { return Q2.NCName ?? Q2.Name; }
		}
		
		public double MinZSpacing {
			// Reads the first back gauge's GapToNext, so the machine needs at least one gauge.
			get { return Q2.Gauges[0].GapToNext; }
		}
		
		public BendCAMSettings Settings {
			get { return new BendCAMSettings(Q2.Settings); }
		}
		
		public string BGSystem {
			get { return Q2.BGSystem.ToString(); }
		}
		
		public BendCalc BendCalc {
			get { return new BendCalc(Q2.BendCalc); }
		}
		
		public bool UsingTBS {
			get { return Q2.BendCalc is Flux.TBSBendCalc; }
		}
		
		public bool HasSSTable {
			get { return Q2.HasSSTable; }
		}
		
		readonly internal Flux.BendMachine Q2;
		/// <summary>
		/// Shared empty dictionary returned by Extra, MaterialMap and ToolMap when the machine has
		/// no such map, so those getters never return null.
		/// </summary>
		static Dictionary<string, string> sEmptyDict = new();

		public Dictionary<string, string> Extra {
			get { return Q2.Extra ?? sEmptyDict; }
		}
		public Dictionary<string, string> MaterialMap {
			get { return Q2.MaterialMap ?? sEmptyDict; }
		}
		public Dictionary<string, string> ToolMap {
			get {
				var m = Q2.ToolMap ?? sEmptyDict;
				// The cache is rebuilt when it is missing or when its entry count differs from the
				// source map. Otherwise the earlier copy is returned.
				if (_toolMap == null || _toolMap.Count != m.Count) {
					_toolMap = new Dictionary<string, string>();
					foreach (var (k, v) in m) {
						var s = k;
						if (s.Contains('+')) {
							// Keys that combine tools with '+' are trimmed and sorted so that
							// order and spacing do not matter. For example, "P2 + P1" splits to
							// "P2 " and " P1", trims to P2 and P1, sorts, and joins as "P1+P2".
							// Keys without '+' are kept exactly as written.
							s = string.Join('+', s.Split('+').Select(a => a.Trim()).OrderBy(a => a));
						}
						// If two source keys normalize to the same text, the later entry
						// overwrites the earlier one.
						_toolMap[s] = v;
					}
				}
				return _toolMap;
			}
		}
		Dictionary<string, string> _toolMap;
		
		public string BaseSAT {
			get { return Q2.GetSATModel(Flux.BendMachine.ESATModel.Base); }
		}
		public string IAxisSAT {
			get { return Q2.GetSATModel(Flux.BendMachine.ESATModel.IAxis); }
		}
		public string BeamSAT {
			get { return Q2.GetSATModel(Flux.BendMachine.ESATModel.Beam); }
		}
		
		public BToolList Inventory {
			get { return BToolList.Wrap(Q2.Inventory); }
		}
		
		public BToolLibrary[] ToolSystems {
			get { return Q2.ToolSystems.Select(a => BToolLibrary.Wrap(a)).ToArray(); }
		}
		
		public BackGaugeDef[] Gauges {
			get { return Q2.Gauges.Select(a => new BackGaugeDef(a)).ToArray(); }
		}
		
		public void ExportTo(string folder) {
			// Exports through the machine's IdN rather than Id, and passes false as the second
			// argument.
			new ExportBendMC(Q2.IdN).ExportTo(folder, false);
		}
		
		public void FlushInventory() {
			// Clearing the inventory leaves the internal machine without a tool list until it
			// obtains one again. The Inventory getter passes whatever is there to BToolList.Wrap.
			Q2.Inventory = null;
		}
		
		public Bound3 GetBGStroke(int nbg) {
			// nbg indexes Gauges directly. The gauge's stroke box is shifted along X by NCXCenter,
			// so a stroke starting at x = 0 with NCXCenter = 1500 begins at x = 1500.
			return new(Q2.Gauges[nbg].Stroke + Flux.Geo.V3(Q2.NCXCenter, 0,0));
		}
		
		public void SaveSettings() { Q2.SaveSettings(); }
		
		protected internal BendMachine(Flux.BendMachine q) : base(q) {
			Q2 = q;
		}

		internal static new BendMachine Wrap(Flux.BendMachine q) {
			return q == null ? null : new BendMachine(q);
		}
		
		public override string ToString() { return Q2.ToString(); }
		public override int GetHashCode() { return Q2.GetHashCode(); }
		/// <summary>
		/// Q and Q2 hold the same internal machine, so this compares the wrapped machines just as
		/// Machine.Equals does.
		/// </summary>
		public override bool Equals(object obj) { return obj is BendMachine m && m.Q2.Equals(Q); }
		
		public double ClosedHeight {
			get { return Q2.ClosedHeight; }
		}
		
		public EBValency[] DieValency {
			// ToArray returns a new array on each read, so callers can change it without affecting
			// the machine.
			get { return Q2.DieValency.Select(a => a).ToArray(); }
		}
		
		public float MinTonnageFactor {
			get { return Q2.MinTonnageFactor; }
		}
		
		public double NCXCenter {
			get { return Q2.NCXCenter; }
		}

		/// <summary>Shortest segment the controller takes (machine key MinSegLen, default 0.01).</summary>
		public double MinSegLen => Extra.SafeGet("MinSegLen", "0.01").ToDouble();

		[Rep(EGTag.OpenHeight)]
		public double OpenHeight {
			get { return Q2.OpenHeight; }
		}
		
		public EBValency[] PunchValency {
			get { return Q2.PunchValency.Select(a => a).ToArray(); }
		}

		[Rep(EGTag.TableLength)]
		public double TableLength {
			get { return Q2.TableLength; }
		}
		
		public double Tonnage {
			get { return Q2.Tonnage; }
		}
		
		public BendAidDef[] BendAids {
			get { return Q2.BendAids.Select(BendAidDef.Wrap).ToArray(); }
		}
		
		[Rep(671)]
		public int BGCount {
			get { return Q2.BGCount; }
		}
		
		public bool BGXManual {
			get { return Q2.BGXManual; }
		}
		
		public bool BGY1NearY2 {
			get { return Q2.BGY1NearY2; }
		}
		
		public bool BGYTogether {
			get { return Q2.BGYTogether; }
		}
		
		public bool BGZTogether {
			get { return Q2.BGZTogether; }
		}
		
		public bool CanBendFast {
			get { return Q2.CanBendFast; }
		}
		
		public EBendCell ECell {
			get { return (Flux.API.EBendCell)Q2.ECell; }
		}
		
		public bool HasACBClassic {
			get { return Q2.HasACBClassic; }
		}
		
		public bool HasACBLaser {
			get { return Q2.HasACBLaser; }
		}
		
		public bool HasACBWireless {
			get { return Q2.HasACBWireless; }
		}
		
		public bool HasAnyCMFuncs {
			get { return Q2.HasAnyCMFuncs; }
		}
		
		public bool HasBendAidLeft {
			get { return Q2.HasBendAidLeft; }
		}
		
		public bool HasBendAidRight {
			get { return Q2.HasBendAidRight; }
		}
		
		public bool HasBendGuard {
			get { return Q2.HasBendGuard; }
		}
		
		public bool HasHemTable {
			get { return Q2.HasHemTable; }
		}
		
		public bool HasPilzSafety {
			get { return Q2.HasPilzSafety; }
		}
		
		public bool HasSwivelHemUnit {
			get { return Q2.HasSwivelHemUnit; }
		}
		
		public bool HasSwivelToolUnit {
			get { return Q2.HasSwivelToolUnit; }
		}
		
		public bool IsValdano {
			get { return Q2.IsValdano; }
		}
		
		public SSTableConfig SSConfig {
			get { return SSTableConfig.Wrap(Q2.SSConfig); }
		}
		
		public bool UseProgramNo {
			get { return Q2.UseProgramNo; }
		}
		
		public bool CanUse(BTool tool) {
			return Q2.CanUse(tool?.Q);
		}
		
		public string GetMCDataText(string file) {
			return Q2.GetMCDataText(file);
		}
		
		public Figure GetThumbnail(int cx, int cy, bool antialias, Color32 bgrd) {
			return Figure.Wrap(Q2.GetThumbnail(cx, cy, antialias, bgrd.Q));
		}
	}
}
