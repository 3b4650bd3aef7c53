/*
 * Lets the user browse and edit Garnish items from either the Forming list or the Component list,
 * as chosen in cWhat. RefillList loads the chosen list and its distinct names, and OnSearch
 * filters them into cNames. OnNameSelected gathers every item sharing the picked name as variants,
 * and StartEditing binds one of them to the edit fields. The edit handlers write straight into
 * mItem and set mDirty, StopEditing moves dirty items into mEdited, and OnClosed saves them. When
 * opened with an unidentified item, the dialog works in add mode with a *NEW* entry and Add/Cancel
 * in place of Delete/Close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Flux.Controls;
using Flux.UI;
using static System.Math;


namespace Flux.App
{
///
public partial class FormsDlg : Window
{
	#region Properties
	/// <summary>
	/// Index of the list shown: 0 for formings, anything else for components. Being static, it
	/// carries over to the next dialog.
	/// </summary>
	static int				sWhat;
	#endregion

	#region Fields
	/// <summary>
	/// Name when editing started; StopEditing compares against it to see whether a rename needs the
	/// name list rebuilt.
	/// </summary>
	string					mOldName;
	Garnish					mItem;
	/// <summary>
	/// Unidentified item passed in for adding; it is the only item for which Add can be enabled.
	/// </summary>
	Garnish					mNewItem;
	List<Garnish>			mVariants = [];
	/// <summary>
	/// Last chosen variant index per name, ignoring case, so reselecting a name returns to that
	/// variant.
	/// </summary>
	Dictionary<string,int>	mVarIndex = new(StringComparer.OrdinalIgnoreCase);
	DispatcherTimer			mTimer = BA.MakeTimer(40, true);
	/// <summary>
	/// Second viewpoint angle in degrees, advanced by one per tick and wrapped at 360.
	/// </summary>
	int						mAngle = 45;
	bool					mNew;
	FXSearchBox				mSearch;
	List<Garnish>			mAll;
	List<string>			mAllNames, mFiltered;
	bool					mDirty;
	/// <summary>
	/// Items changed in this session, saved in OnClosed; the set holds each item once.
	/// </summary>
	HashSet<Garnish>		mEdited = [];
	/// <summary>
	/// Entry 0 is a fixed label meaning no pattern file; the rest are .dxf file names from the
	/// pattern folder.
	/// </summary>
	List<string>			mPatterns = [];
	#endregion

	#region Constructors
	FormsDlg(Garnish g=null, string[] args=null)
	  {InitializeComponent();
	  //Element init
		ALib.InitWindow(this, FXWindow.EFlag.NoMinBox|FXWindow.EFlag.NoMaxBox|FXWindow.EFlag.NoResize);
		ALib.TranslateCtrls(this, "cCaption|3041|bShow|1006|bPreview|1007|bVariants|1008|cSeparate|1009|bName|1010");
		ALib.TranslateCtrls(this, "bID|1011|bLayer|1012|bOutPattern|3042|cAdd|171|cCancel|75|cDelete|934|cClose|410");
		bdrSearch.Child = mSearch = new();
		mSearch.TextBox.TabIndex = 30;
		mPatterns.Add(4322.XL());
		string pttnDir = FX.DataDir+"/Forming/Patterns";
		// Created first because Directory.GetFiles throws when the folder is missing.
		Directory.CreateDirectory(pttnDir);
		mPatterns.AddRange(Directory.GetFiles(pttnDir, "*.dxf", SearchOption.TopDirectoryOnly).Select(Path.GetFileName));
		cOutPatterns.ItemsSource = mPatterns;
		cOutPatterns.SelectedIndex = 0;
		cOutPatterns.SelectionChanged += OnPatternChanged;
		cOutPatterns.ToolTip = 4379.XL(FX.DataDir.Replace('/','\\'));
		//Start editing item
		pnlInfo.Hide();
		// An unidentified item puts the dialog in add mode and is kept in mNewItem.
		if (g is not null)
		  {if (mNew = !g.IsIdentified)
				mNewItem = g;
			StartEditing(g);
		  }
		// args[0] equal to Forming, ignoring case, picks formings and any other value picks
		// components; args[1] seeds the search text.
		if (!args.IsBlank())
		  {sWhat = !"Forming".EqualsIC(args[0]) ? 1 : 0;
			if (args.Length>1)
				mSearch.TextBox.Text = args[1];
		  }
		cWhat.ItemsSource = new string[] {1004.XL(),1005.XL()};
		cWhat.SelectedIndex = sWhat;
		if (mNew)
		{	cDelete.Hide();
			cClose.Hide();
		}
		else
		{	cAdd.Hide();
			cCancel.Hide();
		}
		//Event handlers
		mTimer.Tick += OnTick;
		cClose. Click += (s,e) => Close();
		cCancel.Click += (s,e) => Close();
		// Hooked after cWhat's index is set, so the list is filled only once, by the explicit
		// RefillList call below.
		cWhat.		SelectionChanged += (s,e) => RefillList();
		cNames.		SelectionChanged += (s,e) => OnNameSelected();
		cVariants.	SelectionChanged += (s,e) => OnVariantChanged();
		mSearch.TextBox. TextChanged += (s,e) => OnSearch();
		cSeparate. Click += (s,e) => OnSeparate();
		cDelete.	 Click += (s,e) => OnDelete();
		//Fill & unload
		RefillList();
		// Read now, while the dialog opens, and used when it unloads.
		string boostCmd = BA.BoostCmd;
		Unloaded += (s,e) =>
		  {//Close owned Flux which booted this app, or continue with interupted command
			if (FBoost.OwnsThisSession)
				MainWindow.It.Close();
			else if (FBoost.IsInteractiveCommand(boostCmd))
				FX.IssueCmd(ECmd.CBoost);
		  };
	  }

	///
	void OnPatternChanged(object sender, SelectionChangedEventArgs e)
	{	bLayer.IsEnabled = cLayer.IsEnabled = cOutPatterns.SelectedIndex==0;
		if (mItem is null)
			return;
		((Forming)mItem).PatternDWGName = cOutPatterns.SelectedIndex<=0 ? null : mPatterns[cOutPatterns.SelectedIndex];
		mDirty = true;
	}
	#endregion

	#region Methods
	///
	public static void Edit(Garnish g)
	{	BA.RunDialog(new FormsDlg(g));
	}

	///
	public static void Run(object arg=null)
	{	BA.RunDialog(new FormsDlg(null, arg as string[]));
	}

	///
	void RefillList()
	{	sWhat = cWhat.SelectedIndex;
		if (sWhat==0)
			mAll = Forming.All.Cast<Garnish>().ToList();
		else mAll = Component.All.Cast<Garnish>().ToList();
		// Sorted, then deduplicated ignoring case, so each name appears once however many variants
		// share it; e.g. X, x, Y give two entries.
		mAllNames = mAll.Select(a => a.Name).Sorted().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		OnSearch();
	}

	///
	void StartEditing(Garnish g)
	{	StopEditing(g);
		// StopEditing has already recorded any edits to the previous item before the fields are
		// rebound here.
		cName.Text = mOldName = (mItem=g).Name;
		cIdentifier.Text = g.ID;
		if (mItem is Forming form)
		{	cLayer.Text = form.Layer;
			// A pattern name not found in the list gives -1, which falls back to entry 0.
			cOutPatterns.SelectedIndex = Max(mPatterns.FindIndex(a => a.EqualsIC(form.PatternDWGName)), 0);
		}
		bLayer.Visibility = cLayer.Visibility = mItem is Forming ? Visibility.Visible : Visibility.Collapsed;
		if (mNew)
		{	cWhat.IsEnabled = false;
			if (g is Component)
			{	cCaption.Text = 3043.XL();
				sWhat = 1;
			}
			else
			{	cCaption.Text = 3044.XL();
				sWhat = 0;
			}
		}
		// Stays enabled only while editing the new item and only if a valid name already enabled
		// it.
		cAdd.IsEnabled = g==mNewItem && cAdd.IsEnabled;
		// Reset after the fields are filled, so only later edits mark the item dirty.
		mDirty = false;
	}

	///
	void StopEditing(Garnish next=null)
	{	if (mItem is null || !mDirty)
			return;
		// A rename changes sorting and grouping of names, so the list is rebuilt only then; the
		// refill then selects the item about to be edited.
		mEdited.Add(mItem);
		mDirty = false;
		bool renamed = !mItem.Name.EqualsIC(mOldName);
		mItem = next;
		if (renamed)
			RefillList();
	}

	///
	void OnAdd(object sender, RoutedEventArgs e)
	{	if (mItem is Forming form)
			Forming.Add(form);
		else if (mItem is Component cmp)
			Component.Add(cmp);
		Close();
	}

	///
	protected override void OnClosed(EventArgs e)
	{	StopEditing();
		// StopEditing runs first so the current item, if dirty, joins mEdited before saving.
		mEdited.ForEach(a=>a.Save());
		mTimer.IsEnabled = false;
		if (mEdited.Count>0)
			Hub.ConfigChanged.Invoke();
	}

	///
	void OnDelete()
	{	if (MsgBox.Display(MsgBox.EStyle.YesNo, FX.AppName, 1014.XL(mVariants.Count, mItem.Name), this) != MsgBox.EResult.Yes)
			return;
		// Before each variant is deleted, mItem moves to the item whose name precedes it, so the
		// refill selects a neighbour; e.g. deleting B from A, B, C leaves A selected.
		foreach (var item in mVariants)
		{	int i = mAllNames.FindIndex(a=>a.EqualsIC(item.Name));
			if (i>0)
				mItem = mAll.FirstOrDefault(a=>a.Name.EqualsIC(mAllNames[i-1]));
			if (item is Forming form)
				Forming.Delete(form);
			else if (item is Component cmp)
				Component.Delete(cmp);
			// Dropped so OnClosed does not save a deleted item.
			mEdited.Remove(item);
		}
		RefillList();
	}

	///
	void OnSeparate()
	{	string s = mItem.Name;
		int i = s.LastIndexOf('~');
		// A trailing ~number is removed when the ~ comes after the fourth character, then the
		// lowest free suffix is appended; e.g. Bolt~2, with Bolt~1 and Bolt~2 taken, becomes
		// Bolt~3.
		if (i>3 && int.TryParse(s[(i+1)..], out int _))
			 s = s[..(i+0)];
		for (int suffix=1;; suffix++)
		{	string tmp = $"{s}~{suffix}";
			if (!mAll.Any(a=>a.Name.EqualsIC(tmp)))
			{	mItem.Name = tmp;
				break;
			}
		}
		mEdited.Add(mItem);
		// With its new name, the item gets its own entry in the list.
		RefillList();
	}

	///
	void OnTick(object sender, EventArgs e)
	{	if (mItem is null)
		{	cImage.Source = null;
			return;
		}
		var 	dct = new SurfacesVM(mItem.Surfaces);
		var		bct = mItem.Bound;
		var		scn = new Scene(dct,bct) {BgrdColor=Color32.Transparent, Viewpoint=new Viewpoint(-60, mAngle)};
		// A square of 256 pixels scaled by DPI; e.g. a scale of 1.5 gives 384.
		int		res = (int)(256f*BA.DPIScale);
		Figure	fig = Lux.RenderToFigure(scn, new NPoint2(res,res), false);
		cImage.Source = fig.Bitmap;
		mAngle = (mAngle+1)%360;
	}

	///
	void OnIDChanged(object s, TextChangedEventArgs e)
	{	if (mItem is null)
			return;
		mItem.ID = cIdentifier.Text;
		mDirty = true;
	}

	///
	void OnLayerChanged(object s, TextChangedEventArgs e)
	{	if (mItem is null)
			return;
		((Forming)mItem).Layer = cLayer.Text;
		mDirty = true;
	}

	///
	void OnNameChanged(object sender, TextChangedEventArgs e)
	{	if (mItem is null)
			return;
		string nm = cName.Text;
		mItem.Name = nm;
		// Add needs a non-empty name without angle brackets.
		cAdd.IsEnabled = nm.Length>0 && !nm.Contains('<') && !nm.Contains('>');
		mDirty = true;
	}

	///
	void OnNameSelected()
	{	int i = cNames.SelectedIndex;
		if (i.Between(0, mFiltered.Count-1))
		{	mVariants = mAll.Where(a => a.Name.Equals(mFiltered[i], StringComparison.OrdinalIgnoreCase)).ToList();
			if (mVariants.Count==0)
				mVariants.Add(mNewItem); //new item is not yet ID'ed!
			// A missing entry gives 0, and clamping covers a variant count that has since shrunk.
			mVarIndex.TryGetValue(mFiltered[i], out int j);	j = j.Clamp(0, mVariants.Count-1);
			StartEditing(mVariants[j]);
			cDelete.IsEnabled = true;
			pnlInfo.Show();
			cSeparate.IsEnabled = cVariants.IsEnabled = mVariants.Count > 1;
			// Cleared first so that setting j below is a real selection change and
			// OnVariantChanged runs.
			cVariants.SelectedIndex = -1;
			cVariants.ItemsSource = mVariants.Count.Generate().Select(a => 1013.XL()+$" {a+1}").ToList();
			cVariants.SelectedIndex = j;
		}
		else
		{	cDelete.IsEnabled = false;
			pnlInfo.Hide();
		}
	}

	///
	void OnSearch()
	{	int				idx = -1;
		List<string>	flt = [];
		mFiltered = [];

		/// Filter by text contained in the name, or by comma separated exact names
		string terms = mSearch.Text.Trim();
		var	lstTerms = new HashSet<string>(terms.SplitCSV(','), StringComparer.OrdinalIgnoreCase);
		for (int i=0; i<mAllNames.Count; i++)
		{	var name = mAllNames[i];
			// A name passes if it contains the whole search text or equals one of the
			// comma-separated terms; e.g. a,b matches the names a and b exactly.
			if (terms !="" && !name.Contains(terms, StringComparison.OrdinalIgnoreCase)
				&& !lstTerms.Contains(name))
				continue;
			if (mItem is not null && mItem.Name.EqualsIC(name))
				idx = mFiltered.Count;
			int var = mAll.Where(a=>a.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Count();
			mFiltered.Add(name);
			// The shown text carries the variant count, e.g. Bolt ×3, while mFiltered keeps the
			// bare name.
			if (var>1)
				name += $" ×{var}";
			flt.Add(name);
		}

		/// Pass result to UI
		mSearch.Background = Brushes.White;
		// The error background appears only when a non-blank search matches nothing.
		if (mAllNames.Count>1 /*Initial name "V1"*/ && mFiltered.Count==0 && terms != "")
			mSearch.Background = FBrush.CtrlErrBgrd;
		if (mNew)
		{	mFiltered.Insert(0, "*NEW*");
			flt.Insert(0, "*NEW*");
			// *NEW* shifts every index down by one.
			idx ++;
		}
		if (mFiltered.Count==0)
			idx = -1;
		else if (idx<0 || mNew)
			idx = 0;
		cNames.ItemsSource = flt;
		cNames.SelectedIndex = idx;
	}

	///
	void OnVariantChanged()
	{	int i = cVariants.SelectedIndex;
		if (i.Between(0, mVariants.Count-1))
		{	StartEditing(mVariants.AtOrDefault(i));
			// Remembers the choice so OnNameSelected can restore it.
			mVarIndex[mItem.Name] = i;
		}
	}
	#endregion######################################################################################
}//class
}//namespace
