using System;
using System.Runtime.InteropServices;
using static Flux.Internal.SafeNativeMethods;
using HResult = Flux.HResult;

namespace Dradetor
{
	/// <summary>
	/// Receives the shell file dialog's callbacks for a FileDialog: the dialog's window handle on the
	/// first folder change (to place the thumbnail) and the selected item (to preview it).
	/// </summary>
	[ComVisible(true), ClassInterface(ClassInterfaceType.None)]
	internal class DialogEvents : IFileDialogEvents
	{
		readonly FileDialog mOwner;
		bool mHaveWindow;

		public DialogEvents(FileDialog owner) { mOwner = owner; }

		public HResult OnFileOk(IFileDialog pfd) => HResult.Ok;

		public HResult OnFolderChanging(IFileDialog pfd, IShellItem psiFolder) => HResult.Ok;

		public void OnFolderChange(IFileDialog pfd)
		{
			if (mHaveWindow) return;
			((IOleWindow)pfd).GetWindow(out IntPtr hwnd);
			mHaveWindow = true;
			mOwner.SetWindowHandle(hwnd);
		}

		public void OnSelectionChange(IFileDialog pfd)
		{
			pfd.GetCurrentSelection(out IShellItem item);
			if (item != null) mOwner.FileSelected(item);
		}

		public void OnShareViolation(IFileDialog pfd, IShellItem psi, out FileDialogEventShareViolationResponse pResponse) => pResponse = FileDialogEventShareViolationResponse.Default;

		public void OnTypeChange(IFileDialog pfd) { }

		public void OnOverwrite(IFileDialog pfd, IShellItem psi, out FileDialogEventOverwriteResponse pResponse) => pResponse = FileDialogEventOverwriteResponse.Default;

		[ComImport, Guid("00000114-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		interface IOleWindow
		{
			void GetWindow(out IntPtr phwnd);
			void ContextSensitiveHelp([MarshalAs(UnmanagedType.Bool)] bool fEnterMode);
		}
	}

	/// <summary>The shell's open dialog (its coclass), seen through IFileDialog.</summary>
	[ComImport, Guid("D57C7288-D4AD-4768-BE02-9D969532D960"), CoClass(typeof(FileOpenDialogRCW))]
	internal interface NativeFileOpenDialog : IFileOpenDialog { }

	/// <summary>The shell's save dialog (its coclass), seen through IFileDialog.</summary>
	[ComImport, Guid("42F85136-DB7E-439C-85F1-E4075D135FC8"), CoClass(typeof(FileSaveDialogRCW))]
	internal interface NativeFileSaveDialog : IFileDialog { }
}
