/*
 * A modal picker lets the user tick machines from Machine.Available, grouped under one expander
 * per tech below an all-machines box. Pick returns the IDs of the ticked machines and the
 * retain-outputs choice, or null on cancel. Both are kept in static fields so the next Pick starts
 * from the previous choice. The check boxes bind to a tree of Node objects whose IsSelected keeps
 * parents and children consistent.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace Dradetor {
	[PStatic]
	public class MachinePickerDlg: PXWindow {
		Node Root;

		[PStatic]
		static int[] sLastSelected;
		[PStatic]
		static bool sRetainOutputs;

		MachinePickerDlg(Str title) {
			Init(XLator.XL(title),
				flags: PXWindow.EFlag.DefaultDlg | PXWindow.EFlag.ResizeWidth,
				permit: default);

			MouseDown += delegate (object s, MouseButtonEventArgs e) {
				if (e.ChangedButton == MouseButton.Left)
					DragMove();
			};
			Loaded += delegate {
				Init();
			};

			KeyDown += delegate (object s, KeyEventArgs e) {
				KeyWatch(e.Key);
			};
		}

		void Init() {
			var panel = new DockPanel().SetMargin(4, 0, 4, 4);
			Panel.Add(panel, Dock.Top);

			// An implicit style binds every CheckBox's caption to Node.Label and its tick to
			// Node.IsSelected; the retain-outputs box sets Content and IsChecked locally, which
			// win over the style.
			var style = new Style(typeof(CheckBox));
			style.Setters.Add(new Setter(ContentProperty, new Binding("Label")));
			style.Setters.Add(new Setter(ToggleButton.IsCheckedProperty, new Binding("IsSelected")));
			Resources[typeof(CheckBox)] = style;


			Dradetor.Controls.PXExpander curgroup = null;
			var root = Root = new Node(XLator.XL(EGTag.TbAll));
			Node nodegroup = null;

			var cb = new CheckBox { DataContext = root };
			var txtTag = cb.SetFont().SetWeight(FontWeights.SemiBold).SetMargin(-8, 2, 0, 2);
			panel.Add(txtTag, Dock.Top);

			var cbRetainIO = new CheckBox { Content = XLator.XL(EGTag.RetainOutputs), IsChecked = sRetainOutputs }
				.SetFont().SetMargin(-8, 2, 0, 2)
				.SetTooltip(XLator.XLTip(EGTag.RetainOutputs));
			cbRetainIO.Click += delegate {
				sRetainOutputs = cbRetainIO.IsChecked.Value;
			};
			panel.Add(cbRetainIO, Dock.Top);


			var tech = default(ETech);
			foreach (var it in EntityUtils.StdOrderBy(Machine.Available)) {
				// A new group starts whenever Tech differs from the previous machine's, so a tech
				// forms one group only if its machines come together in the ordering.
				if (it.Tech != tech) {
					nodegroup = new Node(it.TechDesc, root);
					var tb = new CheckBox { DataContext = nodegroup, Foreground = FBrush.GroupDivText };
					txtTag = tb.SetMargin(0, 2, 0, 0);
					tech = it.Tech;
					curgroup = new Dradetor.Controls.PXExpander(txtTag, "MacPickerDlg." + tech.ToString());
					panel.Add(curgroup, Dock.Top);
				}
				// On first use every machine starts ticked; after that only the IDs from the last
				// accepted pick are ticked.
				var node = new Node(it, nodegroup) { IsSelected = sLastSelected == null || sLastSelected.Contains(it.ID)};
				cb = new CheckBox { DataContext = node }
					.Set(VerticalAlignment.Center)
					.SetMargin(14, 2, 0, 2);
				curgroup.Panel.Children.Add(cb);
			}
		}

		public static int[] Pick(out bool retainoutputs) {
			retainoutputs = false;
			var win = new MachinePickerDlg(Str.SelectMachine);
			PX.RunDialog(win);
			if (win.Cancelled)
				return null;

			retainoutputs = sRetainOutputs;
			// Saves the IDs for the next dialog; a cancelled dialog leaves the previous selection
			// in place.
			return sLastSelected = win.Root.SelectedMachines.Select(x => x.ID).ToArray();
		}


		class Node: Notifiable {
			readonly Node Parent;
			readonly Machine /*owned by Available*/ Machine;
			readonly List<Node> Children = new List<Node>();

			bool? mSelected = true;

			public Node(string label, Node parent = null) {
				Label = label;
				if (parent != null) {
					Parent = parent;
					parent.Children.Add(this);
				}
			}

			public Node(Machine mac, Node parent = null): this(mac.Name, parent) {
				Machine = mac;
			}

			public bool? IsSelected {
				get => mSelected;
				set {
					if (value == mSelected)
						return;
					mSelected = value;
					Changed("IsSelected");
					// The equality check above ends the recursion. A definite state spreads to all
					// children, while null, shown as a partial tick, leaves them unchanged.
					if (value == true) {
						Children.ForEach(x => x.IsSelected = true);
					} else if (value == false) {
						Children.ForEach(x => x.IsSelected = false);
					}
					// Each change recomputes the parent. For example, unticking one of two ticked
					// machines sets their group to null, and the root follows by the same rule.
					if (Parent != null) {
						if (Parent.Children.All(x => x.IsSelected == true))
							Parent.IsSelected = true;
						else if (Parent.Children.All(x => x.IsSelected == false))
							Parent.IsSelected = false;
						else
							Parent.IsSelected = null;
					}
				}
			}

			public string Label { get; private set; }

			public IEnumerable<Machine> SelectedMachines {
				get {
					// Only machine nodes yield themselves; group and root nodes always recurse, so
					// ticked machines come back in tree order.
					if (Machine != null && mSelected == true) {
						yield return Machine;
					} else {
						foreach (var it in Children) {
							foreach (var it2 in it.SelectedMachines) {
								yield return it2;
							}
						}
					}
				}
			}
		}
	}
}
