/*
 * Edits the shared Material.All list in a dialog: a tree lists the materials, and selecting one
 * loads its fields into the controls. Each change handler validates its text and writes straight
 * into the selected material, marking it dirty. Switching materials or closing normalises the bend
 * K-factor table and turns the dirty flag into a pending save. On close the user chooses whether
 * the whole list is saved to disk.
 */
namespace Flux.App;

using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Flux;
using Internal;

public partial class MatlEditor : Window
{   bool            mLoading;
    /// <summary>
    /// Static, so the index outlives a single editor and the next editor opened without a material
    /// selects the same entry again.
    /// </summary>
    static int      _idSelected;
    /// <summary>
    /// The material being edited; handlers change it in place rather than working on a copy.
    /// </summary>
    Material        mMatl;
    BKFactorTable   mTable;
    /// <summary>
    /// Set by any field edit of the current material and cleared after each new selection.
    /// </summary>
    bool            mDirty;
    /// <summary>
    /// Set when the material list itself changed, or when a dirty material was left; checked on
    /// close to offer saving.
    /// </summary>
    bool            mNeedSave;
//
    private MatlEditor(Material materialToSelect=null)
    {   InitializeComponent();
        ALib.InitWindow(this, FXWindow.EFlag.FixedFrame|FXWindow.EFlag.Stipple2);
        cAddAir.Content   = UI.GetUIIcon("circle-plus", 24).ToImage();
        cRmvAir.Content   = UI.GetUIIcon("circle-minus", 24).ToImage();
        cInfoSpringback.Source = UI.GetUIIcon("blue-info");
        cInfoSpringback.ToolTip = 864.XL();
        cRIRatioInfo.Source = UI.GetUIIcon("blue-info");
        cRIRatioInfo.ToolTip = 865.XL();
        ALib.TranslateCtrls(this, "cCaption|857|cLName|858|cLTensile|859|cLDensity|860|cLSpringback|861");
        ALib.TranslateCtrls(this, "cLKFactor|862|cLAlias|863|cLDisplayName|933|cMagnetic|3010");
        ALib.TranslateCtrls(this, "cAdd|171|cDelete|934|cClose|410");
        // If materialToSelect is not in the list, IndexOf gives -1, which FillMaterials clamps to
        // the first entry.
        FillMaterials(materialToSelect==null ? _idSelected:Material.All.IndexOf(materialToSelect));
    }

    public static void Run(Material materialToSelect=null)
        => BA.RunDialog(new MatlEditor(materialToSelect));

    void DoAddMatl(object sender, RoutedEventArgs e)
    {   var r = MsgBox.Display(MsgBox.EStyle.okCancel, 870.XL(),871.XL(),this);
        if(r == MsgBox.EResult.ok)
        {   _ = Material.Add(Material.New());
            // The new material is appended, so its index is the last one.
            FillMaterials(Material.All.Count-1);
            mNeedSave = true;
        }
    }

    void DoAddKFactor(object sender, RoutedEventArgs e)
    {   var kl = mMatl.BendKFactor.ToList();
        // The new row continues past the largest ratio. For example, ratios 1, 2 and 4 give a new
        // row with ratio 5 and K-factor 0.5.
        var next = kl.MaxOrDefault(a=>a.RTRatio) + 1;
        kl.Add(new Material.BKFactor { RTRatio=next, KFactor=0.5f });
        mMatl.BendKFactor = kl.ToArray();
        // The table is rebuilt because the material now holds a new array; the callback marks
        // later cell edits as dirty.
        cAirbendFrame.Child = mTable = new BKFactorTable(mMatl.BendKFactor, ()=>mDirty=true);
        mDirty = true;
    }

    void DoClose(object sender, RoutedEventArgs e) => Close();

    void DoDeleteMatl(object sender, RoutedEventArgs e)
    {   var r = MsgBox.Display(MsgBox.EStyle.okCancel, 872.XL(), 873.XL(),this);
        if(r == MsgBox.EResult.ok)
        {   _ = Material.Remove(mMatl);
            FillMaterials(0);
            mNeedSave = true;
        }
    }

    void DoRemoveKFactor(object sender, RoutedEventArgs e)
    {   var kl = mMatl.BendKFactor.ToList();
        // Ignores the request when no row is selected or the row is out of range. The last
        // remaining row is never removed, so every material keeps at least one entry.
        if(mTable.Row<0 || mTable.Row>=kl.Count || kl.Count==1)
            return;
        kl.RemoveAt(mTable.Row);
        mMatl.BendKFactor = kl.ToArray();
        cAirbendFrame.Child = mTable = new BKFactorTable(mMatl.BendKFactor, ()=>mDirty=true);
        mDirty = true;
    }

