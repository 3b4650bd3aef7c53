using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Win32;

using Dradetor.Internal;
using static Flux.Internal.SafeNativeMethods;
using HResult = Flux.HResult;
using RECT = Flux.RECT;

/*
 * This module supports both a basic common dialog and a 
 * thumbnail-enabled dialog derived from the native dialog.  
 * 
 * Rather than using the native dialog directly, we're using a hack
 * to post-process each filename selected by the user.  The Vista or
 * later dialog supports it, but I couldn't figure out how to get the
 * .NET API to cooperate with it.
 */

namespace Dradetor
{
   /// <summary>
   /// Remembers the last folder per memo key across instances through the static sPaths map, so a
   /// dialog created with the same memo reopens where the previous one finished.
   /// </summary>
   [PStatic]
   public class FileDialog : Flux.Internal.SafeNativeMethods
   {
      public enum Mode
      {
         Open,
         Save,
         PickFolder,
         OpenExisting = Open
      }

      private Action<Border, string> mRenderThumbnail;
      private bool mMultiSelect;
      private string mFileName;
      private string mStartDirectory;
      private List<string> mFileNames;
      private string[] mFilters;
      private int mFilterIndex;
      public string Title; // Optional dlg title
      private const int GWL_WNDPROC = -4;
      private const int WM_MOVE = 3;
      private const int WM_SIZE = 5;
      [PStatic] private static Dictionary<string, string> sPaths = new Dictionary<string, string>();
      private string mPathMemo;
      private Window mOwner;   // Caller's parent wnd
      private IntPtr mhDlg;    // Open file dlg window handle
      private IntPtr mOldWndProc = IntPtr.Zero;
      private Win32WndProc mNewWndProc;
      private OpenFileThumbnail mThumbnail; // Thumbnail window
      private Mode mMode;
      private IFileDialog mNative;
      private uint mCookie;

      /* 
       * Contructor
       */
      public FileDialog( Mode mode, string memo = "" )
      {
         mMode = mode;
         // A memo with no saved entry leaves mStartDirectory null, which makes Run fall back to
         // the folder of FileName, if one was given.
         sPaths.TryGetValue( mPathMemo = memo, out mStartDirectory );
      }

