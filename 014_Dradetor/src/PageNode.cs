/*
 * Builds and maintains a three-level tree of machine, material and page nodes over the laser
 * book's pages, and filters that tree by search text. A machine node loads its pages in
 * LoadChildren, groups them under material nodes sorted by material, thickness and description,
 * and numbers them with mSortID. Refresh hides and re-shows nodes through the static AllNodes
 * list. IsVisible uses mSortID to put a node that is shown again back in its original place.
 * AddPages and Update bring the tree in line after the dialog changes the book.
 */
using System.Windows;
using System.Windows.Controls;
using static Dradetor.Controls.PXTree;
using PanelXpress.Laser;
using static Dradetor.Geo;

namespace Dradetor;

class PageNode : Node
{
	/// <summary>
	/// Only LoadChildren fills this list, so machine nodes and nodes added by AddPages are never in
	/// it.
	/// </summary>
	internal static List<PageNode> AllNodes = new List<PageNode>();

	int mSortID;
    public LaserBook DB;
	public EKind Kind;
    public CutMachine Machine;
	public PageRef PageRef;
	string mSearchText = "";
	bool mDeleted;
	bool mVisible = true;

	public enum EKind { Machine, Material, RawMaterial }
    public PageNode(CutMachine mac, ITreeNode parent, LaserBook db) : base(parent, mac.Name, false)
    {
        Machine = mac;
		Kind = EKind.Machine; 
		DB = db;
		LoadChildren();
        IsExpanded = true;
    }

	public string SearchText
	{
		get => mSearchText;
		set
		{
			if (value == mSearchText)
				return;
			mSearchText = value;
			// The refresh is deferred through Act.Delay instead of running inside the setter.
			Act.Delay(Refresh, 500, int.MaxValue);
			Changed(nameof(SearchText));
		}
	}


	void Refresh()
	{
		var t = SearchText.Trim();
		if (t.IsBlank())
			AllNodes.ForEach(x => x.IsVisible = true);
		else
		{
			// Everything is hidden first, so showing a match re-inserts its material parent as
			// well.
			AllNodes.ForEach(x => x.IsVisible = false);
			// Only page nodes are matched against the text; a material node becomes visible
			// through IsVisible when one of its pages is shown.
			AllNodes.Where(x => x.Kind == EKind.RawMaterial).ForEach(x => x.IsVisible = x.Label.ContainsIC(t));
		}
		Children.ForEach(x => ((PageNode)x).Changed(nameof(Label)));
		if(Children.Any(x => ((PageNode)x).IsVisible))
		{
			var n = Children.Where(x => ((PageNode)x).IsVisible).FirstOrDefault();
			if(n != null)
				n.IsExpanded = n.IsSelected = true;
		}
	}

	public bool IsVisible
	{
		get => mVisible;
		set
		{
			// Nodes with mSortID 0, which are machine nodes and nodes from AddPages, ignore
			// visibility changes.
			if (mSortID == 0 || value == mVisible)
				return;
			mVisible = value;

			var p = (PageNode)Parent;
			if(value)
			{
				// The node goes in before the first sibling with a larger mSortID, which keeps the
				// LoadChildren order. For example, siblings 3 and 5 with this node at 4 give index
				// 1.
				int index = p.Children.Count;
				for(int i = 0; i < index; i++)
				{
					var other = (PageNode)p.Children[i];
					if(mSortID < other.mSortID)
					{
						index = i;
						break;
					}
				}
				p.Children.Insert(index, this);
				p.IsVisible = true;
			}
			else
			{
				Parent.Children.Remove(this);
				// Hiding the last page of a material node hides the material node too.
				if (Parent.Children.Count == 0)
					p.IsVisible = false;
			}
		}
	}
    private PageNode(string label, PageNode parent) : base(parent, label, false)
    {
        Machine = parent.Machine;
    }

	public string Material
	{
		get
		{
			// Material IDs are one-based into Material.MCAM: ID 1 is MCAM[0], and ID 0 gives an
			// empty name.
			return PageRef.Material == 0 ? "" : Dradetor.Material.MCAM[PageRef.Material - 1];
		}
	}

	public int MaterialID
	{
		get
		{
			return PageRef.Material;
		}
	}


	public float Thickness
	{
		get
		{
			return PageRef.Thickness;
		}
	}

	public string Desc
	{
		get => PageRef.Desc;
	}

	public bool Deleted
	{
		get => mDeleted;
		set
		{
			mDeleted = value;
			Changed(nameof(Deleted));
		}
	}

	public bool UsePageDesc { get; set; }


