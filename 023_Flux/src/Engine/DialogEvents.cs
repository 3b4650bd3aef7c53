using System;
using System.Runtime.InteropServices;
using static Flux.Internal.SafeNativeMethods;

namespace Flux.Internal;

/// <summary>
/// Receives the shell file dialog's callbacks for a FileDialog: the dialog's window handle on the
/// first folder change, the selected item for the preview, and the folder/file checks.
/// </summary>
[ComVisible(true), ClassInterface(ClassInterfaceType.None)]
internal class DialogEvents(FileDialog owner) : IFileDialogEvents
{
	bool mHaveWindow;

	public HResult OnFileOk(IFileDialog pfd) => owner.IsFileOK() ? HResult.Ok : HResult.False;

	public HResult OnFolderChanging(IFileDialog pfd, IShellItem psiFolder) => owner.IsFolderOK(psiFolder) ? HResult.Ok : HResult.False;

	public void OnFolderChange(IFileDialog pfd) {
		if (mHaveWindow) return;
		// The dialog window exists by the first folder change; its handle comes from IOleWindow.
		((IOleWindow)pfd).GetWindow(out IntPtr hwnd);
		mHaveWindow = true;
		owner.SetWindowHandle(hwnd);
	}

	public void OnSelectionChange(IFileDialog pfd) {
		pfd.GetCurrentSelection(out IShellItem item);
		if (item != null) owner.FileSelected(item);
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
