/*
 * Lets the user choose how a part's bend setups and tooling are recomputed, and runs the recompute
 * when OK is pressed. The constructor fills the bound lists and restores choices kept in static
 * fields from the last opening. SetupChoice and ToolChoice switch the setup and tool modes and
 * show the matching panels. DoClose turns the choices into EDoFlags, a penalty order, optional
 * setups and a tool inventory, then hands them to BendTooler.Process. GetTools resolves the
 * current tool mode to concrete tools, both for the count shown in the dialog and for the Specific
 * mode inventory.
 */
namespace Flux.App;

using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static Flux.Sheaf;

public partial class BRecomputeDlg:Window
{
/// <summary>
/// Row of the penalty list: Key is the penalty, and IsChecked decides whether it is passed to
/// BendTooler.Process. The same instances sit in both sPenalty and Penalty.
/// </summary>
public class	PenaltyItem
	{
	public PenaltyItem(Sheaf.EBATPenalty key,bool ischecked)
		{
		Key				= key;
		IsChecked		= ischecked;
		}

	public Sheaf.EBATPenalty	Key			{get;}
	public string				Name		=> Key.XL();
	public bool					IsChecked	{get; set;}
	}

	/// <summary>
	/// Each value equals the index of its radio button in the array the constructor checks, and
	/// SetupChoice parses the button's Tag text as a value name, so names and order must stay in
	/// step with both.
	/// </summary>
	enum ESetup
	{
	New		= 0,
	Keep	= 1,
	File	= 2,
	Part	= 3
	}

	/// <summary>
	/// As with ESetup, the order matches the tool radio button array and the names match the
	/// buttons' Tag text parsed in ToolChoice.
	/// </summary>
	enum ETools
	{
	All			= 0,
	Inventory	= 1,
	Named		= 2,
	File		= 3,
	Specific	= 4
	}

	/// <summary>
	/// Kept across openings; -1 leaves the combo unselected until a file is picked.
	/// </summary>
	static int								mSetupIndex		= -1;
	static int								mToolListIndex	= -1;
	/// <summary>
	/// Last named list index; overwritten only when the technology's inventory has a name, then
	/// clamped into the list.
	/// </summary>
	static int								mStdToolListIndex;
	/// <summary>
	/// Remembered punch and die names for Specific mode, refreshed by GetTools each time it reads
	/// the combos.
	/// </summary>
	static string?							mSelPunchName;
	static string?							mSelDieName;
	readonly Part							mPart;
	readonly BendTech						mTech;
	readonly List<Part>						mOtherParts;
	readonly List<BTool>					mTools;

	/// <summary>
	/// Shared order and checked state of the penalties; built once by the static constructor and
	/// replaced by the dialog's order on OK.
	/// </summary>
	static List<PenaltyItem>	sPenalty = new();
	static ESetup				mESetup = ESetup.New;
	static ETools				mETools = ETools.Inventory;

	public ObservableCollection<PenaltyItem>	Penalty			{get;} = new();
	public static ObservableCollection<string>	SetupFiles		{get;} = new();
	public static ObservableCollection<string>	ToolLists		{get;} = new();
	public ObservableCollection<string>			StdToolLists	{get;} = new();
	public ObservableCollection<string>			Punches			{get;} = new();
	public ObservableCollection<string>			Dies			{get;} = new();

	/// <summary>
	/// Static so the options persist between openings, except KeepSeq, which the constructor
	/// reloads from the sequence lock.
	/// </summary>
	public static bool							KeepSeq			{get; set;}
	public static bool							KeepBG			{get; set;}
	public static bool							KeepGripper		{get; set;}
	public static bool							NoACB			{get; set;}
	public static bool							No2DSeq			{get; set;}
	public static bool							NoToolHints		{get; set;}
	/// <summary>
	/// Inverts the setting, so checking the box means the inventory is finite.
	/// </summary>
	public bool									CheckInventory	{get => !mTech.Settings.InfiniteBInventory;
																 set => mTech.Settings.InfiniteBInventory = !value;}

