/*
 * Shows a borderless modal message box built in code and returns which button the user chose.
 * Display forces the arrow cursor, builds the box, runs it as a dialog, reads Result and then
 * restores the previous cursor. The constructor lays out a caption, a large icon glyph, Markdown
 * text paragraphs and a button row chosen from the EStyle bits. Each button's Tag holds its
 * EResult, which CloseMsgBox copies into Result; OnKeyDown maps Escape and Enter the same way.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace Dradetor {
    public class MsgBox : Window {
        /// <summary>
        /// Yes starts at 1, so a box closed without a button or key leaves Result at its default of
        /// 0, which matches no member.
        /// </summary>
        public enum EResult { Yes=1, No, OK, Cancel, ReplaceAll, SkipAll }
        /// <summary>
        /// Bits combine: YesNoCancel is YesNo plus Cancel, and DefaultYes or DefaultNo are meant to
        /// be ORed onto a button set.
        /// </summary>
        [Flags]
        public enum EStyle {
            YesNo           = 0b000100,
            YesNoCancel     = 0b010100,
            Cancel          = 0b010000,
            ReplaceSkip     = 0b100000,
            ReplaceSkipMany = 0b1000000,
            DefaultYes      = 0b000001,
            DefaultNo       = 0b000010,
            OK              = 0b001000,
        }
        EStyle  mStyle;
        public EResult Result { get; private set; }

        /// <summary>
        /// The finally block restores the saved cursor even if building or running the dialog
        /// throws.
        /// </summary>
        public static EResult Display(EStyle style, string caption, string text, Window owner=null) {                            
            var prevCursor = Mouse.OverrideCursor ;
            try {
                Mouse.OverrideCursor = Cursors.Arrow ;
                owner = owner ?? PX.TopWindow;
                var msg = new MsgBox(style, caption, text) { Owner = owner };
                PX.RunDialog(msg);
                return msg.Result;
            } finally {
                Mouse.OverrideCursor = prevCursor ;
                }
            }

        /// <summary>
        /// True only for Yes; No is passed as the default, so any other outcome reads as false.
        /// </summary>
        public static bool Ask(string caption, string text, Window owner=null) {
            return Display(EStyle.YesNo | EStyle.DefaultNo, caption, text, owner) == EResult.Yes;
        }

        MsgBox(EStyle style, string caption, string text) {
            mStyle = style ;
            SizeToContent = SizeToContent.WidthAndHeight ;
            WindowStyle = WindowStyle.None ;
            ResizeMode = ResizeMode.NoResize ;
            WindowStartupLocation = WindowStartupLocation.CenterScreen ;

            Background = Theme.MsgBoxBgrd.ToBrush();
            var dp = new DockPanel();
            // The "!" glyph appears only when the style is exactly OK; any added flag gives "?".
            var icon = UI.MakeTextBlock(mStyle == EStyle.OK ? "!" : "?",Theme.EFont.Heading); icon.Foreground = Color32.Gray(0x51).ToBrush();
            icon.FontSize = 96 ; dp.Add(icon.SetMargin(0,0,24,16), Dock.Right);
            var brush = Theme.MsgBoxTextColor.ToBrush();
            var tbCaption = UI.MakeTextBlock(XLator.XL(caption),Theme.EFont.Heading);
            tbCaption.Foreground = brush ;
            dp.Add(tbCaption.SetMargin(24,16,24,16), Dock.Top);

            // Wraps long lines. A line wider than 700 is split at the first space where the text
            // before it is wider than 300. The space itself is dropped, and the rest is inserted
            // as the next entry. Because Count is re-read on every pass, that rest is checked and
            // split again. For example, a 1500-wide line becomes a piece just over 300 plus a
            // remainder, which is split again if it is still over 700. A wide line with no
            // suitable space stays whole.
            var pars = text.Split('\n').ToList();
            for ( int i=0 ; i<pars.Count ; i++ ) {
                var par = pars[i];
                var block = Markdown.Render(par);
                block.Measure();
                if (block.DesiredSize.Width>700) {
                    for (int j=0;j<par.Length;j++) { 
                        if (par[j]==' ') {
                            var part = par.Substring(0,j);
                            var block2 = Markdown.Render(part);
                            block2.Measure();
                            if (block2.DesiredSize.Width>300) {
                                pars[i] = part;
                                pars.Insert(i+1,par.Substring(j+1));
                                break ;
                                }
                            }    
                        }
                    }
                }
            foreach (var par in pars) {
                // Blank or whitespace-only lines become a fixed 10-unit gap instead of rendered
                // text.
                if (par.Trim().Length==0) { dp.Add(new Border{Height=10},Dock.Top); continue; }
                var block = Markdown.Render(par);
                TextBlock.SetForeground(block,FBrush.NearWhite);
                block.Margin = Geo.Thk(24,0,24,0);
                dp.Add(block.SetMargin(24,0,24,0), Dock.Top);
                }

            // LastChildFill is false, so the last docked button keeps its own width instead of
            // stretching across the row.
            var buttons = new DockPanel { LastChildFill=false, Margin = Geo.Thk(24,20,24,16) }; 
            // When the OK bit is set, only the OK button is built and every other bit is ignored.
            if (0!=(mStyle & EStyle.OK)) {
                var btnOK = UI.MakeButton(129, true); btnOK.Width = 80 ; btnOK.Background = brush ;
                btnOK.Tag = EResult.OK ;
                btnOK.Click += CloseMsgBox ;
                buttons.Add(btnOK, Dock.Left);
            } else {
                int id1 = 130 ;
                int id2 = 131 ;
                // The exact-equality test means a replace style combined with a Default flag keeps
                // the Yes/No labels.
                if (mStyle==EStyle.ReplaceSkip || mStyle==EStyle.ReplaceSkipMany) { id1 = 132; id2=133; }
                // Each button's second argument comes from the matching DefaultYes or DefaultNo
                // bit.
                var btnYes = UI.MakeButton(id1, (style & EStyle.DefaultYes)!=0); btnYes.Width = 80 ; btnYes.Background = brush ;
                btnYes.Tag = EResult.Yes ;
                btnYes.Click += CloseMsgBox ;
                var btnNo = UI.MakeButton(id2, (style & EStyle.DefaultNo)!=0); btnNo.Width = 80 ; btnNo.Background = brush ;
                btnNo.Tag = EResult.No ;
                btnNo.Click += CloseMsgBox ;
                if (mStyle==EStyle.ReplaceSkipMany) {
                    var btnReplaceAll = UI.MakeButton(134, false); btnReplaceAll.MinWidth = 80 ; btnReplaceAll.Background = brush ;
                    btnReplaceAll.Tag = EResult.ReplaceAll ;
                    btnReplaceAll.Click += CloseMsgBox ;
                    var btnSkipAll = UI.MakeButton(135, false); btnSkipAll.MinWidth = 80 ; btnSkipAll.Background = brush ;
                    btnSkipAll.Tag = EResult.SkipAll ;
                    btnSkipAll.Click += CloseMsgBox ;
                    // Left to right, the order is Yes, ReplaceAll, No, SkipAll.
                    buttons.Add(btnYes, Dock.Left).Add(btnReplaceAll.SetMargin(8,0,0,0), Dock.Left);                
                    buttons.Add(btnNo.SetMargin(8,0,0,0), Dock.Left).Add(btnSkipAll.SetMargin(8,0,0,0), Dock.Left);                
                } else {
                    buttons.Add(btnYes, Dock.Left).Add(btnNo.SetMargin(8,0,0,0), Dock.Left);                
                    }
                if (0!=(mStyle & EStyle.Cancel)) { 
                    var btnCancel = UI.MakeButton(75, false); btnCancel.Width = 80 ; btnCancel.Background = brush ;
                    btnCancel.Tag = EResult.Cancel ;
                    btnCancel.Click += CloseMsgBox ;
                    buttons.Add(btnCancel.SetMargin(8,0,0,0), Dock.Left);
                    }
                }
            dp.Add(buttons, Dock.Bottom);

            KeyDown += OnKeyDown ;
            Content = dp ;
            var size = dp.Measure();
            var pos = UI.GetMousePos();
            // The box is placed at the mouse with 20 extra width and 40 extra height, then passed
            // through NudgeToAvoid. The offset of 10 and 20 below centres the window in that
            // padded area.
            var bound = UI.NudgeToAvoid(new Bound2(pos.X,pos.Y,pos.X+size.Width+20, pos.Y+size.Height+40));

            Left = bound.X + 10 ;  Top = bound.Y + 20 ;  
            }

        void CloseMsgBox(object sender, RoutedEventArgs e) {
            // The cast relies on every button getting an EResult Tag when it was built.
            Result = (EResult)((FrameworkElement)sender).Tag ;
            Close();
            }

        void OnKeyDown(object sender, KeyEventArgs e) {
            // Escape closes with No only when the YesNo bit is set, as in YesNo and YesNoCancel.
            // Enter closes with Yes when either the OK or the DefaultYes bit is set.
            if (e.Key==Key.Escape && 0!=(mStyle & EStyle.YesNo)) { Result = EResult.No; Close ();  }
            if (e.Key==Key.Enter && 0!=(mStyle & (EStyle.OK|EStyle.DefaultYes))) { Result = EResult.Yes; Close ();  }
            }
        }

    }
