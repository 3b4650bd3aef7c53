using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace Dradetor
{
  class MaterialEdit : PXWindow
  {
    static string mSelectedMaterial;
    ComboBox mCbMaterial;
    TextBox mRawMaterial;
    Controls.PXSpinBox mRawMtlThickness;
    Grid mGrid;
    ComboBox mCbFilm;
    ComboBox mCbTreatment;
    ComboBox mCbSurface;
    EFilm mFilm;
    ETreatment mTreament;
    ESurface mSurface;
    MaterialEdit()
    {
      Init(XLator.XL(Str.AddMaterial), EFlag.ModalWindow | EFlag.Button1 | EFlag.Button2);
      MinWidth = 415;
      MaxWidth = 500;
      SizeToContent = SizeToContent.WidthAndHeight;
      WindowStartupLocation = WindowStartupLocation.CenterOwner;
      Loaded += (a, b) => Init();
      Closing += OkToClose;
      Name = "AddMaterialWindow";
    }
    void Init()
    {
      Panel.SetMargin(8,2);
      var dock = new DockPanel();
      Panel.Add(dock);

      var title = Str.Raw_Material;
      
      dock.Add(UI.MakeLabel(title));
      var wGrid = mGrid = new Grid { HorizontalAlignment = HorizontalAlignment.Right }
                         .AddColumn(new GridLength(30, GridUnitType.Star))
                         .AddColumn(4)               // spacer
                         .AddColumn(new GridLength(70, GridUnitType.Star))
                         .SetMargin(8);
      dock.Add(wGrid);
      var materials = Material.GetAll();
      materials = materials.OrderBy(ob=>ob.Name).ToList();
      var grid = wGrid;
      AddRow(grid, mCbMaterial = new ComboBox { Width = 100, ItemsSource = materials, IsEditable = true, MaxDropDownHeight = 300 }.SetPadding(1), Str.Material_Name);
      mCbMaterial.KeyUp += KeyStrokeMade;

      var material = materials.FirstOrDefault(e => e.Name == mSelectedMaterial);
      if (material == null)
        mCbMaterial.SelectedIndex = 0;
      else
        mCbMaterial.SelectedItem = material;

      AddRow(grid, mRawMaterial = new Controls.PXTextBox { Text = "" }, Str.Raw_Material);
      var incMtl = (PX.Unit == EUnit.Inch ? 0.01 : 0.1).ToMM();
      var precMtl = Math.Max(PX.Unit == EUnit.Inch ? 3 : 2, PX.Env.UIDecimals);
      var incMax = PX.Unit == EUnit.Inch ? 0.1.ToMM() : 1;
      AddRow(grid, mRawMtlThickness = new Controls.PXSpinBox(incMax, incMtl, 210, incMtl, UI.UnitScale, decimals: precMtl) { MinWidth = 70, Margin = new Thickness(2) }, Str.Raw_Mtl_Thickness);
      AddRow(grid, mCbSurface = UI.MakeCombo<ESurface>().SetWidth(100).SetPadding(1), Str.Surface);
      mCbSurface.SelectedIndex = (int)mSurface;
      AddRow(grid, mCbFilm = UI.MakeCombo<EFilm>().SetWidth(100).SetPadding(1), Str.Films);
      mCbFilm.SelectedIndex = (int)mFilm;
      AddRow(grid, mCbTreatment = UI.MakeCombo<ETreatment>().SetWidth(100).SetPadding(1), Str.Surface_Treatment);
      mCbTreatment.SelectedIndex = (int)mTreament;
      mGrid.Children[1].Focus();
      if (BA.Testing) Close();
    }
    void OkToClose(object sender, System.ComponentModel.CancelEventArgs e)
    {
      if (Cancelled) return;
      try
      {
        this.ClearError();
        RM = null;
        var material = (mCbMaterial.SelectedItem as Material)?.Name.Trim();
        var rawMaterial = mRawMaterial.Text.Trim();
        if (material.IsBlank())
        {
          material = mCbMaterial.Text.Trim();
          if (material.IsBlank())
            this.SetError(mCbMaterial, Str.Material_name_cannot_be_blank);
        }
        if (rawMaterial.IsBlank())
          this.SetError(mRawMaterial, Str.Raw_material_name_cannot_be_blank);
        if (this.HasErrors()) return;
        var mat = Material.Find(material);
        if (mat == null)
        {
          if (Material.AddMaterial(material))
          {
            mat = Material.Find(material);
          }
        }
        else
          material = mat.Name;
        if (mat == null)
        {
          this.SetError(mCbMaterial, Str.Material_name_cannot_be_blank);
          return;
        }
        mSelectedMaterial = material;
        float thick = (float)mRawMtlThickness.Value;
        var existing = RawMaterial.Find(rawMaterial);
        var film = (EFilm)mCbFilm.SelectedIndex;
        var treatment = (ETreatment)mCbTreatment.SelectedIndex;
        var surface = (ESurface)mCbSurface.SelectedIndex;
        if (existing != null)
        {
          this.SetError(mRawMaterial, Str.This_is_already_used);
          return;
        }
        else
        {
          if (RawMaterial.AddRawMaterial(material, rawMaterial, thick, film, treatment, surface))
          {
            RM = RawMaterial.Find(rawMaterial);
            return;
          }
          else
          {
            this.SetError(mRawMaterial, Str.Raw_material_name_cannot_be_blank);
            return;
          }
        }
      }
      finally
      {
        e.Cancel = this.HasErrors() && !BA.Testing;
      }
    }
    void KeyStrokeMade(object sender, KeyEventArgs e)
    {
      var comboBox = ((ComboBox)sender);
      if ((e.Key == Key.Back || e.Key == Key.Delete) && comboBox.SelectedItem != null)
      {
        var textBox = comboBox.Template.FindName("PART_EditableTextBox", comboBox) as TextBox;
        string text = comboBox.Text;
        comboBox.SelectedItem = null;
        comboBox.Text = text;

        textBox.CaretIndex = textBox.Text.Length;
      }
    }
    public RawMaterial RM { get; private set; }
    void AddRow( Grid grid, Control txt, Str str = 0)
    {
      var row = grid.AddRow();
      if (str != 0)
      {
        var lbl = UI.MakeLabel(str).Set(HorizontalAlignment.Right).SetMargin();
        grid.Add(lbl, row, 0);
        lbl.Target = txt;
      }
      txt.SetMargin().SetWidth(200);
      txt.Background = FBrush.CtrlBgrd;
      txt.KeyDown += (o, e) =>
      {
        if (e.Key == Key.Enter)
        {
          Close();
          e.Handled = true;
        }
      };
      grid.Add(txt, row, 2);
    }
    void AddRow(Grid grid, Controls.PXSpinBox txt, Str str = 0)
    {
      var row = grid.AddRow();
      if (str != 0)
      {
        var lbl = UI.MakeLabel(str).Set(HorizontalAlignment.Right).SetMargin();
        grid.Add(lbl, row, 0);
        lbl.Target = txt;
      }
      txt.SetMargin().SetWidth(200);
      txt.Background = FBrush.CtrlBgrd;
      txt.KeyDown += (o, e) =>
      {
        if (e.Key == Key.Enter)
        {
          Close();
          e.Handled = true;
        }
      };
      grid.Add(txt, row, 2);
    }
    public static RawMaterial Do()
    {
      var wMaterialEdit = new MaterialEdit();
      PX.RunDialog(wMaterialEdit);
      if (wMaterialEdit.RM != null)
        Material.SaveAll();
      return wMaterialEdit.RM;
    }
  }
  public class SheafCascadeDlg : PXWindow
  {
    Sheaf mSheaf;
    SH mSH;
    System.Windows.Controls.Border mFieldName = new Border { Margin = Geo.Thk(12, 0, 0, 6)};
    System.Windows.Controls.Grid mGrid = new Grid { Margin = Geo.Thk(6), HorizontalAlignment = HorizontalAlignment.Right};
    SheafCascadeDlg(Sheaf sheaf, SH sh)
    {
      mSheaf = sheaf;
      mSH = sh;
      Init("Trace value");
      Panel.Add(mFieldName, Dock.Top);
      Panel.Add(mGrid, Dock.Bottom);
      mGrid.ColumnDefinitions.Add(new ColumnDefinition());
      mGrid.ColumnDefinitions.Add(new ColumnDefinition());
      mGrid.ColumnDefinitions.Add(new ColumnDefinition());

      var fName = UI.MakeTextBlock(XLator.XL(sh));
      fName.FontWeight = FontWeights.Bold;
      mFieldName.Child = fName;

      ISheafSite site = mSheaf.Site;
      var hierarchy = new List<ISheafSite>();

      do
      {
        hierarchy.Insert(0, site);
        site = site.SHParent;
      } while (site != null);

      object value = "";
      object o3 = "";
      for (int i = 0; i < hierarchy.Count; i++)
      {
        site = hierarchy[i];
        var hName = UI.MakeTextBlock(site.SHName);
        hName.TextAlignment = TextAlignment.Right;
        hName.VerticalAlignment = VerticalAlignment.Center;
        hName.Margin = new Thickness(8, 0, 6, 0);
        mGrid.RowDefinitions.Add(new RowDefinition());
        mGrid.Add(hName, i, 0);

        bool local = false;
        if (site.SHDict != null)
          local = site.SHDict.TryGetValue(mSH, out o3);
        if (local)
          value = o3;

        Type type = value.GetType();
        if (type == typeof(Double) || type == typeof(float))
        {
          var sb = new Controls.PXSpinBox(PX.Convert<float>(value), -99999, 99999, 0.1, 1, decimals: -1) { MinWidth = 70, Margin = new Thickness(2) };
          if (!local)
            sb.Foreground = PX.Gray(0x90).ToBrush();
          mGrid.Add(sb, i, 1);
        }
        else
        {
          var tb = new TextBox { Text = value.ToString(), MinWidth = 60 };
          mGrid.Add(tb, i, 1);
        }
        if (i == 0)    // this is base value
        {
          var image = UI.GetUIIcon("lock", 14).ToImage().SetMargin(4, 0, 0, 0);
          image.VerticalAlignment = VerticalAlignment.Center;
          image.ToolTip = "This value cannot be edited.";
          mGrid.Add(image, i, 2);
        }
        else if (local)
        {
          var image = UI.GetUIIcon("delete", 14).ToImage().SetMargin(4, 0, 0, 0);
          image.VerticalAlignment = VerticalAlignment.Center;
          image.ToolTip = "Click here to clear this value.";
          mGrid.Add(image, i, 2);
        }
      }
      var pos = UI.GetMousePos() + new Vector(2, 2);
      Left = pos.X;
      Top = pos.Y;
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
      if (e.Key == Key.Escape)
      {
        Close();
      }
    }
    public static void Run(System.Windows.Window owner, Sheaf sheaf, string field)
    {
      if (Enum.TryParse(field, out SH sh))
      {
        var dlg = new SheafCascadeDlg(sheaf, sh) { Owner = owner };
        PX.RunDialog(dlg);
      }
    }
  }
  public class SheafEdit : PXWindow
  {
    SheafPanel mUI;
    public SheafEdit(Sheaf sheaf, int caption, ISheafEditFilter filter = null)
    {
      Init(XLator.XL(caption));
      MinWidth = 400;
      MinHeight = 200;
      Width = 700;
      Height = 500;
      Top = 64; Left = 64;     // default location
      Panel.Add(mUI = new SheafPanel(sheaf,caption,filter));
      new WindowPosMemo(this, "SheafEdit:"+caption.ToString());
      new Resizer8Way(this);
    }
    public Type StartAt { get => mUI.StartAt; set => mUI.StartAt = value; }
    protected override void OnKeyDown(KeyEventArgs e)
    {
      if (e.Key == Key.Enter || e.Key == Key.Escape || e.Key == Key.Escape)
      {
        e.Handled = true;
        Close();
      }
    }
    public void Run() => PX.RunDialog(this);
  }
}
