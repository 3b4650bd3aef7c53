/*
 * Maps documents and their content urls to files in a local cache directory and keeps those files
 * in step with the server. GetDir and GetPath place each document revision in a directory managed
 * by a lazily built VFS. The GetFile methods call Obsolete, which checks for a missing file, a
 * different content RV or a file older than TSModified, and then fetch the content through DB.Load
 * and write it with SaveLocal, which records the content RV in the VFS. The Part, Component and
 * Layout overloads choose machine-specific urls and subdirectories, and CommitChanges and
 * DiscardChanges push an edited local file back through PartUtils and PEngine or delete it.
 * UrlToDocRef parses "px:" urls into a document reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Dradetor.Internal;
using Dradetor.Net;
using static System.String;

namespace Dradetor
{
	public static partial class Local
	{
        private static VFS sFS;
        private static readonly object _lock = new object();
        /// <summary>
        /// Plain string concatenation, so no separator is inserted between BA.DBLocation and
        /// "Local".
        /// </summary>
        public static string Dir => BA.DBLocation + "Local";
        public static string Out => sOut ?? (sOut = Path.Combine(BA.DBRoot, "Out"));
        private static string sOut = null;

        /// <summary>
        /// Double-checked locking creates a single VFS, rooted at Dir, on first use.
        /// </summary>
        private static VFS VFS
        {
            get
            {
                if (sFS == null) lock (_lock)
                {
                    if (sFS != null) return sFS;
                    sFS = new VFS(BA.EnsureDirRooted(Dir));
                }
                return sFS;
            }
        }

        /// <summary>
        /// A blank url becomes "_", the document's main content. The file is downloaded only when
        /// Obsolete says so, and "" is returned when the server has no content for the url.
        /// </summary>
        public static string GetFile(this Document doc, string url = null, string dir = null)
        {
            if (doc == null) return null;
            url = url.IsBlank() ? "_" : url;
            var localfile = GetPath(doc, url, dir);
            if (Obsolete(doc, url, localfile))
            {
                localfile = Download(doc, url, localfile);
				if (localfile.IsFile()) VFS.SetContentRV(localfile, doc.GetContentRV(url));
            }
            return localfile;
        }

		public static string GetPath(Document doc, string url = null, string dir = null)
		{
			if(doc == null) return null;
			url = url.IsBlank() ? "_" : url;
			// "_" is stored under the document's Name and any other url is used as a file name;
			// for example, a document named "a.txt" with no url maps to <revision dir>/a.txt.
			return Path.Combine(dir ?? GetDir(doc.ID, doc.RevisionID), url == "_" ? doc.Name : url);
		}

		public static string GetDir(Id id, short revision, bool iEnsure = false)
        {
            return VFS.GetRevisionDir(id, revision, iEnsure);
        }

        /// <summary>
        /// The staleness check uses the FX content url, so the DXF is regenerated from the FX
        /// whenever that content changes; "" means the FX has no drawing.
        /// </summary>
        public static string GetDXF(this Part P, string dir = null)
        {
            var sdir = dir ?? Path.Combine(GetDir(P.ID, P.RevisionID), "flat");
            var sname = $"{P.Name}.dxf";
            var localfile = Path.Combine(sdir, sname);
            if (Obsolete(P, PartUtils.FXUrl(P), localfile))
            {
                var fp = P.LoadFX();
                if (fp?.Dwg == null) return "";
                sdir.EnsureDir();
                fp.Dwg.SaveDXF(localfile);
            }
            return localfile;
        }

        /// <summary>
        /// Deletes the given file and the default path for the url, then sends the document ID,
        /// revision and normalized url to the server's ClearCaches action.
        /// </summary>
        public static void ClearCaches(this Document doc, string url, string localfile = null)
        {
            if (localfile != null)
                localfile.DeletePath();
            localfile = GetPath(doc, url);
            localfile.DeletePath();
            url = url.IsBlank() ? "_" : url;
            DB.Server.Do(EDo.ClearCaches, DataLib.Add(
                DataLib.Add(DataLib.ToB(doc.ID), DataLib.ToB(doc.RevisionID)),
                DataLib.ToB(url)));
        }

		public static string GetICode(this Part P, Machine mac) => GetFile(P, mac, true);

		/// <summary>
		/// For example, part 12 at revision 3 gives "px:12.3.fx"; with machine 5 it gives
		/// "px:12.3-5.fx", or "px:12.3-5.pdg" when that machine is MCAM.
		/// </summary>
		public static string GetPXUrl(this Part P, Machine mac = null)
		{
			var url = $"px:{P.ID}.{P.RevisionID}";
			var extn = ".fx";
			if(mac != null)
			{
				url += $"-{mac.ID}";
				if(mac.IsMCAM) extn = ".pdg";
			}
			return url + extn;
		}

		public static string GetPXUrl(this Component P, Machine mac = null)
		{
			var url = $"px:{P.ID}.{P.RevisionID}";
			var extn = ".fx";
			return url + extn;
		}

		/// <summary>
		/// Always includes the layout's machine ID, for example "px:7.1-5.fxlyt", with ".lyt"
		/// replacing the extension for an MCAM machine.
		/// </summary>
		public static string GetPXUrl(this Layout L)
		{
			var url = $"px:{L.ID}.{L.RevisionID}";
			string extn = ".fxlyt";
            Machine mac = Machine.Get(L.MachineID);
            url += $"-{mac.ID}";
            if (mac.IsMCAM)
                extn = ".lyt";
			return url + extn;
		}

        /// <summary>
        /// Uses CADPath as the content url when it is set, otherwise the FX url.
        /// </summary>
        public static string GetCADFile(this Part P) => GetFile(P, P.CADPath.IsBlank() ? PartUtils.FXUrl(P) : P.CADPath);

        /// <summary>
        /// Stored in an "fx" subfolder of the revision directory; "" when the server has no
        /// content.
        /// </summary>
        public static string GetFile(this Component C)
        {
            var dir = GetDir(C.ID, C.RevisionID);
            var name = C.Name + ".fx";
            var localfile = Path.Combine(dir, "fx", name);
            string url = PartUtils.FXUrl(C);
            if (Obsolete(C, url, localfile))
            {
                var stm = DB.Load(C.ID, C.RevisionID, url);
                if (stm == null) return "";
                SaveLocal(C, stm, localfile, url);
            }
            return localfile;
        }

        /// <summary>
        /// The code flag applies only when a machine is given. An NCMachine gets its own subfolder
        /// named by its ID. An MCAM cut machine fetches a .ic or .pdg file and returns its path
        /// even when the server had nothing. Otherwise the base FX is ensured in
        /// &lt;revision&gt;/fx, and with a machine the machine-specific content, keyed by the
        /// machine ID as url, is tried; when the server has none, the base FX path is returned.
        /// </summary>
        public static string GetFile(this Part P, Machine mac = null, bool code = false)
		{
			if(mac == null)
				code = false;
			var mdir = GetDir(P.ID, P.RevisionID);
			var dir = mdir;
			if(mac is NCMachine)
				dir = Path.Combine(mdir, $"{mac.ID}");
			if(mac is CutMachine mc && mc.IsMCAM)
			{
				var url = code ? PartUtils.ICUrl(P, mac.ID) : PartUtils.PDGUrl(P, mac.ID);
				var localfile = Path.Combine(dir, P.Name) + (code ? ".ic" : ".pdg");
				if(Obsolete(P, url, localfile))
				{
					var stm = DB.Load(P.ID, P.RevisionID, url);
					if(stm != null)
						SaveLocal(P, stm, localfile, url);
				}
				return localfile;
			}
			var name = P.Name + ".fx";
            var localfile2 = Path.Combine(mdir, "fx", name);
            var localfile1 = localfile2;
            string url1 = PartUtils.FXUrl(P);
			if(Obsolete(P, url1, localfile2))
			{
				var stm = DB.Load(P.ID, P.RevisionID, url1);
				if(stm == null) return "";
				SaveLocal(P, stm, localfile2, url1);
			}

            if (mac != null)
            {
                var localfile = Path.Combine(dir, name);
                localfile1 = localfile;
                var url = mac.ID.ToString();
                if (Obsolete(P, url, localfile))
                {
                    var stm = DB.Load(P.ID, P.RevisionID, url);
                    if (stm != null)
                        SaveLocal(P, stm, localfile, url);
                    else localfile1 = localfile2;
                }
            }
            return localfile1;
		}

		/// <summary>
		/// The layout name with an "ic" extension serves as the content url, so the file sits
		/// beside the main file in the revision directory.
		/// </summary>
		public static string GetICode(this Layout L)
		{
			return GetFile(L, Path.ChangeExtension(L.Name, "ic"));
		}

        /// <summary>
        /// A blank dir means the folder of the layout's main file, and nothing is copied if that
        /// file is absent. Parts load in one batch, and each part's machine file, which may fall
        /// back to its FX, is copied under its layout name, replacing any existing file.
        /// </summary>
        public static void DownloadParts(this Layout L, string dir = "", DBSet db = null, Machine mac = null)
        {
            if (mac == null) mac = Machine.Get(L.MachineID);
            if (StringExtensions.IsBlank(dir))
            {
                string lpath = GetFile(L, "");
                if (!StringExtensions.IsFile(lpath)) return;
                dir = Path.GetDirectoryName(lpath);
            }
            if (db == null) db = new DBSet(false);
            db.Documents.Load(L.Parts.Select(x => x.PartID));
            L.Parts.ForEach(lp =>
            {
                
                var path = db.Parts[lp.PartID]?.GetFile(mac, false); // The string path to the file of the part
                if (!StringExtensions.IsFile(path)) return; // if the path doesn't exist stop the contents
                File.Copy(path, Path.Combine(dir, lp.GetPartName(path.GetPathExtn())), true);
            });
        }

        public static ulong GetContentRV(string path)
		{
			return VFS.GetContentRV(path);
		}

        // MetaCAM related functions

        public static bool DiscardChanges(this Part P, Machine mac = null)
        {
            // GetFile may download before the delete; removing the file makes the next GetFile
            // fetch it again, and the method always returns true.
            var path = P.GetFile(mac);
            if (!StringExtensions.IsFile(path)) return true;
            path.DeletePath();
            if (mac is CutMachine)
            {
                var cpath = P.GetFile(mac, true);
                if (StringExtensions.IsFile(cpath))
                    cpath.DeletePath();
            }
            return true;
        }

        /// <summary>
        /// Returns false when no local file exists. Without a machine, the FX is saved and Dirty is
        /// set only when the CAD hash changes. An MCAM cut machine passes obj on as an IaPart, a
        /// bend machine whose Tech is not Bend uses fold tooling, and any other machine type
        /// returns true with nothing saved.
        /// </summary>
        public static bool CommitChanges(this Part P, Machine mac, object obj, bool ignoreissues) // obj could be flux part or a MetaCam Part
        {
            var path = P.GetFile(mac);
            if (!StringExtensions.IsFile(path)) return false;
            Flux.API.Part fp = obj as Flux.API.Part;
            if (mac == null)
            {
                if(fp==null)
                        using(var stm = PX.OpenRead(path))
                            fp = Flux.API.Part.LoadFX(stm);
                if(!Vault.IsEngine(DB.User))
                {
                    P.SetFlag(EFlag.ImportFXNext);
                    P.UserEdited = true;
                }
                PartUtils.SaveFX(P, fp, null, false);
                var hash = PEngine.ComputeCADHash(P.GetFile(null, false));
                if (P.CADHash != hash)
                {
                    P.CADHash = hash;
                    P.SetFlag(EFlag.Dirty);
                }
                return true;
            }
            if (mac is CutMachine cm)
            {
                if (cm.IsMCAM)
                {
                    return PEngine.UpdateCutTooling(P, obj as MetaCAMLib.IaPart, cm, ignoreissues, true);
                }
                if (fp == null)
                    using (var stm = PX.OpenRead(path))
                        fp = Flux.API.Part.LoadFX(stm);
                return PEngine.UpdateCutTooling(P, fp, cm, ignoreissues, true);
            }
            if (mac is BendMachine bm)
            {
                if (fp == null)
                    using (var stm = PX.OpenRead(path))
                        fp = Flux.API.Part.LoadFX(stm);
                if (bm.Tech != ETech.Bend)
                {
                   return PEngine.UpdateFoldTooling(P, fp, bm, ignoreissues, true, true);
                }
                return PEngine.UpdateBendTooling(P, fp, bm, ignoreissues);
            }
            return true;
        }

        /// <summary>
        /// Returns "" when the server has no content, otherwise the path written.
        /// </summary>
        private static string Download(Document doc, string url, string file)
        {
            Path.GetDirectoryName(file).EnsureDir();
            var stm = DB.Load(doc.ID, doc.RevisionID, url);
            if (stm == null) return "";
            doc.SaveLocal(stm, file, url);
            return file;
        }

		public static bool Obsolete(Document doc, string url = null)
		{
			// The path always uses the document name; the url is used only for the RV comparison.
			var localfile = Path.Combine(GetDir(doc.ID, doc.RevisionID), doc.Name);
			return Obsolete(doc, url, localfile);
		}

        /// <summary>
        /// Checks run in order: missing file, differing RV, then age. For example, an existing file
        /// whose RV matches the document's, 42 against 42, is still obsolete when its write time is
        /// earlier than TSModified.
        /// </summary>
        private static bool Obsolete(Document doc, string url, string file)
        {
            if (!StringExtensions.IsFile(file))
                return true;
            if (doc.GetContentRV(url) != GetContentRV(file))
                return true;
            return File.GetLastWriteTime(file) < BConverters.TSToDT(doc.TSModified);
        }

        public static bool RemoteContentUpdated(this Document doc, string url = null)
        {
            // Compares content RVs only; timestamps are not consulted.
            var local = GetPath(doc, url);
            return GetContentRV(local) != doc.GetContentRV(url);
        }

        public static void SaveLocal(this Document doc, Stream stm, string file, string url = null)
        {
            if (stm == null)
                return;
            var fi = new FileInfo(file);
            if (!fi.Directory.Exists) fi.Directory.Create();
            // The using disposes the incoming stream whether or not the copy succeeds.
            using (stm)
                if (!Act.Try(() => {
                    using (var fstm = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.Read)) //don't allow write, from GDI-ing on the file
                        stm.CopyTo(fstm);
                    file.RemoveRO();
                }))
                    return;
            // The RV is recorded only when the write succeeded, so a file left partly written is
            // not stamped as holding the server's content.
            VFS.SetContentRV(file, doc.GetContentRV(url));
        }

        #region Import / Attachments

        /// <summary>
        /// Returns the default tuple, with a zero ID, on any failure. "px:/a/b/x.fx" looks up the
        /// folder "/a/b" and the document named x plus its extension; with a single leading slash
        /// the root folder is used. Otherwise "px:12.3-5.pdg" yields ID 12 and extra "5", while the
        /// revision is always returned as 1, because the number after the dot is not read. A
        /// non-numeric ID makes int.Parse throw.
        /// </summary>
        public static (Id doc, short rev, string ext, string extra) UrlToDocRef(string url)
        {
            if (url.IsBlank() || !url.StartsWithIC("px:"))
	            return default;
            url = url.Substring(3); //remove protocol
            if(url.Length == 0)
	            return default;
            var extn = url.GetPathExtn(); //to keep Path class from complaining about invalid chars before extn
            var strid = url.GetPathWOExtn();
            if(strid.StartsWith("/"))
            {
	            var i = strid.LastIndexOf('/');
	            var folder = DB.Root;
	            if(i > 0)
		            folder = DB.GetFolder(strid.Substring(0, i));
	            if(folder == null)
		            return default;
	            var doca = DB.DocByName<Document>(strid.Substring(i + 1) + extn, folder.ID);
	            if(doca == null)
		            return default;
	            return (doca.ID, doca.RevisionID, extn, null);
            }

            var c = strid.Split('-');
            return ( (Id)int.Parse(c[0].Split('.')[0]), 1, extn, c.Length > 1 ? c[1] : null)!;
        }

		public static string UrlToFilename(string url) => UrlToFilename(url, out _);
		/// <summary>
		/// Returns null when no document is resolved; otherwise the document's runtime type selects
		/// the GetFile overload, and a Layout gets its main file.
		/// </summary>
		public static string UrlToFilename(string url, out Document doc)
		{
			(Document doc, Machine mac) i = UrlToDoc(url);
			doc = i.doc;
			if(doc == null) return null;
			string ret = doc switch {
				Component C => GetFile(C),
				Part P => GetFile(P, i.mac),
				Layout L => GetFile(L, ""),
				_ => GetFile(doc)
			};
			return ret;
		}
        #endregion
    }
}
