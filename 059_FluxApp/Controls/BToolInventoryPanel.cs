using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace Flux.Controls
{
	/// <summary>
	/// The stock of one tool in an inventory (tool list or catalog): lists its pieces and adds or
	/// clears them.
	/// </summary>
	public class BToolInventoryPanel : StackPanel, INotifyPropChanged
	{
		readonly Action mChanged;
		readonly ListBox mPieces = new ListBox();
		PropChangedHandler mPCHandler;
		BTool mTool;
		bool mIsToolList;

		public BToolInventoryPanel(BToolList inventory, Action changed)
		{
			Inventory = inventory;
			mChanged = changed;
			Children.Add(mPieces);
		}

		/// <summary>The inventory edited.</summary>
		public BToolList Inventory { get; set; }

		/// <summary>Show the stock of a tool (null: none).</summary>
		public void SetTool(BTool tool, bool isToolList = false)
		{
			mTool = tool;
			mIsToolList = isToolList;
			mPieces.Items.Clear();
			if (tool == null || Inventory == null)
				return;
			foreach (var grp in Inventory.GetInventory(tool).GroupBy(a => (a.Kind, a.Length)))
				mPieces.Items.Add($"{grp.Count()} x {grp.Key.Kind.XL()} {grp.Key.Length:0.#}");
		}

		/// <summary>Give the tool the stock its library holds.</summary>
		public void DoAddDefault()
		{
			if (mTool == null) return;
			Inventory.SetInventory(mTool, mTool.Owner?.Inventory[mTool] ?? Array.Empty<BTool.Piece>());
			Changed();
		}

		/// <summary>Add one catalog set of the tool's pieces.</summary>
		public void DoAddOneSet()
		{
			if (mTool?.CatalogSet == null) return;
			foreach (var cp in mTool.CatalogSet)
				Inventory.AddPiece(mTool, new BTool.Piece { Kind = cp.Kind, Length = cp.Length, WZGArt = cp.WZGArt }, Math.Max(1, cp.Qty));
			Changed();
		}

		/// <summary>Remove all stock of the tool.</summary>
		public void DoZeroInventory()
		{
			if (mTool == null) return;
			Inventory.SetInventory(mTool, Array.Empty<BTool.Piece>());
			Changed();
		}

		void Changed()
		{
			SetTool(mTool, mIsToolList);
			PFire(EProp.Item);
		}

		/// <summary>Watch changes of the stock; returns the panel.</summary>
		public BToolInventoryPanel PWatch(PropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
		{
			BA.PWatch(ref mPCHandler, handler, file, line);
			return this;
		}
		void INotifyPropChanged.PWatch(PropChangedHandler handler, string file, int line) => PWatch(handler, file, line);
		public void PUnwatch(PropChangedHandler handler) => BA.PUnwatch(ref mPCHandler, handler);
		public void PFire(EProp prop) => mPCHandler?.Invoke(this, prop);
	}
}
