// Stand-in for the SolidWorks application object (the SldWorks coclass of SolidWorks.Interop.sldworks). SolidWorks
// can't be had here, so this object keeps plain state: the open documents (read from and written to files in the
// stand-in document format of DocumentFile.cs), the active one, the add-ins' callback objects and command managers,
// and the material database files of this installation. It raises the application events SolidWorks raises when a
// document is opened, created or activated, and RunCommand calls an add-in command's callback by name as SolidWorks
// does when the user clicks it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SldWorks
{
	public class SldWorksClass : SldWorks
	{
		internal const int swDocPART = 1, swDocASSEMBLY = 2, swDocDRAWING = 3;
		const int swFileNotFoundError = 2;

		readonly List<SwDocument> mDocs = new List<SwDocument>();
		SwDocument mActive;
		readonly Dictionary<int, object> mCallbacks = new Dictionary<int, object>();
		readonly Dictionary<int, SwCommandManager> mCmdMgrs = new Dictionary<int, SwCommandManager>();
		internal int NextCommandID = 30000;

		/// <summary>The material database files (.sldmat XML) of this installation, as set in its file locations.</summary>
		public List<string> MaterialDatabases { get; } = new List<string>();

		public event DSldWorksEvents_ActiveDocChangeNotifyEventHandler ActiveDocChangeNotify;
		public event DSldWorksEvents_ActiveModelDocChangeNotifyEventHandler ActiveModelDocChangeNotify;
		public event DSldWorksEvents_DocumentLoadNotify2EventHandler DocumentLoadNotify2;
		public event DSldWorksEvents_FileNewNotify2EventHandler FileNewNotify2;
		public event DSldWorksEvents_FileOpenPostNotifyEventHandler FileOpenPostNotify;

		public object ActiveDoc => mActive;

		public bool SetAddinCallbackInfo(int ModuleHandle, object AddinCallbacks, int Cookie)
		{
			mCallbacks[Cookie] = AddinCallbacks;
			return true;
		}

		public CommandManager GetCommandManager(int Cookie)
		{
			if (!mCmdMgrs.TryGetValue(Cookie, out var mgr))
				mCmdMgrs[Cookie] = mgr = new SwCommandManager(this, Cookie);
			return mgr;
		}

		public object GetFirstDocument() => mDocs.FirstOrDefault();

		internal object NextDocument(SwDocument doc)
		{
			int i = mDocs.IndexOf(doc);
			return i >= 0 && i + 1 < mDocs.Count ? mDocs[i + 1] : null;
		}

		public int GetDocumentCount() => mDocs.Count;

		/// <summary>Makes an open document (named by path or file name) the active one.</summary>
		public object ActivateDoc(string Name)
		{
			var doc = Find(Name);
			if (doc == null)
				return null;
			SetActive(doc);
			return doc;
		}

		public void CloseDoc(string Name)
		{
			var doc = Find(Name);
			if (doc == null)
				return;
			mDocs.Remove(doc);
			doc.RaiseDestroy();
			if (mActive == doc)
			{
				mActive = null;
				var next = mDocs.LastOrDefault(d => d.Visible);
				if (next != null)
					SetActive(next);
			}
		}

		public bool RemoveMenu(int DocType, string MenuItemString, string CallbackFcnAndModule) => true;

		public int GetMaterialDatabaseCount() => MaterialDatabases.Count;

		public object GetMaterialDatabases() => MaterialDatabases.ToArray();

		/// <summary>Opens a document file (or returns it when already open) and makes it active.</summary>
		public ModelDoc2 OpenDoc6(string FileName, int Type, int Options, string Configuration, ref int Errors, ref int Warnings)
		{
			Errors = 0;
			Warnings = 0;
			var doc = Find(FileName);
			if (doc == null)
			{
				doc = Load(FileName);
				if (doc == null)
				{
					Errors = swFileNotFoundError;
					return null;
				}
				FileOpenPostNotify?.Invoke(FileName);
			}
			if (!string.IsNullOrEmpty(Configuration))
				doc.ShowConfiguration2(Configuration);
			SetActive(doc);
			return doc;
		}

		/// <summary>Creates an unsaved document from a template (.prtdot, .asmdot, .drwdot) and makes it active.</summary>
		public object NewDocument(string TemplateName, int PaperSize, double Width, double Height)
		{
			var ext = Path.GetExtension(TemplateName ?? "").ToLowerInvariant();
			int type = ext == ".asmdot" ? swDocASSEMBLY : ext == ".drwdot" ? swDocDRAWING : swDocPART;
			var doc = SwDocument.Create(this, type, "");
			if (File.Exists(TemplateName))
				DocumentFile.Read(doc, TemplateName);
			mDocs.Add(doc);
			FileNewNotify2?.Invoke(doc, type, TemplateName);
			SetActive(doc);
			return doc;
		}

		/// <summary>Runs an add-in command as a click would: its enable method (when it has one) must answer non-zero,
		/// then its callback is called by name on the add-in's callback object.</summary>
		public bool RunCommand(int CommandID, string NewTitle)
		{
			foreach (var mgr in mCmdMgrs.Values)
			{
				var item = mgr.FindCommand(CommandID);
				if (item == null)
					continue;
				if (!mCallbacks.TryGetValue(mgr.Cookie, out var target) || target == null)
					return false;
				if (!string.IsNullOrEmpty(item.EnableMethod) && Convert.ToInt32(Call(target, item.EnableMethod)) == 0)
					return false;
				Call(target, item.CallbackFunction);
				return true;
			}
			return false;
		}

		static object Call(object target, string method)
		{
			var name = method.Split('(')[0].Trim();
			var mi = target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
				?? throw new MissingMethodException(target.GetType().FullName, name);
			try
			{
				return mi.Invoke(mi.IsStatic ? null : target, null);
			}
			catch (TargetInvocationException ex) when (ex.InnerException != null)
			{
				throw ex.InnerException;
			}
		}

		void SetActive(SwDocument doc)
		{
			doc.Visible = true;
			if (mActive == doc)
				return;
			mActive = doc;
			ActiveDocChangeNotify?.Invoke();
			ActiveModelDocChangeNotify?.Invoke();
		}

		internal SwDocument Find(string name)
		{
			if (string.IsNullOrEmpty(name))
				return null;
			return mDocs.FirstOrDefault(d => SamePath(d.PathName, name))
				?? mDocs.FirstOrDefault(d => string.Equals(Path.GetFileName(d.PathName), Path.GetFileName(name), StringComparison.OrdinalIgnoreCase));
		}

		static bool SamePath(string a, string b) =>
			!string.IsNullOrEmpty(a) && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

		/// <summary>A document referenced by an assembly: loaded once and kept open, without becoming active.</summary>
		internal SwDocument Reference(string path)
		{
			var doc = Find(path);
			return doc ?? Load(path);
		}

		SwDocument Load(string path)
		{
			if (!File.Exists(path))
				return null;
			var ext = Path.GetExtension(path).ToLowerInvariant();
			int type = ext == ".sldasm" ? swDocASSEMBLY : ext == ".slddrw" ? swDocDRAWING : swDocPART;
			var doc = SwDocument.Create(this, DocumentFile.ReadType(path) ?? type, Path.GetFullPath(path));
			DocumentFile.Read(doc, path);
			mDocs.Add(doc);
			DocumentLoadNotify2?.Invoke(Path.GetFileName(path), doc.PathName);
			// An assembly opens with its components loaded, as SolidWorks resolves them.
			if (doc is SwAssembly asm)
				foreach (var c in asm.Components.Where(c => !c.Suppressed))
					Reference(c.Path);
			return doc;
		}
	}
}