      /* 
       * Show the dlg via its native interface.  We make no attempt to 
       * operate it modally; instead we rely on cooperation from the 
       * file dialog events.
       */
      public bool Run( Window owner = null )
      {
         // The previous flag is captured so that nested dialogs put it back to the outer value
         // instead of clearing it.
         bool wasModal = PX.IsModalDlgOpen;
         try
         {
            PX.IsModalDlgOpen = true;
            // Anchor on caller's window or app's main
            if (owner == null)
               owner = PX.MainWin;
            mOwner = owner;
            if (mMode == Mode.Save)
               mNative = new NativeFileSaveDialog();
            else
               mNative = new NativeFileOpenDialog();
            // The owner must already have a window handle; otherwise the native dialog is shown
            // with no parent.
            IntPtr winHndl = new WindowInteropHelper( owner ).Handle;

            // Select Wanted ops
            FileOpenOptions options
              = FileOpenOptions.ForceFilesystem
              | FileOpenOptions.NoTestFileCreate;
            if (mMultiSelect)
               options |= FileOpenOptions.AllowMultiSelect;
            if (mMode == Mode.PickFolder)
               options |= FileOpenOptions.PickFolders;
            if (mMode == Mode.Open)
               options |= FileOpenOptions.FileMustExist;
            if (mMode == Mode.Save)
               options |= FileOpenOptions.OverwritePrompt;
            if (mMode == Mode.Save)
               options |= FileOpenOptions.PathMustExist;
            // Keeps the dialog from changing the process's current directory, so relative paths
            // used elsewhere still resolve the same way.
            options |= FileOpenOptions.NoChangeDirectory;
            mNative.SetOptions( options );

            // Title is optional
            if ( Title != null )
               mNative.SetTitle( Title );

            // Optionally supply suggested start folder.  If caller supplied
            // a starting FileName, use that path as *this* StartDirectory.
            if (    !string.IsNullOrWhiteSpace( mFileName )
                 && string.IsNullOrWhiteSpace( mStartDirectory ) )
               mStartDirectory = Path.GetDirectoryName( mFileName );
            // SetFolder is only a suggestion; if the folder can't be parsed, folder stays null and
            // the dialog picks its own start location.
            if ( !string.IsNullOrWhiteSpace( mStartDirectory ) )
            {
               Guid guid = new Guid( "7E9FB0D3-919F-4307-AB2E-9B1860310C93" );
               IShellItem folder;
               SHCreateItemFromParsingName( mStartDirectory, 
                  IntPtr.Zero, ref guid, out folder );
               if ( folder != null )
                  mNative.SetFolder( folder );
            }
            
            // Optionally supply suggested base name.
            mNative.SetFileName( mFileName );

            // Optionally install filter list
            if ( mMode != Mode.PickFolder )
            {
               List<FilterSpec> list 
                  = new List<FilterSpec>();
               // Filters must be set for Open and Save, or the loop throws on a null array. Each
               // entry must be "Name|Spec", for example "Images|*.png".
               foreach( string spec in mFilters )
               {
                  string[] sa = spec.Split( '|' );
                  if ( sa.Length == 2)
                  {
                     // The trimmed pattern is not used further; the untrimmed spec is what reaches
                     // the dialog.
                     string pattern = sa[1];
                     while ( pattern.StartsWith("*") || pattern.StartsWith(".") )
                        pattern = pattern.Substring(1);
                     var filter
                                = new FilterSpec{ Name = sa[0], Spec = sa[1] };
                     list.Add( filter );
                  }
                  else throw new ArgumentException("Invalid filters value");
               }
               if ( list.Count > 0 )
                  mNative.SetFileTypes( (uint)list.Count, list.ToArray() );
               // The native index is 1-based while FilterIndex is 0-based, so FilterIndex 0
               // selects the first filter.
               mNative.SetFileTypeIndex( (uint)mFilterIndex + 1 );
            }

            // Show dlg 
            bool result = false;
            DialogEvents events = new DialogEvents( this );
            // The cookie is kept so that Unadvise can detach the same sink once Show returns.
            mNative.Advise( events, out mCookie ); //lets us post-process selection
            try
            {
               IsRunning = true;
               if ( mNative.Show( winHndl ) == 0 )
               {
                  mFileNames = new List<string>();
                  IShellItem item;
                  if ( mMode != Mode.PickFolder )
                  {
                     uint ix;
                     mNative.GetFileTypeIndex( out ix );
                     // Converts back to 0-based; the result is used as an index into mFilters
                     // below.
                     FilterIndex = (int)(ix - 1);
                  }
                  if (     mMode == Mode.Save || mMode == Mode.PickFolder)
                  {
                     mNative.GetResult( out item );
                     string file = GetFileName( item );
                     if ( mMode == Mode.Save && !LinqExtensions.IsBlank( mFilters ) )
                        if ( Path.GetExtension( file ) == "" )
                        {
                           // Takes the spec after its first character, so "*.png" gives ".png",
                           // which is appended only when the user typed no extension.
                           string desiredExt
                              = mFilters[FilterIndex].Split('|')[1].Substring(1);
                           file += desiredExt;
                        }
                     mFileNames.Add( file );
                  }
                  else
                  {
                     IShellItemArray itemArray;
                     ((IFileOpenDialog) mNative).GetResults( out itemArray );
                     uint count;
                     itemArray.GetCount( out count );
                     for ( uint i = 0; i<count; ++i )
                     {
                        itemArray.GetItemAt( i, out item );
                        mFileNames.Add( GetFileName( item ) );
                     }
                  }
                  // The first selection becomes FileName, and its folder is stored under the memo
                  // for the next dialog.
                  if ( FileNames.Count > 0 )
                  {
                     mFileName = FileNames[0];
                     sPaths[mPathMemo] = Path.GetDirectoryName( mFileName );
                  }
                  result = true;
               }
            }
            finally
            {
               IsRunning = false;
            }
            // A null border lets the renderer see that the session has ended; Render itself
            // returns early on null.
            mRenderThumbnail?.Invoke( null, null );
            if (mThumbnail != null) mThumbnail.Close();
            mNative.Unadvise( mCookie );
            return result;
         }
         finally
         {
            PX.IsModalDlgOpen = wasModal;
         }
      } /* Run */

      /// <summary>
      /// Static, so other code can tell that some FileDialog is on screen; it resets in the finally
      /// even if Show throws.
      /// </summary>
      public static bool IsRunning { get; private set; }

      public Action<Border, string> RenderThumbnail
      {
         set { mRenderThumbnail = value; }
      }

