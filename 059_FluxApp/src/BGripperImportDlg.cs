using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Flux.API;

namespace Flux.App
{
	/// <summary>Interaction logic for BGripperImportDlg.xaml</summary>
	public partial class BGripperImportDlg: Window
	{
		BGripperImporter mImp = new();					// The importer doing the work.
		/// <summary>
		/// True when at least one item was newly imported or updated; failed items alone do not
		/// count.
		/// </summary>
		public bool Imported =>												//+V6.2
			mImp.Imported.Count + mImp.Updated.Count > 0;                   //+V6.2

		//+V6.2 Import a bin/CUP/gripper specification file.
		public static bool Run()
		{
			// Select which files to import.
			if(!FX.GetOpenFilenames(null,FileDialog.EPath.Data,out string[] files))
				return false;

			// Import the bin/CUPs/grippers from the selected definition files.
			BGripperImportDlg dlg = new(files);
			// A dismissed dialog returns false even if files were loaded, because nothing is saved
			// until Confirm.
			if(!BA.RunDialog(dlg))
				return false;
			return dlg.Imported;
		}

		// Dialog closing.
		private void OnClickImport(object sender, RoutedEventArgs e)
		{
			// Save runs only here, so leaving the dialog any other way discards the loaded items.
			mImp.Save();
			DialogResult = true;
			Close();
		}

		// Highlight text on mouse leave.
		private void OnMouseLeave(object sender, MouseEventArgs e)
		{
			TextBlock tb = (TextBlock)sender;
			tb.Foreground = Brushes.Black;
		}

		// Highlight text on mouse enter.
		private void OnMouseEnter(object sender, MouseEventArgs e)
		{
			TextBlock tb = (TextBlock)sender;
			tb.Foreground = Brushes.Blue;
			// Failed entries carry no Tag, so hovering them passes null and clears the preview
			// image.
			ShowGripper(tb.Tag as BCupGrip);
		}

		// Constructor.
		private BGripperImportDlg()
		{
			InitializeComponent();
		}

		//+V6.2
		// Drag&dropping a file or multiple files containing cup/gripper models.
		private BGripperImportDlg(string[] files)
		{
			InitializeComponent();
			// EditDlg rather than a 3D-view flag, so no files can be dropped onto this dialog.
			ALib.InitWindow(this,FXWindow.EFlag.EditDlg);// No drag&dropping files.

			// Load the given cup/gripper files.
			using(new Hourglass())
				mImp.Load(files);

			// Add buttons for every cup/grip to the left.
			void Add2(StackPanel sp, BGripper grip)
			{
				TextBlock tb = new TextBlock{Text = grip.Name, Tag = grip};
				sp.Add(tb);
				tb.MouseEnter += OnMouseEnter;
				tb.MouseLeave += OnMouseLeave;
			}
			void Add3(StackPanel sp, string text, string tooltip)
			{
				TextBlock tb = new TextBlock{Text = text, ToolTip = tooltip};
				sp.Add(tb);
			}
			// Imported always shows its heading, with "None" when empty; Updated and Failed hide
			// their headings when empty.
			if(mImp.Imported.Count == 0)
				Add3(cImported,578/*None*/.XL(),null);
			else foreach(BCupGrip g in mImp.Imported)
				Add2(cImported,g);
			if(mImp.Updated.Count == 0)
				cLUpdated.Hide();
			else foreach(BCupGrip g in mImp.Updated)
				Add2(cUpdated,g);
			if(mImp.Failed.Count == 0)
				cLFailed.Hide();
			else foreach((string,string) pair in mImp.Failed)
				Add3(cFailed,Path.GetFileName(pair.Item1),pair.Item2);

			// Translate the window.
			ALib.TranslateCtrls(this,"cCaption|4512|cLImported|4510|cLUpdated|4511|cLFailed|895|cConfirm|4513");
		}

		//+V6.2
		// Show thumbnail/description of a hovered grip/CUP.
		private void ShowGripper(BCupGrip grip)
		{
			cSidePanel.Visibility = Visibility.Visible;
			// With null the image is cleared but the previous description text stays.
			if(grip == null)
				cImage.Child = null;
			else
			{
				cImage.Child = new Image
				{
					Source = grip.RenderThumbnail(480,360,Viewpoint.Isometric,Color32.Transparent).Bitmap,
					Width = 240, Height = 180,
					Stretch = System.Windows.Media.Stretch.Uniform
				};
				(string[] keys,string[] vars) = grip.Describe();
				selKeys.Text = string.Join("\n",keys);
				selVars.Text = string.Join("\n",vars);
			}
		}
	}
}
