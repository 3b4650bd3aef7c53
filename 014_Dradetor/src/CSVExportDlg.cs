/*
 * Lets the user choose which fields of an ICSVSource go into a CSV export, and in what order. Each
 * IField is wrapped in a Field that adds picked and optional state and lazily builds a bound
 * CheckBox. Fields holds those checkboxes in display order, so event handlers and DoExport get
 * back to the Field through DataContext. SelectFields chooses the picked set from a comma list:
 * one passed in, else the one remembered for the current site key in static sDefaultFields, else
 * the source defaults. DoExport saves the picked set under that key only when it differs from the
 * source defaults.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Key = System.Windows.Input.Key;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using TextBox = System.Windows.Controls.TextBox;

namespace Dradetor
{
   [PStatic]
   public partial class CSVExportDlg : PXWindow
   {
      /// <summary>
      /// Adapter that forwards the naming members to the wrapped IField and keeps the dialog's own
      /// selection state beside it.
      /// </summary>
      class Field : Notifiable, IField
      {
         public Field(IField field) { mField = field; }

         public string   Name     => mField.Name;
         public string   FullName => mField.FullName;
         public Str      FName    => mField.FName;
         public ESemantics Semantics   => mField.Semantics;

         public string   DisplayName => XLator.XL(FName);

         public bool     IsPicked
         {
            get => mPicked;
            // Notifies only on a real change, so the two-way checkbox binding does not raise
            // redundant updates.
            set { if (value==mPicked) return; mPicked = value; Changed(nameof(IsPicked)); }
         }
         public bool     IsOptional
         {
            get => mOptional;
            set { if (value==mOptional) return; mOptional = value; Changed(nameof(IsOptional)); }
         }

         public object   UI
         {
            get
            {
               if (mUI is not null) return mUI;
               // Built once and cached; its DataContext is this Field, which is how Fields entries
               // are mapped back to Field objects.
               var ui = new CheckBox { DataContext = this }.SetMargin(1);
               ui.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
               ui.DataBind(System.Windows.Controls.ContentControl.ContentProperty, nameof(DisplayName));
               ui.DataBind(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, nameof(IsPicked));
               // Disabling the box for non-optional fields keeps the user from toggling them;
               // mOptional starts true, so fields are optional by default.
               ui.DataBind(UIElement.IsEnabledProperty, nameof(IsOptional));
               return mUI = ui;
            }
         }

         public override string ToString() { return DisplayName; }

         /// <summary>
         /// int.MaxValue marks a field that is not in the chosen list, which sorts it after every
         /// chosen field.
         /// </summary>
         public  int SortOrder = int.MaxValue;
         bool    mPicked, mOptional = true;
         object? mUI;
         readonly IField mField;
      }

      public CSVExportDlg(ICSVSource src)
      {
         Height         = 400; SizeToContent = SizeToContent.Width;
         Init(XLator.XL(Str.CSVExport), PXWindow.EFlag.Center, EPermit.None, null);

         mSrc = src;
         Load();
      }

      public IList<object> Fields => mFields;

      void DoSelectFields()
      {
         var picked = UI.PickOne(new List<EGTag> { EGTag.SelectAll, EGTag.DeselectAll, EGTag.ResetSelection });
         switch (picked)
         {
            case EGTag.SelectAll or EGTag.DeselectAll:
               // Select all or deselect all sets IsPicked on every field, whatever its IsOptional
               // value.
               var select = picked == EGTag.SelectAll; AllFields.ForEach(x => x.IsPicked = select);
               break;
            case EGTag.ResetSelection:
               SelectFields(mSrc.DefaultFields);
               break;
         }
      }

      bool DoExport(bool exec)
      {
         // Called with exec false as a can-execute test: export is allowed only while at least one
         // field is picked.
         if (!exec) return AllFields.Any(x => x.IsPicked);

         var path = FileDialog.GetSaveAsFilename(PX.TopWindow, "CSV Files|*.csv"); if (path.IsBlank()) return false;

         // Takes fields in the displayed Fields order, not AllFields order, so the CSV columns
         // follow the sorted list.
         var flds= Fields.Select(x => (Field)((FrameworkElement)x).DataContext).Where(x => x.IsPicked).ToList();

         var csv = flds.Select(x => x.Name).ToCSV(",", "\"");
         // The old entry is removed first, so a selection equal to the source defaults leaves no
         // override behind and later lookups fall back to mSrc.DefaultFields.
         var key = SiteKey(); sDefaultFields.Remove(key);
         var sel = ICode.ICInternals.Clean(mSrc.DefaultFields);

         if (!csv.Equals(sel))
            sDefaultFields[key] = csv;

         // An empty string is passed when the group combo has no selected value.
         new CSVRep(mSrc).Export(path, flds, (mGroupCombo.SelectedValue)?.ToString() ?? "");
         return true;
      }

      string SiteKey()
      {
         // Example: site "orders" with report "Monthly" selected gives "orders/Monthly"; with no
         // reports or a negative index the key is just "orders".
         var key = mSrc.CSVSiteID;
         if (!mSrc.Reports.IsBlank() && mSrc.SelectedRep >= 0)
            key += "/" + mSrc.Reports[mSrc.SelectedRep];
         return key;
      }

      void OnItemKeyUp(object sender, KeyEventArgs e)
      {
         var item = sender as ListBoxItem; if (item == null) return;
         // The ListBoxItem's DataContext is the CheckBox from Fields, and that CheckBox's
         // DataContext is the Field.
         var ctrl = item.DataContext as FrameworkElement; if (ctrl == null) return;
         var field = (Field)ctrl.DataContext;
         if (!field.IsOptional) return;

         if (e.Key == Key.Space)
            field.IsPicked = !field.IsPicked;
      }

      void SelectFields(string? fields = null)
      {
         if (fields.IsBlank())
         {
            sDefaultFields.TryGetValue(SiteKey(), out fields);
            if (fields.IsBlank()) fields = mSrc.DefaultFields;
         }
         // Example: fields "B,A" with AllFields A,B,C gives A sort 1 picked, B sort 0 picked, C
         // unpicked, so the list shows B, A, C; OrderBy is stable, so unpicked fields keep their
         // AllFields order.
         var defaults = fields.SplitCSV();

         AllFields.ForEach(x =>
                           {
                              x.SortOrder = int.MaxValue;
                              var i = defaults.IndexOf(x.Name);
                              if (i >= 0) { x.IsPicked = true; x.SortOrder = i; }
                              else         x.IsPicked = false;
                           });
         mFields.Clear();
         mFields.AddRange(AllFields.OrderBy(x => x.SortOrder).Select(x => x.UI));
      }

      public static bool Run(ICSVSource src)
      {
         var dlg = new CSVExportDlg(src); PX.RunDialog(dlg);
         // Reports only whether the dialog was cancelled; the export itself happens in DoExport.
         if (dlg.Cancelled) return false;
         return true;
      }

      /// <summary>
      /// Static, so remembered selections last across dialog instances, keyed by SiteKey.
      /// </summary>
      [PStatic] static Dictionary<string, string> sDefaultFields = new ();
      [PStatic] static Dictionary<string, int>    sLastReport    = new ();

      readonly ObservableCollection<object> mFields = new ();
      IList<Field>                          AllFields;
      readonly ICSVSource mSrc;
      ComboBox            mGroupCombo, mReportsCombo;
   }
}