	static BRecomputeDlg()
		{
		// Default penalties come first, checked; every other penalty value whose name doesn't
		// start with an underscore follows unchecked, in enum order.
		foreach(Sheaf.EBATPenalty bt in BendTooler.DefaultPenalty)
			{
			sPenalty.Add(new PenaltyItem(bt,true));
			}

		foreach(object o in Enum.GetValues(typeof(Sheaf.EBATPenalty)))
			{
			if(!BendTooler.DefaultPenalty.Contains((EBATPenalty)o) && !o.ToString()!.StartsWith("_"))
				{
				sPenalty.Add(new PenaltyItem((EBATPenalty)o,false));
				}
			}
		}

	public BRecomputeDlg(Part part) : base()
		{
		mTech = (mPart = part).BendTech!;
		Owner = BA.MainWin;
		this.SetFont(Theme.EFont.Dlg);

		//	Set up penalty selections

		foreach(PenaltyItem pi in sPenalty)
			{
			// Same objects as in sPenalty, so IsChecked edits reach it at once, while reordering
			// only reaches sPenalty on OK.
			Penalty.Add(pi);
			}

		DataContext			= this;
		mTools				= mTech.BMachine.Inventory.Tools.ToList();
		var ptls			= mTools.OfType<BPunch>().Select(a => a.Name).Sorted().ToList();
		var dtls			= mTools.OfType<BDie>()  .Select(a => a.Name).Sorted().ToList();
		Punches.AddM(ptls);
		Dies.AddM(dtls);
		KeepSeq				= mTech.IsSequenceLocked;
		InitializeComponent();
		FX.SetWindowPositionFromTopLeft(this,96,196);
		Translate();

		mCaption.SetFont(Theme.EFont.TextTitle);
		Background			= FBrush.DlgBgrd;
		mBorder.BorderBrush	= FBrush.DlgBorder;
		mUp.Content			= UI.GetUIIcon("circle-up")		.ToImage();
		mDn.Content			= UI.GetUIIcon("circle-down")	.ToImage();
		mPenalty.SelectedIndex = 0;

		//	Set up Tooling Collection

		if(!mTech.BMachine.HasAnyACB || mTech.Settings.ACBSystems.Length == 0)
			{
			mNoACB.IsEnabled = false;
			}

		// Another open part qualifies as a setup source only if at least one of its setups can be
		// used with this machine.
		mOtherParts = MainWindow.It.PartEditors
			.Select(a => a.Part)
			.Where(p => p != mPart && p.BendTech != null && p.BendTech.Setups.Any(a => a.CanUseWith(mTech.BMachine)))
			.ToList();

		if(mOtherParts.Count == 0)
			{
			mSetupFromPart.IsEnabled = false;
			// A remembered Part choice would have nothing to select, so it falls back to a new
			// setup.
			if(mESetup == ESetup.Part)
				{
				mESetup = ESetup.New;
				}
			}
		else
			{
			mParts.ItemsSource      = mOtherParts.Select(a => a.DisplayName).ToList();
			mParts.SelectedIndex    = 0;
			}

		StdToolLists.AddM(BToolLists.All.Select(a => a.Name).ToArray());

		string					tool_list_name			= mTech.Inventory.Name;

		// An all-tools inventory is treated as unnamed, so it selects no standard list.
		if(mTech.Inventory.IsAllTools)
			{
			tool_list_name		= "";
			}

		if(!tool_list_name.IsBlank())
			{
			mStdToolListIndex	= StdToolLists.IndexOf(a => a.EqualsIC(tool_list_name));
			}

		mStdToolListIndex		= mStdToolListIndex.Clamp(0,StdToolLists.Count-1);

		cToolListName.SelectedIndex = mStdToolListIndex;

		// Named mode needs at least one standard list; a named inventory upgrades a remembered
		// Inventory choice to Named.
		if(StdToolLists.Count == 0 && mETools == ETools.Named)
			{
			mETools = ETools.Inventory;
			}

		if(mETools == ETools.Inventory && StdToolLists.Count >  0 && !tool_list_name.IsBlank())
			{
			mETools = ETools.Named;
			}

		if(StdToolLists.Count == 0)				  cToolList		.Hide();
		if(!mTech.Robotic)						  cKeepGripper	.Hide();

		if(mESetup != ESetup.Part)				  mParts		.Hide();
		if(mESetup != ESetup.File)				  cSetupFilesBox.Hide();
		if(mESetup != ESetup.New)				  cToolData		.Hide();

		if(mETools != ETools.File)				  cToolListBox	.Hide();
		if(mETools != ETools.Named)				  cNamedToolList.Hide();
		if(mETools != ETools.Specific)			  cSpecificTools.Hide();
		if(!mTech.Owner.Model.AreBendsSequenced)  cNoGEOSeq		.Hide();

		//	Set up punches and dies for forcing capable machines. Prefer to use the first
		//	setup's punch and die rather than the first punch and first die, as some
		//	are single tool vs. double tool etc. There's still a chance that the part
		//	won't be able to be recalculated into what could be a new setup, but if
		//	forcing its own die and punch with a single die and single punch it should be ok

		if(mTech.Setups.Count > 0)
			{
			BendSetup				setup		= mTech.Setups[0];

			// Remembered names are kept only while the first setup still mounts a tool with that
			// name; otherwise that setup's first mounted die or punch is used, or null if none is
			// mounted.
			if(mSelDieName.IsBlank() ||
			   setup.Mounts.All(a => a.Tool.Name != mSelDieName))
				{
				mSelDieName			= setup.Mounts.FirstOrDefault(a => a.Tool is BDie)?.Tool.Name;
				}

			if(mSelPunchName.IsBlank() ||
			   setup.Mounts.All(a => a.Tool.Name != mSelPunchName))
				{
				mSelPunchName		= setup.Mounts.FirstOrDefault(a => a.Tool is BPunch)?.Tool.Name;
				}
			}

		// IndexOf gives -1 for a missing or null name, which Math.Max turns into the first tool.
		cSpecificDie.SelectedIndex		= Math.Max(dtls.IndexOf(mSelDieName),0);
		cSpecificPunch.SelectedIndex	= Math.Max(ptls.IndexOf(mSelPunchName),0);

		(new RadioButton[]{mNewSetup,mKeepSetup,mSetupFromFile,mSetupFromPart})[(int)mESetup].IsChecked	= true;
		(new RadioButton[]{cAllTools,cInventory,cToolList,cToolsFromFile,cSpecific})[(int)mETools].IsChecked = true;

		mKeepSeq.Focus();

		cSetupFiles.SelectedIndex		= mSetupIndex;
		cToolLists.SelectedIndex		= mToolListIndex;

		// Shift or Ctrl held at load runs OK at once; see OnLoaded.
		Loaded += OnLoaded;
		this.RememberPos("RecomputeDlg:",true).Resizeable().CloseOnClickOutside();
		}

