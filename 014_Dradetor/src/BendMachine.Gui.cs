/*
 * Builds the settings panel and tooltip entries for a bend machine: a table length box, a text box
 * for the NC code ID range, and buttons that open machine configuration and defaults. NCCodeID
 * reads the range from the machine's bend settings as text and parses edits back through the base
 * class's ParseRange, which logs and throws on invalid text.
 */
using System.Collections.Generic;

namespace Dradetor {
	internal class BendMachineGlob : NCMachineGlob {
		BendMachine mMac;
		public BendMachineGlob(BendMachine obj) : base(obj) {
			mMac = obj;
		}
		public override void GetUI(List<GElement> set) {
			var obj = Obj as BendMachine; if (obj==null) return;
			using (set.Expander(EGTag.AutoToolSettings, 0)) {
				set.AddTextBox(EGTag.MaxBendLength, Obj, nameof(BendMachine.TableLength), 25.4, 50000, 1);
				set.AddTextBox(EGTag.NCCodeID, this, nameof(NCCodeID), null);
				// The configure button is offered only when the machine's Tech is Abw.
				if (obj.Tech==ETech.Abw) set.AddButton(EGTag.ConfigureMachine, EditConfiguration);
				set.AddButton(EGTag.MachineDefaults, EditMachineDefaults);
			}
		}
		public override void GetTips(List<GElement> set) {
			var obj = Obj as BendMachine; if (obj==null) return;
			set.AddInfo(EGTag.MaxBendLength, obj.TableLength.ToSWithUnit());
			set.AddInfo(EGTag.MachineID, obj.ID);
		}
		public string NCCodeID {
			get => mMac.Settings.Bend.NCCodeIDRange.ToString();
			set {
				// Unchanged text is ignored, so re-entering the same value skips parsing and
				// reassignment.
				if (NCCodeID==value) return;
				mMac.Settings.Bend.NCCodeIDRange = ParseRange(value);
			}
		}
	}
}
