using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dradetor
{
   public partial class CSVExportDlg
   {
      /// <summary>
      /// Builds the dialog from the source: the report choice (when the source has several), the
      /// group-by column, the list of fields to pick (required fields cannot be unpicked) and the
      /// select and export buttons; then picks the remembered or default fields.
      /// </summary>
      void Load()
      {
         var required = (mSrc.RequiredFields ?? "").SplitCSV();
         AllFields = mSrc.AllFields.Select(f => new Field(f) { IsOptional = !required.Contains(f.Name) }).ToList();

         var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6) };
         if (!mSrc.Reports.IsBlank())
         {
            if (sLastReport.TryGetValue(mSrc.CSVSiteID, out var last) && last < mSrc.Reports.Length)
               mSrc.SelectedRep = last;
            mReportsCombo = new ComboBox { ItemsSource = mSrc.Reports.Select(r => r.XL()).ToList(), SelectedIndex = mSrc.SelectedRep, MinWidth = 120, Margin = new Thickness(0, 0, 6, 0) };
            mReportsCombo.SelectionChanged += (s, e) =>
            {
               mSrc.SelectedRep = mReportsCombo.SelectedIndex;
               sLastReport[mSrc.CSVSiteID] = mSrc.SelectedRep;
               SelectFields();
            };
            top.Children.Add(mReportsCombo);
         }
         top.Children.Add(UI.MakeTextBlock(XLator.XL(Str.group)).Set(VerticalAlignment.Center));
         mGroupCombo = new ComboBox { ItemsSource = new[] { "" }.Concat(AllFields.Select(x => x.Name)).ToList(), SelectedIndex = 0, MinWidth = 120, Margin = new Thickness(6, 0, 0, 0) };
         top.Children.Add(mGroupCombo);
         Panel.Add(top, Dock.Top);

         var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(6) };
         var select = new Button { Content = XLator.XL(Str.SelectAllParts), Margin = new Thickness(0, 0, 6, 0) };
         select.Click += (s, e) => DoSelectFields();
         var export = new Button { Content = XLator.XL(Str.CSVExport) };
         export.Click += (s, e) => { if (DoExport(true)) { Cancelled = false; Close(); } };
         buttons.Children.Add(select);
         buttons.Children.Add(export);
         Panel.Add(buttons, Dock.Bottom);

         var list = new ListBox { ItemsSource = mFields, Margin = new Thickness(6, 0, 6, 0) };
         var style = new Style(typeof(ListBoxItem));
         style.Setters.Add(new EventSetter(KeyUpEvent, new KeyEventHandler(OnItemKeyUp)));
         list.ItemContainerStyle = style;
         Panel.Add(list);

         SelectFields();
      }
   }
}