    void OnAliasChanged(object sender, TextChangedEventArgs e)
    {   var lst = cAliases.Text.Split('\n').Select(a => a.Trim()).Where(a => !a.IsBlank()).ToArray();
        foreach(var i in lst)
        {   var mat = FindMaterial(i);
            if(mat != null  &&  mat != mMatl)
            {   SetError(cAliases, true, 854.XL(i));
                return;
            }
        }
        SetError(cAliases, false);
        mMatl.AltNames = lst;
        mMatl.UpdateAltNames();
        mDirty = true;
    }

    protected override void OnClosing(CancelEventArgs e)
    {   if(mDirty)
        {   UpdateMaterial();
            mNeedSave = true;
        }
        if(mNeedSave)
        {   var r = MsgBox.Display(MsgBox.EStyle.yesNoCancel, 866.XL(), 867.XL(), this);
            if(r == MsgBox.EResult.cancel)
            {   e.Cancel = true;
                return;
            }
            // Choosing "no" flushes the materials and returns without saving and without clearing
            // the bend-calculation cache.
            if(r == MsgBox.EResult.no)
            {   Material.Flush();
                return;
            }
            // Writes every material, not only the edited ones.
            var lst = new Materials{All=Material.All.ToList()};
            lst.Save(FX.DataDir+"/System/material.curl");
        }
        Material.Flush();
        TBSBendCalc.It.FlushCache();
    }

    void OnDensityChanged(object sender, TextChangedEventArgs e)
    {   double den = cDensity.Text.ToDouble();
        // Values outside 2 to 20 only flag the box; the material keeps its previous density.
        if(den<2.0 || den>20.0)
        {   SetError(cDensity, true);
            return;
        }
        SetError(cDensity, false);
        mMatl.Density = (float)den;
        mDirty = true;
    }

    void UpdateMaterial()
    {   var kl = mMatl.BendKFactor.OrderBy(a => a.RTRatio).ToList();
        // Runs backwards so that RemoveAt never shifts an index still to be visited. Ratios within
        // 0.001 count as equal and the earlier one is kept. For example, 1.0, 1.0005 and 2 become
        // 1.0 and 2.
        for(int i=kl.Count-1; i>=1; --i)
        {   if(kl[i].RTRatio.EQ(kl[i-1].RTRatio,0.001))
                kl.RemoveAt(i);
        }
        mMatl.BendKFactor = kl.ToArray();
    }

    void DataToScreen()
    {   var mat   = mMatl;
        cName.Text        = mat.Name;
        cDisplayName.Text = mat.DisplayName;
        // Name and tensile strength stay read-only for standard materials.
        cName.IsEnabled = cTensile.IsEnabled = !mat.Standard;
        cTensile.Text     = mat.Tensile.ToString();
        cDensity.Text     = mat.Density.ToString();
        cSpringback.Text  = mat.SpringbackFactor.ToString();
        cMagnetic.IsChecked = mat.Magnetic;
        cAirbendFrame.Child = mTable = new BKFactorTable(mat.BendKFactor, ()=>mDirty=true);
        cAliases.Text     = string.Join('\n', mat.AltNames.Sorted());
    }

    void OnBendAliasChanged(object sender, SelectionChangedEventArgs e)
    {   if(mLoading)
            return;
        // The combo box lists the standard materials in this same order, so its index maps
        // directly into this list.
        var mm = Material.All.Where(a => a.Standard).ToList();
        if(cBendAlias.SelectedIndex>=0 && cBendAlias.SelectedIndex<mm.Count)
        {   var m = mm[cBendAlias.SelectedIndex];
            // Copies the chosen standard material's values into the current material and
            // redisplays them.
            mMatl.CopyFrom(m);
            DataToScreen();
            mDirty = true;
        }
    }

    void OnMatlSelected(object sender, RoutedPropertyChangedEventArgs<object> e)
    {   var tvi = cMatl.SelectedItem as TreeViewItem;
        // The root node has no Tag, so selecting it is ignored.
        if(tvi==null)
            return;
        var mat = tvi.Tag as Material;
        if(mat==null)
            return;
        _idSelected = Material.All.IndexOf(mat);
        // The previous material is normalised before mMatl moves on, and its dirty state carries
        // over into the pending save.
        if(mDirty)
            UpdateMaterial();
        mNeedSave |= mDirty;
        mMatl = mat;
        DataToScreen();
        cLBendAlias.Visibility = cBendAlias.Visibility = mat.Standard ? Visibility.Collapsed : Visibility.Visible;
        if(mat.Standard)
        {   cDelete.IsEnabled = false;
            cDelete.ToolTip = 869.XL();
        }
        else
        {   mLoading = true;
            cDelete.IsEnabled = true;
            cDelete.ToolTip = null;
            var mm = Material.All.Where(a => a.Standard).ToArray();
            cBendAlias.ItemsSource = mm.Select(a => a.DisplayName).ToArray();
            cBendAlias.SelectedIndex = mm.IndexOf(a => a.Id==mMatl.BendAlias);
            mLoading = false;
        }
        // Cleared last so that loading the selection does not count as an edit.
        mDirty = false;
    }

