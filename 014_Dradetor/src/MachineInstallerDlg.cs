/*
 * Shows a dialog with a searchable tree of cutting and bending machines, grouped by family path,
 * where the user ticks machines to install. Creating the root MacNode builds the whole tree, and
 * every machine node shares one dictionary keyed by machine ID. The search box is bound to the
 * root's SearchText, and each change re-filters the tree by toggling IsVisible, which removes
 * nodes from their parent or puts them back. When the dialog is confirmed, Run turns the ticked
 * nodes into NCMachine objects with status bits and passes them to Fennoza.SetMachines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using static System.Linq.Enumerable;

namespace Dradetor {
	public class MachineInstallerDlg : PXWindow {
		private Controls.PXSearchBox mSearch;
		private MacNode mRoot;

		public MachineInstallerDlg() {
			Init(((Str)67).XL(), (PXWindow.EFlag)44167, Vault.GetPermissions((EFactoryData)2L));
			Style style = new() { TargetType = typeof(TextBlock) };
			style.Setters.Add(new Setter(FrameworkElement.MarginProperty, Geo.Thk(2d)));
			base.Resources[typeof(TextBlock)] = style;
			Loaded += OnLoaded;
			MaxHeight = 600d;
		}

		/// <summary>
		/// The tree is built only once the window has loaded, so mRoot stays null until then; Run
		/// therefore reads it with null-conditional access.
		/// </summary>
		private void OnLoaded(object sender, RoutedEventArgs e) => FillMachines();

		private void FillMachines() {
			var tree = new Controls.PXTree();
			mSearch = new Controls.PXSearchBox { Background = FBrush.CtrlBgrd }.SetMargin(2d).Set(VerticalAlignment.Center);
			mSearch.TextBox.Prompt = (Str)192;
			Panel.Add(mSearch, Dock.Top);
			Panel.Add(tree, Dock.Top);
			// Creating the root node builds the whole tree, so the binding below targets a fully
			// populated node.
			tree.DataContext = mRoot = new();
			mSearch.TextBox.DataBind(System.Windows.Controls.TextBox.TextProperty, nameof(mRoot.SearchText), mRoot, null, UpdateSourceTrigger.PropertyChanged);

			var btn = PXWindow.MakeButton(((Str)68).XL()).SetMargin(6, 0, 0, 0).SetMinWidth(80);
			OKCancelPanel.Add(btn, Dock.Right);
			btn.Click += (a, b) => {
				if (!MsgBox.Ask(((Str)325).XL(), ((Str)326).XL()))
					return;
				// After confirmation, each node is ticked only if its ID is in Machine.DemoIDs,
				// which unticks all others, and ticked nodes are expanded.
				mRoot.All.Values.ForEach(x => {
					x.IsPicked = Machine.DemoIDs.Contains(x.ID);
					if (x.IsPicked)
						x.IsExpanded = true;
				});
				MCAM.RestoreConfig();
			};
		}

		public static bool Run(List<Dradetor.Machine> added) {
			var dlg = new MachineInstallerDlg();
			PX.RunDialog(dlg);
			if (dlg.Cancelled)
				return false;
			var picked = dlg.mRoot?.All?.Values?.Where(x => x.IsPicked).ToList();
			var used = Machine.All.OfType<NCMachine>();
			// DefaultIfEmpty makes this 0 when no NC machine exists, so the first new machine gets
			// bit 1.
			byte highest = used.Select(x => x.StatusBit).DefaultIfEmpty().Max();
			var list = new List<NCMachine>();
			foreach (var node in picked) {
				var mac = used.FirstOrDefault(x => x.MachineID == node.ID);
				// A machine that already exists keeps its status bit. A new one takes the next bit
				// above the highest in use until that reaches 31, and from then on
				// Fennoza.NextStatusBit chooses from the list built so far. For example, if the
				// highest bit is 5, two new machines get 6 and 7.
				byte newBit = mac?.StatusBit ?? ((highest >= 31) ? Fennoza.NextStatusBit(list) : ++highest);
				list.Add(MakeMachine(node, newBit));
			}
			// A true result means only that the dialog was not cancelled; the created machines are
			// appended to the caller's list.
			added.AddRange(Fennoza.SetMachines(list));
			return true;
		}

		private static NCMachine MakeMachine(MacNode item, byte statusbit)
			=> Fennoza.MakeMachine(item.Tech, item.ID, item.Name, item.Brand, statusbit, item.TableLength, item.MCFlags);

		/// <summary>
		/// Ctrl+F moves keyboard focus into the search box and marks the key as handled; every
		/// other key goes to the base handler.
		/// </summary>
		protected override bool KeyWatch(Key key) {
			switch (key) {
				case Key.F: {
					if (UI.CtrlPressed) {
						mSearch.TextBox.Focus();
						System.Windows.Input.Keyboard.Focus(mSearch.TextBox);
						return true;
					}
					break;
				}
			}
			return base.KeyWatch(key);
		}

		private class MacNode : Controls.PXTree.Node {
			public int ID;
			public string Name, Brand;
			public string FullName;
			public string TableLength;
			public ETech Tech;
			public Dictionary<int, MacNode> All;
			public int MCFlags;
			public bool IsMetaCAM;
			private string mSearchText = "";
			private bool mVisible = true;
			private int mCount;
			/// <summary>
			/// mSortId records creation order so a node can be put back in place; 0 means the node
			/// is never hidden or shown.
			/// </summary>
			private int mSortId;
			/// <summary>
			/// mSearchTag is the text the search term is matched against.
			/// </summary>
			private string mSearchTag;

			public MacNode() : base(null, "", false) { LoadChildren(); IsExpanded = true; }

			private MacNode(string label, MacNode parent) : base(parent, label, false) { Name = label; }

			/// <summary>
			/// Group nodes show their visible machine count in backticks, so a family with three
			/// visible machines is labelled "name  `3`".
			/// </summary>
			public override string Label => ID <= 0 && MacCount > 0 ? mLabel + $"  `{MacCount}`" : mLabel;

			public string SearchText {
				get => mSearchText;
				set {
					if (value == mSearchText)
						return;
					mSearchText = value;
					Refresh();
					Changed(nameof(MacNode.SearchText));
				}
			}

			/// <summary>
			/// Showing a node inserts it before the first sibling with a larger mSortId. For
			/// example, with sibling ids 3 and 7, a node with id 5 goes to index 1. Showing also
			/// makes the parent visible, and removing the last child hides the parent.
			/// </summary>
			public bool IsVisible {
				get => mVisible;
				set {
					if (mSortId == 0 || value == mVisible)
						return;
					mVisible = value;
					var parent = (MacNode)Parent;
					if (value) {
						int n = parent.Children.Count;
						for (int i = 0; i < n; i++) {
							var item = (MacNode)parent.Children[i];
							if (mSortId < item.mSortId) {
								n = i;
								break;
							}
						}
						parent.Children.Insert(n, this);
						parent.IsVisible = true;
					} else {
						Parent.Children.Remove(this);
						if (Parent.Children.Count == 0)
							parent.IsVisible = false;
					}
				}
			}

			/// <summary>
			/// Reading the count has a side effect: when a group's total changes, it raises a Label
			/// change, so the count in the label updates.
			/// </summary>
			private int MacCount {
				get {
					if (!IsVisible)
						return 0;
					if (ID > 0)
						return 1;
					var cnt = Children.OfType<MacNode>().Sum(x => x.MacCount);
					if (cnt != mCount) {
						mCount = cnt;
						Changed("Label");
					}
					return mCount;
				}
			}

			protected override void LoadChildren() {
				// Machine nodes and placed groups have a sort id and never load children; the root
				// has none, so it builds the tree.
				if (mSortId > 0)
					return;
				var parents = new Dictionary<string, MacNode>();
				var all = All = new Dictionary<int, MacNode>();
				int srtId = 0;
				var machs = FX.GetMachines();

				bool isDev = Lic.Developer || Lic.Demo;
				if (Lic.Cutting) {
					var root = new MacNode(EProcess.Cutting.XL(), this);
					// Cutting machines are mapped to the same tuple shape as MCAM.GetMachines. n
					// records how many came from FX, so the entries appended after them are
					// flagged as MetaCAM through i++ >= n.
					var macs = machs.Where(x => x.proc == EProcess.Cutting).Select(x => (x.id, x.name, x.nickname, ETech.SST.XL() + "/" + x.family, x.len.ToString(), ETech.SST, 0)).ToList();
					int n = macs.Count, i = 0;
					macs.AddRange(MCAM.GetMachines().Where(x => Lic.IsAllowed(x.Item1)));
					// IDs of installed cutting machines, used to tick matching nodes at the start.
					var mc = Machine.All.Where(x => Lic.IsAllowed(x)).OfType<CutMachine>().Select(x => x.ID).ToList();
					foreach (var m in macs) {
						int id = m.Item1;
						var fam = m.Item4;
						string name = m.Item3;
						string strokeSize = m.Item5;
						var tech = m.Item6;
						bool isMetaCAM = i++ >= n;
						if (fam.ContainsIC("/Testing") && !isDev)
							continue;
						// Cutting families take their brand from the second path level and bending
						// families from the first.
						MacNode prn = GetParent(fam, parents, root, 1);
						// The first machine placed under a group gives that group the shared
						// dictionary and a sort id, which makes the group hideable and orders it.
						if (prn.All == null) {
							prn.All = all;
							prn.mSortId = ++srtId;
						}
						if (name.IsBlank())
							name = NickName(m.Item2, prn.Brand);
						var path = (isMetaCAM ? "MetaCAM/" : "Flux/") + fam;
						MacNode mac = new($"{id} {'•'} {name}", prn) {
							ID = id,
							CanPick = true,
							All = all,
							Brand = prn.Brand,
							FullName = m.Item2,
							Tech = tech,
							Name = name,
							TableLength = strokeSize,
							mSearchTag = $"{id}:{path}/{m.Item2},{name}",
							mSortId = ++srtId,
							Tip = m.Item2,
							MCFlags = m.Item7,
							IsMetaCAM = isMetaCAM,
						};
						var size = TableSize(mac.TableLength);
						mac.mSearchTag += $",{size},{ mac.Tech}";
						all[mac.ID] = mac;
						// This is an assignment, not a comparison: it sets IsPicked and then tests
						// it.
						if (mac.IsPicked = mc.Contains(mac.ID))
							mac.IsExpanded = true;
					}
				}

				if (Lic.Bending) {
					var root = new MacNode(EProcess.Bending.XL(), this);
					var macs = machs.Where(x => x.proc == EProcess.Bending).ToList();
					// Installed bending machine IDs are converted with FX.GetMacID so they can be
					// compared with catalogue IDs.
					var mcs = Machine.All.Where(x => Lic.IsAllowed(x)).OfType<BendMachine>().Select(x => FX.GetMacID(x.ID, true)).ToList();
					foreach (var m in macs) {
						int id = m.id;
						var fam = m.family;
						string name = m.nickname;
						var strokeSize = m.len;
						var tech = m.tech;
						if (fam.ContainsIC("/Testing") && !isDev)
							continue;
						MacNode prn = GetParent(fam, parents, root, 0);
						if (prn.All == null) {
							prn.All = all;
							prn.mSortId = ++srtId;
						}
						var dis = name;
						if (name.IsBlank())
							dis = NickName(m.name, prn.Brand);
						var path = $"Flux/{fam}";
						MacNode mac = new($"{id} {'•'} {dis}", prn) {
							ID = id,
							CanPick = true,
							All = all,
							Brand = prn.Brand,
							FullName = m.name,
							Tech = tech,
							Name = dis,
							TableLength = strokeSize.ToString(),
							mSearchTag = $"{id}:{path}/{m.name},{dis}",
							mSortId = ++srtId,
							Tip = m.name,
						};
						var size = TableSize(strokeSize);
						mac.mSearchTag += $",{size},{ mac.Tech}";
						all[mac.ID] = mac;
						if (mac.IsPicked = mcs.Contains(mac.ID))
							mac.IsExpanded = true;
					}
				}
			}

			public override string ToString() => Name;

			/// <summary>
			/// Walks each prefix of the family path, for example "A", "A/B", "A/B/C". A missing
			/// node is created under the previous level (the first under root) and cached by
			/// prefix. The tip for "A/B/C" becomes "A • B • C".
			/// </summary>
			private static MacNode GetParent(string family, Dictionary<string, MacNode> parents, MacNode root, int idxBrand = 0) {
				if (!parents.TryGetValue(family, out var parent)) {
					var levels = family.Split('/');
					string p = "";
					for (int i = 0; i < levels.Length;  i++) {
						if (i > 0)
							p += "/";
						p += levels[i];
						if (!parents.TryGetValue(p, out var exists)) {
							if (parent == null)
								parent = root;
							parents[p] = exists = new MacNode(levels[i], parent) { Brand = levels[idxBrand] };
						}
						parent = exists;
						parent.Tip = p.Replace("/", " / ").Replace('/', '•');
					}
				}
				return parent;
			}

			/// <summary>
			/// With a blank term, everything is shown. With two or more words that are all numbers,
			/// a machine is shown if its ID contains any of them, so "12 40" matches 120 and 340;
			/// otherwise the whole term is matched case-insensitively against the search tag.
			/// </summary>
			private void Refresh() {
				var term = SearchText.Trim();
				if (term.IsBlank())
					All.Values.ForEach(x => x.IsVisible = true);
				else {
					var args = term.Split(' ').Where(x => !x.IsBlank()).ToArray();
					if (args.Length > 1 && args.All(x => int.TryParse(x, out _)))
						All.Values.ForEach(x => x.IsVisible = args.Any(id => x.ID.ToString().Contains(id)));
					else
						All.Values.ForEach(x => x.IsVisible = x.mSearchTag.ContainsIC(term));
				}
				Children.ForEach(x => ((MacNode)x).Changed("Label"));
			}

			/// <summary>
			/// Shortens a model name. With brand "Foo", "Foo Bar (6-axes)" becomes "Bar 6A": the
			/// brand is removed, the parentheses are dropped, and "-axes" becomes "A".
			/// </summary>
			private static string NickName(string name, string brand) {
				var b = brand.Replace(" ", "") + " ";
				return name.Replace(brand, "").Replace("TruBend ", "").Replace(b, " ").Replace("TruBendCenter ", "TBC-")
					.Replace("TrumaBend", "").Replace("(", "").Replace("-axes", "A").Replace("-Achs", "A").Replace(")", "").Replace(" X", "X").Replace(", ", " ").Trim();
			}

			/// <summary>
			/// Expects two space-separated numbers, converted with ToUnit and divided by 1000 for
			/// metres or 12 for feet, then rounded to give "W x H" text. Fewer than two values give
			/// an empty string.
			/// </summary>
			private static string TableSize(string strokeSize) {
				if (strokeSize.IsBlank())
					return strokeSize;
				var metric = PX.Unit == EUnit.MM;
				var div = metric ? 1000d : 12d;
				var sz = strokeSize.Split(' ').Select(x => float.Parse(x.Trim()).ToUnit() / div).ToArray();
				return sz.Length < 2 ? "" : StringExtensions.Fmt("{0}{2} x {1}{2}", Math.Round(sz[0]), Math.Round(sz[1]), metric ? "m" : "ft");
			}

			private static string TableSize(float tableLength) {
				// Bending lengths have 50 subtracted before conversion and rounding.
				var len = (tableLength - 50).ToUnit();
				var metric = PX.Unit == EUnit.MM;
				var div = metric ? 1000d : 12d;
				return Math.Round(len / div) + (metric ? "m" : "ft");
			}
		}
	}
}
