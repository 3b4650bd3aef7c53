/*
 * Exposes a COM object that a host application drives through IPXShim. Init checks the license
 * once, host URLs are mapped to database documents, and check-in, cancel-checkout and dialog
 * requests run on a dedicated WPF thread. SetMainWindow records the host window, restores
 * persisted static values, starts the UI thread and begins a 3000 ms polling loop that shuts this
 * process down once the host window is gone. mActiveList is the shared state: GetLocalFile adds
 * checked-out document IDs, CancelCheckout and a successful CHECKIN remove them, and MinimizeAll
 * hides windows only when the list is empty. TypeLib writes the registry entries and type library
 * used at COM registration time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Globalization;
using System.Windows;
using System.Windows.Interop;
using System.IO;

using Microsoft.Win32;

using Dradetor.Monitor;
using Dradetor.API;

using PX = Dradetor.PX;
using EProfileID = Dradetor.P;

namespace Dradetor
{
    //***************************************************************************
    [ComVisible(true)]
    [Guid("FA232066-DA89-469C-A105-79E0414D2CA9")]
    public interface IPXShim 
    {
        string Dir { get; }
        string Version { get; }
        /// <summary>
        /// Must run before GetDocID and GetLocalFile, because until it stores a valid license in
        /// mLicValid those methods return 0 or the URL unchanged.
        /// </summary>
        void Init();
        bool CancelCheckout(string url);
        int  GetDocID(string url, out short rev);
        string GetLocalFile(string url, out int id, out int mode);
        int GetN(string cmd);
        string GetS(string cmd);
        void SetMainWindow(int hwnd);
        void SyncConfig(int flags);
        int RunDialog(string args);
        void Shutdown();
    };
    //***************************************************************************
    [Guid("A0F1294F-C72D-4CA1-BF4A-B8FB9D749835")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [ComDefaultInterface(typeof(IPXShim))]
    public class PXShim :  IPXShim
    {
        //***********************************************************************
        public PXShim()
        {
            // The static constructor has already run by this point, and AppName is read later by
            // OnAppInit to build the name of the persisted settings file.
            BA.AppName = "MCAMPlugin";
        }
        //***********************************************************************
        public void Init()
        {
            // The assignment inside the condition keeps the license result for the guards in the
            // other methods, and a warning box is shown when it fails.
            if (!(mLicValid = Lic.Valid))
            {
                MsgBox.Display(MsgBox.EStyle.OK, XLator.XL(Str.Warning), XLator.XL(Str.LicenseError), null);
                return;
            }
        }
        //***********************************************************************
        public string Dir
        {
            get { return BA.GetLocalFile(""); }
        }
        //***********************************************************************
        public string Version
        {
            get { return "1"; }
        }
        //***********************************************************************
        public bool CancelCheckout(string url)
        {
            // Returns false when the URL resolves to no document or to one that is not checked
            // out. For a Tooling profile it cancels the checked-out tooling of the resolved
            // machine and falls back to the document when none is found.
            bool bRes = false;
            Document doc = null;

            try
            {
                var tup = Local.UrlToDoc(url);
                var doc2 = tup.Item1;
                var mac = tup.Item2;
                // doc is captured before the checked-out test, so the finally block still removes
                // the ID from mActiveList after the early return or an exception.
                doc = doc2;
                // The null-conditional comparison with true treats an unresolved URL the same as a
                // document that is not checked out.
                if (doc2?.CheckedOut != true) return false;

                IWorkItem wi = doc2;
                if (doc2.ProfileID == EProfileID.Tooling)
                {
                    wi = GetTooling(doc2, mac);
                    if (wi == null) wi = doc2;
                }

                bRes = T.CancelCheckout.Apply(wi, null, true);
            }
            finally
            {
                //Removing doc id, and possibly keeping native interface active
                if(doc != null) mActiveList.Remove(doc.ID);
                // Windows are minimized only after a successful cancel, and MinimizeAll still does
                // nothing while other checked-out documents remain active.
                if(bRes) MinimizeAll();
            }
            return bRes;
        }
        //***********************************************************************
        public int GetDocID(string url, out short rev)
        {
            // Every failure path returns 0 with rev left at 0, so callers can read a returned 0 as
            // not found.
            rev = 0;
            if (!mLicValid) return 0;
            var tup = Local.UrlToDocRef(url);
            var did = tup.Item1;
            var rev2 = tup.Item2;
            var ext = tup.Item3;

            if (did.IsNil()) return 0;

            // The file extension selects the concrete type to fetch. For example, ".lyt" loads a
            // Layout, and any extension not listed falls back to Document.
            Document doc = ext switch
            {
                ".pdg" => DB.FetchOne<Part>(did),
                ".lyt" => DB.FetchOne<Layout>(did),
                _ => DB.FetchOne<Document>(did)
            };

            if (doc.IsNull()) return 0;

            rev = rev2;
            return (int)did;
        }
        //***********************************************************************
        public string GetLocalFile(string url, out int id, out int mode)
        {
            // Without a valid license the URL is returned as the file name, with id and mode both
            // 0. Mode is 1 for a checked-out document and 0 otherwise.
            id = mode = 0;
            if (!mLicValid) return url;
            string file = Local.UrlToFilename(url, out var doc);
            id = (int)doc.ID;
            mode = doc.CheckedOut ? 1 : 0;

            // The Contains test keeps each ID in the list at most once, so the single Remove in
            // CancelCheckout or CHECKIN fully clears it.
            if (doc.CheckedOut && !mActiveList.Contains(doc.ID))
                mActiveList.Add(doc.ID);

            return file;
        }
        //***********************************************************************
        public int GetN(string cmd)
        {
            // The command is comma-separated: the first field is a keyword matched
            // case-insensitively and the last field is its argument. For "STATEID,X", X is parsed
            // as an S value. int.MinValue means an empty, unknown or unparseable command.
            var args = cmd.SplitCSV();
            if (args.Length == 0) return int.MinValue;

            int nRes = int.MinValue;
            switch (args.First().ToUpper())
            {
                // With a single field, First and Last are the same string, so "ERRORID" alone
                // tries to parse the keyword itself as an E value.
                case "ERRORID": if (Enum.TryParse(args.Last(), out E elevel)) nRes = (int)elevel; break;
                case "STATEID": if (Enum.TryParse(args.Last(), out S slevel)) nRes = (int)slevel; break;
                case "UNIT"   : nRes = (int)PX.Settings.Env.Unit; break;
                default: break;
            };
            return nRes;
        }
        //***********************************************************************
        public string GetS(string cmd)
        {
            // Uses the same layout as GetN, but an empty string marks failure, including a URL
            // that does not resolve to a Layout for GETLTTPAGE.
            var args = cmd.SplitCSV();
            if (args.Length == 0) return "";

            string sRes = "";
            switch (args.First().ToUpper())
            {
                case "ERRORMESSAGE": if (Enum.TryParse(args.Last(), out E elevel)) sRes = XLator.XL(elevel); break;
                case "GETLTTPAGE":
                    var tup = Local.UrlToDoc(args.Last());
                    var doc = tup.Item1;
                    if (doc is not Layout ly) return "";
                    return ly.LTTPage;
                default: break;
            };
            return sRes;
        }
        //***********************************************************************
        public void SetMainWindow(int hwnd)
        {
            // mProcID is filled from the host window handle and later decides whether the liveness
            // polling is started.
            mhWin = new IntPtr(hwnd);
            Native.GetWindowThreadProcessId(mhWin, ref mProcID);
            // Persisted static values are loaded before InitUI starts the UI thread.
            OnAppInit();
            InitUI();
            // WatchMetaCAMAlive reschedules itself, so this single call starts continuous polling
            // until the host window disappears.
            if(mProcID != IntPtr.Zero)
                Act.Delay(WatchMetaCAMAlive, 3000, int.MaxValue);
        }
        //***********************************************************************
        public int RunDialog(string args)
        {
            // Args look like "-checkin <url>": dashes and spaces are trimmed from both ends, the
            // first token is upper-cased to pick the action, and the last token is taken as the
            // URL. For example, "-insertpart a.lyt" gives "INSERTPART" with URL "a.lyt".
            InitUI();
            var vsArgs = args.Trim('-', ' ').Split(' ');
            string dlg = vsArgs.FirstOrDefault()?.ToUpper() ?? "";

            // The lambda returns 1 for success or nothing to do, 0 for a refused or cancelled
            // action, and -1 when the document is missing or not checked out.
            return UI.UIExec(() =>
            {
                int nRes = 1;
                switch (dlg)
                {
                    case "EDITSHEETS":
                        // Returns 1 only when the dialog result is true; false or null both give
                        // 0.
                        nRes = PX.RunDialog(new FactoryDlg(ECmd.Edit)) == true ? 1 : 0;
                        break;
                    case "INSERTPART":
                        // The static IsOpen flag allows only one insert window at a time. A
                        // repeated request returns 1 without opening anything, and so does a
                        // document that is not a Layout.
                        if (InsertPartMCAMDlg.IsOpen) break;
                        var tup = Local.UrlToDoc(vsArgs.LastOrDefault() ?? "");
                        var doc = tup.Item1;
                        if (doc == null || !doc.CheckedOut) return nRes = -1;

                        if (doc.ProfileID == EProfileID.Layout)
                        {
                            var wmf = new InsertPartMCAMDlg(doc as Layout)
                            {
                                ShowInTaskbar = false,
                                Owner = PX.MainWin
                            };
                            // Show does not wait for the window to close, so this case returns 1
                            // while the window stays open.
                            wmf.Show();
                            InsertPartMCAMDlg.IsOpen = true;
                        }
                        break;
                    case "CHECKIN":
                        IWorkItem wi1 = null;
                        // Starting at 0 means that an exception before Apply leaves the finally
                        // block without any cleanup.
                        nRes = 0;
                        try
                        {
                            var tup2 = Local.UrlToDoc(vsArgs.LastOrDefault() ?? "");
                            var doc2 = tup2.Item1;
                            var mac = tup2.Item2;
                            wi1 = doc2;

                            if (doc2 == null || !doc2.CheckedOut) return nRes = -1;
                            if (doc2.ProfileID == EProfileID.Tooling)
                            {
                                wi1 = GetTooling(doc2, mac);
                                if (wi1 == null) wi1 = doc2;
                            }

                            //Up to date
                            if (wi1 is Document)
                                wi1 = doc2 = DB.Load<Document>(doc2.ID);

                            // A Document is reloaded just before this point so the check-in works
                            // on current data. MCAM.LoadActive fills the arguments before CanApply
                            // is tested.
                            var ta = new TArgs(T.Checkin, wi1);
                            MCAM.LoadActive(ta);

                            if (!ta.CanApply()) return nRes = -1;
                            if (ta.Apply()) nRes = 1;
                            // A cancellation overrides a successful Apply, so the result becomes 0
                            // and the finally block skips cleanup.
                            if (ta.Cancelled) nRes = 0;
                        }
                        finally
                        {
                            if (nRes == 1)
                            {
                                //Removing doc id, and possibly keeping native interface active
                                if (wi1 != null)
                                {
                                    // After a successful check-in, any checkout still left on the
                                    // item is cancelled before its ID leaves the active list.
                                    if (wi1.CheckedOut) T.CancelCheckout.Apply(wi1, null, true);
                                    mActiveList.Remove(wi1.ID);
                                }
                                MinimizeAll();
                            }
                        }
                        break;
                    default:
                        // Unknown actions only show a message box and still return 1.
                        string msg = $"Hello {DB.User.FullName}! '{args}' is not handled yet.";
                        MsgBox.Display(MsgBox.EStyle.OK, "Fennoza", msg, null);
                        break;
                }
                return nRes;
            });
        }
        //***********************************************************************
        void MinimizeAll()
        {
            try
            {
                // Both the host window and this process's main window are minimized without being
                // activated. Any failure here is swallowed.
                if (mActiveList.IsBlank())
                {
                    mhWin.ShowWindow(EShowWin.ShowMinNoActivate);
                    Process.GetCurrentProcess().MainWindowHandle.ShowWindow(EShowWin.ShowMinNoActivate);
                }
            }
            catch { }
        }
        //***********************************************************************
        public void Shutdown()
        {
            // The posted steps run in order: stop the polling, save the static values, close the
            // UI window, then end the process.
            UI.UIPost(() =>
            {
                Act.Cancel(WatchMetaCAMAlive);
                OnAppExit();
                PX.MainWin.Close();
                Environment.Exit(0);
            });
        }
        //***********************************************************************
        void WatchMetaCAMAlive()
        {
            bool bKill = false;
            try
            {
                // bKill records whether shutdown was requested. The finally block uses it so that
                // an exception during the check does not stop the polling.
                if (bKill = !SafeNativeMethods.IsWindow(mhWin))
                    Shutdown();
            }
            finally
            {
                if(!bKill)
                    Act.Delay(WatchMetaCAMAlive, 3000, int.MaxValue);
            }
        }
        //***********************************************************************
        public void SyncConfig(int flags)
        {
            // The flags argument is ignored, so every call performs the same local sync.
            MCAM.SyncLocal();
        }
        //***********************************************************************
        CutTooling GetTooling(Document doc, Machine mac)
        {
            // Finds the checked-out tooling for this part on this machine. The two IDs fill the
            // {0} and {1} placeholders of the query.
            return DB.FetchOne<CutTooling>(DB.Query<Id>("SELECT ID FROM Toolings WHERE PartID={0} AND MachineID={1} AND CheckedOut='true'",
                doc.ID, mac.ID));
        }
        //***********************************************************************
        private void InitUI()
        {
            // Only the first call starts a UI thread; later calls see PX.MainWin already set and
            // return.
            if (PX.MainWin != null) return;

            Thread oThread = new Thread(() =>
            {
                // The window sits off-screen at Left -5000, hidden from the taskbar and never
                // activated. It serves as an owner for dialogs, as INSERTPART does with
                // PX.MainWin.
                var wMain= new Window()
                {
                    Title = "FennozaAddin",
                    ShowInTaskbar = false,
                    ShowActivated = false,
                    Focusable = false,
                    WindowStyle = WindowStyle.ToolWindow,
                    ResizeMode = ResizeMode.NoResize,
                    Width = 300,
                    Height = 200,
                    Top = 0,
                    Left = -5000
                };
                PX.MainWin = wMain;
                // The interop helper sets the host window as the native owner of the WPF window
                // and is kept in Tag.
                wMain.Tag = new WindowInteropHelper(wMain){ Owner = mhWin };
                PX.RCMain = new Rect(0, 0, PX.ScreenWidth, PX.ScreenHeight);

                Dradetor.Monitor.Program.Run(wMain);
            });

            // WPF windows need a single-threaded apartment, and the state has to be set before
            // Start.
            oThread.SetApartmentState(ApartmentState.STA);
            oThread.Start();
        }
        //***********************************************************************

        bool mLicValid;
        /// <summary>
        /// Host window handle, which the liveness polling checks and MinimizeAll minimizes.
        /// </summary>
        IntPtr mhWin;
        /// <summary>
        /// Filled from the host window in SetMainWindow. While it stays IntPtr.Zero, liveness
        /// polling is never started.
        /// </summary>
        IntPtr mProcID;
        /// <summary>
        /// IDs of checked-out documents the host currently has open, with each ID held at most
        /// once.
        /// </summary>
        readonly List<Id> mActiveList = new List<Id>();

        //***************************************************************************
        static bool siInit;
        /// <summary>
        /// Name of the persisted static values file, which OnAppInit builds and OnAppExit reuses.
        /// </summary>
        static string sPStaticFile;

        static PXShim()
        {
            // The siInit guard in DoInit makes repeated calls harmless.
            DoInit();
        }
        //***********************************************************************
        static void DoInit()
        {
            if (siInit) return;
            siInit = true;

            Lib.Init();

            // Sets invariant culture on the current thread and as the default for new threads,
            // such as the UI thread, so numbers are formatted with a '.' decimal separator.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        }
        //***********************************************************************
        [ComRegisterFunction()]
        internal static void RegisterFunction(Type t)
        {
            // Registration callbacks run for each type being registered, so only PXShim triggers
            // type library work.
            if (t != typeof(PXShim)) return;
            TypeLib.Register();
        }
        //***********************************************************************
        [ComUnregisterFunction()]
        internal static void UnregisterFunction(Type t)
        {
            if (t != typeof(PXShim)) return;
            TypeLib.Unregister();
        }
        //***********************************************************************
        void OnAppInit()
        {
            // With AppName "MCAMPlugin" this gives "recent:pstatic-MCAMPlugin.curl".
            sPStaticFile = "recent:pstatic-" + BA.AppName + ".curl";
            try
            {
                // all PStatic fields/properties
                PStaticAttribute.AddAssembly(GetType().Assembly);
                PStaticAttribute.AddAssembly(typeof(UI).Assembly);

                // A missing file gives a null stream and defaults stay in place. Any exception is
                // ignored, so startup continues.
                using (var stream = PX.OpenRead(sPStaticFile))
                    if (stream != null) PStaticAttribute.Load(stream);
            }
            catch (Exception) { }
        }
        //***********************************************************************
        void OnAppExit()
        {
            try
            {
                // Static values are written back on exit, and a failed save is ignored.
                using (var stream = PX.OpenWrite(sPStaticFile))
                    PStaticAttribute.Save(stream);
            }
            catch (Exception) { }
        } 
        //***********************************************************************
    }
    //*******************************************************************
    // add/remove TypeLib for comm with non dotnet ActiveX (COM only) controls
    internal static class TypeLib
    {
        static readonly string ExePath = Assembly.GetExecutingAssembly().Location;
        /// <summary>
        /// The .tlb file is expected in the same directory as the executing assembly.
        /// </summary>
        static readonly string TLBPath = Path.Combine(Path.GetDirectoryName(ExePath), "Fennoza.tlb");
        /// <summary>
        /// Equals the Guid attribute on PXShim, so the registry entries point at that class.
        /// </summary>
        static readonly Guid ClsID = Guid.Parse("{A0F1294F-C72D-4CA1-BF4A-B8FB9D749835}");

        public static bool Register()
        {
            var path = TLBPath;
            var clsid = ClsID;

            // out-of-process COM server
            string classPath = string.Format(KeyFormat.CLSID, clsid);
            // Writes under HKEY_LOCAL_MACHINE, so it needs write access to that hive. The default
            // value of the CLSID key is set to the assembly path, and AppID links the class to the
            // AppID key below.
            using (var exeClass = Registry.LocalMachine.CreateSubKey(classPath))
            {
                exeClass.SetValue("AppID", clsid.ToString("B"));
                exeClass.SetValue("", ExePath);

                string appIdPath = string.Format(KeyFormat.AppID, clsid);
                using (var appid = Registry.LocalMachine.CreateSubKey(appIdPath))
                {
                    // An empty DllSurrogate value asks COM to host the class in its
                    // system-supplied surrogate process.
                    appid.SetValue("DllSurrogate", string.Empty);
                
                    // Registers the type library and returns true only when LoadTypeLibEx gives an
                    // HRESULT of 0.
                    return OleAut32.LoadTypeLibEx(path, OleAut32.REGKIND.REGKIND_REGISTER, out _) == 0;
                }
            }
        } 

        public static bool Unregister()
        {
            var path = TLBPath;
            var clsid = ClsID;

            string classPath = string.Format(KeyFormat.CLSID, clsid);
            // The ?. and the false argument to DeleteSubKey let this run even when the keys are
            // already gone.
            using (var exeClass = Registry.LocalMachine.OpenSubKey(classPath, true))
            {
                exeClass?.DeleteValue("AppID");

                string appIdPath = string.Format(KeyFormat.AppID, clsid);
                Registry.LocalMachine.DeleteSubKey(appIdPath, false);

                // Unregister the type library entries
                int hr = OleAut32.LoadTypeLibEx(path, OleAut32.REGKIND.REGKIND_NONE, out var typeLib);
                // The library is loaded with REGKIND_NONE only so its attributes can be read for
                // unregistering.
                if (hr != 0)
                    return false; // Type library not found or invalid

                IntPtr pAttr = IntPtr.Zero;
                try
                {
                    typeLib.GetLibAttr(out pAttr);
                    if (pAttr != IntPtr.Zero)
                    {
                        var attr = Marshal.PtrToStructure<System.Runtime.InteropServices.ComTypes.TYPELIBATTR>(pAttr);
                        // The GUID, version, LCID and system kind read from the library identify
                        // the registration entries to remove.
                        hr = OleAut32.UnRegisterTypeLib(ref attr.guid, attr.wMajorVerNum, attr.wMinorVerNum, attr.lcid, attr.syskind);
                        return hr == 0; // Successfully unregistered
                    }
                }
                finally
                {
                    // The attribute block from GetLibAttr is released on every path, including the
                    // early return.
                    if (pAttr != IntPtr.Zero)
                    {
                        typeLib.ReleaseTLibAttr(pAttr);
                    }
                }
                // Reached only when GetLibAttr returned no attributes, and it then reports the
                // earlier successful load as success.
                return hr == 0; // Successfully unregistered
            }
        }

        class OleAut32
        {
            /// <summary>
            /// The member order gives the values 0, 1 and 2, which must line up with the native
            /// REGKIND values passed to LoadTypeLibEx.
            /// </summary>
            public enum REGKIND
            {
                REGKIND_DEFAULT,
                REGKIND_REGISTER,
                REGKIND_NONE
            }

            [DllImport("OleAut32", CharSet = CharSet.Unicode, ExactSpelling = true)]
            public static extern int LoadTypeLibEx(
                [In, MarshalAs(UnmanagedType.LPWStr)]
                string fileName,
                REGKIND regKind,
                out System.Runtime.InteropServices.ComTypes.ITypeLib typeLib);

            [DllImport("OleAut32")]
            public static extern int UnRegisterTypeLib(
                ref Guid id,
                short majorVersion,
                short minorVersion,
                int lcid,
                System.Runtime.InteropServices.ComTypes.SYSKIND sysKind);
        }
        internal static class KeyFormat
        {
            /// <summary>
            /// The "B" format writes the Guid with braces, as the CLSID and AppID registry keys
            /// require.
            /// </summary>
            public const string CLSID = @"SOFTWARE\Classes\CLSID\{0:B}";
            public const string AppID = @"SOFTWARE\Classes\AppID\{0:B}";
        }
    }
    //*******************************************************************
}
