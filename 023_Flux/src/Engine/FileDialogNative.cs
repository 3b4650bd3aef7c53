using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Flux.Internal;

/// <summary>
/// Windows shell file dialog (Common Item Dialog) COM interfaces and the user32 window calls the
/// file dialog uses, declared as the Windows SDK (shobjidl.h, winuser.h) declares them.
/// </summary>
public class SafeNativeMethods
{
	public const int S_OK = 0;

	[Flags]
	public enum FileOpenOptions : uint
	{
		OverwritePrompt = 0x00000002,
		StrictFileTypes = 0x00000004,
		NoChangeDirectory = 0x00000008,
		PickFolders = 0x00000020,
		ForceFilesystem = 0x00000040,
		AllNonStorageItems = 0x00000080,
		NoValidate = 0x00000100,
		AllowMultiSelect = 0x00000200,
		PathMustExist = 0x00000800,
		FileMustExist = 0x00001000,
		CreatePrompt = 0x00002000,
		ShareAware = 0x00004000,
		NoReadOnlyReturn = 0x00008000,
		NoTestFileCreate = 0x00010000,
		HideMruPlaces = 0x00020000,
		HidePinnedPlaces = 0x00040000,
		NoDereferenceLinks = 0x00100000,
		DontAddToRecent = 0x02000000,
		ForceShowHidden = 0x10000000,
		DefaultNoMiniMode = 0x20000000,
	}

	public enum ShellItemDesignNameOptions : uint
	{
		Normal = 0x00000000,
		ParentRelativeParsing = 0x80018001,
		DesktopAbsoluteParsing = 0x80028000,
		ParentRelativeEditing = 0x80031001,
		DesktopAbsoluteEditing = 0x8004C000,
		FileSystemPath = 0x80058000,
		Url = 0x80068000,
	}

	public enum FileDialogEventShareViolationResponse { Default = 0, Accept = 1, Refuse = 2 }
	public enum FileDialogEventOverwriteResponse { Default = 0, Accept = 1, Refuse = 2 }

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	public struct FilterSpec
	{
		[MarshalAs(UnmanagedType.LPWStr)] public string Name;
		[MarshalAs(UnmanagedType.LPWStr)] public string Spec;
	}

	[Flags]
	public enum SWP : uint
	{
		NOSIZE = 0x0001,
		NOMOVE = 0x0002,
		NOZORDER = 0x0004,
		NOACTIVATE = 0x0010,
	}

	public delegate nint Win32WndProc(nint hwnd, uint msg, nint wParam, nint lParam);

	[ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IShellItem
	{
		void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
		void GetParent(out IShellItem ppsi);
		[PreserveSig] HResult GetDisplayName(ShellItemDesignNameOptions sigdnName, out IntPtr ppszName);
		void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);
		void Compare(IShellItem psi, uint hint, out int piOrder);
	}

