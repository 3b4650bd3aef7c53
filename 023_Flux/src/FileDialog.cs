/*
 * Wraps the Windows common item dialog behind a WPF-friendly class for opening files, saving a
 * file or picking a folder. Callers set properties, then call Run, which creates the native
 * dialog, sets its options, start folder and filters, shows it modally and collects the chosen
 * paths. The static sPaths table remembers the last folder chosen for each EPath, so the next
 * dialog for that path starts there. Once SetWindowHandle has the dialog's handle, FileSelected
 * can show an OpenFileThumbnail. The thumbnail is repositioned whenever the subclassed dialog
 * moves or resizes, and Run closes it at the end.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Flux.Internal;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using static Flux.Internal.SafeNativeMethods;

namespace Flux
{
  //-----------------------------------------------------------------------------------

  /// <summary></summary>

  [PStatic] public class FileDialog : SafeNativeMethods
  {

    // static interface

    public enum EPath
    {
      /// <summary>
      /// Each value is an index into sPaths, so every value keeps its own last-used directory for
      /// the life of the process.
      /// </summary>
      Default, FXOpen, FXSave, BSetup, Export, TData, Report, PDF, HTML, BTools, BToolArv, FoldNC, BendNC, BendSetupSheet, 
      BendCSV, TSO, Attachments, CellCFG, FoldXML, KB40Pallet, FXDiag, FXLyt, FXJob, BGripper, NestJobCSV, BGripperIn, SheetContourIn,
      SheetContourOut, Furniture, BCup, NestedDXF, BSeparator, FSetup,
      Models, Data, Assemblies, BuildPlans, Script, BendTools, BToolLists, Cell, Bends,
      Sample, FlatFile
    }

    //-----------

    [PStatic] private static string[] sPaths = BA.NoStrings;

    //-----------------------------------------------------------------
    // instance

    public enum Mode
    {
      Open,
      Save,
      PickFolder,
      /// <summary>
      /// The aliases share the values of the three real modes, so Run's tests against Save and Open
      /// also cover SaveAs, SaveFile, SelectToLoad and OpenFile.
      /// </summary>
      SaveAs = Save, SaveFile = Save, SelectToLoad = Open, OpenFile = Open
    }

    private const int GWL_WNDPROC = (-4);
    private const int WM_MOVE = 3;
    private const int WM_SIZE = 5;    

    private Action<Border, string> mRenderThumbnail;
    private Window mOwner;
    /// <summary>
    /// Stays zero until SetWindowHandle runs; FileSelected shows no thumbnail while it is zero.
    /// </summary>
    private nint mhDlg = IntPtr.Zero;
    private nint mOldWndProc = IntPtr.Zero;
    private Win32WndProc mNewWndProc;
    private OpenFileThumbnail mThumbnail;
    private Mode mMode;
    private IFileDialog mNative;
    /// <summary>
    /// The cookie returned by Advise; Run needs it to Unadvise the same events object.
    /// </summary>
    private uint mCookie;
    private bool mMultiSelect;

    private string mFileName;
    private string mStartDirectory;
    private List<string> mFileNames;
    private string[] mFilters;
    private int mFilterIndex;
    /// <summary>
    /// Null when the mode-only constructor is used; then Run does not record the chosen folder
    /// anywhere.
    /// </summary>
    private EPath? mPath;

    public string Title;

    //-----------

    public FileDialog(Mode mode, EPath path)
    {
      mMode = mode;
      // Grows sPaths so the index is valid; new slots are null, so the first dialog for a path
      // gets no start directory. Example: length 0 and TData (5) resizes the table to 6 entries.
      if (sPaths.Length <= (int)path) Array.Resize(ref sPaths, (int)path + 1);
      mStartDirectory = sPaths[(int)path];
      mPath = path;
    }

    public FileDialog(Mode mode)
    {
      mMode = mode;
    }

    //-----------

    public bool Run(Window owner)
    {
      // The previous flag is saved and restored in finally, so a nested dialog leaves the flag as
      // it found it, even on an exception.
      bool modalDlgOpen = BA.IsModalDlgOpen;
      try
      {
        BA.IsModalDlgOpen = true;
        if (owner == null) owner = BA.MainWin;
        mOwner = owner;
        if (mMode == Mode.Save) mNative = (IFileDialog)new FileSaveDialogRCW();
        else mNative = (IFileDialog)new FileOpenDialogRCW();
        // This handle is passed to Show, which makes the dialog modal to the owner window.
        nint owner1 = new System.Windows.Interop.WindowInteropHelper(owner).Handle;
        var opt = FileOpenOptions.ForceFilesystem | FileOpenOptions.NoTestFileCreate;
        if (mMultiSelect) opt |= FileOpenOptions.AllowMultiSelect;
        if (mMode == Mode.PickFolder) opt |= FileOpenOptions.PickFolders;
        if (mMode == Mode.Open) opt |= FileOpenOptions.FileMustExist;
        if (mMode == Mode.Save) opt |= FileOpenOptions.OverwritePrompt;
        if (mMode == Mode.Save) opt |= FileOpenOptions.PathMustExist;
        opt |= FileOpenOptions.NoChangeDirectory;
        mNative.SetOptions(opt);
        if (Title != null) mNative.SetTitle(Title);

        // If a file name is given but no start directory, the dialog opens in that file's folder.
        if (!string.IsNullOrWhiteSpace(mFileName) && string.IsNullOrWhiteSpace(mStartDirectory))
          mStartDirectory = System.IO.Path.GetDirectoryName(mFileName);
        //---
        var whitelist = FX.FileDialogWhitelist;
        // With a whitelist, the start folder is forced into it. A blank or non-whitelisted folder
        // becomes the first entry. If the folder does not exist, the first existing entry replaces
        // it; if none exists, the folder stays unchanged.
        if (whitelist.Length > 0)
        {
          if (mStartDirectory.IsBlank()) mStartDirectory = whitelist[0];
          if (!IsFolderOK(mStartDirectory)) mStartDirectory = whitelist[0];
          if (!System.IO.Directory.Exists(mStartDirectory))
          {
            foreach (var path in whitelist)
            {
              if (System.IO.Directory.Exists(path)) { mStartDirectory = path; break; }
            }
          }
        }
        if (!string.IsNullOrWhiteSpace(mStartDirectory))
        {
          var guid = new Guid("7E9FB0D3-919F-4307-AB2E-9B1860310C93"); // IID_IShellItem
          // If parsing fails, scratch stays null and SetFolder is skipped, so the dialog chooses
          // its own folder.
          SHCreateItemFromParsingName(mStartDirectory, IntPtr.Zero, ref guid, out IShellItem scratch);
          if (scratch != null) mNative.SetFolder(scratch);
        }
        mNative.SetFileName(mFileName);
        //---
        if (mMode != Mode.PickFolder)
        {
          var list = new List<FilterSpec>();
          // Each filter must be "Name|Spec" with exactly one bar, for example "Drawings|*.dxf";
          // any other shape throws ArgumentException.
          foreach (var f in mFilters)
          {
            var pair = f.Split('|');
            if (pair.Length == 2)
            {
              var part = pair[1];
              while (part.StartsWith("*") || part.StartsWith(".")) part = part.Substring(1, part.Length - 1);
              var fs = new FilterSpec { Name = pair[0], Spec = pair[1] };
              list.Add(fs);
            } 
            else throw new ArgumentException("Invalid filters value");
          }
          if (list.Count > 0) mNative.SetFileTypes((uint)list.Count, list.ToArray());
          // FilterIndex is zero-based and the native index one-based, so FilterIndex 0 selects the
          // first file type.
          mNative.SetFileTypeIndex((uint)(mFilterIndex + 1));
        }
        //---
        bool retb = false;
        var events = new Internal.DialogEvents(this);
        // The events object is registered before Show, and it is unregistered with the same cookie
        // after the dialog closes.
        mNative.Advise(events, out mCookie);
        var result = mNative.Show(owner1);
        // Any other result leaves FileName and FileNames untouched and makes Run return false.
        if (result == S_OK)
        {
          mFileNames = new List<string>();
          if (mMode != Mode.PickFolder)
          {
            mNative.GetFileTypeIndex(out uint index);
            // Converted back to zero-based, because AddExtensionIfNeeded uses it to index
            // mFilters.
            FilterIndex = (int)index - 1;
          }
          mFileNames = GetAllFilenames();
          if (FileNames.Count > 0)
          {
            mFileName = FileNames[0];
            // Only the folder of the first chosen path is remembered for this EPath.
            if (mPath != null) sPaths[(int)mPath] = System.IO.Path.GetDirectoryName(mFileName);
          }
          retb = true;
        }

        // The renderer is called with a null panel and a null file here, so it must accept null
        // arguments.
        mRenderThumbnail?.Invoke(null, null);
        mThumbnail?.Close();
        mNative.Unadvise(mCookie);
        return retb;
      }
      finally
      {
        BA.IsModalDlgOpen = modalDlgOpen;
      }
    }

    //-----------

    public Action<Border, string> RenderThumbnail { set => mRenderThumbnail = value; }

    public bool MultiSelect { set => mMultiSelect = value; }

    public string FileName { get => mFileName; set => mFileName = value; }

    public string StartDirectory { set => mStartDirectory = value; }

    public List<string> FileNames { get => mFileNames; }

    public string[] Filters { get => mFilters; set => mFilters = value; }

    public int FilterIndex { get => mFilterIndex; set => mFilterIndex = value; }

    //-----------

    internal void FileSelected(IShellItem item)
    {
      // Needs both a renderer and the dialog handle. The thumbnail window is created on the first
      // selected file and reused for later selections until Run closes it.
      if (mRenderThumbnail != null && mhDlg != IntPtr.Zero)
      {
        var file = GetFileName(item);
        if (!file.IsFile()) return;
        if (mThumbnail == null)
        {
          mThumbnail = new OpenFileThumbnail(mOwner);
          mThumbnail.Show();
          ShiftThumbnail();
        }
        mRenderThumbnail(mThumbnail.Panel, file);
      }
    }

    //-----------

    private List<string> GetAllFilenames()
    {
      IShellItem psi;
      var retc = new List<string>();
      // Save and PickFolder yield one item from GetResult. Open reads the item array from
      // IFileOpenDialog, which can hold several items when MultiSelect was set.
      if (mMode == Mode.Save || mMode == Mode.PickFolder)
      {
        mNative.GetResult(out psi);
        string name = GetFileName(psi);
        // Only Save results get a missing extension appended from the filters.
        if (mMode == Mode.Save) name = AddExtensionIfNeeded(name);
        retc.Add(name);
      }
      else
      {
        var open = ((IFileOpenDialog)mNative);
        open.GetResults(out IShellItemArray psia);
        psia.GetCount(out uint count);
        for (uint i = 0; i < count; i++)
        {
          psia.GetItemAt(i, out psi);
          retc.Add(GetFileName(psi));
        }
      }
      return retc;
    }

    //-----------

    internal bool IsFolderOK(IShellItem item)
    {
      return true;
    }

    //---------------
    // WHITELIST-FSS

    internal bool IsFileOK()
    {
      // Reads the current selection through mNative, so it needs Run to have created the dialog.
      // It passes only if every selected file's folder satisfies IsFolderOK; otherwise it emits
      // warning 782 listing the whitelist.
      var files = GetAllFilenames();
      var ok = files.All(a => IsFolderOK(System.IO.Path.GetDirectoryName(a)));
      if (ok) return true;
      FX.Out(EOut.Warning, 782, string.Join(", ", FX.FileDialogWhitelist));
      return false;
    }

    /// <summary>
    /// Passes when the whitelist is empty or dir is blank, or when dir starts with a whitelist
    /// entry, ignoring case. Example: "c:\jobs\a" matches "C:\Jobs". Otherwise it passes only if
    /// dir's first letter names a network or removable drive.
    /// </summary>
    private bool IsFolderOK(string dir)
    {
      var whitelist = FX.FileDialogWhitelist;
      if (whitelist.Length == 0) return true;
      if (dir.IsBlank()) return true;
      dir = dir.ToUpper();
      foreach (var path in whitelist)
      {
        if (dir.StartsWith(path.ToUpper())) return true;
      }
      var drive = System.IO.DriveInfo.GetDrives().FirstOrDefault(a => char.ToUpper(a.Name[0]) == char.ToUpper(dir[0]));
      if (drive != null)
      {
        if (drive.DriveType == System.IO.DriveType.Network || drive.DriveType == System.IO.DriveType.Removable) return true;
      }
      return false;
    }

    /// <summary>
    /// Returns the full parsing path, or null if the shell call fails. The shell-allocated string
    /// is freed with FreeCoTaskMem after copying.
    /// </summary>
    private static string GetFileName(IShellItem item)
    {
      string retc = null;
      HResult hr;
      IntPtr name;
      hr = item.GetDisplayName(ShellItemDesignNameOptions.DesktopAbsoluteParsing, out name);
      if (hr == HResult.Ok && name != IntPtr.Zero)
      {
        retc = System.Runtime.InteropServices.Marshal.PtrToStringAuto(name);
        System.Runtime.InteropServices.Marshal.FreeCoTaskMem(name);
      }
      return retc;
    }

    /// <summary>
    /// Substring(1) drops the leading "*" of a spec. Example with filters
    /// {"Text|*.txt","CSV|*.csv"} and index 1: "out" has no matching extension, so ".csv" is
    /// appended, giving "out.csv". "out.txt" matches ".txt" in the loop and is returned unchanged.
    /// Specs containing ';' are never appended.
    /// </summary>
    private string AddExtensionIfNeeded(string str)
    {
      var ext = System.IO.Path.GetExtension(str);
      foreach(var filter in mFilters)
      {
        var xx = filter.Split('|')[1];
        var exx = xx.Substring(1, xx.Length - 1);
        if (!exx.Contains(';') && ext.EqualsIC(exx)) return str;
      }
      if (!mFilterIndex.Between(0, mFilters.Length - 1)) return str;
      var x = mFilters[mFilterIndex].Split('|')[1];
      var e = x.Substring(1, x.Length - 1);
      if (e.Contains(';')) return str;
      if (!ext.EqualsIC(e)) str += e;
      return str;
    }

    //-----------

    internal void SetWindowHandle(nint win)
    {
      mhDlg = win;
      // Places the dialog 96 units right and below the main window's minimum corner, scaled by
      // BA.DPIScale; SWP.NOSIZE keeps the dialog's own size.
      int x = (int)(96f + BA.RCMain.XMin * BA.DPIScale);
      int y = (int)(96f + BA.RCMain.YMin * BA.DPIScale);
      SetWindowPos(win, IntPtr.Zero, x, y, 0, 0, SWP.NOSIZE | SWP.NOACTIVATE | SWP.NOZORDER);
      mNewWndProc = new Win32WndProc(SubclassProc); // avoid gc
      // A 64-bit process needs SetWindowLongPtr. The previous procedure is kept so SubclassProc
      // can chain to it.
      if (IntPtr.Size == 8)
        mOldWndProc = SetWindowLongPtr(win, GWL_WNDPROC, mNewWndProc);
      else
        mOldWndProc = (nint)SetWindowLong(win, GWL_WNDPROC, mNewWndProc);
    }

    private nint SubclassProc(nint hwnd, uint msg, nint wp, nint lp)
    {
      // Every message, handled or not, is forwarded to the original procedure, so the dialog
      // behaves as before; move and size only add a thumbnail reposition.
      if (msg == WM_MOVE || msg == WM_SIZE)
      {
        if (mThumbnail != null) ShiftThumbnail();
      }
      return CallWindowProc(mOldWndProc, hwnd, msg, wp, lp);
    }

    private void ShiftThumbnail()
    {
      GetWindowRect(mhDlg, out RECT rc);
      var win1 = new System.Windows.Interop.WindowInteropHelper(mThumbnail).Handle;
      // Puts the thumbnail at the dialog's right edge minus 16 and 32 below its top, placed in
      // z-order after the dialog. SWP.NOSIZE makes the 5×5 size ignored.
      SetWindowPos(win1, mhDlg, rc.Right - 16, rc.Top + 32, 5, 5, SWP.NOSIZE | SWP.NOACTIVATE);
    }

  }

  //---------------------------------------------------------

  public class OpenFileThumbnail : Window
  {
    /// <summary>
    /// The renderer draws its preview into this border.
    /// </summary>
    public readonly Border Panel;

    public OpenFileThumbnail(Window owner)
    {
      this.Loaded += OnLoaded; // (needed to specify window behavior)
      this.Width = 256;
      this.Height = 256;
      this.Left = -500; // (offscreen until ShiftThumbnail)
      this.Top = 0;
      this.ShowInTaskbar = false;
      this.WindowStyle = System.Windows.WindowStyle.None;
      this.ResizeMode = System.Windows.ResizeMode.NoResize;
      this.Owner = owner; // (do this BEFORE ShowDialog; some but not all of border styles are borrowed)
      this.ShowActivated = false; // (prevent focus stealing; needs one-time syscall in OnLoaded)
      this.SizeToContent = System.Windows.SizeToContent.WidthAndHeight;
      this.Background = System.Windows.Media.Brushes.Transparent;
      // WPF only allows transparency with WindowStyle None, which is set above.
      this.AllowsTransparency = true;
      // Starts fully transparent; the animation below fades it to opaque over 0.4 seconds.
      this.Opacity = 0;
      //---
      var bgrd = Theme.ThumbnailBgrd.ToBrush();
      var pan = new Border
      {
        Width = 256 + 8,
        Height = 256,
        CornerRadius = new System.Windows.CornerRadius(0, 8, 8, 0),
        BorderThickness = Geo.Thk(1),
        BorderBrush = System.Windows.Media.Brushes.Gray,
        Background = bgrd,
        Padding = Geo.Thk(2),
        Margin = new System.Windows.Thickness(8),
        Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 4, ShadowDepth = 4, Opacity = 0.3 }
      };

      Panel = pan;
      this.Content = Panel;
      //-------------
      var anim = new System.Windows.Media.Animation.DoubleAnimation(1, new System.Windows.Duration(TimeSpan.FromSeconds(0.4)));
      this.BeginAnimation(System.Windows.UIElement.OpacityProperty, anim);
    }

    private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
      var handle = System.Windows.Interop.HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(this).Handle);
      handle.AddHook(WndProc);
    }

    /// <summary>
    /// Mouse activation is answered here and marked handled, so clicking the thumbnail does not
    /// take focus from the dialog; all other messages stay unhandled.
    /// </summary>
    private static nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
      if (msg == /* WM_MOUSEACTIVATE */ 33) { handled = true; return new IntPtr(3); }
      return IntPtr.Zero;
    }
  }
}