	protected override void LoadChildren()
	{
		var m = this.Machine.ID;
		var pages = PageRef.GetPages(m, false);
		var sortID = 0;
		var mcam = Dradetor.Material.MCAM.ToList();
		// The empty entry at index 0 lets the list be indexed directly by material ID.
		mcam.Insert(0, "");
		var ordered = pages.OrderBy(x => mcam[x.Material]).ThenBy(x => x.Thickness).ThenBy(x => x.Desc).ToList(); 
		var result = new List<PageNode>();

		var g = ordered.GroupBy(x => x.Material);
		foreach(var grp in g)
		{
			var mn = new PageNode(mcam[grp.Key], this);
			// The material node takes its group's first page, so MaterialID and Thickness can
			// answer for it.
			mn.PageRef = grp.First();
			mn.Kind = EKind.Material;
			mn.DB = DB;
			// sortID runs across material and page nodes together, for example material 1, its
			// pages 2 and 3, then the next material at 4.
			mn.mSortID = ++sortID;
			result.Add(mn);

			PageNode prev = null;   
			foreach(var rm in grp)
			{
				var tn = new PageNode(PageLabel(rm), mn);
				tn.PageRef = rm;
				tn.Kind = EKind.RawMaterial;
				tn.DB = DB;
				// Neighbouring pages with equal thickness are both flagged, and the sort places
				// equal thicknesses next to each other.
				if (prev != null && prev != tn && prev.Thickness == tn.Thickness)
					prev.UsePageDesc = tn.UsePageDesc = true;
				tn.mSortID = ++sortID;
				result.Add(tn);
				prev = tn;
			}
		}
		AllNodes.AddRange(result);
	}

	public void AddPages(List<PageRef> pages)
	{
		var mcam = Dradetor.Material.MCAM.ToList();
		mcam.Insert(0, "");

		var grps = pages.GroupBy(x => x.Material);
		foreach(var grp in grps)
		{
			var mn = this;
			if(Kind == EKind.Machine)
			{
				mn = Children.OfType<PageNode>().FirstOrDefault(x => x.MaterialID == grp.Key);
				if (mn == null)
				{
					mn = new PageNode(mcam[grp.Key], this);
					mn.PageRef = grp.First();
					mn.Kind = EKind.Material;
					mn.DB = DB;
				}
			}

			// Nodes added here get no mSortID and are not put in AllNodes.
			foreach(var rm in grp)
			{
				var tn = new PageNode(PageLabel(rm), mn);
				tn.PageRef = rm;
				tn.Kind = EKind.RawMaterial;
				tn.DB = DB;
			}
			mn.SortChildren(mcam);			
			mn.IsExpanded = true;
		}
		SortChildren(mcam);
	}

	void SortChildren(List<string> mtls)
	{
		if(Children.Count > 0)
		{
			// This uses the same ordering as LoadChildren. On a machine node, the material nodes
			// sort by the thickness and description of the page they hold.
			var lst = Children.OfType<PageNode>().OrderBy(x => mtls[x.MaterialID])
				.ThenBy(x => x.Thickness).ThenBy(x => x.Desc).ToList();
			Children.Clear();
			Children.AddRange(lst);
		}
	}

	string PageLabel(PageRef page)
	{
		var lbl = page.Thickness.ToSThk() ?? "";
		if (!page.Desc.IsBlank())
			lbl +=  "  `" + page.Desc + "`";
		return lbl;
	}

	public PageNode Find(string mtl)
	{
		var lst = Children.Cast<PageNode>();
		var n = lst.FirstOrDefault(x => x.Material.EqualsIC(mtl));
		if (n != null)
			return n;
		// Only non-MCAM machines fall back to the material's BendMaterial name.
		if (((Machine)Machine).IsMCAM)
			return null;
		var m = Dradetor.Material.Find(mtl);
		if (m == null)
			return null;
		n = lst.FirstOrDefault(x => x.Material.EqualsIC(m.BendMaterial));
		return n;
	}

	public PageNode Find(int mtl)
	{
		var lst = Children.Cast<PageNode>();
		return lst.FirstOrDefault(x => x.MaterialID == mtl);
	}

	public PageNode Find(float thk, string? pagedesc = null, bool iFudgeMatch = false)
	{
		var lst = Children.Cast<PageNode>().ToArray();
		var s = lst.Where(x => x.Thickness.EqThk(thk));
		if (iFudgeMatch)
			s = Children.Cast<PageNode>().Where(x => FloatExtensions.EQ(x.Thickness, thk, thk * 0.0255)); //allow thickness to differ by 2.55%
		var n = pagedesc.IsBlank() ? s.FirstOrDefault() : s.FirstOrDefault(x => x.Desc == pagedesc);

		// For non-MCAM machines, a description can also match a page's DefaultRM. The search tries
		// the thickness matches first, then any page with positive thickness.
		if (n == null && !((Machine)Machine).IsMCAM && !pagedesc.IsBlank())
		{
			n = s.FirstOrDefault(x => x.PageRef.DefaultRM == pagedesc);
			if (n == null)
				n = lst.FirstOrDefault(x => x.Thickness > 0 && x.PageRef.DefaultRM == pagedesc);
		}
		return n;
	}

	internal PageNode Find(PageRef page)
	{
		if (MaterialID > 0)
		{
			// On a material node, a page of another material is looked up through the parent
			// machine node.
			if (MaterialID != page.Material)
				return ((PageNode)Parent).Find(page.Material)?.Find(page.Thickness, page.Desc);
			return Find(page.Thickness, page.Desc);
		}
		else
		{
			return Find(page.Material)?.Find(page.Thickness, page.Desc);
		}
	}

	internal void Update(PageRef page)
	{
		mLabel = PageLabel(page);
		PageRef = page;
		Changed(nameof(Label));
	}
}