	[ComImport, Guid("B63EA76D-1F85-456F-A19C-48159EFA858B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IShellItemArray
	{
		void BindToHandler(IntPtr pbc, ref Guid rbhid, ref Guid riid, out IntPtr ppvOut);
		void GetPropertyStore(int flags, ref Guid riid, out IntPtr ppv);
		void GetPropertyDescriptionList(IntPtr keyType, ref Guid riid, out IntPtr ppv);
		void GetAttributes(int dwAttribFlags, uint sfgaoMask, out uint psfgaoAttribs);
		void GetCount(out uint pdwNumItems);
		void GetItemAt(uint dwIndex, out IShellItem ppsi);
		void EnumItems(out IntPtr ppenumShellItems);
	}

	[ComImport, Guid("973510DB-7D7F-452B-8975-74A85828D354"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IFileDialogEvents
	{
		[PreserveSig] HResult OnFileOk(IFileDialog pfd);
		[PreserveSig] HResult OnFolderChanging(IFileDialog pfd, IShellItem psiFolder);
		void OnFolderChange(IFileDialog pfd);
		void OnSelectionChange(IFileDialog pfd);
		void OnShareViolation(IFileDialog pfd, IShellItem psi, out FileDialogEventShareViolationResponse pResponse);
		void OnTypeChange(IFileDialog pfd);
		void OnOverwrite(IFileDialog pfd, IShellItem psi, out FileDialogEventOverwriteResponse pResponse);
	}

	[ComImport, Guid("42F85136-DB7E-439C-85F1-E4075D135FC8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IFileDialog
	{
		[PreserveSig] int Show(IntPtr parent);
		void SetFileTypes(uint cFileTypes, [MarshalAs(UnmanagedType.LPArray)] FilterSpec[] rgFilterSpec);
		void SetFileTypeIndex(uint iFileType);
		void GetFileTypeIndex(out uint piFileType);
		void Advise(IFileDialogEvents pfde, out uint pdwCookie);
		void Unadvise(uint dwCookie);
		void SetOptions(FileOpenOptions fos);
		void GetOptions(out FileOpenOptions pfos);
		void SetDefaultFolder(IShellItem psi);
		void SetFolder(IShellItem psi);
		void GetFolder(out IShellItem ppsi);
		void GetCurrentSelection(out IShellItem ppsi);
		void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);
		void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string pszName);
		void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
		void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);
		void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
		void GetResult(out IShellItem ppsi);
		void AddPlace(IShellItem psi, int fdap);
		void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string pszDefaultExtension);
		void Close(int hr);
		void SetClientGuid(ref Guid guid);
		void ClearClientData();
		void SetFilter(IntPtr pFilter);
	}

	[ComImport, Guid("D57C7288-D4AD-4768-BE02-9D969532D960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IFileOpenDialog : IFileDialog
	{
		[PreserveSig] new int Show(IntPtr parent);
		new void SetFileTypes(uint cFileTypes, [MarshalAs(UnmanagedType.LPArray)] FilterSpec[] rgFilterSpec);
		new void SetFileTypeIndex(uint iFileType);
		new void GetFileTypeIndex(out uint piFileType);
		new void Advise(IFileDialogEvents pfde, out uint pdwCookie);
		new void Unadvise(uint dwCookie);
		new void SetOptions(FileOpenOptions fos);
		new void GetOptions(out FileOpenOptions pfos);
		new void SetDefaultFolder(IShellItem psi);
		new void SetFolder(IShellItem psi);
		new void GetFolder(out IShellItem ppsi);
		new void GetCurrentSelection(out IShellItem ppsi);
		new void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);
		new void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string pszName);
		new void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
		new void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);
		new void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
		new void GetResult(out IShellItem ppsi);
		new void AddPlace(IShellItem psi, int fdap);
		new void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string pszDefaultExtension);
		new void Close(int hr);
		new void SetClientGuid(ref Guid guid);
		new void ClearClientData();
		new void SetFilter(IntPtr pFilter);
		void GetResults(out IShellItemArray ppenum);
		void GetSelectedItems(out IShellItemArray ppsai);
	}

	[ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7"), ClassInterface(ClassInterfaceType.None)]
	public class FileOpenDialogRCW { }

	[ComImport, Guid("C0B4E2F3-BA21-4773-8DBA-335EC946EB8B"), ClassInterface(ClassInterfaceType.None)]
	public class FileSaveDialogRCW { }

	[DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
	public static extern void SHCreateItemFromParsingName([MarshalAs(UnmanagedType.LPWStr)] string pszPath, IntPtr pbc, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellItem ppv);

	[DllImport("user32.dll")]
	public static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int cx, int cy, SWP uFlags);

	[DllImport("user32.dll")]
	public static extern bool GetWindowRect(nint hWnd, out RECT rect);

	[DllImport("user32.dll", EntryPoint = "SetWindowLong")]
	public static extern int SetWindowLong(nint hWnd, int nIndex, Win32WndProc newProc);

	[DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
	public static extern nint SetWindowLongPtr(nint hWnd, int nIndex, Win32WndProc newProc);

	[DllImport("user32.dll")]
	public static extern nint CallWindowProc(nint lpPrevWndFunc, nint hWnd, uint msg, nint wParam, nint lParam);
}
