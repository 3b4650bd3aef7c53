/*
 * Shows the part's workflow as a clickable tree in a borderless dialog, and runs the step that
 * each node stands for. HandleCmd opens the panel for the current PartEditor. The constructor
 * builds the title band and the canvas, then calls Refresh, which defers RebuildContent.
 * RebuildContent asks GatherNodes for a WFNode tree, built from the Part members that exist and
 * the Permit and MCIndex flags that are set, then places it with AssignPos and draws buttons and
 * connector lines. Clicks go to DoAction, which routes a node kind or an aux action to a view
 * switch or a Do... method; most of these change the Part or Editor.Skin and call Refresh so the
 * tree follows the new state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Xml.Linq;

using Flux.API;

namespace Flux
{
    partial class WorkflowPanel : Window
    {
        /// <summary>
        /// Opens the panel only for ECmd.Workflow. It returns false for any other command and for a
        /// part whose Info.CannotSave is set, and true once the dialog has run. The extra arguments
        /// in a are not read.
        /// </summary>
        internal static bool HandleCmd(ECmd cmd, params object[] a)
        {
            if (cmd != ECmd.Workflow)
                return false;

            BHub.ClearSelection();

            var pe = PartEditor.Current;

            if (pe.Part.Info.CannotSave)
                return false;

            pe.Part.DoSyncCheck(0);
			// The CmdBarMode object is created before RunDialog and disposed right after it
			// returns, so it spans exactly the life of the dialog.
			using (new CmdBarMode(ECmd.Workflow))
				BA.RunDialog(new WorkflowPanel(pe));
			BA.MainWin.Focus();
            return true;
        }

        internal PartEditor Editor { get; private set; }
        internal Part Part { get; private set; }
        /// <summary>
        /// Each machine property falls back to its class's Default when the matching tech is null,
        /// so the machine-change handlers can show and compare a machine before any tech exists.
        /// </summary>
        internal BendMachine BMachine => Part.BendTech?.BMachine ?? BendMachine.Default;
        internal FoldMachine FMachine => Part.FoldTech?.FMachine ?? FoldMachine.Default;
        internal CutMachine CutMachine => Part.CutTech?.Config.Machine ?? CutMachine.Default;
        internal int Decimals { get; private set; }

        /// <summary>
        /// Builds the window chrome and layout once; the tree itself is drawn later by the Refresh
        /// call at the end. The Part of pe is cached in Part for the life of the panel.
        /// </summary>
        WorkflowPanel(PartEditor pe)
        {               
            Glob.ToolTipSrc = null;

            Decimals = FX.Env.UIDecimals;
            AllowsTransparency = SnapsToDevicePixels = true;
			WindowStyle = WindowStyle.None;
			ResizeMode = ResizeMode.NoResize;					
			Background = FBrush.DlgBgrd;
            Owner = BA.MainWin;
            var dlgbg = Theme.DialogBgrd;
            // Alpha 1 keeps the dialog colour nearly invisible but non-null. In WPF a null
            // background is not hit-testable, so this brush, used behind each node button in
            // RebuildContent, lets a click anywhere on the button reach DoAction.
            mBgrd = BA.Clr(1, dlgbg.R, dlgbg.G, dlgbg.B).ToBrush();
            SizeToContent = SizeToContent.WidthAndHeight;
            FX.SetWindowPositionFromTopLeft(this, 100, 100);
            Width  = 550;
            Height = 650;

            // Moves the window below the area in AvoidRectBottom only when that value lies
            // strictly between 100 and 300. For 250 the top becomes 270, while 80 or 300 keeps the
            // position set above.
            double obstacle = UI.UI.AvoidRectBottom;          
            if (obstacle > 100 && obstacle < 300)
                   Top = obstacle + 20; // tweak  

            Name = "WorkflowPanel";

            Editor = pe;
            Part   = pe.Part;

            var border  = new Border { BorderBrush=mDark, BorderThickness=Geo.Thk(1) };
            var panel   = new DockPanel();
            Content     = border;
            border.Child= panel;
            
            // Every other open PartEditor. Its count decides whether the repeat button can be
            // enabled and appears in that button's tooltip, and the list is passed to the bulk
            // dialog.
            mOtherEditors = DocumentTab.It.AllEditors.OfType<PartEditor>().ToList();
            mOtherEditors.Remove(pe);
            
            var titleband = new DockPanel();
            var closebtn  = UI.UI.Icon("cancel").SetMargin(0,6,6,0).Set(VerticalAlignment.Top).SetTooltip(1);
                closebtn.MouseDown += (s,e) => Close();
                closebtn.Name = "cCloseBtn";
            titleband.Add(closebtn, Dock.Right);
			var title = new TextBlock 
            {         
                Text = MiscExtensions.XL(319), 
                Padding = new Thickness(0), 
                Margin=new Thickness(12,0,12,2),
                TextAlignment = TextAlignment.Center,
                Foreground=FX.Gray(240).ToBrush(),
            }.SetFont(Theme.EFont.Title);
            // The rounded title border doubles as the repeat button. It starts disabled and
            // RebuildContent enables it. It is added to the band only when Permit.Viewer is false,
            // though its click handler is attached either way.
            var titlepf = new Border { CornerRadius=new(10), Child=title, VerticalAlignment=VerticalAlignment.Top, Margin = new(0,6,6,0), };
                mRepeatBtn = titlepf;
                EnableRepeat = false;
                // ShowOnDisabled lets the disabled-state tooltip appear; it stays up for 60000 ms.
                ToolTipService.SetShowOnDisabled(mRepeatBtn, true);
                ToolTipService.SetShowDuration(mRepeatBtn, 60000);
                if (!Permit.Viewer)
                    titleband.Add(mRepeatBtn, Dock.Right);
                mRepeatBtn.MouseDown += (s,e) => DoBulkWorkflow();
            var hdr = UI.UI.MakeTextBlock(MiscExtensions.XL(62),Theme.EFont.Heading1);
                hdr.Padding = Geo.Thk(16, 12, 16, 12);
                titleband.Children.Add(hdr);
            panel.Add(titleband, Dock.Top);

            // The right and bottom margins of 32 leave room past the last column and row, since
            // RebuildContent sizes the canvas to its measured content.
            panel.Children.Add(mCanvas = new Canvas().SetMargin(0, 0, 32, 32));
            
            KeyDown += OnKeyDown;
            KeyUp   += OnKeyUp;
            
            // SimStartOrStop is a static event, so the Closed handler has to unsubscribe;
            // otherwise the event would keep a reference to this window after it closes.
            FX.SimStartOrStop += OnSimulationStarted;
            Closed += (s, e) => FX.SimStartOrStop -= OnSimulationStarted;
            
            this.CloseOnClickOutside();
            Refresh();
        }

        // Holding Shift dims the panel to show the part behind it; OnKeyUp restores it.
        void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
                UI.UI.AnimateProps(this, 0.2, null, Window.OpacityProperty, 0.25);
        }

        void OnKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
                UI.UI.AnimateProps(this, 0.2, null, Window.OpacityProperty, 1.0);
        }

        /// <summary>
        /// Root of the tree last built by GatherNodes. DoAction2 and DoAction4 search it to check
        /// that a kind is present.
        /// </summary>
        WFNode mRoot;
        Canvas mCanvas;
        
        /// <summary>
        /// Guards Refresh: it is set when a rebuild is scheduled and cleared at the end of
        /// RebuildContent, so repeated Refresh calls before the rebuild make only one BA.After
        /// call.
        /// </summary>
        bool  miRefreshPending = false;

        Brush mDark = Color32.Gray(96).ToBrush();
        Brush mBgrd;

        List<PartEditor> mOtherEditors;
        Border           mRepeatBtn;

        /// <summary>
        /// Write-only. Enabling gives a dark background and a tooltip rendered from text 140 with
        /// the number of other editors; disabling gives a light background and text 320.
        /// </summary>
        bool EnableRepeat
        {
            set
            {
                mRepeatBtn.IsEnabled = value;
                if (value)
                {
                    mRepeatBtn.Background = FX.Gray(51).ToBrush();
                    mRepeatBtn.ToolTip = Markdown.Render(MiscExtensions.XL(140, mOtherEditors.Count));
                    return;
                }
                mRepeatBtn.Background = BA.Clr(192, 192, 200).ToBrush();
                mRepeatBtn.ToolTip = MiscExtensions.XL(320);
            }
        }

        /// <summary>
        /// Lays out the subtree in grid units: Y is the depth, X is the column, and the return
        /// value is the number of columns the subtree spans, at least 1 for a leaf. Each child
        /// starts at x plus the widths of its earlier siblings, so subtrees never overlap. Example:
        /// a node at x=0 has children A (with two leaves) and B (a leaf). A gets X=0 and returns 2,
        /// B gets X=2 and returns 1, and the node spans 3 columns.
        /// </summary>
        static int AssignPos(WFNode node, int x, int y)
        {
            node.X = x;
            node.Y = y;

            var thiswidth = 1;
            var kidswidth = 0;
            foreach (var kid in node.Children)
                kidswidth += AssignPos(kid, x+kidswidth, y+1);
            return Math.Max(thiswidth, kidswidth);
        }

        /// <summary>
        /// Builds the tree from what the part has now, chaining alternating nodes. An action node
        /// (the Do... kinds) has as its child the state node it produces, and that state node
        /// parents the next action. As the chains grow, mPreNode tracks the latest action node and
        /// mPostNode the latest state node. Each stage reached ORs an EWFHistory flag into history,
        /// which is stored in Editor.WFHistory.
        /// </summary>
        WFNode GatherNodes()
        {
            WFNode root = null;

            WFNode mImportedNode=null, mModelNode=null, mDrawingNode=null, mPreNode=null, mPostNode;
            var history = EWFHistory.Nothing;

            // A linked source file becomes the root, except for viewers, so the import steps hang
            // below it.
            if ((Part.Info.SrcFilename != null) && !Permit.Viewer)
                root = new WFNode(EWF.SrcFilename, this);

            // Normalises IsSrc3D before branching. A part with no drawing is treated as 3D, but
            // one with neither model is 2D, and the second test wins when both apply.
            if (Part.Dwg == null) 
                Part.Info.IsSrc3D = true;
            if (Part.Model == null && Part.SurfaceModel == null) 
                Part.Info.IsSrc3D = false;

            // When the imported or final model can explode, the part is an assembly, and the bend,
            // fold and unfold branches further down are skipped.
            Boolean mAssemblyMode = false;
            if (Part.Info.IsSrc3D)
            {
                if (Part.SurfaceModel != null)
                {
                    mImportedNode = new WFNode(EWF.SurfaceModel, this);
                    if (root != null)
                    {
                        var impnode = new WFNode(EWF.DoImport, this);
                        root.AddChild(impnode);
                        impnode.AddChild(mImportedNode);
                    }
                    else
                        root = mImportedNode;

                    mAssemblyMode = Part.SurfaceModel.CanExplode;
                    if (mAssemblyMode)
                        mImportedNode.AddChild(mPreNode = new WFNode(EWF.DoExplodeAssembly, this));
                    else
                        mImportedNode.AddChild(mPreNode = new WFNode(EWF.DoSheetMetalize, this));

                    // A drawing next to a surface model with no sheet-metal model is shown as a
                    // separate child of the root.
                    if ((Part.Dwg != null) && (Part.Model == null))
                        root.AddChild(new WFNode(EWF.Drawing, this));
                }

                if (Part.Model != null)
                {
                    mModelNode = new WFNode(EWF.Model, this);
                    history |= EWFHistory.DoingModeling;
                    if (mPreNode != null)
                        mPreNode.AddChild(mModelNode); 
                    else
                        root = mModelNode;

                    // The model's CanExplode replaces the value taken from the surface model
                    // above.
                    mAssemblyMode = Part.Model.CanExplode;
                    if (mAssemblyMode)
                        mModelNode.AddChild(new WFNode(EWF.DoExplodeAssembly, this));
                }
            }
            else
            {
                // For a 2D source with a linked file, a cleanup action sits between the file node
                // and the drawing.
                if (root != null && Part.Dwg != null)
                    root.AddChild(mPreNode = new WFNode(EWF.DoImportCleanup2D, this));

                if (Part.Dwg != null)
                {
                    mDrawingNode = new WFNode(EWF.Drawing, this);
                    if (mPreNode != null)
                        mPreNode.AddChild(mDrawingNode); // CAD drawing
                    else
                        root = mDrawingNode;
                }
                // In this branch mPreNode is set only when a drawing exists. With no drawing it
                // stays null, so a model is not added to the tree and mModelNode stays null.
                mDrawingNode?.AddChild(mPreNode = new WFNode(EWF.DoFoldTo3D, this)); // make into 3D

                if (Part.Model != null)
                {
                    history |= EWFHistory.Modeling;
                    mPreNode?.AddChild(mModelNode = new WFNode(EWF.Model, this));
                }
            }

            // Trimming applies only to an imported surface model that has no sheet-metal model
            // node. Each later stage appears only when the one before it exists: a trim job, then
            // a trim machine in MCIndex with a valid job, then a trim tech, then outputs.
            if (Permit.Trim && mImportedNode != null && mModelNode == null)
            {
                mImportedNode.AddChild(mPreNode = new WFNode(EWF.PrepareForTrim, this));

                if (Part.TrimJob != null)
                {
                    history |= EWFHistory.DefiningTrimJob;
                    mPreNode.AddChild(mPostNode = new WFNode(EWF.TrimModel, this));
                    if (MCIndex.AnyTrim && Part.TrimJob.IsValid)
                    {
                        mPostNode.AddChild(mPreNode = new WFNode(EWF.DoMakeTrimTech, this));
                        if (Part.TrimTech != null)
                        {
                            history |= EWFHistory.DefiningTrimMachinery;
                            mPreNode.AddChild(mPostNode = new WFNode(EWF.Trimming, this));
                            mPostNode.AddChild(mPreNode = new WFNode(EWF.DoGenTrimOutputs, this));
                            if (Part.TrimTech.Outputs.Any())
                            {
                                history |= EWFHistory.GeneratingTrimOutputs;
                                mPreNode.AddChild(new WFNode(EWF.TrimOutputs, this));
                            }
                        }
                    }
                }
            }

            // The bend and fold branches each start from the model node. Their outputs node is
            // added only when outputs exist and the tech's CodeDirty is false, so dirty code shows
            // the generate action without a result.
            if (mModelNode != null && !mAssemblyMode)
            {
                if (Permit.Bend && MCIndex.AnyBend)
                {
                    mModelNode.AddChild(mPreNode = new WFNode(EWF.DoMakeBendTech, this));
                    if (Part.BendTech != null)
                    {
                        history |= EWFHistory.DefiningBendJob;
                        mPreNode.AddChild(mPostNode = new WFNode(EWF.Bending, this));     // bend
                        mPostNode.AddChild(mPreNode = new WFNode(EWF.DoGenBendOutputs, this));
                        if (!Part.BendTech.CodeDirty && Part.BendTech.Outputs.Any())
                        {
                            history |= EWFHistory.GeneratingBendOutputs;
                            mPreNode.AddChild(new WFNode(EWF.BendOutputs, this));
                        }
                    }
                }

                if (Permit.Fold && MCIndex.AnyFold)
                {
                    mModelNode.AddChild(mPreNode  = new WFNode(EWF.DoMakeFoldTech, this));
                    if (Part.FoldTech != null)
                    {
                        history |= EWFHistory.DefiningFoldJob;
                        mPreNode.AddChild(mPostNode = new WFNode(EWF.Folding, this));
                        mPostNode.AddChild(mPreNode = new WFNode(EWF.DoGenFoldOutputs, this));
                        if (!Part.FoldTech.CodeDirty && Part.FoldTech.Outputs.Any())
                        {
                            history |= EWFHistory.GeneratingFoldOutputs;
                            mPreNode.AddChild(new WFNode(EWF.FoldOutputs, this));
                        }
                    }
                }

                // For a 3D source the unfold action leads to the drawing. mDrawingNode is set here
                // so the cut branch below can attach to it.
                if (Part.Info.IsSrc3D)
                {
                    mModelNode.AddChild(mPreNode = new WFNode(EWF.DoUnfold, this), true);
                    if (Part.Dwg != null)
                        mPreNode.AddChild(mDrawingNode = new WFNode(EWF.Drawing, this));
                }
            }

            // The cut branch needs a laser or punch permit, a cut machine in MCIndex and a drawing
            // node. A 3D part without a drawing gets none of it.
            if (Permit.Laser || Permit.Punch)
            {
                if (MCIndex.AnyCut)
                {
                    var mc = CutMachine;
                    if (mc != null)
                    {
                        if (mDrawingNode != null)
                        {
                            mDrawingNode.AddChild(mPreNode = new WFNode(EWF.DoMakeCutTech, this), true);
                            if (Part.CutTech != null)
                            {
                                history |= EWFHistory.DefiningCutJob;
                                mPreNode.AddChild(mPostNode = new WFNode(EWF.CutCAM, this)); // cut
                                mPostNode.AddChild(mPreNode = new WFNode(EWF.DoQuickNest, this));
                                if (Part.Layout != null)
                                {
                                    history |= EWFHistory.DefiningCutLayout;
                                    mPreNode.AddChild(mPostNode = new WFNode(EWF.Layout, this));
                                    mPostNode.AddChild(mPreNode = new WFNode(EWF.DoGenLayoutOutputs, this));
                                    if (!Part.Layout.CodeDirty && Part.Layout.Outputs.Any())
                                    {
                                        history |= EWFHistory.GeneratingLayoutOutputs;
                                        mPreNode.AddChild(new WFNode(EWF.LayoutOutputs, this));
                                    }
                                }
                            }
                        }
                    }
                }
            }

            Editor.WFHistory = history;

            // Positions are assigned only after the whole tree is built, because a node's column
            // depends on the widths of every earlier sibling's subtree.
            AssignPos(root, 0, 0);
            return root;
        }

        void Refresh() // rebuild tree
        {
            // Returns at once while a rebuild is already scheduled.
            if (miRefreshPending)
                return;
            miRefreshPending = true;
            BA.After(10, RebuildContent);
        }

        /// <summary>
        /// Clears the canvas and redraws it from a fresh GatherNodes tree. Each node becomes a
        /// horizontal stack: a button (icon and label) tagged with the node kind, then one small
        /// icon per aux action tagged with the action itself. All of them are routed to DoAction.
        /// </summary>
        void RebuildContent()
        {
            mCanvas.Children.Clear();

            mRoot = GatherNodes();

            Boolean mNeedsOutputs = false;
            foreach (var node in mRoot.EnumTree)
            {
                var stck = new StackPanel { Orientation = Orientation.Horizontal };
                    var btn  = new StackPanel { Orientation = Orientation.Horizontal, Background=mBgrd }
                               .Add(MakeBigImage(node.Icon, highlight: node.Highlight)).Add(MakeTextBlock(node.Text));
                // Grid units become pixels: 180 per column and 56 per row, offset by 16 and 12. A
                // node at X=2, Y=1 is placed at (376, 68).
                double x = (node.X*180)+16, 
                       y = (node.Y*56) + 12;
                mCanvas.Add(stck, x, y);
                btn.ToolTip = Markdown.Render(node.ToolTip.XL());
                btn.Tag = node.Kind;
                stck.Children.Add(btn);

                btn.MouseDown += DoAction;

                var first = true;
                foreach (var act in node.AuxActions)
                {
                    var img = MakeTinyImage(act, first ? 10 : 2);
                    img.MouseDown += DoAction;
                    stck.Add(img);
                    first = false;
                }

                // Transition nodes get connectors at x+16, the icon's centre line. There is a stub
                // from 16 px above the row down into the icon and, when the node has children, a
                // drop from below the icon to the next row at y+56. For a node to the right of its
                // parent, a horizontal line at y-16 runs back 180 px per column of difference. For
                // X=2 under a parent at X=0, it runs from 392 to 32, which is the parent's centre
                // line.
                if (node.IsTransitionNode)
                {
                    mCanvas.Children.Add(MakeLine(x+16, y-16, x+16, y+8));
                    if (node.Children.Count > 0)
                        mCanvas.Children.Add(MakeLine(x+16, y+28, x+16, y+56));
                    // horizontal branch
                    if (node.Parent.X < node.X)
                        mCanvas.Children.Add(MakeLine(x+16, y-16, x+16-(180*(node.X-node.Parent.X)), y-16));
                }

                // Any output node in the tree enables the repeat button below, as long as other
                // editors are open and Permit.Batch is set.
                if (node.IsOutputNode)
                    mNeedsOutputs = true;
            }

            EnableRepeat = mNeedsOutputs && mOtherEditors.Count > 0 && Permit.Batch;
            
            // A Canvas does not size itself to its children, so the measured extent is set
            // explicitly to let SizeToContent grow the window.
            var sz = UI.UI.MeasureCanvas(mCanvas);
            mCanvas.Width  = sz.Width;
            mCanvas.Height = sz.Height;
            miRefreshPending = false;
        }

        /// <summary>
        /// Tiny aux images carry a WFNode.AuxAction tag and node buttons carry an EWF tag. Both
        /// paths pass iCheck false, because the clicked element came from the current tree.
        /// </summary>
        void DoAction(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe)
                return;

            if (fe.Tag is WFNode.AuxAction ac)
            {
                DoAction2(ac, false);
                return;
            }

            if (fe.Tag is not EWF wf)
                return;

            DoAction4(wf, false);
        }

        /// <summary>
        /// Runs the action for one kind. View kinds switch Editor.Skin, Do... and Aux... kinds call
        /// their handlers, and code-view kinds open the first matching output. With iCheck true it
        /// returns false without acting when the kind is absent from mRoot. Otherwise it returns
        /// true, including for kinds that only reach the log in default.
        /// </summary>
        bool DoAction4(EWF kind, bool iCheck = true)
        {
            if (iCheck && mRoot.EnumTree.All(a => a.Kind != kind))
                return false;

            switch (kind)
            {
                case EWF.Drawing:        SetSkin(EPartView.Contours); break;
                // During a BoostSession, selecting the model node leaves the view unchanged.
                case EWF.Model:          if (!FX.BoostSession)
                                            SetSkin(EPartView.Folded); 
                                         break;
                case EWF.Bending:        SetSkin(EPartView.Bend); break;
                case EWF.Folding:        SetSkin(EPartView.Fold); break;
                case EWF.SurfaceModel:   SetSkin(EPartView.Stock); break;
                case EWF.CutCAM:         SetSkin(EPartView.Flat); break;
                case EWF.Layout:         SetSkin(EPartView.Layout); break;
                case EWF.TrimModel:      SetSkin(EPartView.TripJob); break;
                case EWF.Trimming:       SetSkin(EPartView.Trim); break;
                case EWF.DoFoldTo3D:     DoFoldTo3D(); break;
                case EWF.DoMakeBendTech: DoMakeBendTech(); break;
                case EWF.DoMakeFoldTech: DoMakeFoldTech(); break;
                case EWF.DoMakeCutTech:  DoMakeCutTech(); break;
                case EWF.DoQuickNest:    DoQuickNest(); break;
                case EWF.DoSheetMetalize:   DoSheetMetalize(); break;
                case EWF.DoExplodeAssembly: DoExplodeAssembly(); break;
                case EWF.DoUnfold:          DoUnfold(); break;
                case EWF.DoGenCutOutputs:    DoGenCutOutputs(); break;
                case EWF.DoGenLayoutOutputs: DoGenLayoutOutputs(); break;
                case EWF.DoGenBendOutputs:   DoGenBendOutputs(); break;
                case EWF.DoGenFoldOutputs:   DoGenFoldOutputs(); break;
                case EWF.PrepareForTrim:     DoPrepareForTrimming(); break;
                case EWF.DoMakeTrimTech:     DoMakeTrimTech(); break;
                case EWF.DoGenTrimOutputs:   DoGenTrimOutputs(); break;
                case EWF.AuxRefreshPart:     DoRefreshPart(); break;
                case EWF.AuxDeleteSrcLink:   DoDeleteSrcFileLink(); break;
                case EWF.AuxChangeCutMachine:   DoChangeCutMC(); break;
                case EWF.AuxChangeBendMachine:  DoChangeBendMC(); break;
                case EWF.AuxChangeFoldMachine:  DoChangeFoldMC(); break;
                case EWF.AuxChangeSheetSize:  DoEditQNestSettings(); break;
                case EWF.AuxViewLayoutCode:   
                    Hub.Edit(Part.Layout.Outputs.FirstOrDefault(a => a.Kind == ProgOutput.EKind.Code));
                    break;
                case EWF.AuxViewFoldCode:   
                    // With BA.DeveloperMC and UI.UI.CtrlPressed, the fold code XML is loaded and
                    // written through FoldCodeDumper into a fixed text file, which is then opened.
                    // Otherwise f itself is opened; FirstOrDefault gives null when no CodeXML
                    // output exists.
                    var f = Part.FoldTech.Outputs.FirstOrDefault(a => a.Kind == ProgOutput.EKind.CodeXML);
                    if (BA.DeveloperMC && UI.UI.CtrlPressed && f != null)
                    {
                        var codedoc = XDocument.Load(f.OutputFile);
                        using (var wtr = new StreamWriter("u:\\bin\\tmp_fold.txt")) // CodeXML => UniversalCode
                            new FoldCodeDumper(codedoc).Dump(wtr, Part.FoldTech);
                        FX.EditDoc("u:/bin/tmp_fold.txt");
                    }
                    else
                        Hub.Edit(f);
                    break;
                case EWF.AuxViewTrimCode:   
                    Hub.Edit(Part.TrimTech.Outputs.FirstOrDefault(a => a.Kind == ProgOutput.EKind.TrimCode));
                    break;
                default:
                    Log.OutL("Missing Workflow action: {0}", kind);
                    break;
            }

            return true;
        }

        /// <summary>
        /// Report actions carry their ProgOutput in act.Data. A layout report is opened and returns
        /// true at once. The fold report and both BMap kinds open it and then still go on to
        /// DoAction4 with the same kind, as every other kind does.
        /// </summary>
        bool DoAction2(WFNode.AuxAction act, bool iCheck = true)
        {
            if (iCheck && mRoot.EnumTree.All(a => a.Kind != act.Kind))
                return false;

            switch (act.Kind)
            {
                case EWF.AuxViewLayoutReport: 
                    Hub.Edit((ProgOutput)act.Data);
                    return true;
                case EWF.AuxViewFoldReport:  
                case EWF.AuxViewOperBMap1P:  
                case EWF.AuxViewOperBMap2P: 
                    Hub.Edit((ProgOutput)act.Data);
                    break;
            }

            return DoAction4(act.Kind, iCheck);
        }
        /// <summary>
        /// Tries the kinds in order and stops at the first one present in the tree; returns false
        /// when none are.
        /// </summary>
        bool DoAction3(params EWF[] actions)
        {
            foreach (var act in actions)
                if (DoAction4(act))
                    return true;
            return false;
        }
        /// <summary>
        /// Hands BulkWorkflowDlg, built with this editor and the other open editors, to BA.Post,
        /// and closes this panel.
        /// </summary>
        void DoBulkWorkflow()
        {
            BA.Post(() =>
            {
                var dlg = new App.BulkWorkflowDlg(Editor, mOtherEditors);
                BA.RunDialog(dlg);
            });
        
            Close();
        }
        
        /// <summary>
        /// Sets BendMachine.Default before rebuilding, because DoMakeBendTech builds from Default.
        /// An existing tech is dropped and made again; the Bend view is left first because the tech
        /// it shows is cleared. FX.SaveSettings runs after any change, whether or not a tech
        /// existed. ShopFloor users cannot change the machine.
        /// </summary>
        void DoChangeBendMC()
        {
            if (Permit.ShopFloor)
                return;

            var oldMC = BMachine;
            var newMC = UI.UI.PickMC(BMachine) as BendMachine;
            
            if (newMC != oldMC)
            {
                BendMachine.Default = newMC;
                if (Part.BendTech != null)
                {
                    if (Editor.Skin == EPartView.Bend)
                       SetSkin(EPartView.Folded);
                    Part.BendTech = null;
                    DoMakeBendTech();
                }
                Refresh();
                FX.SaveSettings();
            }
        }

        /// <summary>
        /// When the machine changes, the cut tech is dropped together with any layout. If no layout
        /// existed or it was not on screen, a Flat view is moved to Flatten and the tech is remade,
        /// which switches back to Flat. Because SetSkin acts only on a real change, the detour
        /// makes that switch take effect. If the layout was on screen, the tech is remade without
        /// the Flat switch, and QuickNest runs again to reach the Layout view.
        /// </summary>
        void DoChangeCutMC()
        {
            var oldMC = CutMachine;
            var newMC = UI.UI.PickMC(CutMachine) as CutMachine;
            if (newMC != oldMC)
            {
                if (Part.CutTech != null)
                {
                    Part.CutTech = null;
                    if (Part.Layout == null
                        || Editor.Skin != EPartView.Layout )
                    {
                        Part.Layout = null;
                        if (Editor.Skin == EPartView.Flat)
                            SetSkin(EPartView.Flatten);
                        DoMakeCutTech();
                    }
                    else
                    {
                        Part.Layout = null;
                        if (Editor.Skin == EPartView.Layout)
                            SetSkin(EPartView.Flatten);
                        DoMakeCutTech(false);
                        if (Part.CutTech != null)
                            DoQuickNest();
                    }
                }

                Refresh();
            }
        }

        /// <summary>
        /// Drops and remakes an existing fold tech when the picked machine differs, leaving the
        /// Fold view first, then rebuilds the tree.
        /// </summary>
        void DoChangeFoldMC()
        {
            var oldMC = FMachine;
            var newMC = UI.UI.PickMC(FMachine);
            if (newMC != oldMC)
            {
                if (Part.FoldTech != null)
                {
                    if (Editor.Skin == EPartView.Fold)
                       SetSkin(EPartView.Folded);
                    Part.FoldTech = null;
                    DoMakeFoldTech();
                }
                Refresh();
            }
        }

        /// <summary>
        /// Edits the cut tech's quick-nest settings in a SheafEdit while the panel is blurred. Does
        /// nothing when the settings use a sheared sheet. Part.CutTech must be set.
        /// </summary>
        void DoEditQNestSettings()
        {
            if (Part.CutTech.Config.Settings.ShearedSheet)
                return;
            using (new Blurrer(this, 5))
            {
                var qnest = Part.CutTech.Config.Settings.QNest;
                new SheafEdit(qnest, 61, null, null, 0, false).Run();
            }
        }

        /// <summary>
        /// After a Yes, SrcFilename is cleared, so the next GatherNodes no longer puts the
        /// source-file node at the root.
        /// </summary>
        void DoDeleteSrcFileLink() // unlink
        {
            using (new Blurrer(this, 5))
            {
                var s = MiscExtensions.XL(63, FX.AppName) + "\n\n"
                      + MiscExtensions.XL(64);

                var res = MsgBox.Display(MsgBox.EStyle.YesNo, MiscExtensions.XL(255), s, this);
                if (res == MsgBox.EResult.Yes)
                {
                    Part.Info.SrcFilename = null;
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Closes the panel afterwards instead of refreshing it.
        /// </summary>
        void DoExplodeAssembly()
        {
            App.MainWindow.It.ExplodeAssembly();
            Close();
        }

        /// <summary>
        /// Stops with a warning when the machine does not allow NC. Otherwise it acts only when
        /// there are no outputs or the code is dirty, and asks for confirmation first when the tech
        /// reports errors. Without a BoostResp it generates the outputs directly; with one it saves
        /// the part keeping history and notifies that it was saved. CodeDirty is cleared in both
        /// cases, so GatherNodes can show the outputs node once outputs exist.
        /// </summary>
        void DoGenBendOutputs()
        {
            var tech = Part.BendTech;

            if (!tech.BMachine.IsNCAllowed)
            {
                FX.Out(EOut.Warn, 1074);
                return;
            }

            if (!tech.Outputs.Any() || tech.CodeDirty)
            {
                if (tech.ErrorCount==0 || MsgBox.Display(MsgBox.EStyle.YesNoWarn, MiscExtensions.XL(622), MiscExtensions.XL(623)) == MsgBox.EResult.Yes)
                { 
                    if (Part.Info.BoostResp.IsBlank())
                        tech.GenAllOutputs(true);
                    else
                    {
                        Part.SaveFX(Part.Info.FileName, ESaveFX.KeepHistory);
                        Part.Info.NotifyPartSaved(false, true);
                    }
                    tech.CodeDirty = false;
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Follows DoGenBendOutputs, but passes UI.UI.AskBeforeOverwrite to GenAllOutputs.
        /// </summary>
        void DoGenFoldOutputs()
        {
            var tech = Part.FoldTech;
            
            if (!tech.FMachine.IsNCAllowed)
            {
                FX.Out(EOut.Warn, 1074);
                return;
            }

            if (!tech.Outputs.Any() || tech.CodeDirty)
            {
                if (tech.ErrorCount==0 || MsgBox.Display(MsgBox.EStyle.YesNoWarn, MiscExtensions.XL(622), MiscExtensions.XL(623)) == MsgBox.EResult.Yes)
                { 
                    if (Part.Info.BoostResp.IsBlank())
                        tech.GenAllOutputs(UI.UI.AskBeforeOverwrite);
                    else
                    {
                        Part.SaveFX(Part.Info.FileName, ESaveFX.KeepHistory);
                        Part.Info.NotifyPartSaved(false, true);
                    }
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Generates trim outputs only when there are none yet. Existing outputs are kept, and then
        /// no Refresh happens.
        /// </summary>
        void DoGenTrimOutputs()
        {
            var tech = Part.TrimTech;

            if (!tech.Outputs.Any())
            {
                tech.GenAllOutputs();
                Refresh();
            }
        }

        /// <summary>
        /// Generates cut outputs only when none exist, after the NC check. Once that check passes,
        /// the tree is refreshed either way.
        /// </summary>
        void DoGenCutOutputs()
        {
            var tech = Part.CutTech;
            
            if (!tech.Config.Machine.IsNCAllowed)
            {
                FX.Out(EOut.Warn, 1074);
                return;
            }

            if (!tech.Outputs.Any())
                tech.GenAllOutputs(forceRegenerate:false);
            Refresh();
        }

        /// <summary>
        /// Any status other than ECutStatus.Nominal is shown in a warning that must be answered Yes
        /// before the layout outputs are generated.
        /// </summary>
        void DoGenLayoutOutputs()
        {
            var layout = Part.Layout;

            if (!layout.Config.Machine.IsNCAllowed)
            {
                FX.Out(EOut.Warn, 1074);
                return;
            }

            if (!layout.Outputs.Any() || layout.CodeDirty)
            {
                var cutStatus = layout.GetWarnings();
                if (cutStatus == ECutStatus.Nominal || MsgBox.Display(MsgBox.EStyle.YesNoWarn, MiscExtensions.XL(6291), MiscExtensions.XL(6292, cutStatus.ToS()))==MsgBox.EResult.Yes)
                {
                    layout.GenAllOutputs(forceRegenerate: false);
                    Refresh();
                }
            }
        }

        /// <summary>
        /// With no bend tech, UI.UI.CtrlPressed opens the machine change instead, outside a
        /// BoostSession. Otherwise the tech is made from BendMachine.Default and tooled, showing
        /// the Bend view on success or a message on failure. With a tech, UI.UI.CtrlPressed asks to
        /// discard it and its memo, while a plain click edits it through a SheafEdit preset.
        /// Viewers can do none of this.
        /// </summary>
        void DoMakeBendTech()
        {
            if (Permit.Viewer)
                return;

            if (Part.BendTech == null)
            {
                if (UI.UI.CtrlPressed)
                {
                    if (!FX.BoostSession)
                        DoAction4(EWF.AuxChangeBendMachine, false);
                }
                else
                {
                    Part.DoSyncCheck(EDoFlags.DiscardLineData);
                    var res = BendTech.Make(Part, BendMachine.Default);
                    if (res == EResult.OK)
                    {
                        // The wait cursor and blur cover only the tooling step, which runs just
                        // when Make succeeded; res then holds the tooling result.
                        Cursor = Cursors.Wait;
                        using (new Blurrer(this, 5))
                            res = Part.DoBendTooling(flags: EDoFlags.PropsDataLost);
                        Cursor = Cursors.Arrow;
                    }
                    if (res == EResult.OK)
                    {
                        SetSkin(EPartView.Bend);
                        Focus();
                    }
                    else
                    {
                        // The message title is text 154 cut at its last colon, so a text of the
                        // form "Title: detail" gives "Title"; without a colon it is used whole.
                        var s = MiscExtensions.XL(154);
                        var d = s.LastIndexOf(':');
                        if (d != -1) s = s.Substring(0,d);
                        MsgBox.Display(MsgBox.EStyle.OK, s, res.XL(), null);
                    }
                }
            }
            else
            {
                if (UI.UI.CtrlPressed)
                {
                    if (FX.BoostSession)
                        return;
                    using (new Blurrer(this, 5))
                    {
                        var s = MiscExtensions.XL(70) + "\n\n"
                              + MiscExtensions.XL(64);
                        var res = MsgBox.Display(MsgBox.EStyle.YesNo, MiscExtensions.XL(71), s, this);
                        if (res == MsgBox.EResult.Yes)
                        {
                            Part.BendTech = null;
                            Part.BendTechMemo = null;
	
                            if (Editor.Skin == EPartView.Bend)
                                SetSkin(EPartView.Folded);
                            Refresh();
                        }
                    }
                }
                else
                {
                    using (new Blurrer(this, 5))
                        SheafEdit.Run(SheafEdit.EPreset.BoostEditBTech, this.Part);
                }
            }
        }

        /// <summary>
        /// Mirrors DoMakeBendTech for folding, with two differences. An existing tech does nothing
        /// on a plain click, and a Cancel from DoSwitchToFolding returns without a message.
        /// </summary>
        void DoMakeFoldTech()
        {
            if (Part.FoldTech == null)
            {
                if (UI.UI.CtrlPressed)
                    DoAction4(EWF.AuxChangeFoldMachine, false);

                else
                {
                    EResult res;
                    using (new Blurrer(this, 5))
                        res = Part.DoSwitchToFolding(flags: EDoFlags.PropsDataLost); 
            
                    if (res == EResult.Cancel) 
                        return;

                    if (res == EResult.OK)
                    {
                        SetSkin(EPartView.Fold);
                        return;
                    }
                    MsgBox.Display(MsgBox.EStyle.OK, MiscExtensions.XL(158), res.XL(), null);
                }
            }
            else
            {
                if (UI.UI.CtrlPressed)
                {
                    using (new Blurrer(this, 5))
                    {
                        var s = MiscExtensions.XL(159) + "\n\n"
                              + MiscExtensions.XL(64);
                        var res = MsgBox.Display(MsgBox.EStyle.YesNo, MiscExtensions.XL(160), s, this);
                        if (res == MsgBox.EResult.Yes)
                        {
                            Part.FoldTech = null;
                            if (Editor.Skin == EPartView.Fold)
                                SetSkin(EPartView.Folded);
                            Refresh();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Makes the trim tech and shows the Trim view. When a trim tech exists, it only switches
        /// from the TripJob view to Trim. A failed DoSwitchToTrimming leaves the view unchanged and
        /// shows no message.
        /// </summary>
        void DoMakeTrimTech()
        {
            if (Part.TrimTech == null)
            {
                var res = Part.DoSwitchToTrimming(0);
                if (res == EResult.OK)
                {
                    SetSkin(EPartView.Trim);
                    return;
                }
            }
            else
                if (Editor.Skin == EPartView.TripJob)
                    SetSkin(EPartView.Trim);
        }

        /// <summary>
        /// iSwitchFlatView false lets DoChangeCutMC remake the tech without changing the view
        /// before it nests again.
        /// </summary>
        void DoMakeCutTech(bool iSwitchFlatView = true)
        {
            if (Part.CutTech == null)
            {
                if (UI.UI.CtrlPressed)
                {
                    if (!FX.BoostSession)
                        DoAction4(EWF.AuxChangeCutMachine, false);
                }
                else
                    if (Part.DoSwitchToCutting(0, CutMachine) == EResult.OK && iSwitchFlatView)
                        SetSkin(EPartView.Flat);
            }
            else
            {
                var mc = Part.CutTech.Config.Machine;
                // Discarding clears the layout as well as the cut tech, and moves a Flat or Layout
                // view to Contours.
                if (UI.UI.CtrlPressed)
                {
                    using (new Blurrer(this, 5))
                    {
                        var s = MiscExtensions.XL(72, mc.TechDesc) + "\n\n"
                              + MiscExtensions.XL(64);

                        var res = MsgBox.Display(MsgBox.EStyle.YesNo, MiscExtensions.XL(73), s, this);
                        if (res == MsgBox.EResult.Yes)
                        {
                            Part.Layout = null;
                            Part.CutTech = null;
                            if (Editor.Skin == EPartView.Flat || Editor.Skin == EPartView.Layout)
                                SetSkin(EPartView.Contours);
                            Refresh();
                        }
                    }
                }
            }
        }
    
        /// <summary>
        /// Picks the outputs kinds for the current view. It tries the outputs node first and falls
        /// back to the generate action when only that is in the tree. Other views do nothing.
        /// </summary>
        void DoSwitchToOutputs()
        {
            switch (Editor.Skin)
            {
                case EPartView.Bend:   DoAction3(EWF.BendOutputs,  EWF.DoGenBendOutputs); break;
                case EPartView.Flat:   DoAction3(EWF.CutOutputs,   EWF.DoGenCutOutputs); break;
                case EPartView.Layout: DoAction3(EWF.LayoutOutputs,EWF.DoGenLayoutOutputs); break;
                case EPartView.Fold:   DoAction3(EWF.FoldOutputs,  EWF.DoGenFoldOutputs); break;
            }
        }

        /// <summary>
        /// A layout needs at least one closed outer polyline in the drawing; without one a warning
        /// is shown. UI.UI.CtrlPressed first opens the nest settings, and nesting goes on only when
        /// that Run returns 74, the first of the two values passed to it. UI.UI.ShiftPressed is
        /// passed to the Layout constructor. With a layout present, Ctrl asks to discard it and
        /// returns to Flat; a plain click edits the settings.
        /// </summary>
        void DoQuickNest()
        {
            if (Part.Layout == null)
            {
                if (Part.Dwg.E2Plines.None(a => a.Pline.IsClosed && a.Pline.IsOuter))
                {
                    FX.Out(EOut.Warn, 6062);
                    return;
                }
                if (UI.UI.CtrlPressed)
                {
                    using (new Blurrer(this, 5))
                    {
                        var qnest = Part.CutTech.Config.Settings.QNest;
                        var r = new SheafEdit(qnest, 61, null, null, 0, false).Run(74, 75);
                        if (r != 74)
                            return;
                    }
                }

                Part.Layout = new Layout(Part, UI.UI.ShiftPressed);
                SetSkin(EPartView.Layout);
                Undo.Mark(MiscExtensions.XL(6483), EPartView.Layout);
                Refresh();
            }
            else
            {
                if (UI.UI.CtrlPressed)
                {
                    using (new Blurrer(this, 5))
                    { 
                        var s = MiscExtensions.XL(76) + "\n\n"
                              + MiscExtensions.XL(64);
                        var res = MsgBox.Display(MsgBox.EStyle.YesNo, MiscExtensions.XL(77), s, this);
                        if (res == MsgBox.EResult.Yes)
                        {
                            Part.Layout = null;
                            if (Editor.Skin == EPartView.Layout)
                                SetSkin(EPartView.Flat);
                            Refresh();
                        }
                    }
                }
                else
                    DoEditQNestSettings();
            }
        }

        /// <summary>
        /// After a confirmed, successful refresh from the source file, the view is set to Flatten
        /// first. SetSkin does nothing when the view is unchanged, so this forces a real change and
        /// a Refresh even if the target view was already showing. The target follows the richest
        /// data present: Folded for a model, Stock for a surface model only, otherwise Contours.
        /// </summary>
        void DoRefreshPart()
        {
            var s = MiscExtensions.XL(78) + "\n\n"
                  + MiscExtensions.XL(64);
            var res = MsgBox.Display(MsgBox.EStyle.YesNo, MiscExtensions.XL(79), s, this);
            if (res == MsgBox.EResult.Yes && Part.RefreshFromSrcFile())
            {
                SetSkin(EPartView.Flatten);

                if (Part.Model != null)
                    SetSkin(EPartView.Folded);
                else if (Part.SurfaceModel != null)
                    SetSkin(EPartView.Stock);
                else
                    SetSkin(EPartView.Contours);

                Refresh();
            }
        }

        /// <summary>
        /// This step and the three after it each build their result only when it is missing, then
        /// show it when it is present. Clicking a step that already ran just switches the view.
        /// </summary>
        void DoSheetMetalize()
        {
            if (Part.Model == null)
                Part.DoSheetMetalize(0);
            if (Part.Model != null)
                SetSkin(EPartView.Folded);
        }

        void DoPrepareForTrimming()
        {
            if (Part.TrimJob == null)
                Part.DoPrepareForTrimming();
            if (Part.TrimJob != null)
                SetSkin(EPartView.TripJob);
        }

        // The inverse of DoUnfold: folds the drawing into a 3D model when the part has none.
        void DoFoldTo3D()
        {
            if (Part.Model == null)
            {
                var res = Part.DoFoldTo3D();
                if (res.IsBad())
                    MsgBox.Display(MsgBox.EStyle.OK, MiscExtensions.XL(155), res.XL(), null);
            }
            if (Part.Model != null)
                SetSkin(EPartView.Folded);
        }

        /// <summary>
        /// Works like DoFoldTo3D in the other direction; a failure shows text 155 with the result.
        /// </summary>
        void DoUnfold()
        {
            if (Part.Dwg == null)
            {
                var res = Part.DoUnfold();
                if (res.IsBad())
                    MsgBox.Display(MsgBox.EStyle.OK, MiscExtensions.XL(155), res.XL(), null);
            }
            if (Part.Dwg != null)
                SetSkin(EPartView.Contours);
        }

        /// <summary>
        /// Every real view change rebuilds the tree through Refresh; setting the current view again
        /// does nothing.
        /// </summary>
        void SetSkin(EPartView skin)
        {
            if (Editor.Skin != skin)
            {
                Editor.Skin = skin;
                Refresh();
            }
        }

        /// <summary>
        /// Highlighted icons get a glow: a blurred inverse copy sits under the normal icon on a 32
        /// by 32 canvas that does not clip, so the blur spreads past the icon. Other icons come
        /// back as a plain image with 2 px above and below, in the annotated style when disabled is
        /// true.
        /// </summary>
        static UIElement MakeBigImage(string name, bool disabled = false, bool highlight = false)
        {            
            if (highlight)
            {                                     
                var canvas = new Canvas
                { 
                   Width = 32, Height = 32,
                   ClipToBounds = false, 
                };
                Image img = UI.UI.GetUIIcon(name, 32, UI.UI.EIconStyle.InverseSubtle).ToImage();
                img.Effect  = new BlurEffect { Radius = Theme.IconGlowRadius };
                canvas.Children.Add(img);
                canvas.Children.Add(UI.UI.GetUIIcon(name, 32, UI.UI.EIconStyle.Normal).ToImage());
                return canvas;
            }
            var src = UI.UI.GetUIIcon(name, 32, disabled ? UI.UI.EIconStyle.Annotated : UI.UI.EIconStyle.Normal);
            return src.ToImage().SetMargin(0,2,0,2);
        }

        Line MakeLine(double x1, double y1, double x2, double y2)
        {
            var line = new Line
            { 
                X1 = x1, Y1 = y1, 
                X2 = x2, Y2 = y2,
                StrokeThickness = 1,
                Stroke = mDark,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
            };
            // Z-index -1 keeps the connector lines under the node buttons they run into.
            Panel.SetZIndex(line, -1);
            return line;
        }

        static TextBlock MakeTextBlock(string text)
        {
            var res = UI.UI.MakeTextBlock(text);
                res.Foreground = Theme.TabBgrd.ToBrush();
                res.VerticalAlignment = VerticalAlignment.Center;
                // The 32 px icon, the 12 px gap and at most 110 px of label make 154 px, which
                // fits within the 180 px column step used by RebuildContent.
                res.MaxWidth = 110;
            return res.SetMargin(12,0,0,0);
        }

        static Image MakeTinyImage(WFNode.AuxAction act, int margin)
        {
            var res = UI.UI.Icon(act.Icon).SetTooltip(act.ToolTip).SetMargin(margin,0,0,0);
            // The tag is how DoAction tells an aux action apart from a node button.
            res.Tag = act;
            return res;
        }

        /// <summary>
        /// The handler ignores whether the simulation started or stopped and always closes the
        /// panel.
        /// </summary>
        void OnSimulationStarted()
        {
            Close();
        }
	}
}
