/*
 * Asks the user what to do with a checked-out work item at check-in: save, save despite errors,
 * discard, or keep editing, plus a comment. Each radio button's Checked handler stores the chosen
 * ECheckinOption and enables the comment box only for options with the DoSave flag. The static
 * Checkin first checks the item for errors according to its type, passes any error text to the
 * dialog, and records both the check result and the option in the TArgs. Only options with DoSave
 * reach DB.Checkin; ContinueEditing cancels the args, and other non-saving options apply
 * T.Validate to the item instead.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dradetor
{
   public class CheckinDlg : PXWindow
   {
      public CheckinDlg(IWorkItem item, string error)
      {
         Init(XLator.XL(Str.CheckinTitle), PXWindow.EFlag.Checkin, EPermit.None, null);
         WindowStartupLocation = WindowStartupLocation.CenterScreen;

         // Any error text switches both the heading and the first offered option to their error
         // variants.
         var com = !error.IsBlank();

         var hdr = UI.MakeTextBlock(com ? Str.CheckinWithErrors : Str.Checkin, Theme.EFont.Heading).Set(EHA.Left).SetMargin(1);
         hdr.TextWrapping = TextWrapping.Wrap;
         hdr.TextTrimming = TextTrimming.None;
         Panel.SetMargin(12).Add(hdr, Dock.Top);

         if (!error.IsBlank())
            Panel.Add(UI.MakeTextBlock(" - " + error), Dock.Top);

         // Created before any option is added, because each option's Checked handler enables or
         // disables this box.
         mTxtComments = new TextBox { MinWidth = 400 }.SetMargin(1).Set(EHA.Left);

         var op = new StackPanel().SetMargin(0, 10);
         Panel.Add(op, Dock.Top);
         // Checking the first option runs its handler at once, which sets Option and the comment
         // box state to match.
         AddOption(op, com ? ECheckinOption.CheckinChanges : ECheckinOption.DiscardChanges_CheckinChanges).IsChecked = true;
         if (com) AddOption(op, ECheckinOption.CheckinChangesWithErrors);
         AddOption(op, ECheckinOption.DiscardChanges);
         AddOption(op, ECheckinOption.ContinueEditing);

         Panel.Add(UI.MakeTextBlock(Str.Comments, Theme.EFont.Heading).SetMargin(1), Dock.Top);
         Panel.Add(mTxtComments, Dock.Top);

         var pnl = new DockPanel { LastChildFill = false }.SetMargin(0, 6, 0, 0).Set(EVA.Center);
         Panel.Add(pnl, Dock.Bottom);

         var btn = PXWindow.MakeButton(XLator.XL(129)).SetMargin(0, 0, 6, 0).SetMinWidth(80);
         pnl.Add(btn, Dock.Right);

         // The tag routes clicks to the CmdSink method Checkin(bool) below.
         btn.Tag = "cmd:Checkin";

         // A failure to set up command routing is swallowed, so the dialog still opens.
         try { new CmdRouter().SetMainWindow(this); }
         catch { }

         // Closing any way other than the Checkin command maps to ContinueEditing, so nothing is
         // saved or discarded.
         Closing += (a, b) => { if (Cancelled) Option = ECheckinOption.ContinueEditing; };
      }

      RadioButton AddOption(StackPanel panel, ECheckinOption option, bool select = false)
      {
         var rb = new RadioButton { Content = XLator.XL(option), Tag = option }
            .SetMargin(2).Set(EVA.Center);
         panel.Add(rb);

         rb.Checked += delegate(object sender, RoutedEventArgs e)
         {
            var rbu = sender as RadioButton; if (rbu == null) return;

            // The option was stored in Tag when the button was built, so the handler reads it back
            // from there.
            Option           = (ECheckinOption)rbu.Tag;
            mTxtComments.IsEnabled = Option.HasFlag(ECheckinOption.DoSave);
         };

         if (select)
         {
            Option = option;
            rb.IsChecked = true;
         }

         return rb;
      }
      [CmdSink("cmd:Checkin")]
      bool Checkin(bool exec)
      {
         if (!exec) return true;
         // Cancelled is cleared before closing, so the Closing handler keeps the chosen Option.
         Cancelled = false;
         Close();
         return true;
      }

      static ECheckinOption Run(IWorkItem item, string err, out string comments)
      {
         comments = "";
         // An item that is not checked out returns ContinueEditing with empty comments and shows
         // no dialog.
         if (!item.CheckedOut)
            return ECheckinOption.ContinueEditing;
         var dlg = new CheckinDlg(item, err);
         PX.RunDialog(dlg);
         comments = dlg.mTxtComments.Text;
         return dlg.Option;
      }

      public static bool Checkin(TArgs args)
      {
         if (args.Silent) return DB.Checkin(args.Item, "");

         (St, S, E) res = (St.OK, S.Text, E.Undefined);
         switch (args.Item)
         {
            case Part p:
               res = PEngine.CheckForErrors(p, PartUtils.GetCAMPart(args, p, null), null); break;

            case Tooling lib:
               var (pp, mc) = TCallbacks.GetPartAndMachine(lib, args.VM);
               res = PEngine.CheckForErrors(pp, PartUtils.GetCAMPart(args, pp, mc), mc);
               break;

            case Layout l:
               res = PEngine.CheckForErrors(l, PartUtils.GetCAMLayout(args, l, null), null); break;
         }

         // Error text is passed only when the check reported an E value other than Undefined.
         var opt = Run(args.Item, res.Item3 != E.Undefined ? XLator.XL(res.Item3) : "", out var comments);
         args.Set(res);
         args.Set(opt);
         if (!opt.HasFlag(ECheckinOption.DoSave))
         {
            if (opt == ECheckinOption.ContinueEditing) args.Cancelled = true;
            else FSMExtensions.Apply(T.Validate, args.Item, null, true);
            return false;
         }

         return DB.Checkin(args.Item, comments);
      }

      readonly TextBox mTxtComments;
      /// <summary>
      /// Used until a radio button's Checked handler replaces it.
      /// </summary>
      ECheckinOption Option = ECheckinOption.CheckinChanges;
   }
}
