/*
 * Creates a directory if it is absent and, on Windows, grants the built-in Users group write
 * access that its files and subfolders inherit.
 */
using System.IO;
using System;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Orbiter.API.Utils;

public class IOUtil
{
    public static void EnsureDirCreation(string dirName)
    {
        try
        {
            // An existing directory is left untouched, permissions included.
            if (!Directory.Exists(dirName))
            {
                Directory.CreateDirectory(dirName);
                
                if (Environment.OSVersion.Platform is PlatformID.Win32NT)
                {
                    // Targets the Users group by its well-known SID, which does not depend on the
                    // system's display language.
                    SecurityIdentifier sid = new(WellKnownSidType.BuiltinUsersSid, null);
                    DirectoryInfo dInfo = new(dirName);
                    DirectorySecurity dSecurity = dInfo.GetAccessControl();

                    // This allow the user to delete dir (Access Denied Error fix)
                    FileSystemAccessRule fsAccessRule = new(sid,
                        FileSystemRights.Write,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow);

                    // The rule joins the ACL read from the directory and takes effect only once
                    // SetAccessControl writes it back.
                    dSecurity.AddAccessRule(fsAccessRule);
                    dInfo.SetAccessControl(dSecurity);
                }  
            }
        }
        catch
        {
            throw;
        }
    }
}
