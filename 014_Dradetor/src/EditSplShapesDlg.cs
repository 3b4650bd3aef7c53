/*
 * A list dialog over the SplShape collection lets the user add shape files, remove shapes, open a
 * shape's file for editing and adjust per-shape settings. The list holds shape names and is
 * rebuilt from SplShape.All after every add, so it matches the collection. Selecting a name makes
 * GetThumbnail refill the Controls panel, which AddControls docked into the dialog, with editors
 * bound directly to that shape. It then returns a preview drawn from the shape's polylines, or a
 * rendered bitmap when there are none. Every edit sets HasChanged.
 */
using Flux.API;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dradetor.Controls;
using Dradetor.Internal;

using M = Dradetor.Str;

namespace Dradetor;

internal class EditSplShapesDlg : EditFilesDlg
{
   public EditSplShapesDlg( ) : base( XLator.XL( M.EditSplShapes_title ), SplShape.All.Select( x => x.Name ) ) // Name/FName
   {
   }

   /// <summary>
   /// Placeholder until AddControls replaces it with the panel that is docked into the dialog;
   /// GetThumbnail refills whichever instance is current.
   /// </summary>
   private StackPanel Controls = new( );

   protected override bool AddFiles()
   {
      var names = UI.SelectFiles( ESelectFile.LaserShapes, true );
      if( names.IsBlank( ) )
         return false;

      names.ForEach( x => SplShape.Add( x ) );
      List.Clear();
      // The list is rebuilt from SplShape.All rather than from the picked file names, so it shows
      // exactly what the collection now holds.
      List.AddRange( SplShape.All.Select( x => x.Name ) ); // reset
      return true;
   }
   protected override void AddControls( DockPanel panel )
   {
      Controls = new StackPanel( ).SetMargin( 2 );
      panel.Add( Controls, Dock.Top );
      var editBtn = UI.MakeButton( EGTag.EditShape, false ).SetMargin(2, 1, 2, 24);
      editBtn.Command = new RelayCommand( DoEditShape );
      panel.Add( editBtn, Dock.Top );
   }
   /// <summary>
   /// RelayCommand callback. With exec false it only reports whether the command can run, which
   /// needs a selected name that matches a shape. With exec true it opens the shape's file,
   /// refreshes the shape and marks the dialog changed.
   /// </summary>
   private bool DoEditShape( bool exec )
   {
      if( ItemName.IsBlank( ) )
         return false;

      var match = SplShape.All.FirstOrDefault( x => x.Name.EqualsIC( ItemName ) );
      if( match == null )
         return false;

      if( !exec )
         return true;

      FX.Exec( match.FileName ).Activate( );
      match.Refresh();
      HasChanged = true;
      return true;
   }
   protected override bool Remove( string name )
   {
      return SplShape.Remove( name );
   }
   protected override UIElement? GetThumbnail( string name ) // thumbnail has to be a control or WPF geometry
   {
      // show spin box to change delta
      var shp = SplShape.All.FirstOrDefault( x => x.Name.EqualsIC( name ) );
      if( shp == null )
         return null;

      var root = Controls;
      // Cleared on every call so that only the current shape's editors remain; each editor writes
      // straight into shp.
      root.Children.Clear();
      root.Add( UI.MakeTextBlock( M.Offset ).SetWeight( FontWeights.SemiBold ) );
      // Spin box for Delta, limited to 0 through 5 in steps of 0.05.
      var spin = new PXSpinBox( shp.Delta, 0, 5, 0.05, UI.GetScale( ESemantics.Panel ) ).SetMargin(0, 0, 0, 3);
      spin.ValueChanged += ( a, b ) =>
      {
         shp.Delta = spin.Value;
         HasChanged = true;
      };
      root.Add( spin );

      var chkEnabled = new PXCheckBox( XLator.XL( M.ToolCompLyr ), shp.UseShape ).Set( VerticalAlignment.Center ).SetMargin(0, 3, 0, 3);
      chkEnabled.SetTooltip( XLator.XLTip( M.ToolCompLyr ) );
      chkEnabled.IsCheckedChanged += ( a, b ) =>
      {
         shp.UseShape = chkEnabled.IsChecked;
         HasChanged = true;
      };
      root.Add( chkEnabled );

      var chkRetain = new PXCheckBox( XLator.XL( M.RetainLayers ), shp.RetainLyrs ).Set( VerticalAlignment.Center ).SetMargin(0, 3, 0, 3);
      chkRetain.SetTooltip( XLator.XLTip( M.RetainLayers ) );
      chkRetain.IsCheckedChanged += ( a, b ) =>
      {
         shp.RetainLyrs = chkRetain.IsChecked;
         HasChanged = true;
      };
      root.Add( chkRetain );

      var dwg=shp.FPart.Dwg;
      var pls = dwg?.Entities.OfType<E2Pline>().ToList();

      // With no polylines, or no drawing, the preview falls back to a rendered bitmap of the part.
      if(pls.IsBlank())
      {
         var img = FX.MakeThumbnail( shp.FPart, sThumbSize, Color32.Transparent, true );
         return new Image { Source = UI.LoadBitmapFromStream( new MemoryStream( img ) ) };
      }

      // Each polyline keeps its layer name and colour. Sorting widest first, then tallest, adds
      // the largest outlines to the scene before the smaller ones.
      var geos = pls.Select( x => (g: x.Pline.ToGeometry(), lyr: x.Layer.Name, color: new Color32(x.Layer.Color!.Value)) )
                     .OrderByDescending( x => x.g.Bounds.Width ).ThenByDescending( x => x.g.Bounds.Height ).ToArray();
      var r = geos.Select( x => x.g ).GetBounds(); // union of all geos

      // Maps the union bounds into sThumbSize with a margin argument of 2; the same matrix places
      // the origin marker below.
      var matrix = r.ComputeViewMatrix( sThumbSize, 2 );
      var scene = new WPFScene( new MatrixTransform( matrix ) );
      scene.Prepare();
      geos.ForEach( x => scene.Add( x.g, x.lyr, x.color ) );

      // origin
      var pt0 = Point2.Zero;
      // The origin marker takes the layer of a polyline that starts or ends at (0,0); without one
      // it uses the origin layer.
      var o2d = pls.FirstOrDefault( x => x.Pline.P1.EQ( pt0 ) || x.Pline.P2.EQ( pt0 ) );
      var center = new EllipseGeometry { Center = matrix.Transform( new Point(0, 0) ), RadiusX = 1, RadiusY = 1 };

      if( o2d != null )
      {
         scene.Add( center, o2d.Layer.Name, new Color32( o2d.Layer.Color!.Value ) );
      }
      else
      {
         scene.Add( center, ELayer.Origin );
      }

      // The size label shows a single value when width equals height and width by height
      // otherwise. It is placed so that its bottom-right corner meets the thumbnail's bottom-right
      // corner.
      var txtD = r.Width.EQ( r.Height ) ? r.Width.ToSWithUnit( ) : new Size2( r.Width, r.Height ).ToUnitS( -1 );
      var ft = UI.MakeFormattedText( txtD, Theme.EFont.Shape, null, Theme.SmallFontSize - 1 );
      ft.SetFontWeight( FontWeights.Thin );

      var t = ft.BuildGeometry( new Point(sThumbSize.X - ft.Width, sThumbSize.Y - ft.Height ) );
      t.Freeze();
      scene.Add( t, ELayer.Origin );

      return scene.GetPanel();
   }
}
