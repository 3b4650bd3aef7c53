/*
 * A WPF dialog for defining a bending tool in two ways. One way is a parametric side view driven
 * by numeric edits. The other is a DXF outline imported from disk. The tool-type combo picks a
 * template from mTemplates, and that template decides which data controls are built in
 * mToolParamsDp. Any change to those controls is copied into mDict by OnKeyChanged. MetricChanged
 * then rebuilds mTool from the drawing edits, applies mDict through SetMTool, and draws the side
 * view with UpdateTool. Create saves mTool to a temporary file and passes it to BToolArvDlg, and
 * Export writes it as DXF.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Flux.API;
using Flux.Controls;
namespace Flux.App {
using BTool = Flux.API.BTool;
using BPunch = Flux.API.BPunch;
using BDie = Flux.API.BDie;
using BParametric = Flux.API.BParametric;
public partial class BToolCreatorDlg : Window
{
    /// <summary>
    /// Opens the dialog through BA.RunDialog.
    /// </summary>
    public static void Run() { BA.RunDialog(new BToolCreatorDlg()); }

    //---------------------------------
    // Members
    //---------------------------------
    Pline[]                                             mSideView       = null;
    /// <summary>
    /// True only while SetToEdit writes a value, so a MetricChanged raised by that write returns at
    /// once instead of rebuilding the tool in the middle of an update.
    /// </summary>
    bool                                                miSettingMetric = false;
    const int                                           LabelWidth = 50, TextWidth = 75, EditHeight = 25;
    /// <summary>
    /// Six drawing types; the selected index is also read by UpdateToolType, GetDrawingShapeType,
    /// SetDefaultMetrics and the help-image table, so their order must stay in step with those
    /// mappings.
    /// </summary>
    string[]                                            mDrawingChoices = new string[] { 747.XL(), 8533.XL(), 8534.XL(), 8535.XL(), 8536.XL(), 8537.XL() };
    /// <summary>
    /// Every FNumericEdit of the parametric drawing; the lookups by Tag (GetFromEdit, SetFromEdit,
    /// SetToEdit) search this list.
    /// </summary>
    List<UIElement>                                     mDrawingParams  = new();
    System.Windows.Shapes.Path                          mToolPath       = new() { Stroke = Brushes.Black, StrokeThickness = 2, Fill = Brushes.Gray };
    BTool.EKind                                         mKind           = BTool.EKind.Die;
    ComboBox                                            mDrawingType    = null;
    Drawing2                                            mDwg            = null;
    ComboBox                                            mToolType       = null;
    BTool                                               mTool           = null;
    /// <summary>
    /// Current tool-data values keyed by control Tag, such as "NAME" or "UPPER"; OnKeyChanged
    /// rebuilds it and SetMTool applies it.
    /// </summary>
    Dictionary<string, string>                          mDict           = new Dictionary<string, string>();
    List<UIElement>                                     mToolParams     = new List<UIElement>();
    /// <summary>
    /// Template currently selected in the tool-type combo; the default pair has a null list until
    /// OnTemplateChange sets it.
    /// </summary>
    KeyValuePair< EBToolCreatorTemplates, List<string>> mTemplate       = new KeyValuePair< EBToolCreatorTemplates, List<string>>();
    /// <summary>
    /// For each template, the ordered entries to build: "FLAVOR=" entries are stored in mDict,
    /// all-digit entries become help text, and the rest name a data control added by
    /// AddToolDataParameter.
    /// </summary>
    Dictionary<EBToolCreatorTemplates, List<string>>    mTemplates      = new Dictionary<EBToolCreatorTemplates, List<string>>
                                                                         { { EBToolCreatorTemplates.Die,                new List<string> { "LOWER" } },
                                                                           { EBToolCreatorTemplates.Punch,              new List<string> { "UPPER" } },
                                                                           { EBToolCreatorTemplates.HemPunch,           new List<string> { "FLAVOR=HemPunch", "8515", "UPPER", "PARAMS" } },
                                                                           { EBToolCreatorTemplates.HemBlockDie,        new List<string> { "FLAVOR=HemBlock", "8516", "PARAMS" } },
                                                                           { EBToolCreatorTemplates.ZDie,               new List<string> { "FLAVOR=ZBendDie", "LOWER", "WZGTYP", "RADIUS", "ANGLE", "VWIDTH", "PARAMS" } },
                                                                           { EBToolCreatorTemplates.ZPunch,             new List<string> { "FLAVOR=ZBendPunch", "UPPER", "WZGTYP", "RADIUS", "ANGLE", "VWIDTH", "PARAMS" } },
                                                                           { EBToolCreatorTemplates.RadiusPunch,        new List<string> { "FLAVOR=RShaft", "8517", "UPPER", "PARAMS", "HEIGHT" } },
                                                                           { EBToolCreatorTemplates.EVFHemDie,          new List<string> { "FLAVOR=IOHemDie", "8518", "LOWER", "PARAMS" } },
                                                                           { EBToolCreatorTemplates.EVFHemPunch,        new List<string> { "FLAVOR=IOHemPunch", "8519", "UPPER", "PARAMS" } },
                                                                           { EBToolCreatorTemplates.RollbendDie,        new List<string> { "FLAVOR=WingDie", "8520", "LOWER", "HEIGHT", "RADIUS", "ANGLE", "VWIDTH", "PARAMS" } },
                                                                           { EBToolCreatorTemplates.SelfHemDie,         new List<string> { "FLAVOR=SelfHemDie", "8521", "LOWER", "PARAMS" } },
                                                                           { EBToolCreatorTemplates.DoubleVDie,         new List<string> { "FLAVOR=DoubleV", "LOWER", "RADIUS", "ANGLE", "VWIDTH", "YSHIFT", "ORDERNO2" } },
                                                                           { EBToolCreatorTemplates.SpringHemmingDie,   new List<string> { "FLAVOR=SpringHem", "8522", "LOWER", "PARAMS" } },
                                                                           { EBToolCreatorTemplates.PunchAdapter,       new List<string> { "8523", "UPPER", "LOWER", "HEIGHT" } },
                                                                           { EBToolCreatorTemplates.DieAdapter,         new List<string> { "UPPER", "LOWER", "HEIGHT" } },
                                                                           { EBToolCreatorTemplates.BladeHolder,        new List<string> { "FLAVOR=HemPunch", "8524", "UPPER", "LOWER", "PARAMS", "HEIGHT" } },
                                                                           { EBToolCreatorTemplates.RadiusHolder,       new List<string> { "FLAVOR=RHolder", "8525", "UPPER", "LOWER", "PARAMS", "HEIGHT" } },
                                                                           { EBToolCreatorTemplates.DoubleVHolder,      new List<string> { "FLAVOR=DVHolder", "8526", "UPPER", "LOWER", "PARAMS", "HEIGHT" } },
                                                                         };
    //---------------------------------
    // Constructor
    //---------------------------------
    public BToolCreatorDlg()
    {
        InitializeComponent();
        // Places the window at 96,96 from the top-left before the header controls are built.
        FX.SetWindowPositionFromTopLeft(this, 96, 96);
        ALib.InitWindow(this, FXWindow.EFlag.NoMinMax | FXWindow.EFlag.NoResize);
       
        ALib.TranslateCtrls(this, "cCaption|8501|btnImport|8539|btnExport|8540|btnCreate|8541");

        // Builds the two selector combos; no tool exists until a template or drawing type is
        // picked.
        PopulateUI();
    }

    //---------------------------------
    // Privates
    //---------------------------------
    private void PopulateUI()
    {
        // Both drawing panels are emptied, so after this call Validate keeps Export and Create
        // disabled until a new side view is drawn.
        mDrawingParamsHeader.Children.Clear();
        mDrawingDp.Children.Clear();

        // The tool-type selector is built only once; later calls, such as from the button
        // DeactivateParametricDrawing adds, rebuild only the drawing-type selector.
        if (mToolType == null)
        {
            var lblToolType = new Label() { Content = 8502.XL(), FontWeight = FontWeights.Bold };
            Grid.SetColumn(lblToolType, 0);
            mToolType = new ComboBox() { Margin = new Thickness(0, 0, 0, 3) };
            // The items are the texts of the dictionary keys in insertion order, and GetToolType
            // relies on that order when it compares the selected index with enum values.
            mToolType.ItemsSource = mTemplates.Keys.Select(k => k.XL()).ToList();
            mToolType.SelectionChanged += (o, e) => OnTemplateChange(o, e);
            Grid.SetColumn(mToolType, 1);
            var toolTypeGrid = new Grid();
            toolTypeGrid.ColumnDefinitions.Add(new ColumnDefinition());
            toolTypeGrid.ColumnDefinitions.Add(new ColumnDefinition());
            DockPanel.SetDock(toolTypeGrid, Dock.Top);
            toolTypeGrid.Children.Add(lblToolType);
            toolTypeGrid.Children.Add(mToolType);
            mToolDataHeader.Children.Add(toolTypeGrid);
            mToolDataHeader.Add(new Border());
        }

        var lblDrType = new Label() { Content = 8503.XL(), FontWeight = FontWeights.Bold };
        Grid.SetColumn(lblDrType, 0);
        // A fresh combo replaces mDrawingType, so its selection is reset and no drawing parameters
        // exist until the user picks a type again.
        mDrawingType = new ComboBox() { Margin = new Thickness(0, 0, 0, 3) };
        mDrawingType.ItemsSource = mDrawingChoices;
        mDrawingType.SelectionChanged += (o, e) => UpdateDrawingParameterUI(o, e);
        Grid.SetColumn(mDrawingType, 1);
        var drTypeGrid = new Grid();
        drTypeGrid.ColumnDefinitions.Add(new ColumnDefinition());
        drTypeGrid.ColumnDefinitions.Add(new ColumnDefinition());
        DockPanel.SetDock(drTypeGrid, Dock.Top);
        drTypeGrid.Children.Add(lblDrType);
        drTypeGrid.Children.Add(mDrawingType);
        mDrawingParamsHeader.Children.Add(drTypeGrid);
        mDrawingParamsHeader.Add(new Border());
    }

    private Label MakeLabel(string content) => new Label() { Content = content, Width = LabelWidth };

    /// <summary>
    /// Leaves parametric mode for an imported outline: with mDrawingParamsDp empty, DrawingEnabled
    /// is false and MetricChanged stops rebuilding the tool; the added button restores the
    /// drawing-type selector via PopulateUI.
    /// </summary>
    private void DeactivateParametricDrawing()
    {
        mDrawingParams.Clear();
        mDrawingParamsDp.Children.Clear();
        mDrawingHelpImage.Children.Clear();
        mDrawingParamsHeader.Children.Clear();

        var btn = new Button() { Content = "Switch to parametric drawing", Margin =new Thickness(2), HorizontalAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
        btn.Measure(new Size(100, 100));
        btn.Padding = new Thickness(10, 0, 10, 0);
        btn.Click += (o, e) => { PopulateUI(); };
        mDrawingParamsHeader.Children.Add(btn);
    }

    /// <summary>
    /// Export and Create are enabled only when mDrawingDp holds something, which is the tool path
    /// that UpdateTool adds.
    /// </summary>
    private void Validate()
    {
        bool enable = false;
        if (mDrawingDp.Children.Count > 0)
        {
            enable = true;
        }
        btnExport.IsEnabled = enable;
        btnCreate.IsEnabled = enable;
    }
    /// <summary>
    /// Applies mDict to mTool. Each non-blank value is trimmed and its lowercased key is matched
    /// first against die-only, then punch-only, then common properties. A key with no case, such as
    /// "flavor", is ignored.
    /// </summary>
    void SetMTool()
    {
        // At most one of these casts succeeds; for an adapter both are null and only the common
        // switch applies.
        BDie? iDie = mTool as BDie;
        BPunch? iPunch = mTool as BPunch;
        foreach (var o in mDict)
        {
            if (!o.Value.IsBlank()) Set(o.Key.ToLower(), o.Value.Trim());
        }
        // Every tool gets the same ten standard catalog pieces, from 25 to 500, each with quantity
        // 1.
        string[] lengths = { "25", "30", "35", "40", "45", "50", "100", "200", "300", "500" };
        mTool!.Q.CatalogSet = lengths.Select(a => new Flux.BTool.CatalogPiece { Length = a.ToFloat(), Kind = Flux.BTool.EPiece.Std, Qty = 1 }).ToArray();

        void Set(string key, string value)
        {
            // Returns null as soon as one CSV part fails to parse, so "1,2,x" leaves SplParams at
            // its old value instead of storing a partial array.
            float[]? SplitToFloats()
            {
                var parts = value.SplitCSV();
                var result = new float[parts.Length];
                for (int i = 0; i < parts.Length; i++)
                    if (!float.TryParse(parts[i], out result[i])) return null;
                return result;
            }
            if (iDie != null)
                switch (key)
                {
                    case "yshift": iDie.Q2.YShift = value.ToFloat(0); return;
                    // Enum.Parse throws for a name outside the enum, so the value must be an exact
                    // member name.
                    case "vwidthtype": iDie.Q2.VWidthType = Enum.Parse<Flux.BDie.EVWidthType>(value); return;
                    case "vwidth": iDie.Q2.VWidth = value.ToFloat(); return;
                    case "hemblockpos": iDie.Q2.HemBlockMountPos = value.ToFloat(); return;
                    case "radius": iDie.Q2.Radius = value.ToFloat(); return;
                    case "angle": iDie.Q2.Angle = value.ToFloat(); return;
                }
            if (iPunch != null)
                switch (key)
                {
                    case "radius": iPunch.Q2.Radius = value.ToFloat(); return;
                    case "angle": iPunch.Q2.Angle = value.ToFloat(); return;
                }
            switch (key)
            {
                case "name": mTool.Q.Name = value; return;
                case "tonnage": mTool.Q.MaxLoad = value.ToFloat(); return;
                // The valency combos list names taken from EBValency itself, so their values parse
                // here.
                case "upper": mTool.Q.TopValency = Enum.Parse<EBValency>(value); return;
                case "lower": mTool.Q.BottomValency = Enum.Parse<EBValency>(value); return;
                case "params": mTool.Q.SplParams = SplitToFloats() ?? mTool.Q.SplParams; return;
                case "height": mTool.Q.Height = value.ToFloat(); return;
                case "alttoolgroup": mTool.Q.AltToolGroup = value; return;
                case "toolgroup": mTool.Q.ToolGroup = value; return;
                // short.Parse throws on a non-numeric value; any value set here is overwritten by
                // GetWzgTyp at the end of SetMTool.
                case "wzgtyp": mTool.Q.WZGTyp = short.Parse(value); return;
                case "shortname": mTool.Q.ShortName = value; return;
                case "installheight": mTool.Q.InstallHeight = value.ToFloat(); return;
                // Flags are true only for the exact string "1", which is what ExtractDataParameter
                // produces for a ticked checkbox.
                case "canflip": mTool.Q.CanFlip = value == "1"; return;
                case "group": mTool.Q.Group = value; return;
                case "fliptogether": mTool.Q.FlipTogether = value == "1"; return;
                case "iscoining": mTool.Q.IsCoining = value == "1"; return;
            }
        }
        // These run after the dictionary loop and the catalog, so the owner and the template's
        // WZGTyp always win over values taken from mDict.
        mTool.Q.Owner = new BToolLibrary();
        mTool.Q.WZGTyp = GetWzgTyp();
    }

    /// <summary>
    /// Maps the selected template to a fixed WZGTyp code; for example ZDie and ZPunch both give 46,
    /// and the default pair with no template gives 0.
    /// </summary>
    short GetWzgTyp()
    {
        switch (mTemplate.Key)
        {
            case EBToolCreatorTemplates.Die:
            case EBToolCreatorTemplates.HemBlockDie:
            case EBToolCreatorTemplates.EVFHemDie:
            case EBToolCreatorTemplates.SelfHemDie:
            case EBToolCreatorTemplates.DoubleVDie:
            case EBToolCreatorTemplates.SpringHemmingDie:
                return 39;
            case EBToolCreatorTemplates.Punch:
            case EBToolCreatorTemplates.HemPunch:
            case EBToolCreatorTemplates.EVFHemPunch:
                return 38;
            case EBToolCreatorTemplates.RollbendDie:
                return 50;
            case EBToolCreatorTemplates.RadiusHolder:
                return 43;
            case EBToolCreatorTemplates.PunchAdapter:
            case EBToolCreatorTemplates.DieAdapter:
            case EBToolCreatorTemplates.DoubleVHolder:
                return 45;
            case EBToolCreatorTemplates.ZDie:
            case EBToolCreatorTemplates.ZPunch:
                return 46;
            case EBToolCreatorTemplates.BladeHolder:
                return 44;
            case EBToolCreatorTemplates.RadiusPunch:
                return 40;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Every edit made here is registered in mDrawingParams and rebuilds the tool through
    /// MetricChanged when it loses focus; the tag is the key that the lookups and the default
    /// strings use.
    /// </summary>
    FNumericEdit MakeNumericEdit(string tag, double value = double.NaN, double width = TextWidth, double height = EditHeight, double min = double.NaN, double max = double.NaN)
    {
        var fNumericEdit = new FNumericEdit(value, width, height, min, max, -1, false, tag);
        fNumericEdit.LostFocus += (o, e) => MetricChanged(o, e);
        mDrawingParams.Add(fNumericEdit);
        return fNumericEdit;
    }

    Grid MakeDrawingParameter(Label lbl, FNumericEdit fNumeric)
    {
        var grid = new Grid();
        // Fixed pixel columns keep label and edit aligned across all rows.
        grid.AddColumn(LabelWidth, GridUnitType.Pixel).AddColumn(TextWidth, GridUnitType.Pixel);
        grid.Add(lbl, 0, 0);
        grid.Add(fNumeric, 0, 1);
        grid.Margin = new Thickness(0);
        return grid; 
    }

    /// <summary>
    /// Puts several parameter cells side by side in one centered row.
    /// </summary>
    void AddLine(Grid[] grids)
    {
        var grid = new Grid();
        grid.AddCells(grids.Length, 0);
        for (int i = 0; i < grids.Length; i++)
            grid.Add(grids[i], 0, i);
        AddLine(grid);
    }

    void AddLine(Grid grid)
    {
        grid.HorizontalAlignment = HorizontalAlignment.Center;
        grid.Height = EditHeight;
        // Docking each row at the top stacks the rows in the order they are added.
        mDrawingParamsDp.Add(grid, Dock.Top);
    }

    /// <summary>
    /// Index 0 gives Die, 1 to 3 give Punch, 4 gives PushDown and 5 gives DownPush; any other
    /// index, such as -1, leaves mKind unchanged.
    /// </summary>
    void UpdateToolType()
    {
        switch (mDrawingType.SelectedIndex)
        {
            case 0: mKind = BTool.EKind.Die; break;
            case 1:
            case 2:
            case 3: mKind = BTool.EKind.Punch; break;
            case 4: mKind = BTool.EKind.PushDown; break;
            case 5: mKind = BTool.EKind.DownPush; break;
        }
    }

    /// <summary>
    /// Rebuilds the parametric edits for the chosen drawing type. It fills them with defaults, then
    /// builds and draws the tool once.
    /// </summary>
    void UpdateDrawingParameterUI(object sender, RoutedEventArgs e)
    {
        mDrawingParamsDp.Children.Clear();
        mDrawingHelpImage.Children.Clear();
        mDrawingParams.Clear();
        UpdateToolType();
        // Count of generic L rows; for example Punch with DrawingType 3 gets L1 to L13, while the
        // other punch types get L1 to L8.
        var nExtraLines = 0;
        switch (mKind)
        {
            case BTool.EKind.Die:
                AddLine(MakeDrawingParameter(MakeLabel("Alpha"), MakeNumericEdit("Alpha", min:0, max:180)));
                AddLine(MakeDrawingParameter(MakeLabel("V"), MakeNumericEdit("V", min: 0, max: 200)));
                AddLine(MakeDrawingParameter(MakeLabel("R"), MakeNumericEdit("R", min: 0, max: 200)));
                AddLine(MakeDrawingParameter(MakeLabel("H"), MakeNumericEdit("H", min: 0, max: 500)));
                nExtraLines = 9;
                break;
            case BTool.EKind.Punch:
                AddLine(MakeDrawingParameter(MakeLabel("Alpha"), MakeNumericEdit("Alpha", min: 0, max: 180)));
                AddLine(MakeDrawingParameter(MakeLabel("R"), MakeNumericEdit("R", min: 0, max: 180)));
                AddLine(MakeDrawingParameter(MakeLabel("H"), MakeNumericEdit("H", min: 0, max: 500)));
                nExtraLines = DrawingType == 3 ? 13 : 8;
                break;
            case BTool.EKind.PushDown:
            case BTool.EKind.DownPush:
                // These kinds add L1 and L2 themselves and keep nExtraLines at 0, so the loop
                // below adds nothing.
                AddLine(MakeDrawingParameter(MakeLabel("H"), MakeNumericEdit("H", min: 0, max: 500)));
                AddLine(MakeDrawingParameter(MakeLabel("L1"), MakeNumericEdit("L1")));
                AddLine(MakeDrawingParameter(MakeLabel("L2"), MakeNumericEdit("L2")));
                break;
        }
        // i is declared outside the loop because the local GetPara captures it. With nExtraLines = 9
        // the labels and tags run L1 to L9.
        var i = 1;
        for (; i <= nExtraLines; i++)
            AddLine(new Grid[] { GetPara(0) });
        // Passing false writes every default unconditionally, so a freshly built edit never starts
        // empty.
        SetDefaultMetrics(false);
        // The trailing Border fills the rest of the DockPanel and also leaves DrawingEnabled true.
        mDrawingParamsDp.Children.Add(new Border());
        // Called with null sender only to build and draw the first tool from the defaults.
        MetricChanged(null, null);
        // Runs after MetricChanged because the punch help image depends on the TopValency of the
        // tool just built.
        UpdateParametricDrawingHelp();
        // Reads i when called, not when declared, so each loop pass labels its row with the
        // current counter.
        Grid GetPara(int d) => MakeDrawingParameter(MakeLabel($"L{i + d}"), MakeNumericEdit($"L{i + d}"));
    }

    void UpdateParametricDrawingHelp()
    {
        // The file name is chosen by drawing-type index; an index outside 0 to 5 throws here,
        // before the try.
        var file = new string[] { "PDie", "PPunch0", "PPunch1", "PPunch2", "PDieHolder", "PPunchHolder" }[mDrawingType.SelectedIndex];
        // For example, index 2 with a top valency that is not a shoulder type gives
        // "PPunch1_Head".
        if (IsPunchCustomTool)
            file += IsShoulderPunch ? "_Shoulder" : "_Head";
        try
        {
            var img = new System.Windows.Controls.Image();
            // When the stream is null the empty Image is still added; any exception while loading
            // is swallowed, so the help picture is just missing.
            using (var stream = BA.OpenRead($"wad:core/bend/toolcreator/drawingparametric/light.{file}.png"))
                if (stream != null)
                    img.Source = UI.LoadBitmapFromStream(stream);
            img.Margin = new Thickness(10);
            mDrawingHelpImage.Children.Add(img);
        }
        catch {  }
    }

    /// <summary>
    /// Rebuilds mTool from the drawing edits and mDict, then redraws it. It runs only when a
    /// drawing type is selected and parametric edits exist.
    /// </summary>
    void MetricChanged(object sender, RoutedEventArgs e)
    {
        if (mDrawingType.SelectedIndex < 0 || !DrawingEnabled) return;
        if (miSettingMetric) return;
        // Refills only the edits whose text is blank, so the user's own entries survive.
        SetDefaultMetrics(true);
        // Only Alpha may be zero. For R, H and V a value at or below 1e-6 falls back to the
        // default, so R set to 0 becomes 1. A missing edit yields 1 from the one-argument
        // overload, so a Punch, which has no V edit, gets vwidth 1.
        float alpha = GetFromEdit("Alpha", 30f, true); float radius = GetFromEdit("R", 1f); float height = GetFromEdit("H", 120); float  vwidth = GetFromEdit("V", 6);
        //---
        mDict.TryGetValue("NAME", out string? iName );
        mDict.TryGetValue("TONNAGE", out string? iTonnage);
        mDict.TryGetValue("UPPER", out string? iUpper);
        mDict.TryGetValue("LOWER", out string? iLower);
        mDict.TryGetValue("COINING", out string? iCoining);
        //---
        if (iName.IsBlank()) iName = "T1";
        if (iTonnage.IsBlank()) iTonnage = "800";
        if (!Enum.TryParse(iUpper, out EBValency iUpperVal)) iUpperVal = EBValency.PC_0S;
        if (!Enum.TryParse(iLower, out EBValency iLowerVal)) iLowerVal = EBValency.DV;
        //---
        var args = new Dictionary<string, string>
        {
            ["Angle"] = alpha.ToString(),
            ["Radius"] = radius.ToString(),
            ["Kind"] = mKind.ToString(),
            ["TopValency"] = iUpperVal.ToString(),
            ["BotValency"] = iLowerVal.ToString(),
            ["VWidth"] = vwidth.ToString(),
            ["Name"] = iName.Trim(),
            ["MaxLoad"] = iTonnage!,
            ["Priority"] = "Normal",
            ["Robust"] = iCoining!,
            ["Pieces"] = "20,50,100",
            ["Height"] = height.ToString(),
        };
        // For alpha equal to 180 under EQ, radius and V width are sent as zero.
        if (180.0.EQ(alpha)) {
            args["Radius"] = "0";
            args["VWidth"] = "0";
        }
        // Replaces mTool with a new tool of the drawing's shape type, so anything set on the old
        // instance is lost unless it is reapplied below.
        mTool = BTool.GetTool(GetDrawingShapeType(), args);
        // Must run before SetFromEdit and Build, because it sets the valencies, params and owner
        // that the new tool carries.
        SetMTool();
        // Only names with an existing edit are copied; a Die drawing has L1 to L9, so H2 and L10
        // to L13 are skipped.
        SetFromEdit("L1"); SetFromEdit("L2"); SetFromEdit("L3"); SetFromEdit("L4");
        SetFromEdit("L5"); SetFromEdit("L6"); SetFromEdit("L7"); SetFromEdit("L8");
        SetFromEdit("H2"); SetFromEdit("L9"); SetFromEdit("L10"); SetFromEdit("L11");
        SetFromEdit("L12"); SetFromEdit("L13");
        // The side view is built after the L values are copied, so it reflects the current edits.
        mSideView = mTool.Q.ParametricInfo.Build();
        UpdateTool(true, false);
        Validate();
    }

    /// <summary>
    /// Scales mSideView into a path sized at 90 percent of the drawing panel, with the stroke width
    /// taken off the height so the outline is not clipped.
    /// </summary>
    void UpdateTool(bool iYMirror = true, bool iXMirror = false)
    {
        if (mSideView == null) return;
        mToolPath.Height = mDrawingDp.ActualHeight * 0.9;
        mToolPath.Width = mDrawingDp.ActualWidth * 0.9;
        mToolPath.Data = new PlineScaler(mSideView, mToolPath.Width / 2, mToolPath.Height / 2  - mToolPath.StrokeThickness / 2, mToolPath.Width, mToolPath.Height - mToolPath.StrokeThickness, iYMirror, iXMirror).Geometry;
        // The panel is cleared first so it only ever holds this one path, which keeps the Validate
        // check meaningful.
        mDrawingDp.Children.Clear();
        Canvas.SetLeft(mToolPath, 0);
        Canvas.SetBottom(mToolPath, 500);
        mDrawingDp.Children.Add(mToolPath);
    }

    /// <summary>
    /// Returns 1, not NaN, when the edit is missing or empty and NaN is not allowed, so the NaN
    /// branch of the three-argument overload only sees NaN from an edit that allows it.
    /// </summary>
    float GetFromEdit(string name)
    {
        var edit = mDrawingParams.OfType<FNumericEdit>().FirstOrDefault(a => (string)a.Tag == name);
        if (edit == null) return 1;
        if (!edit.NanOK && double.IsNaN(edit.Value)) return 1;
        return (float)edit.Value;
    }

    /// <summary>
    /// Writes the edit's value into the tool's parametric argument table under the same name; a NaN
    /// value is stored as it is.
    /// </summary>
    void SetFromEdit(string name)
    {
        var edit = mDrawingParams.OfType<FNumericEdit>().FirstOrDefault(a => (string)a.Tag == name);
        if (edit == null) return;
        mTool!.Q.ParametricInfo.Args[name] = (float)edit.Value;
        Validate();
    }

    float GetFromEdit(string name, float defvalue, bool zeroOK = false)
    {
        double t = GetFromEdit(name);
        if (double.IsNaN(t)) return defvalue;
        if (!zeroOK && t <= 0.000001) return defvalue;
        return (float)t;
    }

    /// <summary>
    /// Falls back to 0 before the drawing-type combo exists.
    /// </summary>
    int DrawingType => mDrawingType?.SelectedIndex ?? 0;

    /// <summary>
    /// True while parametric rows are shown; DeactivateParametricDrawing and
    /// UpdateDrawingParameterUI clear the panel.
    /// </summary>
    bool DrawingEnabled => mDrawingParamsDp.Children.Count > 0;

    /// <summary>
    /// Dereferences mTool, so it can be read only after a tool exists.
    /// </summary>
    bool IsShoulderPunch => BParametric.IsShoulderValency(mTool.Q.TopValency);

    /// <summary>
    /// True for drawing indices 1 to 3, the three punch drawings.
    /// </summary>
    bool IsPunchCustomTool => mDrawingType.SelectedIndex >= 1 && mDrawingType.SelectedIndex <= 3;

    BParametric.EType GetDrawingShapeType()
    {
        return DrawingType switch
        {
            0 => BParametric.EType.DownLap,
            1 => BParametric.EType.UpLap,
            2 => BParametric.EType.Force,
            3 => BParametric.EType.SlideMove,
            4 => BParametric.EType.DieHolder,
            5 => BParametric.EType.PunchHolder,
            _ => BParametric.EType.DownLap
        };
    }

    /// <summary>
    /// With iOnlyIfNan false the value is always written. With it true, the value is written only
    /// when the edit's text is blank and NaN is not allowed there. The flag keeps MetricChanged out
    /// while the write happens.
    /// </summary>
    void SetToEdit(string name, double value, bool iOnlyIfNan = false)
    {
        miSettingMetric = true;
        var edit = mDrawingParams.OfType<FNumericEdit>().FirstOrDefault(a => (string)a.Tag == name);
        if (edit != null)
        {
            if (!iOnlyIfNan || (edit.Text.IsBlank() && !edit.NanOK))
                edit.Value = value;
        }
        miSettingMetric = false;
    }

    void SetDefaultMetrics(bool iOnlyIfNan)
    {
        // Each entry is a comma-separated list of TAG=value pairs for one drawing index; tags with
        // no matching edit are skipped by SetToEdit.
        var input = DrawingType switch
        {
            0 => "H=100,V=16,Alpha=30,R=1.5,L1=15,L2=15,L3=30,L4=30,L5=20,L6=20,L8=70,L9=70",
            6 => "H=100,V=12,Alpha=30,R=1.5,L1=30,L2=30,L3=35,L4=35,L5=15,L6=50,L8=20",
            1 => "H=150,Alpha=30,R=1,L1=16,L2=75,L3=5,L4=20,L5=18,L6=40,L7=30,L8=20",
            2 => "H=150,Alpha=30,R=1,L1=40,L2=16,L3=70,L4=16,L5=18,L6=30,L7=5,L8=22",
            3 => "H=150,Alpha=30,R=1,L1=15,L2=40,L3=30,L4=30,L5=18,L6=30,L7=20,L8=25,L9=30,L10=45,L11=30,L12=15,L13=40",
            4 or 5 => "H=100,L1=30,L2=30",
            _ => null
        };
        foreach (var item in (input ?? "").Split(','))
        {
            var pair = item.Split('=');
            // The second part is read as the value, so "H=100" sets the H edit to 100.
            SetToEdit(pair[0], pair[1].ToDouble(), iOnlyIfNan);
        }
    }

    /// <summary>
    /// With no prefix every name is returned; otherwise only names that pass StartsWithIC with the
    /// prefix.
    /// </summary>
    IEnumerable<object> GetObjList(IEnumerable<string> input, string? startWith = null)
    {
        if(startWith == null) return input;
        return input.Where(i => i.StartsWithIC(startWith));
    }

    void AddToolDataParameters(string[] names)
    {
        names.ForEach(n => AddToolDataParameter(n));
    }

    /// <summary>
    /// Builds the data control for one template entry. All controls are stacked in mToolParamsDp
    /// and registered in mToolParams, with the entry name as Tag.
    /// </summary>
    void AddToolDataParameter(string name)
    {
        string[] aliases = new string[] { "adapter", "holder" };
        switch (name)
        {
            case "NAME": AddDataTextBox(8527.XL(), name, 0, null, true); break;
            case "TONNAGE": AddNumericTextBox(8528.XL(), name, 0, double.NaN, 200, 3000); break;
            case "LOWER":
                // Templates whose enum name contains "adapter" or "holder", such as DieAdapter,
                // may pick any valency; the others only see names starting with "D" for the lower
                // side.
                if (aliases.Any(a => mTemplate.Key.ToString().ToLower().Contains(a)))
                    AddDataComboBox(8504.XL(), name, GetObjList(Enum.GetNames(typeof(EBValency))));
                else
                    AddDataComboBox(8504.XL(), name, GetObjList(Enum.GetNames(typeof(EBValency)), "D"));
                break;
            case "UPPER":
                // Same rule as LOWER, but the others only see names starting with "P" for the
                // upper side.
                if (aliases.Any(a => mTemplate.Key.ToString().ToLower().Contains(a)))
                    AddDataComboBox(8505.XL(), name, GetObjList(Enum.GetNames(typeof(EBValency))));
                else
                    AddDataComboBox(8505.XL(), name, GetObjList(Enum.GetNames(typeof(EBValency)), "P"));
                break;
            case "TOOLGROUP": AddDataTextBox(8507.XL(), name, 8529); break;
            case "SHORTNAME": AddDataTextBox(8508.XL(), name, 8530); break;
            case "PARAMS":
                AddDataTextBox(8509.XL(), name, 0, null, true);
                // The help picture is looked up by the template's enum name, for example
                // "HemPunch.png"; a missing stream adds no image and a load failure is ignored.
                var tmplname = mTemplate.Key.ToString();
                try
                {
                    var img = new System.Windows.Controls.Image();
                    using (var stream = BA.OpenRead("wad:core/bend/toolcreator/" + tmplname + ".png"))
                        if (stream != null)
                        {

                            img.Source = UI.LoadBitmapFromStream(stream);
                            img.Margin = new Thickness(10);
                            mToolHelpImage.Children.Add(img);
                        }
                }
                catch { }
                break;
            case "GROUP": AddDataTextBox(8511.XL(), name, 8547); break;
            case "YSHIFT": AddNumericTextBox(8512.XL(), name, 0, double.NaN, -100, 100); break;
            case "HEIGHT": AddNumericTextBox(8513.XL(), name, 0, double.NaN, 1, 500); break;
            case "ORDERNO": AddDataTextBox(1108.XL(), name, 8531); break;
            case "RADIUS": AddNumericTextBox(426.XL(), name, 8532, double.NaN, 0, 200); break;
            case "VWIDTH": AddNumericTextBox(EGTag.VWidth.XL(), name, 0, double.NaN, 0, 200); break;
            case "CANFLIP": AddDataCheckBox(8510.XL(), name, true); break;
            case "FLIPTOGETHER": AddDataCheckBox(8538.XL(), name, true); break;
            case "COINING": AddDataCheckBox(EGTag.IsCoining.XL(), name, false); break;
            default:
                // All-digit entries such as "8515" are turned into wrapped help text; entries with
                // no case and not all digits, such as "FLAVOR=" entries or "ALTTOOLGROUP", add
                // nothing here.
                if (name.All(char.IsDigit))
                {
                    var tb = new TextBlock()
                    {
                        Text = name.ToInt().XL(),
                        TextWrapping = TextWrapping.Wrap
                    };
                    mToolHelpContent.Children.Add(tb);
                }
                break;
        }
    }

    /// <summary>
    /// Text boxes refresh mDict on every keystroke through TextChanged, while numeric edits only
    /// refresh when they lose focus.
    /// </summary>
    void AddDataTextBox(string lblContent, string tag, int tooltip = 0, string? value = null, bool warnIfBlank = false)
    {
        var label = new Label() { Content = lblContent };
        var ctrl = new FXTextBox(warnIfBlank) { Name = "tbName", Tag = tag, Text = value };
        ctrl.GotFocus += OnGetFocus;
        ctrl.TextChanged += OnKeyChanged;
        if (tooltip != 0) ctrl.ToolTip = tooltip.XL();
        var grid = new Grid() { Tag = tag };
        grid.AddCells(2, 0).Add(label, 0, 0).Add(ctrl, 0, 1);
        mToolParamsDp.Add(grid, Dock.Top);
        mToolParams.Add(ctrl);
    }

    void AddNumericTextBox(string lblContent, string tag, int tooltip = 0, double value = double.NaN, double min = double.NaN, double max = double.NaN)
    {
        var label = new Label() { Content = lblContent };
        var ctrl = new FNumericEdit(value, double.NaN, double.NaN, min, max, -1, false, tag, true);
        ctrl.GotFocus += OnGetFocus;
        ctrl.LostFocus += OnKeyChanged;
        if (tooltip != 0) ctrl.ToolTip = tooltip.XL();
        var grid = new Grid() { Tag = tag };
        grid.AddCells(2, 0).Add(label, 0, 0).Add(ctrl, 0, 1);
        mToolParamsDp.Add(grid, Dock.Top);
        mToolParams.Add(ctrl);
    }

    /// <summary>
    /// Checkboxes refresh on Click, and their value reaches mDict as "1" or "0".
    /// </summary>
    void AddDataCheckBox(string lblContent, string tag, bool isChecked = false)
    {
        var label = new Label() { Content = lblContent };
        var ctrl = new CheckBox() { Name = "tbName", Tag = tag, VerticalAlignment = VerticalAlignment.Center, IsChecked = isChecked };
        ctrl.Click += OnKeyChanged;
        var grid = new Grid() { Tag = tag };
        grid.AddCells(2, 0).Add(label, 0, 0).Add(ctrl, 0, 1);
        mToolParamsDp.Add(grid, Dock.Top);
        mToolParams.Add(ctrl);
    }

    /// <summary>
    /// Unlike the other builders this one sets dock and columns by hand; SelectedIndex 0 makes the
    /// first valency the initial choice.
    /// </summary>
    void AddDataComboBox(string lblContent, string tag, IEnumerable<object> content, bool lblBold = false)
    {
        var label = new Label() { Content = lblContent, FontWeight = lblBold ? FontWeights.Bold : FontWeights.Normal };
        Grid.SetColumn(label, 0);
        var ctrl = new ComboBox() { Name = "cbName", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 0), SelectedIndex = 0, ItemsSource = content, Tag = tag };
        ctrl.SelectionChanged += OnSelectionChanged;
        Grid.SetColumn(ctrl, 1);
        var grid = new Grid() { Tag = tag };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        DockPanel.SetDock(grid, Dock.Top);
        grid.Children.Add(label);
        grid.Children.Add(ctrl);
        mToolParamsDp.Children.Add(grid);
        mToolParams.Add(ctrl);
    }
    
    /// <summary>
    /// Reads a control's Tag and current value as a key-value pair; an unmatched control gives a
    /// pair with null key and value.
    /// </summary>
    KeyValuePair<string, string> ExtractDataParameter(object input)
    {
        switch (input)
        {
            case TextBox a: return new KeyValuePair<string, string>(a.Tag.ToString(), a.Text);
            case ComboBox a: return new KeyValuePair<string, string>(a.Tag.ToString(), a.SelectedValue.ToString());
            case CheckBox a: return new KeyValuePair<string, string>(a.Tag.ToString(), a.IsChecked.Value ? "1" : "0");
            default: return new KeyValuePair<string, string>(null, null);
        }
    }
    
    /// <summary>
    /// Writes imported text into a control. A combo only changes when the text is one of its items,
    /// and a checkbox is ticked only for "true" in any case.
    /// </summary>
    void SetDataParameter(UIElement input, string content)
    {
        switch (input)
        {
            case TextBox a:
                a.Text = content;
                break;
            case ComboBox a:
                if (a.Items.Contains(content))
                    a.SelectedValue = content;
                break;
            case CheckBox a:
                a.IsChecked = content.ToLower() == "true" ? true : false;
                break;
        }
    }

    /// <summary>
    /// Collects pairs from a control tree, recursing into each Grid's children; a failed
    /// extraction, or a null key such as a Grid's own, is skipped, and a repeated key makes Add
    /// throw.
    /// </summary>
    Dictionary<string,string> GetDataParameters(IEnumerable<object> input)
    {
        var dict = new Dictionary<string,string>();
        foreach (var item in input)
        {
            if (item is Grid g)
            {
                GetDataParameters(g.Children.Cast<object>()).ForEach(x => dict.Add(x.Key, x.Value));
            }
            try
            {
                var a = ExtractDataParameter(item);
                if(a.Key != null)
                    dict.Add(a.Key, a.Value);
            }
            catch { }
        }
        return dict;
    }



    int ToolType => mToolType?.SelectedIndex ?? 0;

    /// <summary>
    /// Compares the combo index with enum values, so the mapping holds only while the combo lists
    /// the templates in the enum's numeric order.
    /// </summary>
    BTool.EKind GetToolType() => ToolType switch
    {
        (int)EBToolCreatorTemplates.Die
        or (int)EBToolCreatorTemplates.HemBlockDie
        or (int)EBToolCreatorTemplates.ZDie
        or (int)EBToolCreatorTemplates.EVFHemDie
        or (int)EBToolCreatorTemplates.RollbendDie
        or (int)EBToolCreatorTemplates.SelfHemDie 
        or (int)EBToolCreatorTemplates.DoubleVDie
        or (int)EBToolCreatorTemplates.SpringHemmingDie  => BTool.EKind.Die,

        (int)EBToolCreatorTemplates.Punch
        or (int)EBToolCreatorTemplates.HemPunch
        or (int)EBToolCreatorTemplates.ZPunch
        or (int)EBToolCreatorTemplates.RadiusPunch
        or (int)EBToolCreatorTemplates.EVFHemPunch => BTool.EKind.Punch,

        (int)EBToolCreatorTemplates.PunchAdapter
        or (int)EBToolCreatorTemplates.BladeHolder
        or (int)EBToolCreatorTemplates.RadiusHolder => BTool.EKind.DownPush,

        (int)EBToolCreatorTemplates.DieAdapter
        or (int)EBToolCreatorTemplates.DoubleVHolder => BTool.EKind.PushDown,
        _ => BTool.EKind.Die
    };

    /// <summary>
    /// Creates an empty tool of the template's kind: a punch, a die, or an adapter for both holder
    /// kinds.
    /// </summary>
    void SetToolTypeFromTemplate()
    {
        switch (GetToolType())
        {
            case BTool.EKind.Punch: mTool = BPunch.Wrap(new Flux.BPunch()); break;
            case BTool.EKind.Die: mTool = BTool.Wrap(new Flux.BDie()); break;
            case BTool.EKind.DownPush or BTool.EKind.PushDown: mTool = BTool.Wrap(new BAdapter()); break;
        }
    }

    void OnTemplateChange(object sender, SelectionChangedEventArgs e)
    {
        // The template is found by matching the shown text, so two keys with the same text would
        // resolve to the first.
        mTemplate = mTemplates.FirstOrDefault(a => a.Key.XL() == (sender as ComboBox).SelectedItem.ToString());

        mToolParamsDp.Children.Clear();
        mToolParams.Clear();
        mToolHelpImage.Children.Clear();
        mToolHelpContent.Children.Clear();
        // The template's FLAVOR entry is kept in mDict under "FLAVOR".
        var flavor = mTemplate.Value.FirstOrDefault(v => v.StartsWith("FLAVOR="));
        if (flavor != null)
            mDict["FLAVOR"] = flavor;
        // Common fields are built first, then the template's own entries in list order, so
        // template-specific controls appear below them.
        AddToolDataParameters(new string[] { "NAME", "TONNAGE", "ALTTOOLGROUP", "TOOLGROUP", "SHORTNAME", "CANFLIP", "GROUP", "ORDERNO" });
        foreach (var item in mTemplate.Value)
        {
            AddToolDataParameter(item);
        }
        mToolParamsDp.Children.Add(new Border());

        // Reads the new controls into mDict and redraws the parametric tool if one is active.
        OnKeyChanged(null, null);
        // Without parametric rows, as after an import, a blank tool of the template's kind takes
        // the current side view so the outline stays shown.
        if (!DrawingEnabled)
        {
            SetToolTypeFromTemplate();
            mTool.Q.Shape = mSideView;
            UpdateTool();
        }
    }

    void OnSelectionChanged(object sender, SelectionChangedEventArgs e) => OnKeyChanged(sender, null);

    /// <summary>
    /// Rebuilds mDict from scratch from every registered control, so removed controls leave no
    /// stale keys, then rebuilds the tool.
    /// </summary>
    void OnKeyChanged(object sender, EventArgs e)
    {
        mDict.Clear();
        foreach (var item in mToolParams)
        {
            var kvp = ExtractDataParameter(item);
            mDict[kvp.Key] = kvp.Value;
        }

        MetricChanged(null, null);
        Validate();
    }

    void OnGetFocus(object sender, RoutedEventArgs e)
    {
        (sender as TextBox)?.SelectAll();
    }

    /// <summary>
    /// Saves the tool to tool.curl in the temp folder and passes it to BToolArvDlg. On success it
    /// refreshes every open BToolsDlg, deletes the file and closes; on cancel the dialog stays
    /// open.
    /// </summary>
    void OnCreate(object sender, RoutedEventArgs e)
    {
        string path = System.IO.Path.GetTempPath() + "\\tool.curl";
        SetMTool();
        mTool.Save(path);
        if (!BToolArvDlg.Run(new string[] { path }))
            return;
        Application.Current.Windows.OfType<BToolsDlg>().ForEach(w => w.RefillandSwitchToCustom());
        BA.DeleteFile(path);
        Close();
    }

    /// <summary>
    /// The proposed file name is the sanitized tool name plus ".dxf"; nothing is written if the
    /// save dialog is cancelled.
    /// </summary>
    void OnExport(object sender, RoutedEventArgs e)
    {
        SetMTool();
        var name = FX.SanitizeFilename(mTool.Name + ".dxf");
        var iDlg = new FileDialog(FileDialog.Mode.SaveAs, FileDialog.EPath.Script)
        {
            Filters = new string[] { "DXF files|*.dxf" },
            RenderThumbnail = OpenFileThumbnails.Render,
            FileName = name,
        };
        if (!iDlg.Run(this))
            return;
        name = iDlg.FileName;
        mTool.ExportDXF(name);
        FX.Out(EOut.File, 904, name);
    }

    /// <summary>
    /// Loads a DXF outline in place of the parametric drawing. The file must hold exactly one point
    /// entity, which becomes the origin, and text entities of the form KEY=VALUE fill matching data
    /// controls.
    /// </summary>
    void OnImport(object sender, RoutedEventArgs e)
    {
        var iDlg = new FileDialog(FileDialog.Mode.SelectToLoad, FileDialog.EPath.Script)
        {
            Filters = new string[] { "DXF files|*.dxf" },
            MultiSelect = true,
            RenderThumbnail = OpenFileThumbnails.Render
        };
        if (!iDlg.Run(this))
            return;
        mDrawingDp.Children.Clear();
        // Parametric mode is turned off before the tool is reset, so MetricChanged no longer
        // overwrites the imported shape.
        DeactivateParametricDrawing();
        // A blank tool of the template's kind receives the current data values before the shape is
        // attached.
        SetToolTypeFromTemplate();
        SetMTool();
        //---
        var opts = new Dictionary<string, object>
        {
            ["WhiteToBlack"] = true,
        };
        mDwg = new DXFReader(iDlg.FileName, opts).Load();
        var plines = mDwg.OuterPlines.Select(a => a.Clone()).ToArray();
        //---
        var shplines = mDwg.Entities.OfType<E2Point>().ToList();
        // Zero or several points are rejected with an error, and the current tool then has no new
        // shape.
        if (shplines.Count != 1)
        {
            FX.Out(EOut.MsgBoxError, 4017.XL());
            return;
        }
        //--- 
        var vec = Geo.V2(-shplines[0].Pt.X, -shplines[0].Pt.Y);
        plines.ForEach(a => a.Move(vec));
        //---
        mTool.Q.Shape = mSideView = plines;
        foreach (var textEntity in mDwg.Entities.OfType<E2Text>())
        {
            var content = textEntity.Text.Split("=");
            // Controls are matched by reading their Tag property through reflection; for
            // "PARAMS=1,2" the PARAMS box receives "1,2".
            var w = mToolParams.FirstOrDefault(u => u.GetType().GetProperty("Tag").GetValue(u).ToString() == content[0]);
            if (w != null && content.Length > 1)
                SetDataParameter(w, content[1]);
        }

        // Forces a layout pass so UpdateTool sizes the path from the panel's current ActualWidth
        // and ActualHeight.
        UpdateLayout();
        UpdateTool();
        Validate();
    }
}
}
