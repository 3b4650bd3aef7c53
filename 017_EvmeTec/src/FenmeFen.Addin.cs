/*
 * Plugs into SolidWorks as a COM add-in that logs in through Dradetor.API, adds a command group
 * with menu, toolbar and tab entries, and tracks every open document with a per-type event
 * handler. ConnectToSW must run first: it fills the command table, hooks the command manager and
 * attaches events, and DisconnectFromSW undoes these steps in reverse. Each export or feasibility
 * command reads material, thickness and custom fields into a SheetMetalPart and resolves a
 * material choice. It then writes a PPI text file plus a silent copy of the model into a temporary
 * folder and hands the copy to the repository. Static fields such as PartThickness and
 * PartMaterial carry values between these steps, so their call order matters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Reflection;
using System.Windows;
using System.Diagnostics;
using System.Xml.Linq;
using System.IO;

using SWConst = global::SwConst;

using Dradetor.API;
using Dradetor.API.CAD;
using static Dradetor.API.CAD.Addin.AppSettings;
using Microsoft.Win32;
using SolidWorksTools;
using SolidWorksTools.File;
using static EvmeTec.FenmeFen;
using static Dradetor.API.WPF.XLExtensions;
using static Dradetor.API.WPF.AddinOptionsDlg;
using static Dradetor.API.WPF.AddinAboutWin;
using Dradetor.API.WPF;
using static EvmeTec.UI;
using static Dradetor.API.WPF.AddinFeasibilityDlg;
using System.Reflection.Emit;
using static Dradetor.API.Factory;
using static Dradetor.API.Lib;
using static Dradetor.API.CAD.Addin;

namespace EvmeTec
{
    [Guid("634E635B-D774-45BA-A767-86EAA8C2FA2A")]
    [ComVisible(true)]
    [SwAddin(
        Description = "Fennoza SW Addin",
        Title = "Fennoza",
        LoadAtStartup = true
        )]
    public partial class FenmeFen : Dradetor.API.CAD.Addin, SWPublished.ISwAddin, IDradetorInterface
    {
        /// <summary>
        /// Maps each tracked ModelDoc2 to its DocumentEventHandler, so a document gets at most one
        /// handler; created in ConnectToSW and read by the attach and detach methods.
        /// </summary>
        Hashtable mOpenDocs;
        private SldWorks.SldWorks mSwEventPtr = null;
        SldWorks.ICommandGroup commandGroup;

        static List<string> SWMaterials;
        /// <summary>
        /// Material short-name to mapping-string table, reloaded from settings in
        /// ResolveMaterialAndThickness; the case-insensitive comparer affects key lookups only, not
        /// the ContainsIC scans over its keys.
        /// </summary>
        static Dictionary<string, string> SWDradetorMaterialMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static Dictionary<string, string> SWDradetorFieldsMapping = new Dictionary<string, string>(); //Key: FennozaFieldName; Value: CustFieldName:SW Source (Config/Custom)
        static List<string> CustomProps = new List<string>();
        /// <summary>
        /// Thickness of the part currently being processed. SetPartThickness and the assembly loop
        /// write it; SavePPI and CheckClosestThickness read it instead of a per-part value.
        /// </summary>
        static double PartThickness;
        /// <summary>
        /// Half-width of the band accepted by CheckClosestThickness; loaded from
        /// MiscSettings.ThicknessFudge, and zero means only equal values match.
        /// </summary>
        static double ThicknessTolerance = 0;

        public static bool DoAppendConfigNametoPart = false;
        public static bool DoSaveAllPartConfigs = false;
        public static bool MakeAssemblyJob = false;
        public static bool MakeAssembly = false;
        public static int AssemblyUnitQty = 1;
        public static string NameSeparator = "_";
        /// <summary>
        /// Material name of the part being processed; GetCustomFieldValues overwrites it, and
        /// ResolveMaterialAndThickness compares against it when picking an index.
        /// </summary>
        public static string PartMaterial = "";
        public static bool DoSaveAllConfig = false;
        /// <summary>
        /// Identifier of the command group, used to create it and later to remove the group and its
        /// flyout.
        /// </summary>
        private const int DradetorUserID = 15001;
        /// <summary>
        /// Configuration-to-material pairs consulted by SavePart; when non-empty, each listed
        /// configuration is saved separately, and a null material falls back to the resolved one.
        /// </summary>
        public static List<(string cfg, string matl)> ConfigMaterialKVPair = new List<(string cfg, string matl)>();
        /// <summary>
        /// Command table built once by Init; a null entry becomes a menu spacer in AddCmdMgr, and
        /// each item's ID field is filled in when the item is added to the group.
        /// </summary>
        static List<CommandItem> sCommands = new List<CommandItem>();
        /// <summary>
        /// Root temporary folder, set on the first GetTmpDir call and reused afterwards.
        /// </summary>
        static string sTmpDir;

        enum SWCmdItemType
        {
            SWMenuItem = 1,
            SWToolbarItem = 2
        }
        public enum UploadError
        {
            NoActiveModel = -1,
            InvalidSheetmetalPart = -2
        }

        /// <summary>
        /// One command definition. CallbackFunction and EnableMethod name public methods of this
        /// class that SolidWorks invokes by name, so renaming those methods breaks the buttons.
        /// </summary>
        class CommandItem
        {
            public int ID;
            public string Name;
            public int Position;
            public string HintString;
            public string ToolTip;
            public int ImageListIndex;
            public string CallbackFunction;
            public string EnableMethod;
            public int UserID;
            public int MenuTBOption;
            public int Category;
        }

        /// <summary>
        /// Sets the shared AppName from this assembly's name before any instance exists.
        /// </summary>
        static FenmeFen()
        {
            AppName = Assembly.GetExecutingAssembly().GetName().Name;
        }
        /// <summary>
        /// Fills the command table once; the count check makes repeated ConnectToSW calls leave the
        /// table unchanged. Category 1 items go into the first tab box, category 2 into the second,
        /// and the category 0 About item appears only in the menu.
        /// </summary>
        static void Init()
        {
            if (sCommands.Count > 0)
                return;

            // Flag combination that puts an item in both the menu and the toolbar.
            var t = SWCmdItemType.SWMenuItem.ToInt() | SWCmdItemType.SWToolbarItem.ToInt();
            sCommands.Add(new()
            {
                Name = XL("Save to Fennoza"),
                Position = -1, HintString = "Save the part to the Fennoza library",
                ToolTip = XL("Save to Fennoza"),
                ImageListIndex = 1,
                CallbackFunction = "SavePartCallback", EnableMethod = "EnablePartImport", UserID = 15002, MenuTBOption = t, Category = 1
            });
            sCommands.Add(new()
            {
                Name = XL("Save Assembly"),
                Position = -1, HintString = "Save Assembly to Fennoza",
                ToolTip = "Save Assembly",
                ImageListIndex = 2,
                CallbackFunction = "SaveAssemblyCallback", EnableMethod = "EnableAssemblyImport", UserID = 15012, MenuTBOption = t, Category = 1
            });
            sCommands.Add(new()
            {
                Name = XL("Check feasibility"),
                Position = -1, HintString = "Check feasibility of the part in Fennoza",
                ToolTip = "Check feasibility",
                ImageListIndex = 6,
                CallbackFunction = "CheckFeasibilityCallback", EnableMethod = "", UserID = 15003, MenuTBOption = SWCmdItemType.SWToolbarItem.ToInt(), Category = 1
            });
            // Placeholder that AddCmdMgr turns into a menu spacer between the export commands and
            // the settings commands.
            sCommands.Add(null);
            sCommands.Add(new()
            {
                Name = XL("Options"),
                Position = -1, HintString = "Options",
                ToolTip = "Options",
                ImageListIndex = 5,
                CallbackFunction = "OptionsCallback", EnableMethod = "", UserID = 15011, MenuTBOption = t, Category = 2
            });
            sCommands.Add(new()
            {
                Name = XL("Factory Settings"),
                Position = -1, HintString = "Factory Settings",
                ToolTip = "Factory Settings",
                ImageListIndex = 3,
                CallbackFunction = "FactorySettingsCallback", EnableMethod = "", UserID = 15014, MenuTBOption = t, Category = 2
            });
            sCommands.Add(new()
            {
                Name = XL("About Fennoza"),
                Position = -1, HintString = "About Fennoza",
                ToolTip = "About Fennoza",
                ImageListIndex = 4,
                CallbackFunction = "AboutCallback", EnableMethod = "", UserID = 15013, MenuTBOption = SWCmdItemType.SWMenuItem.ToInt(), Category = 0
            });
        }
        #region --- Solidworks Addin Implementation ---
        /// <summary>
        /// Returns false before touching SolidWorks if login or the license check fails, so no
        /// commands or events are registered in that case. On success the order is: command table,
        /// stored app pointer, callback registration so the named callbacks reach this object,
        /// command manager, UI, document table, events.
        /// </summary>
        public bool ConnectToSW(object ThisSW, int Cookie)
        {
            Dradetor.API.Lib.Init(Process.GetCurrentProcess().MainWindowHandle);
            FenmeFenExtensions.Init();
            // SuppressHoops is turned on before anything else runs.
            SuppressHoops = true;

            if (!Dradetor.API.Factory.Login())
            {
                System.Windows.MessageBox.Show(XL("ConnectionError"), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            if (!Dradetor.API.Factory.LicenseOK)
            {
                System.Windows.MessageBox.Show(XL("NoFennozaAPILicense"), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            Init();

            PXAddin.UnRegisterStuff("{634E635B-D774-45BA-A767-86EAA8C2FA2A}");

            SldWorksApp = (SldWorks.ISldWorks)ThisSW;
            // Registers this instance as the target of the string callbacks named in sCommands.
            SldWorksApp.SetAddinCallbackInfo(0, this, Cookie);
            SWCmdMgr = SldWorksApp.GetCommandManager(Cookie);

            AddCmdMgr();
            mSwEventPtr = (SldWorks.SldWorks)SldWorksApp;

            // Created before AttachEventHandlers, which immediately adds entries for documents
            // that are already open.
            mOpenDocs = new Hashtable();

            AttachEventHandlers();

            return true;
        }

        /// <summary>
        /// Tears down in reverse: tab and menu first, then the command group, then event handlers,
        /// and finally the app pointer is cleared.
        /// </summary>
        public bool DisconnectFromSW()
        {
            PXAddin.PXDisconnect();

            RemoveCmdMgr();
            SWCmdMgr.RemoveCommandGroup(DradetorUserID);
            DetachEventHandlers();

            SldWorksApp = null;
            PXAddin.UnRegisterStuff("{634E635B-D774-45BA-A767-86EAA8C2FA2A}");
            return true;
        }

        #region "Registry"

        /// <summary>
        /// Runs during COM registration. It reads the SwAddin attribute for title, description and
        /// startup flag, then writes the machine-wide add-in key and the per-user startup key under
        /// this type's GUID.
        /// </summary>
        [ComRegisterFunction]
        public static void RegisterFunction(Type t)
        {
            SwAddinAttribute SWattr = null;
            foreach (Attribute attr in typeof(FenmeFen).GetCustomAttributes(false))
            {
                if (attr is SwAddinAttribute)
                {
                    SWattr = attr as SwAddinAttribute;
                    break;
                }
            }

            PXAddin.UnRegisterStuff(t.GUID.ToString());
            var hklm = Registry.LocalMachine;
            var hkcu = Registry.CurrentUser;

            string keyname = "SOFTWARE\\SolidWorks\\Addins\\{" + t.GUID.ToString() + "}";
            RegistryKey addinkey = hklm.CreateSubKey(keyname);
            // The key's default value is set to 0, and the title and description come from the
            // attribute.
            addinkey.SetValue(null, 0);

            addinkey.SetValue("Description", SWattr.Description);
            addinkey.SetValue("Title", SWattr.Title);

            keyname = "Software\\SolidWorks\\AddInsStartup\\{" + t.GUID.ToString() + "}";
            addinkey = hkcu.CreateSubKey(keyname);
            // LoadAtStartup becomes a DWORD of 1 or 0.
            addinkey.SetValue(null, Convert.ToInt32(SWattr.LoadAtStartup), RegistryValueKind.DWord);
        }

        /// <summary>
        /// Deletes both registry keys; the false argument makes a missing key not raise an error.
        /// </summary>
        [ComUnregisterFunction]
        public static void UnregisterFunction(Type t)
        {
            var hklm = Registry.LocalMachine;
            var hkcu = Registry.CurrentUser;

            string keyname = "SOFTWARE\\SolidWorks\\Addins\\{" + t.GUID.ToString() + "}";
            hklm.DeleteSubKey(keyname, false);

            keyname = "Software\\SolidWorks\\AddInsStartup\\{" + t.GUID.ToString() + "}";
            hkcu.DeleteSubKey(keyname, false);

            PXAddin.UnRegisterStuff(t.GUID.ToString());
        }
        #endregion
        /// <summary>
        /// Attaches application events first, then covers documents opened before the add-in
        /// loaded.
        /// </summary>
        public bool AttachEventHandlers()
        {
            AttachSWEvents();

            //Attach event handlers for documents that are already open
            AttachEventsToAllDocuments();
            return true;
        }

        /// <summary>
        /// Walks SolidWorks' open-document chain via GetFirstDocument and GetNext, attaching
        /// handlers only to documents not yet in the table, so calling it again after each open or
        /// new file does not duplicate handlers.
        /// </summary>
        public void AttachEventsToAllDocuments()
        {
            var modDoc = (SldWorks.ModelDoc2)SldWorksApp.GetFirstDocument();
            while (modDoc != null)
            {
                if (!mOpenDocs.Contains(modDoc))
                {
                    AttachModelDocEventHandler(modDoc);
                }

                modDoc = (SldWorks.ModelDoc2)modDoc.GetNext();
            }
        }

        /// <summary>
        /// Returns false for null or for document types other than part, assembly and drawing, and
        /// those are not tracked. Returns true both when a new handler is attached and when the
        /// document was already tracked.
        /// </summary>
        public bool AttachModelDocEventHandler(SldWorks.ModelDoc2 modDoc)
        {
            if (modDoc == null)
                return false;

            DocumentEventHandler docHandler = null;

            if (!mOpenDocs.Contains(modDoc))
            {
                switch (modDoc.GetType())
                {
                    case (int)SWConst.swDocumentTypes_e.swDocPART:

                        {
                            docHandler = new PartEventHandler(modDoc, this);
                            break;
                        }
                    case (int)SWConst.swDocumentTypes_e.swDocASSEMBLY:

                        {
                            docHandler = new AssemblyEventHandler(modDoc, this);
                            break;
                        }
                    case (int)SWConst.swDocumentTypes_e.swDocDRAWING:

                        {
                            docHandler = new DrawingEventHandler(modDoc, this);
                            break;
                        }
                    default:
                        return false; //unsupported document type
                }
                docHandler.AttachEventHandlers();
                mOpenDocs.Add(modDoc, docHandler);
            }

            return true;
        }

        /// <summary>
        /// Only drops the document from the tracking table; it does not call the handler's own
        /// detach method.
        /// </summary>
        public bool DetachModelEventHandler(SldWorks.ModelDoc2 modDoc)
        {
            DocumentEventHandler docHandler = (DocumentEventHandler)mOpenDocs[modDoc];
            mOpenDocs.Remove(modDoc);
            modDoc = null;
            return true;
        }

        /// <summary>
        /// Detaches application events, then asks every tracked handler to detach.
        /// </summary>
        public bool DetachEventHandlers()
        {
            DetachSwEvents();

            //Close events on all currently open docs
            object[] keys = new object[mOpenDocs.Count];
            // Iterates a snapshot of the keys so the table can change while handlers detach
            // without breaking the loop.
            mOpenDocs.Keys.CopyTo(keys, 0);
            foreach (SldWorks.ModelDoc2 doc in keys)
            {
                DocumentEventHandler docHandler = (DocumentEventHandler)mOpenDocs[doc];
                docHandler.DetachEventHandlers();
            }
            return true;
        }
        #endregion
        #region "Event Handlers"
        public int OnDocChange()
        {
            return 0;
        }

        public int OnDocLoad(string docTitle, string docPath)
        {
            return 0;
        }

        public int OnModelChange()
        {
            return 0;
        }

        /// <summary>
        /// After any file opens, rescans all open documents rather than only the named file, since
        /// one open can load referenced documents too.
        /// </summary>
        private int FileOpenPostNotify(string FileName)
        {
            AttachEventsToAllDocuments();
            return 0;
        }

        public int OnFileNew(object newDoc, int docType, string templateName)
        {
            AttachEventsToAllDocuments();
            return 0;
        }
        #endregion
        #region "UI Methods"
        /// <summary>
        /// Builds the command group with icons from embedded bitmap resources, then adds the items
        /// and tabs. The tab check comes after the icons are assigned: if a tab with this title
        /// already exists for parts, items are neither added nor activated. Otherwise the group is
        /// activated, and part and assembly documents each get a tab with one box of category 1
        /// commands and another box of category 2 commands.
        /// </summary>
        public void AddCmdMgr()
        {
            int[] docTypes = new int[]{(int)SWConst.swDocumentTypes_e.swDocPART,
                                       (int)SWConst.swDocumentTypes_e.swDocASSEMBLY};

            Assembly thisAssembly;

            thisAssembly = System.Reflection.Assembly.GetAssembly(this.GetType());

            commandGroup = SWCmdMgr.CreateCommandGroup(DradetorUserID, "Fennoza", "Fennoza", "Fennoza SW Addin", 4);

            BitmapHandler iBmp = new BitmapHandler();

            commandGroup.LargeIconList = iBmp.CreateFileFromResourceBitmap("FenmeFen.Addin.Img.TBLarge.bmp", thisAssembly);
            commandGroup.LargeMainIcon = iBmp.CreateFileFromResourceBitmap("FenmeFen.Addin.Img.MILarge.bmp", thisAssembly);
            commandGroup.SmallMainIcon = iBmp.CreateFileFromResourceBitmap("FenmeFen.Addin.Img.MISmall.bmp", thisAssembly);
            commandGroup.SmallIconList = iBmp.CreateFileFromResourceBitmap("FenmeFen.Addin.Img.toolbaricons.bmp", thisAssembly);

            // If the Fennoza tab already exists for parts, the commands are not added and the
            // command group is not activated again.
            if (SWCmdMgr.GetCommandTab(docTypes[0], XL("Fennoza")) != null)
                return;

            foreach (var swCmd in sCommands)
            {
                // Stores the group-local index that AddCommandItem2 returns; get_CommandID later
                // turns it into the command ID that tab boxes need.
                if (swCmd != null)
                    swCmd.ID = commandGroup.AddCommandItem2(swCmd.Name, swCmd.Position,
                        swCmd.HintString, swCmd.ToolTip, swCmd.ImageListIndex, swCmd.CallbackFunction, swCmd.EnableMethod, swCmd.UserID, swCmd.MenuTBOption);
                else
                    commandGroup.AddSpacer2(-1, SWCmdItemType.SWMenuItem.ToInt());
            }

            //Activate command group (i.e. add the menu and toolbars) after all command items have been added to the group.
            commandGroup.HasToolbar = commandGroup.HasMenu = true;
            // Activation must follow the last AddCommandItem2 call, or later items are not shown.
            commandGroup.Activate();

            foreach (int type in docTypes)
            {
                SldWorks.CommandTab cmdTab;
                cmdTab = SWCmdMgr.GetCommandTab(type, XL("Fennoza"));

                if (cmdTab == null)
                {
                    cmdTab = SWCmdMgr.AddCommandTab(type, XL("Fennoza"));
                }
                var admgc = cmdTab.AddCommandTabBox();
                // Only items in category 1 whose option flags include the toolbar bit are placed;
                // every button gets horizontal text via the parallel style array.
                var cmdIDs = (from x in sCommands where x != null && x.Category == 1 && (x.MenuTBOption & (int)SWConst.swCommandItemType_e.swCommandItemType_Toolbar) > 0 select commandGroup.get_CommandID(x.ID)).ToArray();
                var textDisplayStyles = (from x in cmdIDs select (int)SWConst.swCommandTabButtonTextDisplay_e.swCommandTabButton_TextHorizontal).ToArray();
                admgc.AddCommands(cmdIDs, textDisplayStyles);
            }

            //New addition "Options"
            foreach (int type in docTypes)
            {
                SldWorks.CommandTab cmdTab;
                cmdTab = SWCmdMgr.GetCommandTab(type, XL("Fennoza"));

                if (cmdTab != null)
                {
                    var admgc = cmdTab.AddCommandTabBox();
                    var cmdIDs = (from x in sCommands where x != null && x.Category == 2 && (x.MenuTBOption & (int)SWConst.swCommandItemType_e.swCommandItemType_Toolbar) > 0 select commandGroup.get_CommandID(x.ID)).ToArray();
                    var textDisplayStyles = (from x in cmdIDs select (int)SWConst.swCommandTabButtonTextDisplay_e.swCommandTabButton_TextHorizontal).ToArray();
                    admgc.AddCommands(cmdIDs, textDisplayStyles);
                }
            }
        }

        /// <summary>
        /// Removes the last command box from the part tab, the flyout group, the menu and the part
        /// tab itself.
        /// </summary>
        private void RemoveCmdMgr()
        {
            SldWorks.CommandTab cmdTab;
            cmdTab = SWCmdMgr.GetCommandTab((int)SWConst.swDocumentTypes_e.swDocPART, XL("Fennoza"));
            SldWorks.CommandTabBox cmdBox = (SldWorks.CommandTabBox)cmdTab.IGetCommandTabBoxes(cmdTab.GetCommandTabBoxCount());
            sCommands.Select(x => cmdBox.RemoveCommands(x.ID));

            cmdTab.RemoveCommandTabBox(cmdBox);

            SWCmdMgr.RemoveFlyoutGroup(DradetorUserID);
            SldWorksApp.RemoveMenu((int)SWConst.swDocumentTypes_e.swDocPART, "Fennoza@", null);

            SWCmdMgr.RemoveCommandTab(cmdTab);
        }

        #endregion --- end UI code ---
        #region --- about and settings ---
        public void AboutCallback() => Dradetor.API.WPF.AddinAboutWin.Run();
        #endregion
        #region --- import part and assembly code ---
        /// <summary>
        /// CAD part record enriched with the live SolidWorks model and the path of its PPI file.
        /// </summary>
        public class SheetMetalPart : CADPart
        {
            public SldWorks.ModelDoc2 ModelDoc;
            public string PPIName;

            /// <summary>
            /// Takes file path and active configuration from the document and checks for
            /// sheet-metal bodies. ModelDoc and PPIName are left unset; callers assign them when
            /// needed.
            /// </summary>
            public SheetMetalPart(SldWorks.ModelDoc2 doc)
            {
                this.FileName = doc.GetPathName();
                this.ActiveConfiguration = doc.IGetActiveConfiguration().Name;
                this.IsSheetMetalPart = FenmeFen.IsValidSheetmetalPart(doc, this.ActiveConfiguration);
                this.Quantity = 1;
                this.Revision = "";
                this.Customer = "";
                this.PartConfigurations = ((string[])doc.GetConfigurationNames()).ToList() ?? new List<string>();
            }
        }

        #region --- Save part ---
        /// <summary>
        /// Writes the PPI file at part.PPIName. The first line holds the part's file name, followed
        /// by one line per non-empty field among material, thickness and revision. Thickness comes
        /// from the static PartThickness, so callers must set it first.
        /// </summary>
        public void SavePPI(SheetMetalPart part)
        {
            var prtName = Path.GetFileName(part.FileName);

            var sb = new StringBuilder($"(+PARTNO {prtName}+)").AppendLine();
            var mapping = Dradetor.API.CAD.Addin.It.Settings.CustomFields;

            // Skips null and empty values. If the custom-field mapping has an entry for fieldname
            // with text before its first colon, it first writes the original key paired with that
            // name, then writes the value under the mapped name. For example, a mapping of
            // Material to "MAT:Custom" and value Steel gives "(+pxRawMaterial MAT+)" then "(+MAT
            // Steel+)".
            void Out(string fieldname, string key, object value)
            {
                var val = value != null ? value.ToString() : "";
                if (string.IsNullOrEmpty(val))
                    return;
                if (!string.IsNullOrEmpty(fieldname) && mapping != null && mapping.Count > 0 && mapping.TryGetValue(fieldname, out var chkKey))
                {
                    var key2 = chkKey.Split(':').FirstOrDefault();
                    if (!string.IsNullOrEmpty(key2))
                    {
                        sb.AppendLine($"(+{key} {key2}+)");
                        key = key2;
                    }
                }
                sb.AppendLine($"(+{key} {val}+)");
            }

            Out("Material", "pxRawMaterial", part.MaterialName);
            Out("Thickness", "pxThickness", PartThickness);
            Out("Revision", "pxRevision", part.Revision);

            File.WriteAllText(part.PPIName, sb.ToString());
        }
        /// <summary>
        /// Exports the active assembly. It collects every part through SaveSubAssemblies and shows
        /// the assembly dialog; a true result stops here and leaves the assembly open. Otherwise it
        /// exports the sheet-metal parts, optionally creates a job, resets the unit quantity and
        /// closes the assembly. The temporary folder is deleted in every case.
        /// </summary>
        public void SaveAssemblyCallback()
        {
            SldWorks.AssemblyDoc assmDoc = SldWorksApp.ActiveDoc as SldWorks.AssemblyDoc;
            int error = SldWorksApp.GetDocumentCount();
            bool assmNeedsToBeClosed = true;
            List<SheetMetalPart> assmparts = new List<SheetMetalPart>();
            int numcomp = assmDoc.GetComponentCount(true);
            var components = new List<SldWorks.ModelDoc2>();
            var tmpDir = GetTmpDir();

            try
            {
                var md = SldWorksApp.ActiveDoc as SldWorks.ModelDoc2;
                var tmplFilename = md.GetPathName();
                var assmName = Path.GetFileNameWithoutExtension(tmplFilename);

                // Fills assmparts recursively; entries for subassemblies keep a null ModelDoc and
                // are filtered out before the dialog.
                SaveSubAssemblies(assmDoc, assmparts, tmpDir);

                assmNeedsToBeClosed = SaveAssembly(assmparts.Where(x => x.ModelDoc != null).ToList(), assmName);

                if (assmNeedsToBeClosed)
                    return;

                /* Save all the parts */
                SaveAssemblyParts(assmparts);

                if (MakeAssemblyJob || MakeAssembly)
                    CreateAssemblyJob(assmparts, tmpDir, assmName);

                // The unit quantity is reset so the next export starts from 1.
                AssemblyUnitQty = 1;

                if (!assmNeedsToBeClosed)
                    SldWorksApp?.CloseDoc(tmplFilename);
            }
            finally
            {
                tmpDir.DeleteDir();
            }
        }

        /// <summary>
        /// Recursively visits the unsuppressed components returned by GetComponents(true). A
        /// .sldasm child is activated, its own children are added, and it is closed again. Its own
        /// entry still falls through and is added, but SavePart rejects non-part documents, so that
        /// entry never gets a ModelDoc. Child parts come before the subassembly's entry.
        /// </summary>
        public void SaveSubAssemblies(SldWorks.AssemblyDoc assmDoc, List<FenmeFen.SheetMetalPart> assmparts, string tmpDir)
        {
            foreach (SldWorks.Component2 childComp in (object[])assmDoc.GetComponents(true))
            {
                if (childComp.IsSuppressed())
                    continue;

                var pathname = childComp.GetPathName();

                if (Path.GetExtension(pathname).Equals(".sldasm", StringComparison.OrdinalIgnoreCase))
                {
                    SldWorksApp.ActivateDoc(pathname);
                    assmDoc = SldWorksApp.ActiveDoc as SldWorks.AssemblyDoc;
                    SaveSubAssemblies(assmDoc, assmparts, tmpDir);
                    SldWorksApp.CloseDoc(pathname);
                }

                var childMdl = (SldWorks.ModelDoc2)childComp.GetModelDoc2();
                // The configuration the assembly references replaces the document's active one, so
                // each instance is exported in the configuration the assembly uses.
                var part = new SheetMetalPart(childMdl)
                {
                    ActiveConfiguration = childComp.ReferencedConfiguration
                };
                // With isAssembly set, SavePart only fills in the part record and returns without
                // writing files.
                SavePart(childMdl, tmpDir, true, part);
                assmparts.Add(part);
            }
        }

        public bool SaveAssembly(List<SheetMetalPart> models, string assyName) => SaveAssemblyDlg.Run(models, assyName);

        /// <summary>
        /// Exports each sheet-metal part once, deduplicating on the original file path. The path is
        /// recorded before the sheet-metal check, so a non-sheet-metal duplicate is also skipped.
        /// For each part it shows the referenced configuration, saves a silent copy and a PPI into
        /// a folder of its own, and adds the copy to the repository.
        /// </summary>
        public void SaveAssemblyParts(List<SheetMetalPart> assmparts)
        {
            var dict = new Dictionary<string, bool>();
            var localTmpDir = GetTmpDir();
            try
            {
                foreach (var part in assmparts)
                {
                    if (part.FileName == null || dict.ContainsKey(part.FileName))
                        continue;

                    dict.Add(part.FileName, true);

                    if (!part.IsSheetMetalPart)
                        continue;

                    var model = part.ModelDoc;
                    model.ShowConfiguration2(part.ActiveConfiguration);
                    var prtName = Path.GetFileName(part.FileName);
                    var ppiName = Path.ChangeExtension(prtName, ".ppi");

                    // FileName is rewritten to the temporary copy, so after this loop the record
                    // no longer points at the original model.
                    part.FileName = Path.Combine(localTmpDir, prtName);
                    part.PPIName = Path.Combine(localTmpDir, ppiName);
                    model.SaveAsSilent(part.FileName, true);
                    // Copied into the static field because SavePPI reads thickness only from
                    // there.
                    PartThickness = part.PartThickness;
                    SavePPI(part);

                    Dradetor.API.Repo.AddParts(new[] { part.FileName });
                }
            }
            finally
            {
                localTmpDir.DeleteDir();
            }
        }

        /// <summary>
        /// Writes a CSV named after the assembly into tmpDir and imports it as a job, as an
        /// assembly, or both, depending on the two flags. Rows are deduplicated by file name alone,
        /// so parts in different folders with the same name produce one row. Any exception is
        /// swallowed, so a failed import leaves no trace.
        /// </summary>
        public void CreateAssemblyJob(List<SheetMetalPart> assmparts, string tmpDir, string fileName)
        {
            try
            {
                var tmpfile = new StringBuilder();
                tmpfile.AppendLine($"Partname, Quantity, DueDate, Priority, RawMaterial, Customer");

                // Due date is three days from today, written as MM/dd/yyyy.
                var dueDate = DateTime.Today.AddDays(3);

                var dict = new Dictionary<string, bool>();

                foreach (var prt in assmparts)
                {
                    if (prt.FileName == null)
                        continue;
                    var prtfile = Path.GetFileName(prt.FileName);
                    if (dict.ContainsKey(prtfile))
                        continue;
                    dict.Add(prtfile, true);
                    if (!prt.IsSheetMetalPart)
                        continue;
                    // Quantity is the per-unit count times AssemblyUnitQty; for example, 2 per
                    // unit with 5 units gives 10.
                    tmpfile.AppendLine($"\"{prt.FileName}\", {prt.Quantity * AssemblyUnitQty}, {dueDate:MM/dd/yyyy}, Normal, \"{prt.MaterialName}\", \"{prt.Customer}\"");
                }

                var jobName = Path.Combine(tmpDir, fileName) + ".csv";
                File.WriteAllText(jobName, tmpfile.ToString());
                if (MakeAssemblyJob)
                    Dradetor.API.Repo.ImportJob(jobName);
                if (MakeAssembly)
                    Dradetor.API.Repo.ImportJob(jobName, EImportJob.Assembly);
            }
            catch
            { }
        }

        /// <summary>
        /// Copies tolerance, configuration-save flags and name separator from the add-in settings;
        /// on any exception the earlier static values remain.
        /// </summary>
        static void InitMiscSettings()
        {
            var mSetting = Dradetor.API.CAD.Addin.It.Settings.MiscSettings;
            {
                try
                {
                    ThicknessTolerance = mSetting.ThicknessFudge;
                    DoSaveAllPartConfigs = mSetting.DoSaveAllPartConfigurations;
                    DoAppendConfigNametoPart = mSetting.DoAppendConfigName;
                    NameSeparator = mSetting.ConfigSeparator;
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns the material list shown to the user with an empty entry at index 0, plus an
        /// index that callers increment before indexing. An exact name match returns its position
        /// in the unprefixed list, so idx+1 lands on it after the empty entry is inserted.
        /// Otherwise it tries the settings material map, then all raw materials. The index is then
        /// taken from an exact PartMaterial match in the thickness list, or from
        /// CheckClosestThickness, whose -1 selects the empty entry.
        /// </summary>
        internal static (List<string> materials, int indexOfMaterialFromOptions) ResolveMaterialAndThickness(string prtMaterial)
        {
            List<string> matlList = new List<string>();
            List<Tuple<string, float>> matlWithThicknessList = new List<Tuple<string, float>>();

            SWDradetorMaterialMap = Dradetor.API.CAD.Addin.It.Settings.MaterialMap;
            InitMiscSettings();

            // First settings-map key that ContainsIC finds inside the part's material name; it is
            // used only if the catalog search below finds nothing.
            string prtMaterialShortName = SWDradetorMaterialMap.Keys.Where(x => prtMaterial.ContainsIC(x)).FirstOrDefault();
            string matlKeyInDradetor = "";

            Dradetor.API.Material.PXMatlMapping();
            // Takes the first catalog group having any entry for which ContainsIC finds
            // prtMaterial, and keeps both its names and its name-thickness pairs.
            foreach (var key in Dradetor.API.Material.DradetorMaterialMapping.Keys)
            {
                if (Dradetor.API.Material.DradetorMaterialMapping[key].Select(x => x.Item1).Any(x => x.ContainsIC(prtMaterial)))
                {
                    matlKeyInDradetor = key;
                    if (!Dradetor.API.Material.DradetorMaterialMapping.ContainsKey(matlKeyInDradetor))
                        break;

                    matlWithThicknessList = Dradetor.API.Material.DradetorMaterialMapping[matlKeyInDradetor];
                    matlList = Dradetor.API.Material.DradetorMaterialMapping[matlKeyInDradetor].Select(x => x.Item1).ToList();
                    break;
                }
            }

            if (!string.IsNullOrEmpty(matlKeyInDradetor))
            {
                matlList = Dradetor.API.Material.DradetorMaterialMapping[matlKeyInDradetor].Select(x => x.Item1).ToList();
                var idx = matlList.IndexOf(prtMaterial);
                matlList.Insert(0, "");

                // An exact match at position 0 fails this test and continues to the fallbacks.
                if (idx > 0)
                    return (matlList, idx);
            }

            if (prtMaterialShortName != null)
            {
                // Material map values hold "fennozaName:source". Only the part before the first
                // colon is used, and it is lowercased to form the lookup key.
                matlKeyInDradetor = SWDradetorMaterialMap[prtMaterialShortName].Split(':')[0].Trim(':').ToLower();
                if (Dradetor.API.Material.DradetorMaterialMapping.ContainsKey(matlKeyInDradetor))
                {
                    matlWithThicknessList = Dradetor.API.Material.DradetorMaterialMapping[matlKeyInDradetor];
                    matlList = Dradetor.API.Material.DradetorMaterialMapping[matlKeyInDradetor].Select(x => x.Item1).ToList();
                }
            }

            // With no match at all, every raw material is offered.
            if (matlList.Count == 0)
            {
                matlList.AddRange(Dradetor.API.Material.AllRawMaterials);
            }

            if (matlList[0] != "")
                matlList.Insert(0, "");

            // Compares against the static PartMaterial, not the argument, so the caller should
            // have synced them.
            var matlWithThickness = matlWithThicknessList.FirstOrDefault(x => x.Item1.EqualsIC(PartMaterial));

            if (matlWithThickness != null)
            {
                return (matlList, matlWithThicknessList.IndexOf(matlWithThickness));
            }

            var indx = CheckClosestThickness(matlWithThicknessList);

            return (matlList, indx);
        }

        /// <summary>
        /// Returns the index of the entry whose thickness equals PartThickness. If that index is 0
        /// or below, it scans entries by ascending thickness and takes the first one within
        /// ±ThicknessTolerance, returning -1 if none qualify. For example, thickness 2.0 with
        /// tolerance 0.1 over (A,1.5),(B,2.05) returns 1. After the caller's increment that selects
        /// B in a list built from the same group.
        /// </summary>
        internal static int CheckClosestThickness(List<Tuple<string, float>> thicknessList)
        {
            int idxFromList = 0;

            idxFromList = thicknessList.Select(x => x.Item2).ToList().FindIndex(x => x == (float)PartThickness);

            if (idxFromList <= 0)
                foreach (var thicknessKV in thicknessList.OrderBy(x => x.Item2))
                {
                    var val = thicknessKV.Item2;
                    // The float is converted to text and parsed as double, so the comparison uses
                    // the float's printed value.
                    double.TryParse(val.ToString() ?? "", out var valDouble);
                    var tol = ThicknessTolerance;

                    if (PartThickness - tol <= valDouble && PartThickness + tol >= valDouble)
                    {
                        idxFromList = thicknessList.IndexOf(thicknessKV);
                        break;
                    }

                    idxFromList = -1;
                }

            return idxFromList;
        }

        /// <summary>
        /// A configuration named Default (any case) keeps the bare part name. Otherwise, when
        /// appending is enabled, "bracket" with configuration "Cfg2" and separator "_" gives
        /// "bracket_Cfg2", passed through SanitizeFilename.
        /// </summary>
        public static string GetDefinedPartName(string partName, string configName)
        {
            if (configName.Equals("Default", StringComparison.OrdinalIgnoreCase))
                return partName;
            return DoAppendConfigNametoPart ? Dradetor.API.CAD.CADPart.SanitizeFilename(partName + NameSeparator + configName) : partName;
        }

        /// <summary>
        /// Returns false for non-parts, in assembly mode, and when SavePartDlg.Run returns true.
        /// Returns true after at least one configuration has been exported. If no folder is passed,
        /// it creates one and deletes it afterwards. In assembly mode it only copies material,
        /// thickness, names and the sheet-metal flag into the caller's record; otherwise it
        /// resolves material, shows the dialog and saves one or more configurations.
        /// </summary>
        public bool SavePart(SldWorks.ModelDoc2 modelDoc, string tmpDir = null, bool isAssembly = false, SheetMetalPart assembly = null)
        {
            string partFileName;

            if (modelDoc.GetType() != (int)SWConst.swDocumentTypes_e.swDocPART)
            {
                return false;
            }

            bool deleteTmpDir = false;

            if (tmpDir == null)
            {
                tmpDir = GetTmpDir();
                deleteTmpDir = true;
            }

            try
            {
                partFileName = modelDoc.GetPathName();

                string currentConfigName = "Default";
                string matName;
                List<string> configs = ((string[])modelDoc.GetConfigurationNames()).ToList();
                currentConfigName = modelDoc.IGetActiveConfiguration().Name;

                currentConfigName = assembly?.ActiveConfiguration;
                // In assembly mode the referenced configuration is shown before material and
                // thickness are read, so values come from that configuration.
                if (assembly != null)
                    modelDoc.ShowConfiguration2(currentConfigName);

                SldWorks.PartDoc prt = modelDoc as SldWorks.PartDoc;
                prt.GetMaterialPropertyName2(currentConfigName, out matName);
                var MaterialDbStr = prt.MaterialIdName;
                var userDefinedName = prt.MaterialUserName;

                // Sets the static PartThickness for the chosen configuration; the part record
                // below copies it.
                SetPartThickness(modelDoc, currentConfigName);

                var savedFilename = Path.Combine(tmpDir, Path.GetFileName(partFileName));
                var ppiName = Path.Combine(tmpDir, Path.GetFileNameWithoutExtension(partFileName) + ".ppi");
                InitMiscSettings();

                var part = new FenmeFen.SheetMetalPart(modelDoc)
                {
                    FileName = savedFilename,
                    PartThickness = PartThickness,
                    ActiveConfiguration = modelDoc.IGetActiveConfiguration().Name,
                    IsSheetMetalPart = FenmeFen.IsValidSheetmetalPart(modelDoc, currentConfigName),
                    ModelDoc = modelDoc,
                    MaterialName = MaterialDbStr,
                    PartConfigurations = configs ?? new List<string>(),
                    PPIName = ppiName,
                    Quantity = 1,
                    Revision = "0"
                };

                GetCustomFieldValues(modelDoc, part, MaterialDbStr);

                // Renames the record's file and PPI paths with the configuration suffix, and
                // clamps a negative thickness to 0, so the later export in SaveAssemblyParts uses
                // those names.
                if (isAssembly && assembly != null)
                {
                    assembly.MaterialName = MaterialDbStr;
                    assembly.PartConfigurations = configs ?? new List<string>();

                    var prtName = Path.GetFileNameWithoutExtension(part.FileName);
                    var definedName = GetDefinedPartName(prtName, assembly.ActiveConfiguration);
                    part.FileName = part.FileName.Replace(prtName, definedName);
                    part.PPIName = part.PPIName.Replace(prtName, definedName);
                    assembly.FileName = part.FileName;
                    PartThickness = (PartThickness <= 0 ? 0 : PartThickness);
                    assembly.PartThickness = PartThickness;
                    assembly.PPIName = part.PPIName;
                    assembly.Quantity = 1;
                    assembly.IsSheetMetalPart = FenmeFen.IsValidSheetmetalPart(modelDoc, assembly.ActiveConfiguration);
                    assembly.ModelDoc = modelDoc;
                    assembly.Revision = part.Revision;

                    // Falls back to the active document's material when no custom field or
                    // material id supplied one.
                    if (string.IsNullOrEmpty(assembly.MaterialName))
                        assembly.MaterialName = GetPartMaterial();
                    return false;
                }

                // Refreshes thickness, material and custom fields and syncs PartMaterial before
                // materials are resolved.
                FetchPartDetails(part.ModelDoc, part.ActiveConfiguration, part);

                if (string.IsNullOrEmpty(PartMaterial))
                    PartMaterial = GetPartMaterial();

                var (matlList, idx) = ResolveMaterialAndThickness(PartMaterial);

                // The increment maps the returned index past the empty entry at position 0, so -1
                // selects the empty string.
                part.MaterialName = matlList[++idx];
                if (SavePartDlg.Run(part))
                    return false;

                string partName = Path.GetFileNameWithoutExtension(part.FileName);

                //if multiple configs needs to be saved

                bool UpdateConfigandSave(List<string> allPartConfigs)
                {
                    foreach (var cfgPair in ConfigMaterialKVPair)
                    {
                        var cfgName = cfgPair.cfg;
                        var cfgMatl = cfgPair.matl;

                        modelDoc.ShowConfiguration2(cfgName);
                        prt.GetMaterialPropertyName2(cfgName, out matName);

                        FetchPartDetails(part.ModelDoc, cfgName, part);

                        (matlList, idx) = ResolveMaterialAndThickness(PartMaterial);

                        part.MaterialName = cfgMatl ?? matlList[++idx];

                        SaveConfiguration(cfgName);
                    }
                    return true;
                }

                // Renames FileName and PPIName from the base part name to the
                // configuration-specific name, writes the PPI, saves a copy and adds it to the
                // repository. It then restores the base name so the next configuration starts from
                // the same paths. Path.Combine returns the second path unchanged when it is
                // rooted, so the existing absolute paths stay in tmpDir.
                void SaveConfiguration(string cfg)
                {
                    var newpart = GetDefinedPartName(partName, cfg);
                    var pdfName = Path.ChangeExtension(Path.GetFileName(part.FileName), ".ppi");

                    part.FileName = Path.Combine(tmpDir, part.FileName.Replace(partName, newpart));
                    part.PPIName = Path.Combine(tmpDir, part.PPIName.Replace(partName, newpart));

                    modelDoc.ShowConfiguration2(cfg);

                    SavePPI(part);

                    modelDoc.SaveAsSilent(part.FileName, true);

                    Dradetor.API.Repo.AddParts(new[] { part.FileName });

                    part.FileName = part.FileName.Replace(newpart, partName);
                    part.PPIName = part.PPIName.Replace(newpart, partName);
                }

                // The all-configurations flag is checked first, then explicit pairs; otherwise
                // only the active configuration is saved.
                if (DoSaveAllConfig)
                {
                    return UpdateConfigandSave(part.PartConfigurations);
                }

                if (ConfigMaterialKVPair.Count > 0)
                {
                    return UpdateConfigandSave(ConfigMaterialKVPair.Select(x => x.cfg).ToList());
                }

                SaveConfiguration(part.ActiveConfiguration);
            }
            finally
            {
                if (deleteTmpDir)
                    tmpDir.DeleteDir();
            }
            return true;
        }

        /// <summary>
        /// Saves the active document first, then exports it; the document is closed only when
        /// SavePart returns true. Exceptions are written to a diagnostic text file when a fixed
        /// temp folder exists, and are not shown to the user.
        /// </summary>
        public void SavePartCallback()
        {
            SldWorks.ModelDoc2 md = SldWorksApp.ActiveDoc as SldWorks.ModelDoc2;

            md.Save();

            try
            {
                bool saveDone = SavePart(md);
                string partFileName = md.GetPathName();

                if (saveDone)
                {
                    SldWorksApp.CloseDoc(partFileName);
                }
            }
            catch (Exception ex)
            {
                if (Directory.Exists(@"C:\Temp"))
                    File.WriteAllText(@"C:\Temp\SWException2.txt", ex.Message + ex.Source + ex.StackTrace + ex.TargetSite.Name);
            }
        }
        #endregion
        #endregion
        #region --- options ---

        /// <summary>
        /// Opens the factory settings dialog.
        /// </summary>
        public void FactorySettingsCallback()
        {
            RunSettingsDlg();
        }

        /// <summary>
        /// True only for a part document that has at least one body reporting IsSheetMetal; null
        /// bodies, empty bodies and non-part documents give false.
        /// </summary>
        public static bool IsValidSheetmetalPart(SldWorks.ModelDoc2 model, string configName)
        {
            var part = model as SldWorks.PartDoc;

            if (part == null)
                return false;

            var bodies = (object[])part.GetBodies(-1);

            //No bodies are present or visible in the part
            if (bodies == null || bodies.Length == 0)
                return false;

            foreach (SldWorks.Body2 body in bodies)
                if (body.IsSheetMetal())
                    return true;

            return false;
        }

        /// <summary>
        /// Shows the configuration, sets the static PartThickness for it, takes the material name
        /// from the active configuration's material id, and reads custom fields, which also updates
        /// PartMaterial. Later calls to ResolveMaterialAndThickness depend on these side effects.
        /// </summary>
        public static void FetchPartDetails(object model, string selConfig, FenmeFen.SheetMetalPart part)
        {
            var modelDoc = model as SldWorks.ModelDoc2;
            SldWorks.PartDoc prt = modelDoc as SldWorks.PartDoc;
            modelDoc.ShowConfiguration2(selConfig);

            prt.GetMaterialPropertyName2(selConfig, out var matlDB);
            var MaterialDbStr = prt.MaterialIdName;
            SetPartThickness(modelDoc, selConfig);
            MaterialDbStr = FetchPartMaterial(modelDoc);
            GetCustomFieldValues(modelDoc, part, matlIDName: MaterialDbStr);
        }

        /// <summary>
        /// Reads each mapped field whose setting has the form "CustFieldName:Source", using only
        /// the part before the colon. It tries the document-level custom property first and the
        /// active configuration's property second. Material, Revision and Customer land on the
        /// part; other keys are ignored. When no material was found, matlIDName is used if any map
        /// key occurs in it. The result becomes PartMaterial.
        /// </summary>
        public static void GetCustomFieldValues(SldWorks.ModelDoc2 modelDoc, FenmeFen.SheetMetalPart part, string matlIDName = "")
        {
            SldWorks.CustomPropertyManager cusPropMgr = modelDoc.ConfigurationManager.ActiveConfiguration.CustomPropertyManager;

            SWDradetorFieldsMapping = Dradetor.API.CAD.Addin.It.Settings.CustomFields;

            foreach (var kv in SWDradetorFieldsMapping)
            {
                if (kv.Value.Contains(':'))
                {
                    string[] result = kv.Value.Split(':');
                    string fieldValue = modelDoc.get_CustomInfo(result[0].Trim());

                    if (string.IsNullOrEmpty(fieldValue))
                        fieldValue = cusPropMgr.Get(result[0].Trim());

                    switch (kv.Key)
                    {
                        case "Material":
                            part.MaterialName = fieldValue ?? "";
                            break;

                        case "Revision":
                            part.Revision = fieldValue;
                            break;
                        case "Customer":
                            part.Customer = fieldValue;
                            break;

                        default:
                            break;
                    }
                }
            }

            if (string.IsNullOrEmpty(part.MaterialName) && SWDradetorMaterialMap.Keys.Any(x => matlIDName.Contains(x)))
                part.MaterialName = matlIDName;

            PartMaterial = part.MaterialName;
        }

        public string GetPartMaterial() => FetchPartMaterial(SldWorksApp.ActiveDoc as SldWorks.ModelDoc2);

        /// <summary>
        /// Returns an empty string for null or non-part documents. Otherwise it returns the
        /// material id of the active configuration, cut to its second '|'-separated segment when a
        /// '|' is present: "a|Steel|b" gives "Steel".
        /// </summary>
        public static string FetchPartMaterial(SldWorks.ModelDoc2 modelDoc)
        {
            if (modelDoc == null) return "";
            if (modelDoc.GetType() != (int)SWConst.swDocumentTypes_e.swDocPART)
                return "";

            string matlDB = "";
            var partDoc = modelDoc as SldWorks.PartDoc;
            var activeCfg = modelDoc.IGetActiveConfiguration().Name;
            partDoc.GetMaterialPropertyName2(activeCfg, out matlDB);
            matlDB = partDoc.MaterialIdName;

            if (matlDB.Contains('|'))
                return matlDB.Split('|')[1];

            return matlDB;
        }

        /// <summary>
        /// Collects material names from every SolidWorks material database XML file: elements named
        /// material two levels below the root, with the first attribute value, deduplicated per
        /// file and prepended to the names gathered so far. It then lists the active document's
        /// properties as "Custom:key:value" and "Configuration:key:value" for the options dialog.
        /// Without an active document the previous property list is reused, and any exception
        /// silently cancels the dialog.
        /// </summary>
        public void ShowOptions()
        {
            try
            {
                SldWorksApp.GetMaterialDatabaseCount();
                SWMaterials = new List<string>();

                foreach (string el in (object[])SldWorksApp.GetMaterialDatabases())
                    SWMaterials = XElement.Load(el as string).Elements().Elements().Where(x => x.Name == "material").Select(x => x.FirstAttribute.Value).Distinct()
                        .Concat(SWMaterials)
                        .ToList();

                if (SldWorksApp.ActiveDoc != null)
                {
                    SldWorks.ModelDoc2 md = SldWorksApp.ActiveDoc as SldWorks.ModelDoc2;
                    SldWorks.CustomPropertyManager cCPM = md.ConfigurationManager.ActiveConfiguration.CustomPropertyManager;

                    var docPropKeys = md.GetCustomInfoNames() as string[] ?? Array.Empty<string>();
                    var propKeys = cCPM.GetNames() as string[] ?? Array.Empty<string>();
                    var customProps = new List<string>();

                    foreach (var key in docPropKeys)
                    {
                        var val = md.get_CustomInfo(key);
                        customProps.Add($"Custom:{key}:{val}");
                    }

                    foreach (var key in propKeys)
                    {
                        var val = cCPM.Get(key);
                        customProps.Add($"Configuration:{key}:{val}");
                    }
                    CustomProps = customProps;
                }
                PartMaterial = GetPartMaterial();
                AddinOptionsDlg.Run("SolidWorks", SWMaterials, CustomProps);
            } catch { }
        }

        public void OptionsCallback() => ShowOptions();
        
        #endregion
        #region --- Feasibility ---

        /// <summary>
        /// Assemblies, recognized by the .sldasm extension, go to the assembly check; anything else
        /// is treated as a part.
        /// </summary>
        public void CheckFeasibilityCallback()
        {
            SldWorks.ModelDoc2 activDoc = SldWorksApp.ActiveDoc as SldWorks.ModelDoc2;
            var prtname = activDoc.GetPathName();
            if (prtname.EndsWith(".sldasm", StringComparison.OrdinalIgnoreCase))
            {
                CheckAssemblyFeasibility();
                return;
            }
            IsPartFeasible(activDoc, prtname);
        }

        /// <summary>
        /// Builds a record for the active configuration, resolves its material, and writes a PPI
        /// plus a silent copy into a temporary folder. When byDefault is true it runs the
        /// feasibility dialog before the folder is deleted in the finally block.
        /// </summary>
        public SheetMetalPart IsPartFeasible(SldWorks.ModelDoc2 activDoc, string prtname, bool byDefault = true)
        {
            var tmpDir = GetTmpDir();
            try
            {
                var ActiveConfiguration = activDoc.IGetActiveConfiguration().Name;
                var smp = new SheetMetalPart(activDoc)
                {
                    ActiveConfiguration = ActiveConfiguration,
                    IsSheetMetalPart = IsValidSheetmetalPart(activDoc, ActiveConfiguration),
                    ModelDoc = activDoc,
                    FileName = prtname,
                    PPIName = Path.Combine(tmpDir, Path.GetFileNameWithoutExtension(prtname) + ".ppi")
                };

                FetchPartDetails(smp.ModelDoc, ActiveConfiguration, smp);

                if (string.IsNullOrEmpty(PartMaterial))
                    PartMaterial = GetPartMaterial();

                var (matlList, idx) = ResolveMaterialAndThickness(PartMaterial);

                smp.MaterialName = matlList[++idx];
                smp.FileName = Path.Combine(tmpDir, Path.GetFileName(smp.FileName));
                smp.PPIName = Path.Combine(tmpDir, Path.GetFileName(smp.PPIName));
                SavePPI(smp);

                activDoc.SaveAsSilent(smp.FileName, true);

                if (byDefault)
                    TestFeasiblity(smp);
                return smp;
            }
            finally
            {
                tmpDir.DeleteDir();
            }
        }

        public void TestFeasiblity(FenmeFen.SheetMetalPart smp)
        {
            AddinFeasibilityDlg.Run(smp);
        }

        /// <summary>
        /// Collects every part of the active assembly, writes a PPI and a copy for each part that
        /// has a model, and shows the assembly feasibility dialog. If MakeAssemblyJob is set, it
        /// also imports a job from the same records and closes the assembly. The shared temporary
        /// folder is deleted at the end.
        /// </summary>
        public void CheckAssemblyFeasibility()
        {
            SldWorks.AssemblyDoc assmDoc = SldWorksApp.ActiveDoc as SldWorks.AssemblyDoc;
            List<FenmeFen.SheetMetalPart> assmparts = new List<FenmeFen.SheetMetalPart>();

            var md = SldWorksApp.ActiveDoc as SldWorks.ModelDoc2;
            var tmplFilename = md.GetPathName();
            var assmName = Path.GetFileNameWithoutExtension(tmplFilename);

            var components = new List<SldWorks.ModelDoc2>();
            var tmpDir = GetTmpDir();
            SaveSubAssemblies(assmDoc, assmparts, tmpDir);

            var fileNamesList = new List<string>();
            var allSMparts = new List<FenmeFen.SheetMetalPart>();

            try
            {
                foreach (var aSmp in assmparts.Where(x => x.ModelDoc != null))
                {
                    var prtDoc = aSmp.ModelDoc;

                    var activeConfiguration = aSmp.ActiveConfiguration;

                    var smp = new SheetMetalPart(prtDoc)
                    {
                        ActiveConfiguration = activeConfiguration,
                        IsSheetMetalPart = IsValidSheetmetalPart(prtDoc, activeConfiguration),
                        ModelDoc = prtDoc,
                        FileName = aSmp.FileName,
                        PPIName = Path.Combine(tmpDir, Path.GetFileNameWithoutExtension(aSmp.FileName) +".ppi")
                    };

                    FetchPartDetails(smp.ModelDoc, activeConfiguration, smp);

                    if (string.IsNullOrEmpty(PartMaterial))
                        PartMaterial = GetPartMaterial();

                    var (matlList, idx) = ResolveMaterialAndThickness(PartMaterial);

                    smp.MaterialName = matlList[++idx];
                    smp.FileName = Path.Combine(tmpDir, Path.GetFileName(smp.FileName));
                    smp.PPIName = Path.Combine(tmpDir, Path.GetFileName(smp.PPIName));
                    SavePPI(smp);
                    prtDoc.SaveAsSilent(smp.FileName, true);

                    // Remembers the record's path from before the temporary-folder renaming.
                    fileNamesList.Add(aSmp.FileName);
                    allSMparts.Add(smp);
                }

                ShowAssemblyFeasibilityDlg.Run(allSMparts, assmDoc);

                if(MakeAssemblyJob)
                {
                    CreateAssemblyJob(allSMparts, tmpDir, assmName);
                    SldWorksApp?.CloseDoc(tmplFilename);
                }
            }
            finally
            {
                tmpDir.DeleteDir();
            }
        }
        #endregion

        #region "Properties"

        public SldWorks.ISldWorks SldWorksApp
        {
            get { return mSldWorksApp; }
            set { mSldWorksApp = value; }
        }

        public SldWorks.ICommandManager SWCmdMgr
        {
            get { return mSWCmdMgr; }
            set { mSWCmdMgr = value; }
        }

        /// <summary>
        /// Read-only view of the tracking table built by AttachModelDocEventHandler.
        /// </summary>
        public Hashtable OpenDocs
        {
            get { return mOpenDocs; }
        }
        #endregion
        SldWorks.ISldWorks mSldWorksApp;
        SldWorks.ICommandManager mSWCmdMgr;

        /// <summary>
        /// Returns a new subfolder of the add-in's temp root, named by the name argument or by the
        /// current tick count in hex, and creates it if missing. On the first call the root is
        /// deleted recursively to clear leftovers, ignoring failures; later calls reuse the
        /// remembered root. Folder creation failures are swallowed, so the returned path may not
        /// exist.
        /// </summary>
        public static string GetTmpDir(string name = null)
        {
            string dir = "";
            try
            {
                if (name == null)
                    name = DateTime.Now.Ticks.ToString("X");

                if (sTmpDir != null)
                    return dir = Path.Combine(sTmpDir, name);

                sTmpDir = Path.Combine(Path.GetTempPath(), "FenmeFen.Addin");
                try
                {
                    Directory.Delete(sTmpDir, true);
                }
                catch { }
                dir = Path.Combine(sTmpDir, name);
            }
            finally
            {
                try
                {
                    if (!Directory.Exists(dir))
                        Directory.CreateDirectory(dir);
                }
                catch { }
            }
            return dir;
        }

        #region --- Context Menu ---
        /// <summary>
        /// Enable callback for the part export command: 1 enables it, 0 disables it. It is enabled
        /// only when the active document is a part.
        /// </summary>
        public int EnablePartImport()
        {
            var md = SldWorksApp.ActiveDoc as SldWorks.ModelDoc2;
            if (md == null) return 0;
            if (md == null || md.GetType() != (int)SWConst.swDocumentTypes_e.swDocPART) return 0;
            return 1;
        }

        /// <summary>
        /// Enables the assembly export only when the active document is an assembly whose path is
        /// not empty, meaning it has been saved to disk.
        /// </summary>
        public int EnableAssemblyImport()
        {
            var md = SldWorksApp.ActiveDoc as SldWorks.ModelDoc2;
            if (md?.GetType() != (int)SWConst.swDocumentTypes_e.swDocASSEMBLY) return 0;
            if (md?.GetPathName() != "") return 1;
            return 0;
        }
        #endregion
    }
}
