/*
 * Builds a WPF property panel from the GElements a Glob supplies and keeps the two in step. Make
 * gets the elements, drops developer-only ones, sorts them by rank, adds section separators and a
 * caption header, then creates one control per element whose events write the element's Value or
 * run its Action. During the build mPanel is the panel receiving controls; expanders and section
 * separators push it on mPanelStack and point it into a nested panel until it is popped. Check
 * boxes, most combo boxes and spin boxes are recorded in mUIMap, where the tag methods find them
 * once Make has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Input;
using Dradetor.Controls;
using System.Reflection;

namespace Dradetor
{
    /// <summary>
    /// Defines a framework element and how to keep the data and ui in sync
    /// </summary>
    internal class PanelMaker
    {
        /// <summary>
        /// Source of the elements. Make calls its GetUI and makes it the Owner of any element that
        /// has none, and ComputeCaption reads its object or sub-globs to write the header.
        /// </summary>
        Glob mG;
        /// <summary>
        /// Panel that receives controls during Make. Expanders and navigation or selection
        /// separators redirect it into nested panels, and Make restores it to the root before
        /// returning it.
        /// </summary>
        StackPanel mPanel;
        /// <summary>
        /// Font size and family that Adjust applies to the labels of sliders, info rows and plain
        /// separators.
        /// </summary>
        const double mFontSize = 12;
        const int Gutter = 5;
        FontFamily mFont = new FontFamily(Theme.StdFont);
        /// <summary>
        /// Elements of the current build, filtered and sorted. The Make helpers look at
        /// neighbouring entries by index to choose corners, margins and pairing.
        /// </summary>
        List<GElement> mPieces = new List<GElement>();
        /// <summary>
        /// Links elements to their controls for the tag-based methods. Only check boxes (including
        /// the bold and italic toggles), non-alignment combo boxes and spin boxes are entered, so
        /// buttons, text boxes and other controls are never reached by those methods.
        /// </summary>
        Dictionary<GElement, FrameworkElement> mUIMap = new Dictionary<GElement, FrameworkElement>();
        /// <summary>
        /// Panels saved while mPanel points into a nested panel. Each push by an expander or
        /// section separator is undone by a pop in MakeGEndExpander, in MakeSeparator or at the end
        /// of Make.
        /// </summary>
        Stack<StackPanel> mPanelStack = new Stack<StackPanel>();

        /// <summary>
        /// Only stores the Glob; no controls exist until Make is called.
        /// </summary>
        public PanelMaker(Glob input) { mG = input; }

        /// <summary>
        /// Sets elements with the given tag to the current state of the Glob's data
        /// </summary>
        public void DataToScreen(EGTag tag)
        {
            foreach (var pair in mUIMap)
            {
                if (pair.Key.Tag == tag || tag == EGTag.All)
                {
                    DataToScreen(pair.Key, pair.Value);
                    // A specific tag stops after the first match, so a second mapped control with
                    // the same tag keeps its old state; EGTag.All refreshes every mapped control
                    // from its element's Value.
                    if (tag != EGTag.All)
                        break;
                }
            }
        }
        /// <summary>
        /// Looks for an element with the given tag and attempts to set the keyboard focus to it
        /// </summary>
        public void SetFocus(EGTag tag)
        {
            // Only the first mapped control with the tag is focused, and the result of Focus is
            // not checked.
            foreach (var pair in mUIMap)
                if (pair.Key.Tag == tag)
                {
                    pair.Value.Focus();
                    break;
                }
        }
        /// <summary>
        /// Looks for an element with the given tag and attempts to set the IsEnabled property
        /// </summary>
        public void Enable(EGTag tag, bool value)
        {
            // Only the first mapped control with the tag is changed; unmapped controls are never
            // found here.
            foreach (var pair in mUIMap)
                if (pair.Key.Tag == tag)
                {
                    pair.Value.IsEnabled = value;
                    break;
                }
        }
        /// <summary>
        /// Looks for an element with a given tag and attempts to set its tooltip
        /// </summary>
        public void SetTooltip(EGTag tag, object value)
        {
            // As in Enable, the search covers only mUIMap and stops at the first match; the value
            // may be any object WPF accepts as a tooltip.
            foreach (var pair in mUIMap)
                if (pair.Key.Tag == tag)
                {
                    pair.Value.ToolTip = value;
                    break;
                }
        }
        /// <summary>
        /// Refreshes the choices of the combo boxes with the given tag
        /// </summary>
        public void ChoicesChanged(EGTag tag)
        {
            // Unlike the other tag methods, this visits every matching entry and refills each
            // combo box made for a GChoices element.
            foreach (var pair in mUIMap)
            {
                if (pair.Key.Tag == tag)
                {
                    GChoices ge = pair.Key as GChoices;
                    ComboBox cb = pair.Value as ComboBox;
                    if (ge != null && cb != null)
                    {
                        // Choice items are held as the combo's own items, which bars ItemsSource,
                        // so they are added again as when the combo was made.
                        if (ge.Choices is IList<GChoiceItem> items)
                        {
                            cb.Items.Clear();
                            foreach (var c in items)
                                cb.Items.Add(MakeChoiceItem(c));
                        }
                        else
                            cb.ItemsSource = ge.Choices;
                        // A varying element restores no selection from data, so the refilled combo
                        // is left with nothing chosen; otherwise the selection is set again from
                        // the element's Value.
                        if (!ge.Varying)
                            DataToScreen(ge, cb);
                    }
                }
            }
        }

        /// <summary>
        /// Creates the UI using the current data in the Glob
        /// </summary>
        public FrameworkElement Make()
        {
            // Make runs again on every rebuild and refills this same list and map, so entries from
            // the previous build must go first.
            mPieces.Clear();        // This list is being shared; need to clear it out
            // The Make helpers fill the map as they create controls, so it is emptied together
            // with the list.
            mUIMap.Clear();

            // GetUI appends this build's elements to the cleared list.
            mG.GetUI(mPieces);

            // Gather data
            for (int cc = mPieces.Count - 1; cc >= 0; cc--)
            {   // And discard the debuggies
                // Walking backwards lets RemoveAt drop an entry without shifting the entries still
                // to be visited. Cardinal is set before any removal, so it keeps the element's
                // position as GetUI gave it.
                mPieces[cc].Cardinal = cc;
                // Developer elements survive only on a developer machine (BA.DeveloperMC) or when
                // flagged Demo.
                if (mPieces[cc].Developer && !BA.DeveloperMC && !mPieces[cc].Demo)
                    mPieces.RemoveAt(cc);
            }
            // Rank decides the order and Cardinal breaks ties by original position. For example,
            // ranks 2, 1, 2 at positions 0, 1, 2 come out as positions 1, 0, 2.
            mPieces = mPieces.OrderBy(a => a.Rank).ThenBy(a => a.Cardinal).ToList();     // Number sort (note: order does not matter for Selection/Navigation, maybe)
            // Returns null, not an empty panel, when nothing is left to show.
            if (mPieces.Count == 0)
                return null;        // There is no UI for this component

            // Add some separators where pertinant
            for (int cc = mPieces.Count - 1; cc >= 1; cc--)
            {
                // Walking backwards, a separator is inserted in front of the first element of each
                // run of selections, deselections or navigations, so each run opens its own
                // section. For example, X, Sel, Sel, Nav becomes X, Sep, Sel, Sel, Sep, Nav. The
                // loop stops at index 1, so a run at the very start gets no separator. Inserting
                // at cc only shifts entries that have already been visited.
                if (mPieces[cc] is GSelection && !(mPieces[cc - 1] is GSelection))
                    mPieces.Insert(cc, new GSeparator(EGTag.Selection));
                if (mPieces[cc] is GDeselection && !(mPieces[cc - 1] is GDeselection))
                    mPieces.Insert(cc, new GSeparator(EGTag.Selection));
                if (mPieces[cc] is GNavigate && !(mPieces[cc - 1] is GNavigate))
                    mPieces.Insert(cc, new GSeparator(EGTag.Navigation));
            }

            // ComputeCaption puts a header at index 0 unless the first element already is a
            // GHeader, so the indexes used below include it.
            ComputeCaption(mPieces);

            // Make a new UI
            mPanel = new StackPanel()
            {
                Margin = Geo.Thk(8f),
                SnapsToDevicePixels = true,
            };
            // Text properties are set as inherited values on the root panel, so TextBlocks inside
            // every control take the theme font unless they set their own.
            mPanel.SetValue(TextBlock.FontFamilyProperty, new FontFamily(Theme.StdFont));
            mPanel.SetValue(TextBlock.FontStretchProperty, FontStretches.Condensed);
            mPanel.SetValue(TextBlock.FontWeightProperty, Theme.StdFontWeight.Convert<FontWeight>());
            mPanel.SetValue(TextBlock.FontSizeProperty, Theme.StdFontSize);

            // grids, lefts and rights collect two-column label rows for the width pass below;
            // theRest holds every other top-level control.
            var grids = new List<Grid>();
            var lefts = new List<UIElement>();
            var rights = new List<UIElement>();
            var theRest = new List<UIElement>();
            // Created on the first toolbar-command button and added to whichever panel is current
            // at that moment.
            Grid buttongrid = null;
            var toolbuttons = new List<Button>();
            for (var cc = 0; cc < mPieces.Count; cc++)
            {
                var ge = mPieces[cc];
                // Elements that Make inserts itself (separators, header) have no Owner yet. The
                // hover and focus handlers call Owner, so it must be set before any control is
                // built.
                if (ge.Owner == null)
                    ge.Owner = mG;

                FrameworkElement fe = null;
                // True when the previous element is a developer button, so that consecutive
                // developer buttons are drawn without a gap.
                bool tooClose = false;
                if (cc > 0)
                {
                    GButton g = (mPieces[cc-1] as GButton);
                    if (g != null)
                        tooClose = g.Developer;
                }
                // Each case yields the control to append to mPanel. The result is null when the
                // helper has already placed its output itself (expanders, section separators,
                // toolbar items after the first) or has nothing to add.
                switch (ge)
                {
                    case GSlider gs:
                        fe = MakeGSlider(gs);
                        break;
                    case GSeparator gs:
                        fe = MakeSeparator(gs);
                        break;
                    case GExpander gs:
                        fe = MakeGExpander(gs);
                        break;
                    case GEndExpander gs:
                        fe = MakeGEndExpander(gs);
                        break;
                    case GSelection gs:
                        fe = MakeGSelection(gs, cc);
                        break;
                    case GButton gs:
                        fe = MakeGButton(gs, iPrevDeveloper: tooClose);
						// A right-half button takes the last child of the current panel and shares
						// a two-column row with it.
						if (gs.RightHalf)
                            fe = MakeHalfButtons(mPanel, fe, 4);
                        int idx = -1;
						if (gs.Args is TArgs targs)
						{
							// The command id becomes the control's WPF Name.
							fe.Name = targs.TId.ToString();
                            // Commands listed in sTBCmds become icon-only buttons in the shared
                            // button grid instead of full-width buttons. fe is cleared so the code
                            // below does not add them a second time.
                            if ((idx = sTBCmds.IndexOf(x => targs.TId == x.Item1)) >= 0)
                            {
                                if (buttongrid == null)
                                {
                                    buttongrid = new Grid().AddCells(4, 1).SetMargin(1).Set(HorizontalAlignment.Center);
                                    mPanel.Children.Add(buttongrid);
                                }
                                var s = sTBCmds[idx];
                                var b = fe as Button;
                                b.Content = UI.GetUIIcon(s.Item2, 24, UI.EIconStyle.Normal).ToIcon(18);
                                b.BorderBrush = FBrush.CtrlBorder;
                                b.Focusable = false;
                                b.HorizontalContentAlignment = HorizontalAlignment.Center;
                                b.VerticalContentAlignment = VerticalAlignment.Center;
                                // Item3 picks the grid column, so Edit and Save share column 1 and
                                // Delete and CancelEdit share column 2.
                                buttongrid.Add(fe, 0, s.Item3);
                                fe = null;
                                toolbuttons.Add(b);
                            }
                        }
                        break;
                    case GTextBox gs:
                        fe = MakeGTextBox(gs);
                        break;
                    case GCheckBox gs:
                        // Tells the check box whether it follows another one, which narrows its
                        // top margin from 6 to 1.
                        fe = MakeGCheckBox(gs, cc > 0 && mPieces[cc - 1] is GCheckBox);
                        break;
                    case GChoices gs:
                        fe = MakeGChoices(gs);
                        break;
                    case GNavigate gs:
                        fe = MakeGNavigate(gs, cc);
                        // A Next button is paired with the element before it in a two-column row.
                        if (gs.Dir == GNavigate.EDir.Next)
                            fe = MakeHalfButtons(mPanel, fe, 1);
                        break;
                    case GInfo gs:
                        fe = MakeGInfo(gs);
                        break;
                    case GPickFile gs:
                        fe = MakeGPickFile(gs);
                        break;
                    case GPickColor gs:
                        fe = MakeGPickColor(gs, cc);
                        break;
                    case GPickFont gs:
                        fe = MakeGPickFont(gs);
                        break;
                    case GHeader gs:
                        fe = MakeGHeader(gs);
                        break;
                    case GDeselection gs:
                        fe = MakeGDeselection(gs, cc);
                        break;
                    case null:  // A separator used to separate navigation bits
                        break;
                    default:
                        // Any element type without a case here throws, so each new GElement kind
                        // needs a branch.
                        throw new NotImplementedException();
                }
                if (fe != null)
                {
                    Grid g = fe as Grid;
                    // A grid of exactly two columns, one row and two children is taken as a
                    // label-and-control row, and its column widths are set in the pass below.
                    if (g!=null && g.ColumnDefinitions.Count==2 && g.RowDefinitions.Count==1 && g.Children.Count==2)
                    {
                        grids.Add(g);
                        lefts.Add(g.Children[0]);
                        rights.Add(g.Children[1]);
					}
                    else
                        theRest.Add(fe);

                    // Controls go into mPanel as it is at this point, which may be a nested
                    // expander or section panel.
                    mPanel.Children.Add(fe);
                }
            }
            // With two or more tool buttons, all but the last get a 0.5 border as a divider. With
            // three buttons the first is aligned left and the last right. With two, the last also
            // gets the border and is centred. With four or more, each button only gets a minimum
            // width.
            if (toolbuttons.Count > 1)
			{
                toolbuttons.Take(toolbuttons.Count-1).ForEach(x => x.SetBorder(0,0,0.5,0));
                if (toolbuttons.Count <= 3)
				{
                    toolbuttons[0].HorizontalContentAlignment = HorizontalAlignment.Left;
                    var last = toolbuttons.Last();

                    if (toolbuttons.Count <= 2)
					{
                        last.SetBorder(0, 0, 0.5, 0);
                        last.HorizontalContentAlignment = HorizontalAlignment.Center;
                    }
					else
					{
                        last.HorizontalContentAlignment = HorizontalAlignment.Right;
                    }
                }
				else toolbuttons.ForEach(x => x.MinWidth = 40); // Prevents horizontal from being too skinny
            }

            // Unpop any panels in preparation for window layout
            for (; mPanelStack.Count > 0; mPanel = mPanelStack.Pop()) ;

            // Column widths are made equal across all label rows so that labels and controls line
            // up. The widest left and right children set the two columns. If the widest other
            // control is wider than both together, both columns are scaled by the same factor. For
            // example, left 60, right 90 and another control 200 wide give a factor of 1.33 and
            // columns of 80 and 120.
            if (grids.Count > 0)
            {
                double maxLeft = 0;
                double maxRight = 0;
                double maxTheRest = 0;
                for (int cc = 0; cc < lefts.Count; cc++)
                {
                    maxLeft = Math.Max(maxLeft, lefts[cc].Measure(false).Width);
                    maxRight = Math.Max(maxRight, rights[cc].Measure(false).Width);
                }
                foreach (var the in theRest)
				{
                    var wid = the.Measure(false).Width;
                    // Widths of 1000 or more are left out of the widest-other measure.
                    if (wid < 1000)
                        maxTheRest = Math.Max(maxTheRest, wid);
				}

                var fuzz = maxTheRest / (maxLeft + maxRight);
                if (fuzz > 1)
				{
                    maxLeft *= fuzz;
                    maxRight *= fuzz;
				}

				foreach (var g in grids)
                {
                    g.HorizontalAlignment = HorizontalAlignment.Center;
                    // Each row is centred with fixed pixel columns, so later content changes do
                    // not resize the columns.
                    g.ColumnDefinitions[0] = new ColumnDefinition { Width = new GridLength(maxLeft, GridUnitType.Pixel) };
					g.ColumnDefinitions[1] = new ColumnDefinition { Width = new GridLength(maxRight, GridUnitType.Pixel) };
                }
            }

            // This is the root panel again, since the unwinding loop above restored mPanel from
            // the stack.
            return mPanel;
        }

        /// <summary>
        /// Makes a traditional button with an icon and test, and a background and shadow
        /// </summary>
        static Button MakeGButton(GElement ge, string overrideText = null, bool iPrevDeveloper = false)
        { 
            // The button body is a rounded Border under a drop shadow; a tooling button puts a
            // bordered state image before the text in a horizontal row.
            var g = new StackPanel { Orientation = Orientation.Horizontal };
            //  Make the text component
            GToolingButton gt = ge as GToolingButton;
            var t = new TextBlock
            {
                Text = overrideText ?? ge.Name,
                TextAlignment = TextAlignment.Center,
                Effect = null,
                Margin = Geo.Thk(6, 1, 6, 1),
                SnapsToDevicePixels = true,
            };
            // IsNull is applied to the result of the 'as' cast, so any element that is not a
            // GToolingButton takes the text-only path.
            if (!gt.IsNull())
            {
                Border b = new Border
                {
                    Child = gt.StateImage
                }.SetBorder(1).Set(VerticalAlignment.Center);
                // A user-edited tool gets the manually-fixed background behind its state image.
                if (gt.UserEdited)
                    b.Background = FBrush.ManuallyFixedBrush;
                g.Children.Add(b);
                g.Children.Add(t);
            }
            //  Disabled?
            if (ge.Disabled)
                t.Foreground = Brushes.Gray;
            var bord = new Border
                {
                    Background = FBrush.CtrlBgrd,
                    Child = gt.IsNull() ? t : g,
                    CornerRadius = new CornerRadius(3),
                };

            var shapeB = bord;
            // The element is stored in Tag so the Loaded and Unloaded handlers can find the
            // GButton and its KeyWatch.
            var b2 = new Button
            {
                Content = DropShadow(shapeB),
                Margin = Geo.Thk(0, 5, 0, 0),
                SnapsToDevicePixels = true,
                Tag = ge,
            };
            var button = b2;

            if (ge is GButton but)
            {
                b2.Click += (s, e) => { but.Action(); };
                // Only Delete buttons register a key watch, and only while loaded; each Loaded is
                // matched by an Unloaded that stops listening.
                if (ge.Tag == EGTag.Delete)
				{
                    button.Loaded += OnButtonLoaded;
                    button.Unloaded += OnButtonUnloaded;
                }
                // Developer buttons are green with square corners, and one that follows another
                // developer button loses its top margin of 5.
                if (but.Developer)
                {
                    shapeB.Background = Brushes.LightGreen;
                    t.Margin = Geo.Thk(6, 0, 6, 0);
                    // An empty CornerRadius initialiser gives all-zero radii.
                    shapeB.CornerRadius = new CornerRadius {  };
                    if (iPrevDeveloper)
                        button.Margin = Geo.Thk(0);
                }
            }

            if (ge.Args is TArgs targs)
            {
                // The tooltip is looked up under the key T.<id>.Tooltip. When that text is blank
                // the command's FName is used; otherwise the text is rendered as small markdown.
                string key = "T." + targs.TId.ToString() + ".Tooltip";
                var tt = XLator.EnglishName(key);
                if (tt.IsBlank())
                    button.ToolTip = targs.FName;
                else
                    button.ToolTip = Markdown.Render(tt, Theme.EFont.Small);
            }

            // MungButton adds the shared hover, focus and tooltip handling and clears the button's
            // own background and border.
            return MungButton(button, ge);
        }

		/// <summary>
		/// Registers the button's KeyWatch with the panel-navigate key client; senders that are not
		/// a FrameworkElement tagged with a GButton are ignored.
		/// </summary>
		static void OnButtonLoaded(object sender, RoutedEventArgs e)
		{
            if (sender is not FrameworkElement fe)
                return;

            if (fe.Tag is not GButton gb)
                return;

            KeyNotify.Listen(KeyNotify.EClient.PanelNavigate, gb.KeyWatch);
        }

        /// <summary>
        /// Stops the listener that OnButtonLoaded started, once the button leaves the tree.
        /// </summary>
        static void OnButtonUnloaded(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe)
                return;

            if (fe.Tag is not GButton gb)
                return;

            KeyNotify.StopListening(gb.KeyWatch);
        }
        /// <summary>
        /// Bold and italic flags become toggle buttons in a shared toolbar, and all other flags
        /// become real check boxes. Either control is three-state while the element varies across
        /// objects. Checking or unchecking writes the bool back and turns three-state off, so the
        /// user cannot return to the mixed state.
        /// </summary>
        FrameworkElement MakeGCheckBox(GCheckBox gc, bool iPrevCheckbox)
		{
            FrameworkElement fe = null;
            ToggleButton checkbox;
            // Bold, italic? A little hacky this, but this gets by
            if (new EGTag[] { EGTag.Bold, EGTag.Italic, EGTag.HeaderBold, EGTag.HeaderItalic }.Contains(gc.Tag))
            {
                // Only the first item of a new toolbar returns the toolbar itself, for Make to add
                // to the panel; later toggles join it and the method returns null.
                var tb = MakeOrGetToolbar();
                if (tb.Items.Count == 0)
                    fe = tb;

                // The icon name is the tag in lower case without the header prefix, so HeaderBold
                // and Bold both show the bold icon.
                string s = gc.Tag.ToString().ToLower();
                if (s.StartsWith("header"))
                    s = s.Substring(6);
                // The cast of gc.Value to bool throws unless Value holds a boxed bool.
                checkbox = new ToggleButton()
                {
                    Content = s.Icon(),
                    IsChecked = (bool)gc.Value,
                    IsThreeState = true,    // Possibly modified at the interface, see code below.
                };
                tb.Items.Add(checkbox);
            }
            else
            {
                checkbox = new CheckBox()
                {
                    Content = gc.Name,
                    Margin = Geo.Thk(0, iPrevCheckbox ? 1 : 6, 0, 0),
                };
                fe = checkbox;
                if (gc.Developer)
                    checkbox.Background = Brushes.LightGreen;
                // Only real check boxes get the hover, focus and enabled wiring; the toolbar
                // toggles get just the tooltip set below.
                MungFrameworkElement(fe, gc);
            }
            // A null IsChecked shows the mixed state for elements whose objects disagree.
            if (gc.Varying)
            {
                checkbox.IsThreeState = true;
                checkbox.IsChecked = null;
            }
            else
                checkbox.IsChecked = gc.Value is bool ? (bool)gc.Value : false;

            // WPF raises Checked and Unchecked for changes made from code too, so DataToScreen
            // setting IsChecked also writes the value back here.
            checkbox.Checked += (s, e) => { gc.Value = true; checkbox.IsThreeState = false; };
            checkbox.Unchecked += (s, e) => { gc.Value = false; checkbox.IsThreeState = false; };
            checkbox.ToolTip = gc.ToolTip;

            // The toggle or check box is mapped, not the returned toolbar, so the tag methods
            // reach the individual control.
            mUIMap[gc] = checkbox;

            return fe;
        }

        FrameworkElement MakeGChoices(GChoices gc)
        {
            // Horizontal alignment is shown as three radio buttons in the shared toolbar instead
            // of a combo box, and Value is the index 0, 1 or 2 for left, centre and right. These
            // buttons are not put in mUIMap.
            if (gc.Tag == EGTag.HAlignment)
            {
                // This is a bit ugly, but maintains a legacy protocol
                FrameworkElement fe = null;

                var tb = MakeOrGetToolbar();
                // A separator divides the alignment buttons from items already in the toolbar.
                if (tb.Items.Count == 0)
                    fe = tb;
                else
                    tb.Items.Add(new Separator());

                string[] icon = new string[] { "leftalign", "centeralign", "rightalign" };
                for (var cc = 0; cc < 3; cc++)
                {
                    var rb = new RadioButton
                    {
                        Tag = cc,
                        Content = icon[cc].Icon(),
                        IsChecked = (int)gc.Value == cc,
                    };
                    rb.Checked += (s, e) =>
                    {
                        // The radio button's Tag holds its index, which is written back when it is
                        // checked.
                        gc.Value = (int)((FrameworkElement)s).Tag;
                    };
                    tb.Items.Add(rb);
                }
                return fe;
            }
            else
            {
                var cb = MakeComboBox();
                // Hacky time (I should think of an extension gizmo)
                Type type = gc.Choices.GetType();

				// The choice list is handled by its runtime type: GChoiceItem lists, (text, value)
				// pair lists, string lists, and anything else read as an index or enum.
				if (type.IsGenericType && type.GetGenericArguments()[0] == typeof(GChoiceItem))
				{
					foreach (GChoiceItem c in (IList<GChoiceItem>)gc.Choices)
					{
                        // Each item keeps its value in Tag, and the one whose value equals Value
                        // is preselected; a selection writes that Tag back.
                        var cbi = MakeChoiceItem(c);
                        if (object.Equals(c.Value, gc.Value))
                            cbi.IsSelected = true;
                        cb.Items.Add(cbi);
					}

                    cb.SelectionChanged += (ss, ee) =>
					{
                        // Nothing is selected while the items are being refilled.
                        if (cb.SelectedItem is ComboBoxItem cbi)
                            gc.Value = cbi.Tag;
                    };
                }
                else if (type.IsGenericType && type.GetGenericArguments()[0] == typeof(Tuple<string, int>))
                {
                    // Pairs show their text, while a selection writes the paired int. The
                    // index-to-value map is kept in the combo's Tag, where DataToScreen finds it.
                    // For example, ("Low", 10), ("High", 20) maps 0 to 10 and 1 to 20, so choosing
                    // High writes 20.
                    var cl = (IList<Tuple<string, int>>)gc.Choices;
                    cb.ItemsSource =
                        (from a in cl
                        select a.Item1).ToList();
                    var dict = new Dictionary<int, int>();
                    for (var cc = 0; cc < cl.Count; cc++)
                    {
                        dict[cc] = cl[cc].Item2;
                        // When the element varies, nothing is preselected.
                        if (!gc.Varying && cl[cc].Item2 == (int)gc.Value)
                            cb.SelectedIndex = cc;
                    }
                    cb.Tag = dict;

                    cb.SelectionChanged += (ss, ee) =>
                    {
                        var d = (Dictionary<int, int>)((ComboBox)ss).Tag;
                        gc.Value = d[cb.SelectedIndex];
                    };
                }
                else if (gc.Choices.Count > 0 && gc.Choices[0] is string)
                {

                    // A string list selects and writes the string itself. The list is recognised
                    // by its first entry, so an empty list falls to the last branch.
                    cb.ItemsSource = gc.Choices;
                    if (!gc.Varying)
                        cb.SelectedItem = gc.Value;
                    cb.SelectionChanged += (ss, ee) => gc.Value = cb.SelectedItem;
                }
                else
                {
                    // Value is read as an int index into Choices, and a negative value leaves
                    // nothing selected. On change, an enum-typed Value is replaced by the selected
                    // item and any other Value by that item's index.
                    cb.ItemsSource = gc.Choices;
                    if (!gc.Varying && (int)gc.Value >= 0 && gc.Choices != null)
                        cb.SelectedItem = (gc.Choices)[(int)gc.Value];
                    cb.SelectionChanged += (ss, ee) =>
                    {
                        // The type test uses the Value held before the change, so an element that
                        // starts as an enum stays an enum.
                        if (gc.Value.GetType().IsEnum)
                            gc.Value = cb.SelectedItem;
                        else
                            gc.Value = gc.Choices.IndexOf(cb.SelectedItem);
                    };
                }
                cb.Background = FBrush.CtrlBgrd;
                MungFrameworkElement(cb, gc);
                // The combo itself is mapped, not its label container, so the tag methods act on
                // it directly.
                mUIMap[gc] = cb;
                // A wide combo has its label above it. Otherwise a grid row holds the label in the
                // first column and the combo in the second, or the combo alone when NoLabel is
                // set.
                if (gc.WideCombo)
                {
                    StackPanel sp = new StackPanel
                    {
                        Orientation = Orientation.Vertical
                    };
                    sp.Add(MakeLabel(gc.Name, false));
                    sp.Add(cb);
                    return sp;
                }
                else
                {
                    // A labelled row has two columns, one row and two children, the shape Make
                    // aligns across all rows.
                    Grid g = new Grid().AddCells(1, 1).SetMargin(0, 6, 0, 0);
                    if (!gc.NoLabel)
                        g.AddColumn().Add(MakeLabel(gc.Name, true), 0, 0);
                    g.Add(cb, 0, gc.NoLabel ? 0 : 1);
                    return g;
                }
            }
        }

        /// <summary>
        /// Closes the nested panel opened by MakeGExpander or a section separator. A Cancel tag
        /// adds one Cancel button. An element with an Action adds Ok and Cancel side by side, with
        /// Ok running the Action first. Both hide the logical parent of the nested panel, which for
        /// a button-look expander is the Border its button shows.
        /// </summary>
        FrameworkElement MakeGEndExpander(GEndExpander ge)
        {
            if (ge.Tag == EGTag.Cancel)
            {
                var p = LogicalTreeHelper.GetParent(mPanel) as FrameworkElement;
                var but = MakeGButton(ge, "Cancel").SetMargin(0, 5, 0, 5);
                but.Click += (s, e) => { p.Visibility = Visibility.Hidden; };
                mPanel.Add(but);
            }
            else if (ge.Action != null)
            {
                var p = LogicalTreeHelper.GetParent(mPanel) as FrameworkElement;
				var ok = MakeGButton(ge, "Ok").SetMargin(0, 0, 1, 0);
                var nope = MakeGButton(ge, "Cancel").SetMargin(1, 0, 0, 0);
				nope.Click += (s, e) => { p.Visibility = Visibility.Hidden; };
				ok.Click += (s, e) => { ge.Action(); p.Visibility = Visibility.Hidden; };
                var ug = new System.Windows.Controls.Primitives.UniformGrid
                {
                    Columns = 2,
                    Rows = 1,
                    Margin = Geo.Thk(0, 2, 0, 5),
                };
                ug.Children.Add(ok);
                ug.Children.Add(nope);
                mPanel.Add(ug);
            }
            // Restores the enclosing panel. The stack must hold an entry here, since Pop on an
            // empty stack throws.
            mPanel = mPanelStack.Pop();
            // Returns null because the buttons were added directly to the nested panel.
            return null;
        }

        /// <summary>
        /// Starts a nested panel that receives the following elements until a GEndExpander pops it.
        /// A button-look expander adds a button and a collapsed Border holding the nested panel,
        /// which the button makes visible. Its side margins of -8 extend it past the panel edges by
        /// the root panel's margin. Otherwise a PXExpander is added and its Panel becomes current.
        /// </summary>
        FrameworkElement MakeGExpander(GExpander ge)
        {
            if (ge.ButtonLook)
            {
                var b = MakeGButton(ge);
                mPanel.Add(b);
                mPanelStack.Push(mPanel);
                var sp = new StackPanel { Margin = Geo.Thk(6, 2, 6, 2) };
                var bord = new Border
                {
                    Background = sDevPanelBgrd,
                    Margin = Geo.Thk(-8, 6, -8, 0),
                    Child = sp,
                    Visibility = Visibility.Collapsed,
                };
                mPanel.Add(bord);
                mPanel = sp;
                b.Click += (s, e) => { bord.Visibility = Visibility.Visible; };
                return null;
            }
            var p = new PXExpander(ge.Name, ge.Tag.ToString());
            mPanel.Add(p);
            mPanelStack.Push(mPanel);
            mPanel = p.Panel;
            return null;
        }

        /// <summary>
        /// Arrow and circle icons are loaded once for all panels and used by the navigation,
        /// selection and deselection controls.
        /// </summary>
        static readonly BitmapSource sLeftArrow = UI.GetUIIcon("leftarrow", 12, UI.EIconStyle.Normal);
		static readonly BitmapSource sRightArrow = UI.GetUIIcon("rightarrow", 12, UI.EIconStyle.Normal);
		static readonly BitmapSource sUpArrow = UI.GetUIIcon("uparrow", 12, UI.EIconStyle.Normal);
		static readonly BitmapSource sDownArrow = UI.GetUIIcon("downarrow", 12, UI.EIconStyle.Normal);
		static readonly BitmapSource sCirclePlus = UI.GetUIIcon("graycircleplus", 12, UI.EIconStyle.Normal);
		static readonly BitmapSource sHalfCircle = UI.GetUIIcon("half-circle", 12, UI.EIconStyle.Normal);
		static readonly BitmapSource sCircleMinus = UI.GetUIIcon("graycircleminus", 12, UI.EIconStyle.Normal);

        /// <summary>
        /// Textured backgrounds for the navigation, selection and developer sections.
        /// </summary>
        static readonly Brush sNavPanelBgrd = UI.MakeTexBrush("nav-panel");
		static readonly Brush sSelectPanelBgrd = UI.MakeTexBrush("select-panel");
		static readonly Brush sDevPanelBgrd = UI.MakeTexBrush("dev-panel");
        /// <summary>
        /// Commands shown as icon buttons in the shared button grid, each given as the command, its
        /// icon name and the grid column it occupies.
        /// </summary>
        static readonly System.ValueTuple<T, string, int>[] sTBCmds = new (T,string,int)[]
		{
            (T.Open, "open",0),
            (T.Edit, "edit",1),
            (T.Save, "save",1),
            (T.Delete, "trash",2),
            (T.CancelEdit, "canceledit",2),
            (T.OpenReport, "openreport",3),
        };

        /// <summary>
        /// Draws a navigation control as a text-and-arrow strip with polygon caps shaped by
        /// direction, run by a mouse press rather than as a button. Prev and Down put the arrow
        /// before the text, and Next and Up put it after.
        /// </summary>
        private FrameworkElement MakeGNavigate(GNavigate gv, int idx)
        {
            var rgrid = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
            };

            if (gv.Dir == GNavigate.EDir.Prev || gv.Dir == GNavigate.EDir.Down)
            {
                var im = (gv.Dir == GNavigate.EDir.Prev ? sLeftArrow : sDownArrow).ToImage().SetMargin(0, 0, 4, 0);
                rgrid.Children.Add(im);
            }
            rgrid.Add(new TextBlock
            {
                Text = gv.Name,
                Effect = null,
            });
            if (gv.Dir == GNavigate.EDir.Next || gv.Dir == GNavigate.EDir.Up)
            {
                var im = (gv.Dir == GNavigate.EDir.Next ? sRightArrow : sUpArrow).ToImage().SetMargin(4, 0, 0, 0);
                rgrid.Children.Add(im);
            }
            // The strip is measured unconstrained so the caps can match its height; H is the
            // desired height plus 2, rounded.
            rgrid.Measure(new Size(9999, 9999));
            var sz = rgrid.DesiredSize;
            double H = Math.Round(sz.Height + 2);
            var rr = new StackPanel {
                Background = FBrush.CtrlBgrd,
                Height = H,
            };
            rr.Children.Add(rgrid.SetMargin(5, 0, 5, 0));
            var gout = new DockPanel();
            // D insets the slanted sides when Up or Down elements are stacked; for H = 20 it is
            // 5.5.
            var D = H / 4 + 0.5;
            switch (gv.Dir)
            {
                // Up uses two triangles H/2 wide that make the strip wider at its base. It is
                // inset when the next element is also a navigation.
                case GNavigate.EDir.Up: {
                        var points = new PointCollection(Geo.Pts(H / 2, 0, 0, H, H / 2, H));
                        var p1 = new Polygon { Points = points, Fill = FBrush.CtrlBgrd };
                        points = new PointCollection(Geo.Pts(0, 0, H / 2, H, 0, H));
                        var p2 = new Polygon { Points = points, Fill = FBrush.CtrlBgrd };
                        gout.Add(p1).Add(p2, Dock.Right);
                        if (idx < mPieces.Count-1 && mPieces[idx + 1] is GNavigate)
						{
                            p1.SetMargin(D, 0, 0, 0);
                            p2.SetMargin(0, 0, D, 0);
						}
                        rr.SetMargin(-0.5, 0, -0.5, 0);
                    }
                    break;
                // Prev adds a left cap H/4 wide with its point at mid-height; for H = 20 that is a
                // cap 5 wide pointing at y = 10.
                case GNavigate.EDir.Prev: {
                        var points = Geo.ToPoints(Geo.Pts(H / 4, 0, 0, H / 2, H / 4, H));
                        gout.Add(new Polygon { Points = points, Fill = FBrush.CtrlBgrd });
                        rr.SetMargin(-0.5, 0, 0, 0);
                    }
                    break;
                // Next mirrors Prev on the right side.
                case GNavigate.EDir.Next: {
                        var points = Geo.ToPoints(Geo.Pts(0, 0, H / 4, H / 2, 0, H));
                        gout.Add(new Polygon { Points = points, Fill = FBrush.CtrlBgrd }, Dock.Right);
                        rr.SetMargin(0, 0, -0.5, 0);
                    }
                    break;
                // Down reverses Up, wider at the top, and is inset when the previous element is
                // also a navigation.
                case GNavigate.EDir.Down: {
                        var points = Geo.ToPoints(Geo.Pts(0, 0, H / 2, 0, H / 2, H));
                        var p1 = new Polygon { Points = points, Fill = FBrush.CtrlBgrd };
                        points = Geo.ToPoints(Geo.Pts(0, H, 0, 0, H / 2, 0));
                        var p2 = new Polygon { Points = points, Fill = FBrush.CtrlBgrd };
                        gout.Add(p1).Add(p2, Dock.Right);
						if (idx > 0 && mPieces[idx - 1] is GNavigate)
						{
							p1.SetMargin(D, 0, 0, 0);
							p2.SetMargin(0, 0, D, 0);
						}
						rr.SetMargin(-0.5, 0, -0.5, 0);
                    }
                    break;
                // The combined Up | Prev value draws no cap.
                case GNavigate.EDir.Up | GNavigate.EDir.Prev:
                    break;
            }
            // The body is added last, so it fills the space between the docked caps.
            gout.Children.Add(rr);
            // The top margin shrinks from 5 to 1 when the navigation continues a run. Next looks
            // two elements back because Make places it in one row with the element before it.
            double tp = 5;
            int stepsback = 1;
            if (gv.Dir == GNavigate.EDir.Next)
                stepsback = 2;
            if (idx >= stepsback && mPieces[idx - stepsback] is GNavigate)
                tp = 1;
            // A mouse press anywhere on the strip runs the Action.
            gout.SetMargin(0, tp, 0, 0).MouseDown += (s, e) => gv.Action();
            gout.MinWidth = 50;
            gout.SnapsToDevicePixels = true;
            // As with Delete buttons, the KeyWatch is listened to only while the strip is loaded,
            // and Tag lets the static handlers find the element.
            gout.Unloaded += OnNavigateUnloaded;
            gout.Tag = gv;
            gout.Loaded += OnNavigateLoaded;
            return MungFrameworkElement(gout, gv);
        }
        /// <summary>
        /// Same pairing as OnButtonLoaded, for navigation elements.
        /// </summary>
        static void OnNavigateLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe)
                return;

            if (fe.Tag is not GNavigate gn)
                return;

            KeyNotify.Listen(KeyNotify.EClient.PanelNavigate, gn.KeyWatch);
        }

        /// <summary>
        /// Undoes the registration made in OnNavigateLoaded.
        /// </summary>
        static void OnNavigateUnloaded(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe)
                return;

            if (fe.Tag is not GNavigate gn)
                return;

            KeyNotify.StopListening(gn.KeyWatch);
        }
        /// <summary>
        /// Shared wiring for element controls: tooltip, hover and focus notices to the Owner, and
        /// the enabled state. The notices are passed through PX.Post, and ge.Owner must be set,
        /// which Make ensures for its pieces.
        /// </summary>
        static FrameworkElement MungFrameworkElement(FrameworkElement elem, GElement ge)
        {
            // Housekeeping for keyboard focus and tooltip/mouse hover
            if (ge.ToolTip != null)
            {
                elem.ToolTip = ge.ToolTip;
                // Tooltips also show when the control is disabled, which the Disabled flag below
                // can cause.
                ToolTipService.SetShowOnDisabled(elem, true);
                elem.ToolTipOpening += OnRenderTooltip;
            }
            elem.MouseEnter += (s, e) => { PX.Post(() => ge.Owner.OnMouseOverGElem(ge)); };
            elem.MouseLeave += (s, e) => { PX.Post(() => ge.Owner.OnMouseOverGElem(GElement.Nil)); };
            elem.GotFocus += (s, e) => { PX.Post(() => ge.Owner.OnFocused(ge)); };
            elem.IsEnabled = !ge.Disabled;

            return elem;
        }

        /// <summary>
        /// Before an enum or int tooltip opens, Render is called on it; other tooltip objects are
        /// shown unchanged.
        /// </summary>
        static void OnRenderTooltip(object sender, ToolTipEventArgs e)
        {
            if (sender is not FrameworkElement fe)
                return;

            if (fe.ToolTip is Enum en)
                en.Render();
            else if (fe.ToolTip is int i)
                i.Render();
        }
        /// <summary>
        /// Shows a color as a button filled with that color and labelled with the element name;
        /// clicking opens the color chooser. Text is light on dark colors and dark otherwise, and a
        /// nil color shows the navigation texture.
        /// </summary>
        FrameworkElement MakeGPickColor(GPickColor gp, int idx)
        {
            var clr = (Color32)gp.Value;
            var t = new TextBlock
            {
                Text = gp.Name,
                TextAlignment = TextAlignment.Center,
                Effect = null,
                Margin = Geo.Thk(1),
                Foreground = clr.IsDark && !clr.IsNil ? PX.Clr(232, 232, 238).ToBrush() : PX.Clr(32, 32, 40).ToBrush(),
            };
            var bord = new Border
            {
                Child = t,
                Background = clr.IsNil ? sNavPanelBgrd : clr.ToBrush(),
            };
            var shapeB = bord;
            var b = new Button
            {
                Content = DropShadow(shapeB),
            };
            // MungButton clears the button's background, so the fill comes only from the Border
            // inside.
            var but = MungButton(b, gp).SetMargin(0, 5, 0, 0);

            but.Click += (s, e) => {
                e.Handled = true;
                var origClr = (Color32)gp.Value;
                var newclr = UI.ChooseColor(PX.MainWin, origClr);
                // Only a different color is written back and redrawn.
                if (newclr != origClr)
				{
                    gp.Value = newclr;
                    var bord = (Border)but.Content;
                    if (newclr.IsNil)
                        bord.Background = sNavPanelBgrd;
                    else
                        bord.Background = newclr.ToBrush();
                    var lbl = bord.Child as TextBlock;
                    if (newclr.IsDark && !newclr.IsNil)
                        lbl.Foreground = PX.Clr(232, 232, 238).ToBrush();
                    else
                        lbl.Foreground = PX.Clr(32, 32, 40).ToBrush();
                }
            };
            but.Measure(new Size(9999, 9999));
            // Corners use a third of the button's measured height; a button 30 high gets a radius
            // of 10.
            double R = but.DesiredSize.Height/3;

            // Two color pickers in a row share one row: the previous button is taken out of the
            // panel and put beside this one, with corners rounded only on the outer sides. A third
            // picker finds a grid rather than a button last in the panel, so it stands alone with
            // all corners rounded.
            if (idx > 0 && mPieces[idx-1] is GPickColor)
			{
                int last = mPanel.Children.Count - 1;
                var rb = mPanel.Children[last] as Button;
                if (rb != null)
				{
                    mPanel.Children.RemoveAt(last);
                    ((Border)rb.Content).CornerRadius = new CornerRadius(R, 0, 0, R);
                    bord.CornerRadius = new CornerRadius(0, R, R, 0);
                    var g = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Rows = 1 };
                    g.Children.Add(rb);
                    g.Children.Add(but);
                    // When the element two back is also a color picker, both buttons take a top
                    // margin of 2.
                    if (idx > 2 && mPieces[idx-2] is GPickColor)
					{
                        rb.Margin = but.Margin = Geo.Thk(0, 2, 0, 0);
                    }
                    return g;
                }
            }

            bord.CornerRadius = new CornerRadius(R);
            return but;
        }

        /// <summary>
        /// Shows the picked file's name, or &lt;Pick...&gt; when Value is null, in a button under a
        /// label. The dialog uses the element's Filter. A confirmed choice writes the full path to
        /// Value and makes the file name the button's content.
        /// </summary>
        static FrameworkElement MakeGPickFile(GPickFile gp)
        {
            var f = "<Pick...>";
            if (gp.Value != null)
                f = System.IO.Path.GetFileName((string)gp.Value);
            var t = new TextBlock
            {
                Text = f,
                TextAlignment = TextAlignment.Center,
                Effect = null,
            };
            var bord = new Border
            {
                Background = FBrush.CtrlBgrd,
                Child = t,
                ToolTip = gp.ToolTip,
                CornerRadius = new CornerRadius(3),
            };

            var shapeB = bord;

            var b = new Button
            {
                Content = DropShadow(shapeB),
                Padding = Geo.Thk(1),
                Margin = Geo.Thk(0),
            };
            var but = b;
            var sp = new StackPanel()
            {
                Orientation = Orientation.Vertical
            };
            var l = MakeLabel(gp.Name, false).SetMargin(2, 0, 0, 0);
            sp.Add(l);
            sp.Add(MungButton(but, gp));
            but.Click += (s, e) => {
                var dlg = new FileDialog(FileDialog.Mode.Open, gp.Filter)
                {
                    Filters = new[] { gp.Filter },
                };
                if (dlg.Run(PX.MainWin))
                {
                    gp.Value = dlg.FileName;
                    but.Content = System.IO.Path.GetFileName(dlg.FileName.ToString());
                }
            };
            return sp;
        }
        /// <summary>
        /// Rows in a run of deselections join into one block. Top corners are rounded only on the
        /// first row and bottom corners only on the last, with radius 8. For example, three in a
        /// row are top-rounded, square and bottom-rounded. The top margin is 5 at the start of a
        /// run and 1 inside it.
        /// </summary>
        FrameworkElement MakeGDeselection(GDeselection gs, int idx)
        {
            bool leftroundcorners = idx > 0 && (mPieces[idx - 1] is GDeselection);
            bool rightroundcorners = idx < mPieces.Count - 1 && (mPieces[idx + 1] is GDeselection);
            double l = leftroundcorners ? 0 : 8;
            double r = rightroundcorners ? 0 : 8;
            var t = new TextBlock
            {
                Text = gs.Name,
                TextAlignment = TextAlignment.Center,
                Effect = null,
                Margin = Geo.Thk(0, 0, 6, 0),
            };
            var sp = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            var im = sCircleMinus.ToImage().SetMargin(4, 0, 4, 0);

            sp.Add(im).Add(t);
            var hp = new StackPanel();
            hp.Children.Add(sp);
            var bord = new Border
            {
                Background = FBrush.CtrlBgrd,
                ToolTip = gs.ToolTip,
                CornerRadius = new CornerRadius(l, l, r, r),
                Child = hp,
            }.SetMargin(1,leftroundcorners ? 1 : 5, 1, 0);
            // A mouse press anywhere on the block runs the Action.
            bord.MouseDown += (s, e) => { gs.Action(); };
            return MungFrameworkElement(DropShadow(bord), gs);
        }
        /// <summary>
        /// Same layout as MakeGDeselection, for selection runs; a ToggleSelection tag shows the
        /// half-circle icon instead of the plus.
        /// </summary>
        FrameworkElement MakeGSelection(GSelection gs, int idx)
        {
            bool leftroundcorners = idx > 0 && (mPieces[idx - 1] is GSelection);
            bool rightroundcorners = idx < mPieces.Count-1 && (mPieces[idx + 1] is GSelection);
            double l = leftroundcorners ? 0 : 8;
            double r = rightroundcorners ? 0 : 8;
            var t = new TextBlock
            {
                Text = gs.Name,
                TextAlignment = TextAlignment.Center,
                Effect = null,
                Margin = Geo.Thk(0, 0, 6, 0),
            };
            var sp = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            var im = (gs.Tag == EGTag.ToggleSelection ? sHalfCircle : sCirclePlus).ToImage().SetMargin(4,0,4,0);

                sp.Add(im).Add(t);
            var hp = new StackPanel();
            hp.Children.Add(sp);
            var bord = new Border {
                Background = FBrush.CtrlBgrd,
                ToolTip = gs.ToolTip,
                CornerRadius = new CornerRadius(l,l,r,r),
                Child = hp,
            }.SetMargin(1, leftroundcorners ? 1 : 5, 1, 0);
            bord.MouseDown += (s, e) => { gs.Action(); };
            return MungFrameworkElement(DropShadow(bord), gs);
        }
        /// <summary>
        /// Builds the caption bar: the markdown-rendered name with pin and close icons docked at
        /// the right. The margin of -8 on three sides cancels the root panel's margin of 8, so the
        /// bar reaches the panel's edges.
        /// </summary>
        static FrameworkElement MakeGHeader(GHeader ge)
        {
            var g = new DockPanel();
            var l = Markdown.Render(ge.Name);
            var lbl = new Label
            {
                Content = l,
                Padding = Geo.Thk(6,1,6,1),
                Foreground = Brushes.White,
            };

            Color32 bg = Theme.TabBgrd;
            g.Background = bg.ToBrush();
            g.Margin = Geo.Thk(-8, -8, -8, 2);
            var push1 = UI.GetUIIcon(GlobHost.IsPinned ? "white-pin-in" : "white-pin-out").ToImage().SetMargin(0,4,3,0).Set(VerticalAlignment.Top);
            var push2 = UI.GetUIIcon("white-cross").ToImage().SetMargin(0,4,3,0).Set(VerticalAlignment.Top);

            push1.MouseDown += PushPinToggle;
            // The close icon moves focus to the main window and clears the selection through
            // Glob.Select(null).
            push2.MouseDown += (s, e) => { PX.MainWin.Focus(); Glob.Select(null); };
            // push2 is docked first, so the close icon sits at the far right with the pin to its
            // left.
            g.Add(push2, Dock.Right).Add(push1, Dock.Right);
            g.Children.Add(lbl);
            return g;
		}
        /// <summary>
        /// Flips the shared pin state and swaps the icon to match.
        /// </summary>
        static void PushPinToggle(object sender, MouseButtonEventArgs e)
		{
            GlobHost.IsPinned = !GlobHost.IsPinned;
            ((Image)sender).Source = UI.GetUIIcon(GlobHost.IsPinned ? "white-pin-in" : "white-pin-out");
        }
        /// <summary>
        /// Elements with a Step become spin boxes. The rest become a label above a text box whose
        /// text passes through the converter chosen by the tag's SemanticsAttribute. Text is
        /// written back only on losing focus, after validation, and these text boxes are not put in
        /// mUIMap.
        /// </summary>
        FrameworkElement MakeGTextBox(GTextBox gt)
        {

            if (!double.IsNaN(gt.Step))
                return MakeSpinbox(gt);

            var sp = new StackPanel
            {
                Orientation = Orientation.Vertical
            };
            var label = MakeLabel(gt.Name, false);
			sp.Add(label);
            string s = "";
            // The tag's enum field is looked up by name so that its SemanticsAttribute can pick
            // the converter.
            var member = typeof(EGTag).GetMember(gt.Tag.ToString())[0];
            var conv = UI.GetConverter(member.GetCustomAttribute<SemanticsAttribute>());

            // A varying element shows -varies-; since s starts as that text, leaving it unchanged
            // writes nothing.
            if (!gt.Varying)
            {
                if (gt.Value != null)
                    s = conv.Convert(gt.Value, null, null)?.ToString() ?? "";
            }
            else
                s = "-varies-";

            var tb = new TextBox
            {
                Text = s,
                MinWidth = 120,
                Padding = Geo.Thk(1, 1, 1, 1),
                BorderThickness = new Thickness(0),
                ToolTip = gt.ToolTip,
                MaxWidth = 150,
                SnapsToDevicePixels = true,
                Background = FBrush.CtrlBgrd,
            };
            // Hidden and ReadOnly tags hide or disable the box.
            if (gt.Tag == EGTag.Hidden)
                tb.Visibility = label.Visibility = Visibility.Hidden;
            if (gt.Tag == EGTag.ReadOnly)
                tb.IsEnabled = false;

            // When the user moves away from a text box, see what's up
            label.Target = tb;
            tb.LostFocus += (ss, ee) =>
            {
                tb.Background = FBrush.CtrlBgrd;
                tb.ToolTip = tb.Text;
                // s is the text last written back, at first the text shown at build time. If the
                // text is unchanged, nothing is validated or written back.
                if (s == tb.Text)
                    return; // A return allowed (buttons integration); A focus change but no change

                // ValidateMethod returns null for valid text. Otherwise its result, passed through
                // XLator.XL, becomes the tooltip, the box is shaded as an error, and Value is not
                // written.
                var whassup = gt.ValidateMethod?.Invoke(tb.Text);
                if (whassup != null)
                {
                    tb.Background = FBrush.ErrorCell;
                    // TX_NEUM also lists the characters from PX.GetInvalidChars.
                    tb.ToolTip = whassup == Str.TX_NEUM ? XLator.XL(whassup.Value) + "\n\t\t" + string.Join("  ", PX.GetInvalidChars().Item2) : XLator.XL(whassup.Value);
                }
                else
                {
                    // A box that is no longer loaded writes nothing, and s advances only after a
                    // write, so a later focus loss tries the same text again.
                    if (tb.IsLoaded)
                    {
                        gt.Value = conv.ConvertBack(tb.Text, null, null);
                        s = tb.Text;
                    }
                }
            };
            sp.Add(DropShadow(tb));
            return sp;
        }

        /// <summary>
        /// Puts the label and a PXSpinBox side by side in a grid. The tag's SemanticsAttribute
        /// supplies the scale, and value changes are written back at once. The spin box is mapped
        /// so that DataToScreen can refresh it.
        /// </summary>
        FrameworkElement MakeSpinbox(GTextBox gt)
        {
            var gg = new Grid().AddCells(2, 1).SetMargin(0, 6, 0, 0);

            var label = MakeLabel(gt.Name, true);
            gg.Add(label, 0, 0);
            var member = typeof(EGTag).GetMember(gt.Tag.ToString())[0];

            var scale = UI.GetScale(member.GetCustomAttribute<SemanticsAttribute>());
            var sb = new PXSpinBox(gt.Value.Convert<double>(), gt.Min, gt.Max, gt.Step, scale, gt.Varying, gt.Decimals, gt.Tag);
            label.Target = sb.FocusTarget;
            sb.NanOK = gt.NanOK;
            sb.ValueChanged += (s, e) => { gt.Value = sb.Value; };
            mUIMap[gt] = sb;

            // The spin box reports hover and focus to the Owner directly, in addition to the
            // posted notices that MungFrameworkElement adds to the grid.
            sb.MouseEnter += (s, e) => { gt.Owner.OnMouseOverGElem(gt); };
            sb.MouseLeave += (s, e) => { gt.Owner.OnMouseOverGElem(GElement.Nil); };
            sb.GotFocus += (s, e) => { gt.Owner.OnFocused(gt); };
            // On developer machines, a value whose target is a Sheaf gets a trace icon; its Tag
            // holds the sheaf and the element's path for OnTraceSheafValue.
            if (gt.Target is Sheaf && BA.DeveloperMC)
            {
                var dp = new DockPanel();
                var icon = UI.Icon("cascade");
                icon.SetMargin(0, 0, -9, 0).Set(VerticalAlignment.Center).SetTooltip("Click here to trace this value");
                dp.Add(icon, Dock.Right).Add(DropShadow(sb), Dock.Left);
                icon.Tag = Tuple.Create((Sheaf)gt.Target, gt.Path);
                icon.MouseDown += OnTraceSheafValue;
                gg.Add(dp, 0, 1);
            }
            else
                gg.Add(DropShadow(sb), 0, 1);
            return MungFrameworkElement(gg, gt);
		}
        /// <summary>
        /// Walks visual parents up to the containing Window, then runs the cascade dialog for that
        /// sheaf and path with the window blurred, and focuses the window again afterwards. Marking
        /// the event handled stops the press from bubbling further.
        /// </summary>
        private static void OnTraceSheafValue(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
			FrameworkElement fe = sender as FrameworkElement;
            Window w = null;
			DependencyObject d = fe;
			do
			{
                // The walk ends at the root; if no Window is found on the way, w stays null.
                if ((d = VisualTreeHelper.GetParent(d)) == null)
                    break;
                w = d as Window;
			}
            while (w is null);
            var tag = (Tuple<Sheaf,string>)fe.Tag;
            using (new Blurrer(w, 4))
            {
                SheafCascadeDlg.Run(w, tag.Item1, tag.Item2);
                w.Focus();
            }
		}

        /// <summary>
        /// Adds a small shadow 2 units deep at a quarter opacity. The effect is frozen since it is
        /// not changed afterwards, and the same element is returned for chaining.
        /// </summary>
        static FrameworkElement DropShadow(FrameworkElement elem)
        {
            var dse = new DropShadowEffect
            {
                BlurRadius = 1,
                ShadowDepth = 2,
                Opacity = 0.25,
            };
            dse.Freeze();
            elem.Effect = dse;
            return elem;
        }

        /// <summary>
        /// The choice's value goes in Tag, which both the selection handler and DataToScreen
        /// compare with the element's Value; disabled choices still show their tooltip.
        /// </summary>
        private static ComboBoxItem MakeChoiceItem(GChoiceItem c)
        {
            var cbi = new ComboBoxItem {
                Content = c.Text,
                IsEnabled = c.Enabled,
                ToolTip = Markdown.Render(c.Tooltip, Theme.EFont.Small),
                Tag = c.Value,
            };
            ToolTipService.SetShowOnDisabled(cbi, true);
            return cbi;
        }
        /// <summary>
        /// Common combo look: no border, light gray background, tooltips shown when disabled, and a
        /// drop shadow.
        /// </summary>
        private static ComboBox MakeComboBox()
        {
            var c = new ComboBox
            {
                Margin = Geo.Thk(0, 0, 0, 0),
                SnapsToDevicePixels = true,
                BorderThickness = Geo.Thk(0),
                Background = PX.Clr(221, 221, 221).ToBrush(),
            }.SetPadding();
            ToolTipService.SetShowOnDisabled(c, true);
            DropShadow(c);
            return c;
        }

        /// <summary>
        /// Helper function.
        /// Establish the common font for labels.
        /// Allow an override of label flush direction left or right
        /// </summary>
        /// <param name="leftOfItem">True when the label sits left of its item</param>
        private static Label MakeLabel(string text, bool leftOfItem)
        {
            // A label above its item keeps a top margin of 4; a label left of its item replaces
            // that with a right gap of 4 and is right-aligned and vertically centred.
            var l = new Label
            {
                Content = text,
                Margin = Geo.Thk(0, 4, 0, 0),
                Padding = Geo.Thk(0),
            }.SetFont();
            if (leftOfItem)
                l.SetMargin(0, 0, 4, 0).Set(HorizontalAlignment.Right).Set(VerticalAlignment.Center);
            return l;
        }

        /// <summary>
        /// Makes a button. Stantards the button code
        /// </summary>
        private static Button MungButton(Button b, GElement ge)
        {
            // Shared wiring first, then the button's own chrome is removed so only its content
            // Border shows.
            MungFrameworkElement(b, ge);
            b.Background = null;
            b.SnapsToDevicePixels = true;
            b.MinWidth = 50;
            b.BorderThickness = Geo.Thk(0);
            b.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            return b;
        }

        /// <summary>
        /// Toolbars are the next highest thing to checkboxes in the rank. Make one if this is the first ranked thing, else add to the existing group.
        /// </summary>
        ToolBar MakeOrGetToolbar()
        {
            // Only a toolbar that is the last child of the current panel is reused, so toolbar
            // controls share one bar only while they are consecutive. A new bar is not added here;
            // the caller returns it for Make to append, so it holds its first item by then.
            int count = mPanel.Children.Count;
            if (count > 0 && mPanel.Children[count - 1] is ToolBar bar)
                return bar;
            var tb = new PXToolBar
            {
                Margin = Geo.Thk(-2, 0, 0, 0),
            };

            return tb;
        }

        /// <summary>
        /// Puts a caption header first unless the list already starts with one. A single object's
        /// type gives the caption. A ganged glob, or a concatenated glob whose first glob is
        /// ganged, gives the object count and the nearest shared base type, so three objects whose
        /// common base is X give "3 Xs". Without an object and without a ganged glob, no header is
        /// added.
        /// </summary>
        void ComputeCaption(List<GElement> elems)
        {
            if (elems.Count > 0 && elems.First() is GHeader)
                return;

            GangedGlob multi = mG as GangedGlob;
            if (multi == null)
            {
                if (mG is ConcatGlob c)
                    multi = c.Globs[0] as GangedGlob;
            }

            if (multi == null)
            {
                if (mG.Obj != null)
                    elems.Insert(0, new GHeader(mG.Obj.GetType().XL()));
            }
            else
            {
                var objs = multi.Globs.Select(a => a.Obj).ToArray();
                var cls = objs[0].GetType();
                for (int count = 1; count<objs.Length; count++)
				{
                    var c2 = objs[count].GetType();
                    cls = cls.CommonBase(c2);
				}
                elems.Insert(0, new GHeader($"{objs.Length} {cls.XL()}s"));
            }
        }

        /// <summary>
        /// Copies an element's Value into its mapped control, for spin boxes, combo boxes made for
        /// GChoices and check boxes. Other controls, such as the toolbar toggles, are left
        /// unchanged.
        /// </summary>
        static void DataToScreen(GElement data, FrameworkElement ctl)
        {
            if (ctl is PXSpinBox sb)
            {
                using (new PropMemo(sb, "InDataToScreen", true))
                    sb.Value = data.Value.Convert<double>();
                return;
            }
            if (ctl is ComboBox cb)
            {
                var c = data as GChoices;
                if (c != null)
                {
                    // Choice items select the item tagged with the value, pairs the index mapped to
                    // it and strings the string itself. For other lists a negative value leaves the
                    // selection as it is.
                    if (c.Choices is IList<GChoiceItem>)
                    {
                        foreach (ComboBoxItem cbi in cb.Items)
                            if (object.Equals(cbi.Tag, c.Value))
                                cb.SelectedItem = cbi;
                    }
                    else if (cb.Tag is Dictionary<int, int> d)
                    {
                        // The index whose mapped value equals Value is selected.
                        foreach (var a in d)
                            if (a.Value == (int)c.Value)
                                cb.SelectedIndex = a.Key;
                    }
                    else if (c.Value is string)
                        cb.SelectedItem = c.Value;
                    else if ((int)c.Value >= 0 && c.Choices != null)
                        cb.SelectedItem = (c.Choices)[(int)c.Value];
                    return;
                }
            }
            if (ctl is CheckBox chb)
            {
                var c = data as GCheckBox;
                if (c != null)
                {
                    chb.IsChecked = c.Value is bool ? (bool)c.Value : false;
                    return;
                }
            }
        }

        /// <summary>
        /// Apply current font settings to the given label
        /// </summary>
        Label Adjust(Label a)
        {
            a.FontFamily = mFont;
            a.FontSize = mFontSize;
            return a;
        }

        /// <summary>
        /// Lists the installed font family names alphabetically. The label is shown unless the
        /// element's Name is "Font", in which case the combo only gets a top margin of 6. The
        /// selected name is written back as a string.
        /// </summary>
        static FrameworkElement MakeGPickFont(GPickFont gp)
        {
            var rgrid = new StackPanel
            {
                Orientation = Orientation.Vertical
            };
            var grid = MakeComboBox();
            if (gp.Name != "Font")
				rgrid.Add(MakeLabel(gp.Name, false));
			else
				grid.SetMargin(0, 6, 0, 0);
			rgrid.Add(grid);
			grid.ItemsSource =
                (from a in Fonts.SystemFontFamilies
                 let src = a.Source
                 orderby src
                 select src).ToArray();

            grid.ToolTip = gp.ToolTip;
            grid.IsEnabled = !gp.Disabled;
            grid.SelectedItem = gp.Value;
            grid.SelectionChanged += (s, e) => { 
                gp.Value = (string)grid.SelectedItem; };
            return rgrid;
        }

        /// <summary>
        /// Auxiliary for Make. Create a slider
        /// </summary>
        FrameworkElement MakeGSlider(GSlider gs)
        {
            // A label of fixed width 60 next to a slider 200 wide. Every value change writes the
            // new double back, and Value must hold a boxed double for the initial cast.
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            {
                var ch = sp.Children;
                ch.Add(Adjust(new Label
                {
                    Content = gs.Name,
                    HorizontalContentAlignment = HorizontalAlignment.Right,
                    Width = 60,
                    Margin = Geo.Thk(8, 0, 4, 0),
                    Padding = Geo.Thk(0),
                }));
                var s = new Slider
                {
                    Minimum = gs.Min,
                    Maximum = gs.Max,
                    Value = (double)gs.Value,
                    Width = 200,
                    Margin = Geo.Thk(4, 1, 1, 0),
                };
                s.ValueChanged += (ss, ee) => { gs.Value = ee.NewValue; };
                sp.Children.Add(s);
            }
            return sp;
        }

        /// <summary>
        /// Navigation and selection separators start a textured section that hangs from the root
        /// panel. Any open nested panels are unwound first, the root is pushed again so Make can
        /// restore it, and later elements go into the section's panel. Other separators become a
        /// gray heading label.
        /// </summary>
        FrameworkElement MakeSeparator(GSeparator se)
        {
            if (se.Tag == EGTag.Navigation || se.Tag == EGTag.Selection)
            {
                while (mPanelStack.Count > 0)
                    mPanel = mPanelStack.Pop();
                mPanelStack.Push(mPanel);
                var sp = new StackPanel { Margin = Geo.Thk(6, 2, 6, 8) };
                var bord = new Border
                {
                    Background = se.Tag == EGTag.Selection ? sSelectPanelBgrd : sNavPanelBgrd,
                    Child = sp,
                    Margin = Geo.Thk(-8, 6, -8, -8),
                };
                mPanel.Add(bord);
                mPanel = sp;
                return null;
            }
            var s = se.Name;
            var l = new Label
            {
                Background = Brushes.Gray,
                Foreground = Brushes.White,
                Content = s,
                Padding = Geo.Thk(4, 0, 0, 2),
                Margin = Geo.Thk(-6, 10, -6, 2),
            };
            return Adjust(l);
        }

        FrameworkElement MakeGInfo(GInfo ge)
        {
            // A read-only row of name and value. Double and float values are formatted with
            // PX.Env.UIDecimals decimals, and others use ToString. The row reports hover to the
            // Owner directly and is not mapped, so DataToScreen does not update it.
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            {
                var ch = sp.Children;
                ch.Add(Adjust(new Label
                {
                    Content = ge.Name + ": ",
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Width = 50,
                }));
                var s = ge.Value.ToString();
                if (ge.Value is double)
                    s = ((double)ge.Value).ToS((int)PX.Env.UIDecimals);
                if (ge.Value is float)
                    s = ((float)ge.Value).ToS((int)PX.Env.UIDecimals);
                ch.Add(Adjust(new Label
                {
                    Content = s,
                }));
                sp.MouseEnter += (s, e) => { ge.Owner.OnMouseOverGElem(ge); };
                sp.MouseLeave += (s, e) => { ge.Owner.OnMouseOverGElem(GElement.Nil); };
                return sp;
            }
        }

        /// <summary>
        /// Removes the last child of sp and returns it with right in a one-row, two-column grid,
        /// with the left one's right margin set to margin. sp must have at least one child.
        /// </summary>
        static FrameworkElement MakeHalfButtons(StackPanel sp, FrameworkElement right, int margin)
		{
            int last = sp.Children.Count - 1;
            var left = (FrameworkElement)sp.Children[last];
            var th = left.Margin;
            th.Right = margin;
            left.Margin = th;
            sp.Children.RemoveAt(last);
            Grid.SetColumn(right, 1);
            return new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Columns = 2, Margin = Geo.Thk(0), Children = { left, right } };
        }
    }
}
