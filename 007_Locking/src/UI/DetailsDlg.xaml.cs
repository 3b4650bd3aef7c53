/*
 * Shows a modal window with the details of one license. Refresh copies the lock's serial, flags,
 * version, expiry and, for a local lock, its usage summary into the labels. The Refresh button
 * runs it again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Locking.API;

namespace Locking.UI
{
   /// <summary>
   /// Interaction logic for DetailsDlg.xaml
   /// </summary>
   partial class DetailsDlg : Window
   {
      ILock mLic;

      public DetailsDlg(ILock lic)
      {
         Utils.ApplyTheme(this);
         InitializeComponent();
         btnCancel.Click += (a, b) => Close();
         btnRefresh.Click += (a, b) => Refresh();
         mLic = lic;
         Refresh();
      }

      void Refresh()
      {
         if (mLic == null)
            return;

         if (mLic.Status != ELockError.OK)
         {
            lblTitle.Content = "Invalid or expired license";
            // For an invalid license only the title changes, and the other labels keep their
            // earlier text.
            return;
         }

         lblTitle.Content = "Serial: " + mLic.Serial;
         lblKind.Text = (mLic.Flags != 0) ? ($"{mLic.Flags}. ") : "";
         if (mLic.ProductVersion > 0)
            lblKind.Text += ($"Version: {mLic.ProductVersion}. ");

         // Zero or negative days show "Today". Expiry three days away shows "(3 more days)". 9999
         // days or more is treated as permanent.
         int delta = (mLic.Expiry - DateTime.Today).Days;
         string s = "Today";
         if (delta == 1)
            s = "Tomorrow";
         else if (delta > 1)
            s = delta.ToString() + " more days";

         s = " (" + s + ")";
         if (delta < 9999) {
            lblExpiry.Text = "Expires on " + mLic.Expiry.ToShortDateString() + s;
         }
         else
            lblExpiry.Text = "Permanent license";

         if (mLic is LUtil.LocalLock ll)
            lblText.Text = ll.UsageSummary;
      }


      public static void Run(ILock lic, Window owner)
      {
         var dlg = new DetailsDlg( lic) { Owner = owner };
         if (owner != null)
            dlg.Height = owner.ActualHeight;

         dlg.ShowDialog();
      }
   }
}
