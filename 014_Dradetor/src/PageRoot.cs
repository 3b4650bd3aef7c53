/*
 * Builds the root of the page tree with one machine node per MCAM laser cut machine, putting the
 * given machines first. Each Do method works in two ways: with exec false it reports whether the
 * command applies to the selected node, and with exec true it runs PageEditDlg on that node.
 */
using static Dradetor.Controls.PXTree;
using PanelXpress.Laser;
using System.Collections.Generic;  
using System.Windows;
using System.Windows.Controls;

namespace Dradetor;

class PageRoot : Node
{
	public LaserBook LaserDB;
	public Machine[] Machines;


	public PageRoot(Machine[] macs) : base(null, "All", false)
	{
		var db = LaserDB = MCAM.GetLaserDB();
		var mac = Machine.Available.Where(x => x.IsMCAMLaser()).ToList();
		Machines = macs;
		if(macs != null)
		{
			mac.RemoveRange(macs);
			mac.InsertRange(0, macs);
		}
		// AllNodes is cleared before the machine nodes load, so search covers only this tree.
		PageNode.AllNodes.Clear();
		mac.OfType<CutMachine>().ForEach(x => new PageNode(x, this, db));
	}

	public PageNode SelectedItem { get; set; }

	public PageNode Find(Machine mc)
	{
		return Children.OfType<PageNode>().FirstOrDefault(x => x.Machine == mc);
	}

	public bool DoEdit(bool exec)
	{
		if (SelectedItem == null || !((Machine)SelectedItem.Machine).IsMCAM)
			return false;
		if (exec)
			return DoOp(0);
		return SelectedItem.Kind != PageNode.EKind.Machine;
	}

	public bool DoCopy(bool exec)
	{
		if (SelectedItem == null || !((Machine)SelectedItem.Machine).IsMCAM)
			return false;
		if (exec)
			return DoOp(1);
		return SelectedItem.Kind != PageNode.EKind.Machine;
	}

	public bool DoRemove(bool exec)
	{
		if (SelectedItem == null || !((Machine)SelectedItem.Machine).IsMCAM)
			return false;
		if (!exec)
			return SelectedItem.Kind != PageNode.EKind.Machine;
		return DoOp(2);	 
	}

	/// <summary>
	/// op values 0, 1 and 2 select consecutive EGTag values starting at 182.
	/// </summary>
	private bool DoOp(int op) => PageEditDlg.Run(SelectedItem, (EGTag)(182 + op));
}
