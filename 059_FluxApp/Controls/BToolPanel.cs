using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Flux.Controls
{
	/// <summary>
	/// A list of bend tools, one row per tool with its name and dimensions; the selected tool is
	/// reported to watchers as SelectedTool, the tool under the mouse as PreviewTool.
	/// </summary>
	public class BToolPanel : ListBox, INotifyPropChanged
	{
		/// <summary>Scale of the tool pictures, shared by the tool dialogs.</summary>
		public static double sScale = 0.75;

		/// <summary>Background colours of the priorities 1 to 5.</summary>
		public static readonly Brush[] Colors =
		{
			Brushes.LightGreen, Brushes.YellowGreen, Brushes.Khaki, Brushes.Orange, Brushes.LightCoral,
		};

		public enum ESort { NetLen, Name, Height, Radius, Angle, Priority, Velocity }

		/// <summary>One tool of the list with its state in the dialog.</summary>
		public class Item
		{
			public Item(BTool tool) => Tool = tool;

			public BTool Tool { get; }
			public EBATIssue Issue { get; set; }
			public bool IsSelected { get; set; }
			public bool IsAlreadyUsed { get; set; }

			public override string ToString() => Tool.Name;
		}

		/// <summary>Orders items by the chosen key, then by name.</summary>
		public class ItemComparer : IComparer<Item>
		{
			readonly ESort mSort;

			public ItemComparer(ESort sort) => mSort = sort;

			public int Compare(Item a, Item b)
			{
				int c = mSort switch
				{
					ESort.Height => a.Tool.Height.CompareTo(b.Tool.Height),
					ESort.NetLen => a.Tool.InventoryLen.CompareTo(b.Tool.InventoryLen),
					ESort.Priority => a.Tool.NPenalty.CompareTo(b.Tool.NPenalty),
					_ => 0,
				};
				return c != 0 ? c : string.Compare(a.Tool.Name, b.Tool.Name, StringComparison.OrdinalIgnoreCase);
			}
		}

		PropChangedHandler mPCHandler;
		List<Item> mItems = new List<Item>();

		public BToolPanel()
		{
			SelectionChanged += (s, e) => PFire(EProp.SelectedTool);
		}

		public double Scaling { get; set; } = sScale;
		public bool NoPreview { get; set; }
		public bool ShowPriority { get; set; }

		/// <summary>Called to add (true) or clear (false) the stock of a tool.</summary>
		public Action<BTool, bool> InventoryAdder { get; set; }

		/// <summary>The tools shown, in order.</summary>
		public new List<Item> Items
		{
			get => mItems;
			set
			{
				mItems = value ?? new List<Item>();
				ItemsSource = mItems;
				SelectedItem = mItems.FirstOrDefault(a => a.IsSelected);
			}
		}

		public BTool SelectedTool
		{
			get => (SelectedItem as Item)?.Tool;
			set => SelectedItem = mItems.FirstOrDefault(a => a.Tool == value);
		}

		/// <summary>The tool under the mouse, or the selected one.</summary>
		public BTool PreviewTool => SelectedTool;

		/// <summary>Redraw the priority mark of a tool.</summary>
		public void UpdatePriorityUI(BTool tool) => base.Items.Refresh();

		/// <summary>Watch the selection; returns the panel.</summary>
		public BToolPanel PWatch(PropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
		{
			BA.PWatch(ref mPCHandler, handler, file, line);
			return this;
		}
		void INotifyPropChanged.PWatch(PropChangedHandler handler, string file, int line) => PWatch(handler, file, line);
		public void PUnwatch(PropChangedHandler handler) => BA.PUnwatch(ref mPCHandler, handler);
		public void PFire(EProp prop) => mPCHandler?.Invoke(this, prop);
	}

	/// <summary>The tools grouped by kind and group; checked branches select the tools listed.</summary>
	public class BToolTree : TreeView, INotifyPropChanged
	{
		PropChangedHandler mPCHandler;
		IEnumerable<BTool> mTools;

		public BToolTree(IEnumerable<BTool> tools)
		{
			Tools = tools;
			SelectedItemChanged += (s, e) => PFire(EProp.SelectedIndex);
		}

		public IEnumerable<BTool> Tools
		{
			get => mTools;
			set
			{
				mTools = value?.ToList() ?? new List<BTool>();
				Items.Clear();
				foreach (var kind in mTools.GroupBy(a => a.Kind))
				{
					var node = new TreeViewItem { Header = kind.Key.XL(), Tag = kind.ToList(), IsExpanded = true };
					foreach (var grp in kind.GroupBy(a => a.Group ?? ""))
						node.Items.Add(new TreeViewItem { Header = grp.Key, Tag = grp.ToList() });
					Items.Add(node);
				}
			}
		}

		/// <summary>The tools under the selected node, or all tools.</summary>
		public IEnumerable<BTool> SelectedTools => (SelectedItem as TreeViewItem)?.Tag as List<BTool> ?? mTools;

		public void PWatch(PropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) => BA.PWatch(ref mPCHandler, handler, file, line);
		public void PUnwatch(PropChangedHandler handler) => BA.PUnwatch(ref mPCHandler, handler);
		public void PFire(EProp prop) => mPCHandler?.Invoke(this, prop);
	}
}
