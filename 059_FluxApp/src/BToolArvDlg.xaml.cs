/*
 * Loads the given files into one import object and lists what it found, grouping the names into
 * stack panels by outcome. An empty imported group shows a placeholder line; other empty groups
 * hide their label. Hovering over any listed name highlights it and previews the matching tool or
 * disk shape as a thumbnail. The import is saved only when the Import button is clicked, which
 * also closes the dialog with a true result.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Linq;

namespace Flux.App
{
    /// <summary>
    /// Import results dialog
    /// </summary>
    public partial class BToolArvDlg : Window
    {
        TBendLibImport mImp;

        /// <summary>
        /// Show results
        /// </summary>
        public static bool Run(string[] files)
        {
            var dlg = new BToolArvDlg(files);
            // Imported ignores SameName, Unsupported and TLNames, so a load with only those
            // entries reports an error and returns false without showing the dialog.
            if (!dlg.Imported)
            {
                FX.Out(EOut.Error, 1198);
                return false;
            }

            // True only when the dialog closed with a true result, as OnClickImport sets, and
            // something was loaded.
            return BA.RunDialog(dlg) && dlg.Imported;
        }

        private BToolArvDlg(string[] files)
        {
            InitializeComponent();
            ALib.InitWindow(this, FXWindow.EFlag.ModalDialog);

            mImp = new TBendLibImport();
            mImp.Load(files, true, true, false);

            if (mImp.Imported.Count == 0) Add(cImported, MiscExtensions.XL(578));
            else foreach (var tool in mImp.Imported) Add(cImported, tool.Name);

            FillList(mImp.Updated, cLUpdated, cUpdated);
            FillList(mImp.CatalogUpdated, cLSetUpdated, cSetUpdated);
            FillList(mImp.Skipped, cLSkipped, cSkipped);
            FillList(mImp.SameName, cLSameName, cSameName);
            FillList(mImp.Unsupported, cLUnsupported, cUnsupported);

            // Each failed entry shows the file name without its folder, with its message in
            // parentheses when the message is not blank.
            if (mImp.Failed.Count == 0) cLFailed.Hide();
            else foreach (var p in mImp.Failed)
                {
                    string extra = Path.GetFileName(p.Key);
                    if (!p.Value.IsBlank()) extra += " (" + p.Value + ")";
                    Add(cFailed, extra);
                }

            if (mImp.Disks.Count == 0) cLDisks.Hide();
            else mImp.Disks.ForEach(a => Add(cDisks, a.Name));

            if (mImp.TLNames.Count == 0) cLLists.Hide();
            else mImp.TLNames.ForEach(a => Add(cLists, a));

            ALib.TranslateCtrls(this, "cCaption|890|cLImported|891|cLUpdated|892|cLSkipped|893");
            ALib.TranslateCtrls(this, "cLUnsupported|894|cLFailed|895|cLDisks|896|cLSetUpdated|4281");
            ALib.TranslateCtrls(this, "cLLists|4299|cLSameName|4393");
        }

        /// <summary>
        /// Sums six group counts; any nonzero count makes this true.
        /// </summary>
        public bool Imported { get { return mImp.Imported.Count + mImp.Updated.Count + mImp.Disks.Count + mImp.Skipped.Count + mImp.Failed.Count + mImp.CatalogUpdated.Count > 0; } }

        private void Add(StackPanel sp, string text)
        {
            var tb = new TextBlock
            {
                Text = text
            };

            // Hover handlers on every added line let each listed name trigger a preview.
            tb.MouseEnter += this.OnMouseEnter;
            tb.MouseLeave += this.OnMouseLeave;

            sp.Add(tb);
        }

        private void OnClickImport(object sender, RoutedEventArgs e)
        {
            // Within this dialog, Save is called only here, so closing the window any other way
            // leaves the import unsaved.
            mImp.Save();
            DialogResult = true;
            Close();
        }

        private void OnMouseLeave(object sender, MouseEventArgs e)
        {
            TextBlock tb = (TextBlock)sender;
            tb.Foreground = Brushes.Black;
        }

        private void OnMouseEnter(object sender, MouseEventArgs e)
        {
            TextBlock tb = (TextBlock)sender;
            tb.Foreground = Brushes.Blue;
            // The shape is looked up by the displayed text, so if no tool or disk name matches,
            // the previous image stays in place.
            ShowTool(tb.Text);
        }

        private void ShowTool(string name)
        {
            var pp = mImp.FindTool(name)?.Shape;
            if (pp == null)
            {
                var disk = mImp.Disks.FirstOrDefault(a => a.Name == name);
                // A disk has one shape, so it is wrapped in an array to share the tool drawing
                // path below.
                if (disk?.Shape != null) pp = new Pline[] { disk.Shape };
            }

            if (pp != null)
            {
                var p = new Part();
                
                p.Dwg = new Drawing2();
                foreach (var pl in pp) p.Dwg.Add(pl.Clone());

                // Renders at 256 pixels scaled by DPI, e.g. 384 by 384 at scale 1.5, then displays
                // it at 128 by 128 with uniform stretch.
                var f = p.MakeThumbnail(Geo.P2N((int)(256f * BA.DPIScale), (int)(256f * BA.DPIScale)), Theme.ThumbnailBgrd, false);
                if (f != null)
                {
                    var img = new Image
                    {
                        Source = f.Bitmap,
                        Width = 128.0,
                        Height = 128.0,
                        Stretch = Stretch.Uniform
                    };
                    cImage.Child = img;
                }
            }
        }

        /// <summary>
        /// Hides the label for an empty set but leaves its panel in place; otherwise it adds one
        /// line per tool name.
        /// </summary>
        private void FillList(List<BTool> set, Label label, StackPanel panel)
        {
            if (set.Count == 0)
                label.Hide();
            else
                foreach (var item in set)
                {
                    Add(panel, item.Name);
                }
        }
    }
}