	public static void Run(Part part)
		{
		BA.RunDialog(new BRecomputeDlg(part));
		}

	void DoClose(object sender,RoutedEventArgs e)
		{
		if(sender == mOK)
			{
			EDoFlags		flags = 0;

			sPenalty		= Penalty.ToList();

			// Robotic parts always get Keep, whatever KeepSeq says.
			if(KeepSeq || mTech.Robotic)
				{
				flags		|= EDoFlags.Keep;
				}

			if(NoACB)
				{
				flags		|= EDoFlags.NoAuto;
				}

			if(NoToolHints)
				{
				flags		|= EDoFlags.NoToolHints;
				}

			if(mESetup == ESetup.Keep)
				{
				flags		|= EDoFlags.KeepExisting;
				}

			// Keeping the existing setup also locks the sequence.
			if(KeepSeq || mESetup == ESetup.Keep)
				{
				flags		|= EDoFlags.LockSequence;
				}

			if(No2DSeq)
				{
				flags		|= EDoFlags.NoGEOSeq;
				}

			//	Gripper config

			if(mTech.Robotic)
				{
				if(KeepGripper)
					{
					// Stores the gripper config, or the gripper name when there is none, under
					// GRIPPER in the part info; unchecking removes the entry.
					mPart.Info.Dict["GRIPPER"] = mTech.Cell.GripperBC.Config ?? mTech.Cell.Gripper.Name;
					}
				else
					{
					mPart.Info.Dict.Remove("GRIPPER");
					}
				}

			//	Penalty list

			EBATPenalty[]	penalties	= sPenalty.Where(a => a.IsChecked).Select(a => a.Key).ToArray();
			// Left null, Process builds setups itself; the Part and File branches fill it and add
			// KeepExisting.
			BendSetup[]?	setups		= null;

			//	Use another part's setups

			if(mESetup == ESetup.Part)
				{
				flags		|= EDoFlags.KeepExisting;
				// Each setup of the part at the chosen index in mOtherParts is cloned for this
				// technology.
				setups		=  mOtherParts[mParts.SelectedIndex].BendTech!.Setups
										.Select(a => a.Clone(mTech!)).ToArray();
				}

			// Stored so the same files are selected on the next opening.
			mSetupIndex		= cSetupFiles.SelectedIndex;
			mToolListIndex	= cToolLists.SelectedIndex;

			//	Use setup file

			if(mESetup == ESetup.File)
				{
				// A -1 index or a load failure throws and is swallowed, leaving setups null and
				// KeepExisting unset, so the run proceeds as a new setup.
				try
					{
					BendSetup setup = BendSetup.Load(SetupFiles[mSetupIndex]);
					setup.Owner = mTech!;
					setups		= new BendSetup[]{setup};
					flags		|= EDoFlags.KeepExisting;
					}
				catch
					{
					}
				}

			//	Set in new tools

			switch(mETools)
				{
				// All uses the machine catalog rather than its inventory.
				case ETools.All:		mTech.Inventory		= mTech.BMachine.Catalog;		break;
				case ETools.Inventory:	mTech.Inventory		= mTech.BMachine.Inventory;		break;
				case ETools.Named:		mTech.Inventory		= BToolLists.Find(StdToolLists[cToolListName.SelectedIndex]); break;
				case ETools.File:		mTech.Inventory		= BToolList.Load(ToolLists[cToolLists.SelectedIndex]);		break;

				// Temporary list from the chosen punch, die and adapters; it is set back to null
				// after a successful run.
				case ETools.Specific:
					BToolList set = new BToolList();

					foreach(BTool t in GetTools())
						{ 
						set.Add(t);
						}

					mTech.Inventory = set;

					break;
				}

			mTech.Owner.BendTechMemo	= null;
			mPart.PrepareToGAPModel();

			// Each op loses its gripper args, routing and ACB. Z-bends are unflipped, gauges are
			// reset unless KeepBG, and staples regenerate when existing setups are kept.
			foreach(BendOp bop in mTech.Ops)
				{
				if(bop.IsZBend)
					{
					bop.IsFlipped	= false;
					}

				bop.GripperArgs		= default;
				bop.Routing			= null;
				bop.ACB				= null;

				if(!KeepBG)
					{
					bop.RestGauges();
					}

				if((flags & EDoFlags.KeepExisting) != 0)
					{
					bop.RegenStaples();
					}
				}

			mTech.Cell				= null;

			EResult					result;
			
			result					= BendTooler.Process(mTech,flags,penalties,setups);

			// On failure the part loses its bend technology and the editor switches to the 2D view
			// before the warning.
			if(result.IsBad())
				{
				PartEditor.Current.Skin = EPartView.View2D;
				mPart.BendTech			= null;

				FX.Out(EOut.Disp|EOut.Warning,154,result.XL());
				}
			else
				{
				mTech.PFire(EProp.BendTech);

				if(mETools == ETools.Specific)
					{
					mTech.Inventory	= null;
					}
				}

			// The undo mark is taken whether or not Process succeeded.
			mTech.UndoMark(4904);
			}

		Close();
		}

