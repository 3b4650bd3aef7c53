/*
 * Two list dialogs built on EditFilesDlg collect folders with the folder picker instead of files,
 * and both turn thumbnails off. MCAMFolderPickerDlg keeps only folders under MCAM.Dir and stores
 * them relative to it, exposing the list through Dirs. FolderPickerDlg stores full paths and adds
 * Up and Down buttons that move the selected entry. A swap records the moved entry, and the next
 * FocusListBoxItem call reselects it and marks the dialog changed.
 */
using System.IO;
using System.Windows.Controls;
using Flux.API;

using M = Dradetor.Str;

namespace Dradetor;

internal class MCAMFolderPickerDlg : EditFilesDlg
{
   public MCAMFolderPickerDlg( IEnumerable<string> folders ) : base( XLator.XL( M.MCAMFolders_title ), folders )
   {
      ShowThumbnail = false;
   }

   public IEnumerable<string> Dirs => List;  // folders relative to MCAM

   protected override bool AddFiles()
   {
      var dir = MCAM.Dir;
      // Starting in MCAM.Dir only points the user there; AddRelative still checks every pick,
      // because the picker does not enforce it.
      var allow = new FileDialog( FileDialog.Mode.PickFolder, "PX.MCAMFolderPickerDlg" ) { StartDirectory = dir };
      if( !allow.Run( this ) )
         return false;

      var rc = allow.FileNames;
      if( rc.IsBlank( ) )
         return false;

      // make sure we are in MCAM, then add relative to MCAM
      //
      rc.ForEach( x => AddRelative( x ) );
      return true;

      void AddRelative( string path )
      {
         // Case-insensitive prefix test; picks outside MCAM are dropped without an error.
         if( path.Length >= dir.Length && path.StartsWithIC( dir ) ) // in MCAM
         {
            path = path.Trim( Path.DirectorySeparatorChar );
            if( path.EqualsIC( dir.Trim( Path.DirectorySeparatorChar ) ) )
            {
               // Picking MCAM itself throws and stops the loop, but folders handled earlier in the
               // same pick stay in List.
               throw new DradetorException( XLator.XL( M.CantAddMCAM_fmt1, M.MCAMFolder ) );
            }
            // Example: dir C:\MCAM\ (8 characters) and pick C:\MCAM\Parts\A give Parts\A; blank
            // results and case-insensitive duplicates are skipped.
            var name = path.Substring( dir.Length ).Trim( Path.DirectorySeparatorChar );
            if( !name.IsBlank( ) && !List.ContainsIC( name ) )
               List.Add( name );
         }
      }
   }
}

internal class FolderPickerDlg : EditFilesDlg
{
   public FolderPickerDlg( string title, IEnumerable<string> names ) : base( title, names)
   {
      ShowThumbnail = false;
   }

   private StackPanel mControls = new( );
   private Button? mPrioritizeUp;
   private Button? mPrioritizeDown;
   private string? mSelectedItem;

   protected override bool AddFiles()
   {
      var allow = new FileDialog( FileDialog.Mode.PickFolder, string.Empty ); // no section
      if( !allow.Run( this ) )
         return false;

      var dirs = allow.FileNames;
      if( dirs.IsBlank( ) )
         return false;

      dirs.ForEach( x => Add( x ) );
      return true;

      void Add( string path )
      {
         // Full paths are kept with leading and trailing separators trimmed; blanks and
         // case-insensitive duplicates are skipped.
         path = path.Trim( Path.DirectorySeparatorChar );
         if( !path.IsBlank( ) && !List.ContainsIC( path ) )
            List.Add( path );
      }
   }
   protected override void AddControls( DockPanel panel )
   {
      mControls = new StackPanel( ).SetMargin( 2 );

      mPrioritizeUp = UI.MakeButton( EGTag.Up, false )
         .SetMargin( 0, 4, 0, 0 )
         .SetWidth( 80 );
      // Both buttons start disabled. FocusListBoxItem enables them once an item is focused while
      // no move is pending.
      mPrioritizeUp.IsEnabled = false;

      mPrioritizeDown = UI.MakeButton( EGTag.Down, false )
         .SetMargin( 0, 4, 0, 0 )
         .SetWidth( 80 );
      mPrioritizeDown.IsEnabled = false;

      mControls.Add( mPrioritizeUp );
      mControls.Add( mPrioritizeDown );
      mPrioritizeUp.Click += ( a, b ) =>
      {
         var idx = List.IndexOf( ItemName );
         // Nothing happens for the top entry or when ItemName is not in List; the Down handler
         // does the same at the bottom.
         if( idx == 0 || idx == -1 )
            return;

         Swap( idx, idx - 1 );
      };
      mPrioritizeDown.Click += ( a, b ) =>
      {
         var idx = List.IndexOf( ItemName );
         if( idx == List.Count - 1 || idx == -1 )
            return;

         Swap( idx, idx + 1 );
      };
      // Empty fixed-height text block that leaves space below the buttons.
      mControls.Add( UI.MakeTextBlock( "" ).SetHeight( 100 ) );

      panel.Add( mControls, Dock.Top );
   }
   protected override void FocusListBoxItem( ListBox box )
   {
      // A non-null mSelectedItem means a swap just moved that entry. With none pending, or once
      // the box already shows it, the buttons are enabled instead.
      if( mSelectedItem == null || ( string? ) box.SelectedValue == mSelectedItem )
      {
         if( !mPrioritizeUp.IsEnabled )
            mPrioritizeUp.IsEnabled = true;

         if( !mPrioritizeDown.IsEnabled )
            mPrioritizeDown.IsEnabled = true;
         return;
      }

      // Reselects the moved entry so repeated clicks keep moving it, then clears the pending value
      // so the next call takes the enable branch.
      box.SelectedValue = mSelectedItem;
      HasChanged = true;
      mSelectedItem = null;
   }
   /// <summary>
   /// Example: List [A,B,C] with B selected and Up pressed calls Swap(1,0), giving [B,A,C] with
   /// mSelectedItem set to B.
   /// </summary>
   private void Swap( int prevIdx, int newIdx )
   {
      var prev = List[ newIdx ];
      List[ newIdx ] = List[ prevIdx ];
      mSelectedItem = List[ newIdx ];
      List[ prevIdx ] = prev;
   }
}