      public bool MultiSelect { set { mMultiSelect = value; } }
      public string FileName  { get { return mFileName; } set { mFileName = value; } }
      public string StartDirectory { set { mStartDirectory = value; } }
      public List<string> FileNames  { get { return mFileNames; } }
      public string[] Filters { set { mFilters = value; } }
      public int FilterIndex { get { return mFilterIndex; } set { mFilterIndex = value; } }

      /* 
       * Implements event interface's callback: the user has just selected
       * a file.  The selection isn't final yet, only when user clicks
       * Save or Open will we get a final PostShellItem callback.
       */
      internal void FileSelected( IShellItem item )
      {
         // No thumbnail is shown until SetWindowHandle has supplied the dialog handle, because
         // positioning depends on it.
         if (   mRenderThumbnail != null 
             && mhDlg != IntPtr.Zero ) // Our sink is attached
         {
            string file = GetFileName( item );
            // Folders and unresolvable items give no thumbnail, and the previous one stays
            // visible.
            if ( !File.Exists( file) ) return;
            // Get/create a downstream thumbnail window.  Align it as close 
            // as possible to the dlg borders while staying on-screen.
            if ( mThumbnail == null )
            {
               mThumbnail = new OpenFileThumbnail( mOwner );
               mThumbnail.Show();
               // Position only once, right after creation; after that, moves and resizes are
               // followed through SubclassProc.
               ShiftThumbnail();
            }
            mRenderThumbnail( mThumbnail.Panel, file );
         }
      }

      /* 
       * Fish the filename out of an item.
       */
      private static string GetFileName( IShellItem item )
      {
         string file = null;
         IntPtr pathPtr;
         // Asks for the full parsing path; null is returned when that fails or gives no string.
         if ( item.GetDisplayName( ShellItemDesignNameOptions.DesktopAbsoluteParsing,
                                       out pathPtr ) == HResult.Ok && pathPtr != IntPtr.Zero )
         {
            file = Marshal.PtrToStringAuto( pathPtr ); 
            // The shell allocates the string with the COM task allocator, so it has to be released
            // here after copying.
            Marshal.FreeCoTaskMem( pathPtr );
         }
         return file;
      }

      /* 
       * Event sink called with the dlg's window handle.  
       * Use this opportunity to set the dlg's initial position.
       */
      internal void SetWindowHandle( IntPtr win )
      {
         mhDlg = win;
         // Places the dialog 96 pixels in from the main window's top-left, with the main window's
         // coordinates scaled to device pixels.
         int left = (int)(96 + PX.RCMain.Left * PX.DPIScale);
         int top = (int)(96 + PX.RCMain.Top * PX.DPIScale);
         SetWindowPos( win, IntPtr.Zero, left, top, 0, 0, SWP.NOSIZE|SWP.NOACTIVATE|SWP.NOZORDER );
         // Also, superclass its wndProc.
         mNewWndProc = new Win32WndProc( SubclassProc );
         // Pointer-sized processes need SetWindowLongPtr; 32-bit ones use SetWindowLong.
         if ( IntPtr.Size == 8 )
            mOldWndProc = SetWindowLongPtr( win, GWL_WNDPROC, mNewWndProc );
         else
            mOldWndProc = (IntPtr)SetWindowLong( win, GWL_WNDPROC, mNewWndProc );
      }

      /* 
       * Hook into the file dialog's WndProc.  This lets us move/size
       * our thumbnail window whenever the dialog itself moves or sizes.
       */
      private IntPtr SubclassProc( IntPtr hwnd, uint msg, IntPtr wp, IntPtr lp )
      {
         if ( msg == WM_MOVE || msg == WM_SIZE )
         {
            if (mThumbnail != null) ShiftThumbnail();
         }
         // Every message, including move and size, still goes on to the original procedure.
         return CallWindowProc( mOldWndProc, hwnd, msg, wp, lp ); 
      }

      /* 
       * Align the thumbnail window as close as possible to the dlg
       * borders while staying on-screen.
       */
      private void ShiftThumbnail()
      {
         RECT rc;
         GetWindowRect( mhDlg, out rc );
         // Inserts the thumbnail after the dialog in z-order and places it 16 pixels inside the
         // dialog's right edge and 32 below its top.
         SetWindowPos( new WindowInteropHelper( mThumbnail ).Handle, 
                       mhDlg,
                       rc.Right - 16, rc.Top + 32, 
                       5, 5, SWP.NOSIZE | SWP.NOACTIVATE );
      }