	/// <summary>
	/// Any exception yields an empty list. All returns the inventory tools captured in the
	/// constructor, not the catalog.
	/// </summary>
	List<BTool> GetTools()
		{
		BendMachine bmc = mTech.BMachine;

		try
			{
			switch(mETools)
				{
				case ETools.All:		return mTools;
				case ETools.Inventory:	return bmc.Inventory.Tools.ToList();

				case ETools.Named:
				case ETools.File:
				{
				// Only inventory tools that the chosen list Has are kept, so list tools missing
				// from the machine inventory drop out.
				BToolList						set = mETools == ETools.Named ? BToolLists.All.FirstOrDefault(a => a.Name == StdToolLists[cToolListName.SelectedIndex]) : BToolList.Load(ToolLists[cToolLists.SelectedIndex]);
				List<BTool>						tls = bmc.Inventory.Tools.ToList();

				return tls.Where(a => set.Has(a)).ToList();
				}

				case ETools.Specific:
				{
				List<BTool>						tls = new();

				// Reading the combos here also stores the names for the next opening.
				mSelPunchName = (string)cSpecificPunch.Items[cSpecificPunch.SelectedIndex];
				tls.AddNonNull(mTools.OfType<BPunch>().FirstOrDefault(a => a.Name==mSelPunchName));

				mSelDieName = (string)cSpecificDie.Items[cSpecificDie.SelectedIndex];
				tls.AddNonNull(mTools.OfType<BDie>()  .FirstOrDefault(a => a.Name==mSelDieName));

				BTool[] inv = bmc.Inventory.Tools.ToList().ToArray();

				// Iterates a copy because adapters are appended to tls inside the loop.
				foreach(BTool tool in tls.ToList())
					{
					if(tool is BPunch p)
						{
						// Punch adapters must be upper, usable by the machine, and have a bottom
						// valency equal to the punch's top valency.
						tls.AddRange(inv.OfType<BAdapter>().Where(a => a.IsUpper && bmc.CanUse(a) && p.TopValency == a.BottomValency));
						continue;
						}

					if(tool is BDie d)
						{
						tls.AddRange(inv.OfType<BAdapter>().Where(a => bmc.CanUse(a) && a.CanHold(d)));
						}
					}

				return tls;
				}
				}
			}

		catch
			{
			}

		return new();
		}

