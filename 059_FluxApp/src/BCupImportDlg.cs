using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Flux.API;

namespace Flux.App
{
	/// <summary>Interaction logic for BCupImportDlg.xaml</summary>
	public partial class BCupImportDlg: Window
	{
		string mFile;									// Full path filename of current drag&dropped file
		float mPayload = 100;							// Max. payload.
		Pline? mFootprint;								// Top outline of the model bounding box (footprint).
		float mHeight;									// The height of the model bounding box.
		float mRadius;									// The radius of the footprint.
		Model3 mModel;                                  // The model for the currently drag&dropped file
		bool mLoaded;									// True once the model is loaded and extracted.

		// Drag&dropping a geometry file containing a CUP model.
		public BCupImportDlg(string file)
		{
			InitializeComponent();
			// Deferred so the window is shown before the slow model load; OnLoaded runs once after
			// a 100 ms delay.
			Loaded += (s,e) => BA.After(100,()=>{OnLoaded();});
			cCancel.Click += (s,e) => {Close();};
			cAdd.Click += (s,e) => SaveCup();
			cName.TextChanged += (s,e) => CheckName();
			cPayload.TextChanged += (s,e) => CheckName();

			// Translate & init the window.
			ALib.InitWindow(this,FXWindow.EFlag.EditDlgWith3DView);
			ALib.TranslateCtrls(this,$"{
				nameof(cCaption)}|{4705 /* Add new suction cup via import data */}|{
				nameof(bName)}|{1010 /* Name */}|{
				nameof(cAdd)}|{171 /* Import */}|{
				nameof(cCancel)}|{75 /* Cancel */}|{
				nameof(bPayload)}|{4959 /* Payload */}|{
				nameof(bHeight)}|{4708 /* Height */}|{
				nameof(bRadius)}|{4709 /* Radius */}");

			// Remember the file to load once the window is shown.
			mFile = file;
		}

		// Import a CUP model from the given file.
		public static void Run()
		{
			// Pick a 3D model file.
			if(!FX.GetOpenFilename(null,FileDialog.EPath.Models,out string file,OpenFileThumbnails.Render))
				return;
			BA.RunDialog(new BCupImportDlg(file));
		}

		// Once loaded, set the error and returns true if 'cName' contains a valid name and the payload is valid.
		private bool CheckName() =>
			mLoaded && (!(BSuctionCup.Get(cName.Text)?.Standard ?? false)
				? CheckPayload()
				: SetError(4710/*Use a different name*/));

		// Set the error and returns true if 'cPayload' contains a valid value.
		private bool CheckPayload()
		{
			// A payload of 0.1 or less, including text that yields 0, blocks the import.
			mPayload = cPayload.Text.ToFloat();
			return mPayload <= 0.1
				? SetError(4960/*Invalid payload*/)
				: SetError(0);
		}

		// Extract the footprint outline.
		private void ExtractFootprint(Plane plane)
		{
			// The outer contour of the single top plane becomes the footprint; Cleanup runs before
			// the shape test so the circle check sees the simplified outline.
			Pline poly = plane.OuterContour.ToPline().Cleanup();
			Bound2 bound = poly.Bound;
			mRadius = Math.Max(bound.Width,bound.Height) / 2;
			// A circular outline keeps no footprint and takes its radius from the arc itself; any
			// other shape keeps the polyline and half the larger bound side, e.g. 40 x 30 gives
			// radius 20.
			if(poly.ShapeDesc.Id != ShapeId.Circle)
				mFootprint = poly;
			else
				mRadius = (float)poly[0].Radius;
			// Equal sides show one radius, otherwise the bound as "width x height", e.g. "40.0 x
			// 30.0".
			if(bound.Width.EQ(bound.Height))
				cRadius.Text = mRadius.ToS(1);
			else
				cRadius.Text = $"{bound.Width.ToS(1)} x {bound.Height.ToS(1)}";
		}

		// Extract the height and footprint of 'mModel'.
		private bool ExtractModel()
		{
			// Determine the height (and radius) of the model. It doesn't need to
			// be aligned with Z, as long it's the only large horizontal plane.
			Bound3 bound = mModel.Bound;
			// Only planes facing along Z whose face point lies within 0.01 of the top of the bound
			// count as the cup's top face.
			List<Plane> planes = mModel.Entities.OfType<E3Surface>()
				.Select(a => a.Surface).OfType<Plane>()
				.Where(a => a.Normal.AlignedTo(Vector3.ZAxis)
					&& a.PtOnFace.Z.EQ(bound.ZMax,0.01))
				.ToList();
			// Zero or several top planes mean the file is not taken as a single suction cup.
			if(planes.Count != 1)
				return false;

			// Setup the result.
			mHeight = bound.ZMax;
			cHeight.Text = mHeight.ToS(2);
			// Filling the text boxes fires CheckName through TextChanged; it does nothing until mLoaded is set.
			cPayload.Text = mPayload.ToS(2);
			// The file name is the proposed cup name; CheckName rejects it if it matches a
			// standard cup.
			cName.Text = System.IO.Path.GetFileNameWithoutExtension(mFile);
			ExtractFootprint(planes[0]);
			return true;
		}

		// Load 'mModel' and generate the thumbnail of the 3D scene.
		private bool LoadModel()
		{
			// Any load or render failure is reported as a false result, not an exception.
			try
			{
				// Load the 3D model in low resolution to speed it up.
				Dictionary<string,object> keys = FX.MakeIOKeys;
				keys["LOD"] = nameof(EMeshDetail.ExtraLow);
				mModel = FX.LoadModel(mFile,keys);
				Figure fig = mModel.GetThumbnail(Theme.ScreenBgrd,480,400,-60,+45);
				cImage.Source = fig.Bitmap;
				return true;
			}
			catch
			{
				return false;
			}
		}

		// Extract the model and fill in the dialog with the data.
		private bool OnLoaded()
		{
			try
			{
				// Loading 3D models can be slow.
				Cursor = Cursors.Wait;

				// Load the 3D model.
				if(!LoadModel())
					return SetError(4711/*Failed to import 3D model*/);
				// Runs after LoadModel because it reads mModel and mFile.
				if(!ExtractModel())
					return SetError(4712/*The file doesn't contain a suction cup model.*/);
				mLoaded = true;

				// Use a non-occupied name.
				if(!CheckName())	// Error message is set there.
					return false;

				// Everything's fine so far ...
				cAdd.IsEnabled = true;
				return true;
			}
			finally
			{
				// 3D loaded now.
				Cursor = Cursors.Arrow;
				// Cancel stays disabled until loading ends, so the dialog cannot close mid-load;
				// this runs on success and failure alike.
				cCancel.IsEnabled = true;
			}
		}

		// Import the current CUP model.
		private void SaveCup()
		{
			CMesh.Builder bld = new();
			foreach(Mesh3 mesh in mModel.EnumMeshes())
				bld.AddMesh(mesh);
			// The height is passed twice to the cup constructor.
			BSuctionCup cup = new(cName.Text,mRadius,mHeight,mHeight,mPayload,mFootprint,bld.Build(),false);
			cup.Save();
			Close();
		}

		// Update 'cError' and return true if 'idText' is 0.
		private bool SetError(int idText)
		{
			// Id 0 clears the error; any other id is translated and shown, and a non-blank error
			// disables Add.
			string text = idText == 0 ? "" : idText.XL();
			bool blank = text.IsBlank();
			cError.Visibility = blank ? Visibility.Hidden : Visibility.Visible;
			cError.Text = text;
			cAdd.IsEnabled = blank;
			return blank;
		}
	}
}