      /* 
       * Get Filename for a save-as operation.  Filter is in xaml format (without 
       * the leading '*').  This save-as version of the old-fashioned FileOpenDlg 
       * shares the hidden InitialPaths static with its companion function. 
       */
      static string SaveAsFilenameHint;

      public static void SetSaveAsFilenameHint( string suggestedFilename, string desiredExtension )
      {
         // The extension is appended only when the hint contains no dot.
         if ( !suggestedFilename.Contains('.') )
            suggestedFilename += desiredExtension;
         SaveAsFilenameHint = suggestedFilename;
      }
      /// <summary>
      /// Returns an empty string on cancel. The start folder is remembered per filter string in
      /// InitialPaths, and a pending DirectoryHint overrides it.
      /// </summary>
      public static string GetSaveAsFilename( Window owner, string filter )
      {
         var dlg = new Microsoft.Win32.SaveFileDialog{ Filter = filter, 
            InitialDirectory = InitialPaths
                              .FirstOrDefault( kv => kv.Key == filter ).Value};
         if ( string.IsNullOrEmpty(DirectoryHint) == false  
              && Directory.Exists( DirectoryHint ) )
         {
            dlg.InitialDirectory = DirectoryHint;
            // The hint is used once and then cleared, so later dialogs go back to the remembered
            // folders.
            DirectoryHint = null;
         }
         if ( string.IsNullOrEmpty(SaveAsFilenameHint) == false )
         {
            dlg.FileName = SaveAsFilenameHint;
            SaveAsFilenameHint = null;
         }
         if ( dlg.ShowDialog( owner ) == true )
         {
            DirectoryUsed = Path.GetDirectoryName( dlg.FileName );
            if ( InitialPaths.ContainsKey( filter ) )
               InitialPaths[filter] = Path.GetDirectoryName( dlg.FileName );
            else
               InitialPaths.Add( filter, Path.GetDirectoryName( dlg.FileName ) );
            return dlg.FileName;
         }
         return string.Empty;
      }

      /* 
       * Get Filename for an open operation. Filter is in xaml format 
       * (without the leading '*'). This version of the old-fashioned 
       * FileOpenDlg shares the hidden InitialPaths static with its 
       * companion function. 
       */
      [PStatic] public static Dictionary<string, string> InitialPaths = new Dictionary<string, string>();
      public static string DirectoryHint; // Set this first for initial FOD folder
      public static string DirectoryUsed; // Then check this for the most recent FOD folder
      public static string GetOpenFilename( Window owner, string filter )
      {
         // First always succeeds, because a cancel returns a single empty string when multi-select
         // is off.
         return GetOpenFilenames( owner, filter, false ).First();
      }
      public static string[] GetOpenFilenames( Window owner, string filter )
      {
         return GetOpenFilenames( owner, filter, true );
      }
      private static string[] GetOpenFilenames( Window owner, string filter, bool Multiselect )
      {
         var dlg = new OpenFileDialog
         {
            Filter = filter,
            InitialDirectory = InitialPaths
                              .FirstOrDefault( kv => kv.Key == filter ).Value,
            Multiselect = Multiselect
         };
         // Clears the remembered folder when its drive or root no longer exists.
         if ( string.IsNullOrEmpty( dlg.InitialDirectory )  == false 
           && Directory.Exists(Path.GetPathRoot( dlg.InitialDirectory ) ) == false )
            dlg.InitialDirectory = "";                       // Harden initial path
         if ( string.IsNullOrEmpty(DirectoryHint) == false  
              && Directory.Exists( DirectoryHint ) )
         {
            dlg.InitialDirectory = DirectoryHint;
            DirectoryHint = null;
         }
         if ( dlg.ShowDialog( owner ) == true )
         {
            DirectoryUsed = Path.GetDirectoryName( dlg.FileName );
            if ( InitialPaths.ContainsKey( filter ) )
               InitialPaths[filter] = Path.GetDirectoryName( dlg.FileName );
            else
               InitialPaths.Add( filter, Path.GetDirectoryName( dlg.FileName ) );
            return dlg.FileNames;
         }
         // On cancel, multi-select gives an empty array while single-select gives one empty
         // string.
         return Multiselect ? new string[0] : new string[]{ string.Empty };
      }

   } // FileDialog

} // Dradetor
