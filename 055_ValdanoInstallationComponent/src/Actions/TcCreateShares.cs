/*
 * Creates Windows network file shares on the local machine from the Share child elements, calling
 * the netapi32 share functions through P/Invoke, and undoes them on rollback. Execute takes each
 * Share in turn. If the name is already shared, it either leaves that share alone or, when
 * Overwrite is set, saves the existing share as a semicolon-joined SHARE_INFO_2 string in the
 * element's Backup attribute and deletes it. It then creates the new share and records success in
 * the Installed attribute. Rollback reads those two attributes back, deletes the shares this
 * action created and re-creates any saved backup, so Backup and Installed are the state passed
 * from Execute to Rollback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Component.Interface.Actions;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Interfaces.Exceptions;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Log;

namespace Valdano.Installation.Component.Actions
{
    [TcAction("CreateShares")]
    public partial class TcCreateShares : TcExecutableAction
    {
        /// <summary>
        /// Share type for a disk folder share, used as shi2_type for every share this action
        /// builds.
        /// </summary>
        private const int STYPE_DISKTREE = 0;
        private const int NERR_Success = 0;
        /// <summary>
        /// Status NetShareGetInfo returns when no share has the given name; ShareExists treats it
        /// as an ordinary "does not exist" rather than as a failure.
        /// </summary>
        private const int NERR_NetNameNotFound = 2310;

        /// <summary>
        /// Managed form of the Win32 level-2 share record. Sequential layout and Unicode strings
        /// let Marshal.PtrToStructure fill it from the buffer NetShareGetInfo returns at level 2,
        /// and the same layout is sent back to NetShareAdd.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        protected internal class SHARE_INFO_2
        {
            // msdn http://msdn.microsoft.com/en-us/library/bb525427(VS.85).aspx

            [MarshalAs(UnmanagedType.LPWStr)]
            public string shi2_netname; // share name (string)

            public int shi2_type; // share type (DWORD)

            [MarshalAs(UnmanagedType.LPWStr)]
            public string shi2_remark; // share description (LPWSTR)

            public int shi2_permissions; // access permissions (DWORD)

            public int shi2_max_uses; // max client connections (DWORD)

            public int shi2_current_uses; // actual connections

            [MarshalAs(UnmanagedType.LPWStr)]
            public string shi2_path; // path to share (LPTSTR)

            [MarshalAs(UnmanagedType.LPWStr)]
            public string shi2_passwd; // share password (LPWSTR)

            /// <summary>
            /// Joins all eight fields with ';' in declaration order, the layout the string
            /// constructor splits, e.g. "data;0;;0;-1;0;C:\Data;". Null strings are written as
            /// empty text, and fields are not escaped, so a round trip keeps its values only when
            /// no string field contains ';'.
            /// </summary>
            public override string ToString()
            {
                return string.Format("{0};{1};{2};{3};{4};{5};{6};{7}",
                                     shi2_netname, shi2_type, shi2_remark, shi2_permissions, shi2_max_uses,
                                     shi2_current_uses, shi2_path, shi2_passwd);
            }

            /// <summary>
            /// Reads the ToString layout back by index: 0 name, 1 type, 2 remark, 3 permissions, 4
            /// max uses, 5 current uses, 6 path, 7 password, with the numeric fields parsed by
            /// Convert.ToInt32. Fields saved from a null string come back as "" rather than null.
            /// </summary>
            public SHARE_INFO_2(string separated)
            {
                var parts = separated.Split(';');

                shi2_netname = parts[0];
                shi2_type = Convert.ToInt32(parts[1]);
                shi2_remark = parts[2];
                shi2_permissions = Convert.ToInt32(parts[3]);
                shi2_max_uses = Convert.ToInt32(parts[4]);
                shi2_current_uses = Convert.ToInt32(parts[5]);
                shi2_path = parts[6];
                shi2_passwd = parts[7];
            }

            /// <summary>
            /// Needed for the object initializer in CreateShare and for Marshal.PtrToStructure,
            /// which creates the instance before copying into it.
            /// </summary>
            public SHARE_INFO_2()
            {
            }

            /// <summary>
            /// Value equality over all eight fields, with strings compared by content.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj is SHARE_INFO_2)
                {
                    var info = (SHARE_INFO_2)obj;

                    return info.shi2_current_uses == shi2_current_uses &&
                           info.shi2_max_uses == shi2_max_uses &&
                           info.shi2_netname == shi2_netname &&
                           info.shi2_passwd == shi2_passwd &&
                           info.shi2_path == shi2_path &&
                           info.shi2_permissions == shi2_permissions &&
                           info.shi2_remark == shi2_remark &&
                           info.shi2_type == shi2_type;
                }
                else
                {
                    return false;
                }
            }

            /// <summary>
            /// XOR of the field hashes, so two records equal under Equals give the same hash.
            /// </summary>
            public override int GetHashCode()
            {
                return shi2_netname.GetHashCode() ^ shi2_type ^ shi2_remark.GetHashCode() ^ shi2_permissions ^
                       shi2_max_uses ^ shi2_current_uses ^ shi2_path.GetHashCode() ^ shi2_passwd.GetHashCode();
            }
        }


        /// <summary>
        /// Adds a share from an unmanaged SHARE_INFO_2 at level 2; a null server name means the
        /// local computer. Returns 0 on success, otherwise an error code, and parm_err can receive
        /// the index of the rejected field.
        /// </summary>
        [DllImport("netapi32.dll", EntryPoint = "NetShareAdd", CharSet = CharSet.Unicode)]
        private static extern int NetShareAdd(
            [MarshalAs(UnmanagedType.LPWStr)] string servername,
            int level, // which struct? 2, for SHARE_INFO_2
            IntPtr buf, // passed byRef as the address of SHARE_INFO_2
            IntPtr parm_err // if error occurs, which param was wrong
        );

        /// <summary>
        /// Removes a share by name on the given server; the last argument is passed as 0.
        /// </summary>
        [DllImport("netapi32.dll", EntryPoint = "NetShareDel", CharSet = CharSet.Unicode)]
        private static extern int NetShareDel(
            [MarshalAs(UnmanagedType.LPWStr)] string servername,
            [MarshalAs(UnmanagedType.LPWStr)] string netname,
            int reserved // must be 0
        );

        /// <summary>
        /// Fills bufptr with a buffer the system allocates, which has to be released with
        /// NetApiBufferFree. ShareExists asks for level 0, which is enough to test for the name,
        /// and GetShareInfo asks for level 2 to get the full record.
        /// </summary>
        [DllImport("netapi32.dll", EntryPoint = "NetShareGetInfo", CharSet = CharSet.Unicode)]
        private static extern int NetShareGetInfo(
            [MarshalAs(UnmanagedType.LPWStr)] string servername,
            [MarshalAs(UnmanagedType.LPWStr)] string netname,
            int level,
            ref IntPtr bufptr);

        [DllImport("netapi32.dll", EntryPoint = "NetApiBufferFree")]
        private static extern int NetApiBufferFree(IntPtr buffer);


        public TcCreateShares(TiLogger logger, TiPackageInstaller installationController,
                              TiStringExpander stringExpander, XElement self)
            : base(logger, installationController, stringExpander, self)
        {
        }

        /// <summary>
        /// Wrappers over the Share child elements, fetched on every access; values InstallItem
        /// assigns to Backup and Installed are what RollbackItem later reads from the same
        /// elements.
        /// </summary>
        [TcixChildElement]
        public List<Share> Shares
        {
            get { return GetElementsFromTcix<Share>(); }
        }

        /// <summary>
        /// Reports progress only once, at 0. Shares are handled in document order, and an exception
        /// from one item stops the loop, leaving later items untouched.
        /// </summary>
        public override void Execute(Action<double, string> progressCallback)
        {
            progressCallback(0, "Creating shares");

            foreach (var item in Shares)
            {
                InstallItem(item);
            }
        }

        /// <summary>
        /// Walks every listed share, not only the ones Execute reached; RollbackItem acts only on
        /// entries whose Installed or Backup attribute is set.
        /// </summary>
        public override void Rollback(Action<double, string> progressCallback)
        {
            progressCallback(0, "Creating shares");

            foreach (var item in Shares)
            {
                RollbackItem(item);
            }
        }

        private void InstallItem(Share item)
        {
            // Name and Path must be present; a missing one throws before any share is queried or
            // changed.
            string netName = item.Name ?? throw new InvalidOperationException("Name attribute is missing");
            string path = item.Path ?? throw new InvalidOperationException("Path attribute is missing");
            string description = item.Description;
            bool overwrite = item.Overwrite;

            // check existing share
            if (ShareExists(netName))
            {
                // The current share is captured into Backup before it is deleted, so rollback can
                // re-create it under the same name. A nonzero NetShareDel code ends the action
                // with TcCreateShareFailedException.
                if (overwrite)
                {
                    item.Backup = GetShareInfo(netName).ToString();
                    int result = DeleteShare(netName);
                    if (result != 0)
                    {
                        Logger.Error("Error deleting shared folder {0}, error code {1}", netName, result);
                        throw new TcCreateShareFailedException(
                            string.Format("Error deleting shared folder {0}, error code {1}", netName, result));
                    }
                }
                else
                {
                    // Without Overwrite the existing share stays as it is and Installed is not
                    // set, so rollback will neither delete it nor restore anything for it.
                    Logger.Info("Skipping creating the share");
                    return;
                }
            }

            // Stores the creation result so that rollback deletes only a share this action
            // actually made.
            item.Installed = CreateShare(netName, path, description);
        }

        /// <summary>
        /// Deletes first and restores second because the backed-up share was read under the same
        /// name, so creating it while the new share still exists would clash.
        /// </summary>
        private void RollbackItem(Share item)
        {
            var netName = item.Name;

            if (item.Installed)
            {
                if (ShareExists(netName))
                {
                    // The NetShareDel status is not checked here, unlike in InstallItem.
                    DeleteShare(netName);
                }
                else
                {
                    Logger.Info("Share {0} is missing", netName);
                }
            }

            if (item.Backup != null)
            {
                Logger.Debug("Create Share from Backup");
                // Rebuilds the original share record from the semicolon string saved during
                // Execute.
                var shareInfo = new SHARE_INFO_2(item.Backup);
                CreateShare(shareInfo);
            }
        }

        /// <summary>
        /// Builds a plain disk share: permissions 0, max_uses -1 for no connection limit, no
        /// current uses, an empty password, and the path passed through Normalize.
        /// </summary>
        private bool CreateShare(string name, string path, string description)
        {
            Logger.Info("Creating share: Name={0}, Path={1}", name, path);

            var shareInfo = new SHARE_INFO_2 {
                shi2_netname = name,
                shi2_type = STYPE_DISKTREE,
                shi2_remark = description,
                shi2_permissions = 0,
                shi2_max_uses = -1,
                shi2_current_uses = 0,
                shi2_path = Normalize(path),
                shi2_passwd = ""
            };

            return CreateShare(shareInfo);
        }

        /// <summary>
        /// For rooted paths that do not start with a backslash, collapses runs of separators into
        /// one, uses the platform separator, and keeps a trailing separator only after a drive.
        /// Example: "C:/Data//Share/" splits into C:, Data and Share and joins to "C:\Data\Share";
        /// "C:\" becomes "C:", which ends with ':' and so is returned as "C:\". UNC paths and
        /// relative paths are returned unchanged.
        /// </summary>
        private static string Normalize(string path)
        {
            if (Path.IsPathRooted(path) && !path.StartsWith(@"\"))
            {
                char separator = Path.DirectorySeparatorChar;
                string normalized = string.Join(separator.ToString(),
                                   path.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                                              StringSplitOptions.RemoveEmptyEntries));
                return normalized.EndsWith(Path.VolumeSeparatorChar.ToString()) ? normalized + separator : normalized;
            }
            return path;
        }

        /// <summary>
        /// Returns the raw NetShareDel status, 0 on success.
        /// </summary>
        private int DeleteShare(string name)
        {
            Logger.Info("Deleting the existing share");

            return NetShareDel(null, name, 0);
        }

        /// <summary>
        /// Any status other than success or name-not-found is only logged as a warning and counts
        /// as "does not exist", so InstallItem goes on to try creating the share.
        /// </summary>
        private bool ShareExists(string name)
        {
            bool exists = false;
            IntPtr ptr = IntPtr.Zero;

            try
            {
                int result = NetShareGetInfo(null, name, 0, ref ptr);
                switch (result)
                {
                    case NERR_Success:
                        Logger.Info("The share already exists");
                        exists = true;
                        break;
                    case NERR_NetNameNotFound:
                        break;
                    default:
                        Logger.Warn("Error detecting if the share already exists, error code {0} ", result);
                        break;
                }
            }
            finally
            {
                NetApiBufferFree(ptr);
            }

            return exists;
        }

        /// <summary>
        /// Returns the full level-2 record, or null when the query does not succeed. The structure
        /// is copied into a managed object before the system buffer is freed, so the result does
        /// not refer to that buffer.
        /// </summary>
        protected internal virtual SHARE_INFO_2 GetShareInfo(string name)
        {
            SHARE_INFO_2 info = null;
            IntPtr ptr = IntPtr.Zero;
            try
            {
                if (NetShareGetInfo(null, name, 2, ref ptr) == NERR_Success)
                {
                    info = (SHARE_INFO_2)Marshal.PtrToStructure(ptr, typeof(SHARE_INFO_2));
                }
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                {
                    NetApiBufferFree(ptr);
                }
            }
            return info;
        }

        /// <summary>
        /// One share definition from the action XML. Name and Path are required, and Description
        /// and Overwrite are optional. Backup and Installed are written by InstallItem and read by
        /// RollbackItem.
        /// </summary>
        [TcixChildElement]
        public class Share : TcixChildElement
        {
            [TcixAttribute(Internal = true, Expand = false)]
            public string Backup
            {
                get { return GetAttributeFromTcix<string>("Backup"); }
                set { SetAttributeInTcix(value, "Backup"); }
            }

            [TcixAttribute(Internal = true, Expand = false)]
            public bool Installed
            {
                get { return GetAttributeFromTcix<bool>("Installed"); }
                set { SetAttributeInTcix(value, "Installed"); }
            }

            [TcixAttribute(Required = true)]
            public string Name
            {
                get { return GetAttributeFromTcix<string>("Name"); }
            }

            [TcixAttribute(Required = true)]
            public string Path
            {
                get { return GetAttributeFromTcix<string>("Path"); }
            }

            [TcixAttribute]
            public string Description
            {
                get { return GetAttributeFromTcix<string>("Description"); }
            }

            [TcixAttribute]
            public bool Overwrite
            {
                get { return GetAttributeFromTcix<bool>("Overwrite"); }
            }
        }
    }
}