    void OnNameChanged(object sender, TextChangedEventArgs e)
    {   string name = cName.Text.Trim();
        if(name.IsBlank())
        {   SetError(cName, true, 852.XL());
            return;
        }
        var mat = FindMaterial(name);
        // A name used by another material is rejected and not stored.
        if(mat != null  &&  mat != mMatl)
        {   SetError(cName, true, 853.XL());
            return;
        }
        SetError(cName, false);
        mMatl.Name = name;
        mDirty = true;
    }

    void OnDisplayNameChanged(object sender, TextChangedEventArgs e)
    {   string name = cDisplayName.Text.Trim();
        // A blank display name falls back to the material's Name before the uniqueness check.
        if(name.IsBlank())
            name = mMatl.Name;
        var mat = FindMaterial(name);
        if(mat != null  &&  mat != mMatl)
        {   SetError(cDisplayName, true, 853.XL());
            return;
        }
        SetError(cDisplayName, false);
        mMatl.DisplayName = name;
        mDirty = true;
        // Updates the tree node label so the list shows the new display name without being
        // rebuilt.
        foreach(TreeViewItem tvi in cMatl.EnumItems())
        {   if(tvi.Tag==mMatl)
                tvi.Header = name;
        }
    }

    void OnSpringbackChanged(object sender, TextChangedEventArgs e)
    {   double spr = cSpringback.Text.ToDouble();
        // Accepts values from 0.25 to 5; anything else flags the box and leaves the material
        // unchanged.
        if(spr<0.25 || spr>5)
        {   SetError(cSpringback, true);
            return;
        }
        SetError(cSpringback, false);
        mMatl.SpringbackFactor = (float)spr;
        mDirty = true;
    }

	void OnTensileChanged(object sender, TextChangedEventArgs e)
    {   double ten = cTensile.Text.ToDouble();
        // Accepts values from 100 to 1700; anything else flags the box and leaves the material
        // unchanged.
        if(ten<100 || ten>1700)
        {   SetError(cTensile, true);
            return;
        }
        SetError(cTensile, false);
        mMatl.Tensile = (float)ten;
        mDirty = true;
    }

    void OnTBGotFocus(object sender, RoutedEventArgs e)
    {   var tb = sender as TextBox;
        tb?.SelectAll();
    }

    void ToggleMagnetic(object sender, RoutedEventArgs e)
    {   mMatl.Magnetic = cMagnetic.IsChecked!.Value;
        mDirty = true;
    }

    Material FindMaterial(string name)
    {   var m = Material.Find(name,fallback:true);
        // Matches Name, DisplayName, NCName or any alias, ignoring case.
        var m2 = Material.All.FirstOrDefault(a => a.Name.EqualsIC(name) || a.DisplayName.EqualsIC(name)
        || a.NCName.EqualsIC(name) || a.AltNames.Any(b => b.EqualsIC(name)));
        // If the lookup with fallback and the direct scan disagree, the scan wins. For example,
        // when Find falls back to some material but no material actually has that name, the result
        // is null and the name counts as free.
        if(m?.Id != m2?.Id)
            return m2;
        return m;
    }

    void FillMaterials(int idx)
    {   cMatl.Items.Clear();
        // Keeps the index in range, so -1 selects the first material.
        idx = idx.Clamp(0,Material.All.Count-1);
        // All materials sit under one expanded root node, each tagged with its Material so that
        // OnMatlSelected can find it.
        var tvi = new TreeViewItem {Header=868.XL(), IsExpanded=true};
        cMatl.Items.Add(tvi);
        for(int i=0; i<Material.All.Count; ++i)
        {   var mat = Material.All[i];
            tvi.Items.Add(new TreeViewItem {Header=mat.DisplayName, Tag=mat, IsSelected=i==idx});
        }
    }

    void SetError(TextBox tb, bool error, string msg=null)
    {   tb.Background = error ? FBrush.CtrlErrBgrd : Brushes.White;
        tb.ToolTip = msg;
    }
}