	/// <summary>
	/// The CheckBox Tag holds the penalty; selecting its row lets the arrow buttons move it.
	/// </summary>
	void OnChecked(object sender,RoutedEventArgs e)
		{
		if(sender is CheckBox cb)
			{
			int		ind = Penalty.IndexOf(a => a.Key == (EBATPenalty)cb.Tag);

			mPenalty.SelectedIndex = ind;
			}
		}

	void OnListBoxPreviewMouseDown(object sender,MouseButtonEventArgs e)
		{
		ListBoxItem	lb = (ListBoxItem)sender;

		// Clicks inside a square at the left edge, as wide as the row is tall, pass through; other
		// clicks select the row. Example: in a 20-high row, a click at X=12 passes through, and
		// one at X=40 selects.
		if(!(e.GetPosition(lb).X < lb.ActualHeight))
			{
			int		ind = mPenalty.Items.IndexOf(lb.Content);

			mPenalty.SelectedIndex		= ind;
			e.Handled					= true;
			}
		}

	void OnLoaded(object sender,RoutedEventArgs e)
		{
		// Holding Shift or Ctrl while the dialog opens runs OK straight away with the remembered
		// choices.
		if(UI.ShiftPressed || UI.CtrlPressed)
			{
			DoClose(mOK, null!);
			}
		}

	void OnPickSetup(object sender,RoutedEventArgs e)
		{
		if(FX.GetOpenFilename(this,FileDialog.EPath.BSetup,out string filename,OpenFileThumbnails.Render))
			{
			// The new file goes to the top of the static list and is selected, so it stays offered
			// on later openings.
			SetupFiles.Insert(0,filename);
			cSetupFiles.SelectedIndex = 0;
			}

		// Cancelling the pick with no files known sets the choice back to New.
		if(SetupFiles.Count == 0)
			{
			mNewSetup.IsChecked	= true;
			}
		}

