/*
 * Base API wrapper for installed machines, holding the internal machine in Q. It also offers
 * static install, uninstall, reload and listing calls that pass straight through to Flux.Machine.
 * Name and the config copy methods work on files under DataDir/Machine/<Id>. SetConfig reloads the
 * machine after copying, so the internal object takes up the new files. Wrap picks the bend or cut
 * subclass from the internal type.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Immutable;
using Flux;
using Flux.API;


namespace Flux.API {
	public class Machine {
		internal readonly Flux.Machine Q;
		
		public static string Missing {
			get { return Flux.Machine.Missing; }
		}

		[Rep(667)]
		public string Name {
			get { return Q.Name; }
			set {
				// A blank name is ignored. Otherwise CR and LF become '_', so "A\nB" is stored as
				// "A_B". The cleaned name is then written to options.ini with Version 4.
				if (!value.IsBlank()) {
					Q.Name = value.Replace('\n', '_').Replace('\r', '_');
					using (var f = new IniFile(FX.DataDir+"/Machine/" + Id+"/options.ini", "")) {
						f["Data"].Set("Version", 4).Set("Name", Q.Name);
					}
				}
			}
		}

		public void GetConfig(string folder) {
			Directory.CreateDirectory(folder);
			// Copies every listed local file that exists from the machine folder into the target
			// folder, overwriting files already there and skipping missing ones.
			foreach (var file in Flux.Machine.LocalFiles) {
				var file1 = $"{FX.DataDir}/Machine/{Id}/{file}";
				var file2 = Path.Combine(folder, file);
				if (file1.IsFile()) {
					File.Copy(file1, file2, true);
				}
			}
		}
		
		public void SetConfig(string folder) {
			foreach (var file in Flux.Machine.LocalFiles) {
				var file1 = Path.Combine(folder, file);
				var file2 = $"{FX.DataDir}/Machine/{Id}/{file}";
				if (file1.IsFile()) {
					File.Copy(file1, file2, true);
				}
			}
			// Reloads only after all the copies are done, so the machine picks up the whole new
			// file set at once.
			Flux.Machine.Reload(Id);
		}
		
		protected internal Machine(Flux.Machine q) {
			Q = q;
		}

		internal static Machine Wrap(Flux.Machine q) {
			if (q == null) {
				return null;
			}
			if (q is Flux.BendMachine a) {
				return BendMachine.Wrap(a);
			}
			if (q is Flux.CutMachine b) {
				return CutMachine.Wrap(b);
			}
			// Any machine that is neither a bend machine nor a cut machine ends here, and an
			// exception is thrown that names its type.
			throw new Exception("Unmapped type "+q.GetType().FullName);
		}
		
		public override string ToString() { return Q.ToString(); }
		public override int GetHashCode() { return Q.GetHashCode(); }
		public override bool Equals(object obj) { return obj is Machine m && m.Q.Equals(Q); }
		
		[Rep(668)]
		public string Brand {
			get { return Q.Brand; }
		}
		
		public string ControlType {
			get { return Q.ControlType; }
		}
		
		public string EquipmentNumber {
			get { return Q.EquipmentNumber; }
		}
		
		[Rep(669)]
		public string Id {
			get { return Q.Id; }
		}
		
		public string NCExtension {
			get { return Q.NCExtension; }
		}
		
		public static ImmutableArray<MCIndex> Available {
			get { return Flux.Machine.Available.Select(MCIndex.Wrap).ToIArray(); }
		}
		
		public static ImmutableArray<MCIndex> Installed {
			get { return Flux.Machine.Installed.Select(MCIndex.Wrap).ToIArray(); }
		}
		
		public string InstanceSuffix {
			get { return Q.InstanceSuffix; }
		}
		
		public static bool Install(string idMC, bool setAsDefault=false) {
			return Flux.Machine.Install(idMC, setAsDefault);
		}
		
		public static void Reload(string idMC) {
			Flux.Machine.Reload(idMC);
		}
		
		public static bool Uninstall(string sidMC) {
			return Flux.Machine.Uninstall(sidMC);
		}
	}
}