	void OnPickToolList(object sender,RoutedEventArgs e)
		{
		if(FX.GetOpenFilename(this,FileDialog.EPath.BTools,out string filename,null))
			{
			ToolLists.Insert(0,filename);
			cToolLists.SelectedIndex = 0;
			SetToolCount();
			}

		// With no tool list files, the choice falls back to Inventory.
		if(ToolLists.Count == 0)
			{
			cInventory.IsChecked = true;
			}
		}

	void SetToolCount()
		{
		int						count = GetTools().Count;

		// In All mode the count comes from a test inventory built from each tool system with
		// argument 1, not from GetTools.
		if(mETools == ETools.All)
			{
			BToolList			all	= new BToolList(mTech.BMachine.ToolSystems.Select(a => a.MakeTestInventory(1)));

			count				= all.ToolCount;
			}

		mLToolColl.Content	=  $"{715.XL()} ({count})";
		}

	void SelectToolList(object sender,SelectionChangedEventArgs e)
		{
		SetToolCount();
		}

	/// <summary>
	/// Serves both arrows; mUp moves up, anything else down. Example: index 3 of 10 with mDn is
	/// removed and reinserted at 4. Moves past either end are ignored.
	/// </summary>
	void ShuffleUp(object sender,RoutedEventArgs e)
		{
		int			ind = mPenalty.SelectedIndex;

		if(ind == -1)
			{
			return;
			}

		int			dir = sender == mUp ? -1 : 1;

		if((dir == -1 && ind == 0) || (dir == 1 && ind == Penalty.Count-1))
			{
			return;
			}

		PenaltyItem pi	= Penalty[ind];

		Penalty.RemoveAt(ind);

		if(dir == -1)
			{
			Penalty.Insert(ind-1,pi);
			mPenalty.SelectedIndex = ind-1;
			return;
			}

		Penalty.Insert(ind+1,pi);
		mPenalty.SelectedIndex = ind+1;
		}

	void SetupChoice(object sender,RoutedEventArgs e)
		{
		string		tag = (string)((RadioButton)sender).Tag;

		// If the tag is not a value name, TryParse sets the default, New.
		Enum.TryParse(tag,out mESetup);

		if(mESetup == ESetup.File && SetupFiles.Count == 0)
			{
			OnPickSetup(null!,null!);
			}

		mParts			.Show(mESetup == ESetup.Part);
		cSetupFilesBox	.Show(mESetup == ESetup.File);
		cToolData		.Show(mESetup == ESetup.New);
		}

	void ToolChoice(object sender,RoutedEventArgs e)
		{
		string		tag = (string)((RadioButton)sender).Tag;

		// If the tag is not a value name, TryParse sets the default, All.
		Enum.TryParse(tag,out mETools);

		if(mETools == ETools.File && ToolLists.Count == 0)
			{
			OnPickToolList(null!,null!);
			}

		cToolListBox	.Show(mETools == ETools.File);
		cSpecificTools	.Show(mETools == ETools.Specific);
		cNamedToolList	.Show(mETools == ETools.Named);

		// Hidden for All, which uses the catalog rather than the inventory.
		mCheckInventory.Visibility	= mETools == ETools.All ? Visibility.Collapsed : Visibility.Visible;

		SetToolCount();
		}

	void Translate()
		{
		// Each string alternates a control name and a text id, separated by |.
		this.TranslateCtrls("mCaption|700|mKeepSeq|"+704+"|mNoACB|"+706+"|mToolHint|"+707+"|mNewSetup|"+708+"|mKeepSetup|"+709);
		this.TranslateCtrls("mSetupFromFile|"+710+"|mSetupFromPart|"+711+"|cAllTools|"+712+"|cToolsFromFile|"+714+"|cSpecific|"+745);
		this.TranslateCtrls("mOK|129|mCancel|75|mLToolColl|"+715+"|mLOverride|716|mLSetups|"+717+"|mLSeqPrior|"+718+"|cInventory|"+1164);
		this.TranslateCtrls("cPunchLabel|746|cDieLabel|747|cNoGEOSeq|810|cToolList|"+1085+"|mCheckInventory|"+4398+"|mKeepBG|"+4505);
		this.TranslateCtrls("cKeepGripper|"+4875);
		}
}
