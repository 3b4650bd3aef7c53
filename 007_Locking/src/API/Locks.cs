/*
 * File and network license sources plus a product descriptor. LockFile reads, writes and deletes a
 * license at one fixed path through virtual members, so a subclass can change how storage works.
 * LockUrl only holds an address, a port and a transport choice for a remote service. Product is a
 * plain value type with an empty None instance.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Windows;
using Locking.API;
using Locking.Net;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace Locking.API
{
    /// <summary> A license file wrapper </summary>
    public class LockFile : ILockSrc
    {
        internal readonly string Path;        // License File Path
        public LockFile(string path) => Path = path;
        public virtual bool Exists => System.IO.File.Exists(Path);
        public virtual System.DateTime GetWriteTime()=> System.IO.File.GetLastWriteTime(Path);
        public virtual byte[] Read()
        {
            // Returns null rather than throwing when the file is missing, so callers must check
            // the result before using the bytes.
            if (!Exists) return null;
            return System.IO.File.ReadAllBytes(Path);
        }
        /// <summary>
        /// Creates the file, or replaces its whole content if it exists.
        /// </summary>
        public virtual void Write(byte[] data)=>System.IO.File.WriteAllBytes(Path, data);
        public virtual bool Delete()
        {
            // Any exception becomes false; a file that is already absent still gives true, since
            // File.Delete does not throw for a missing file.
            try {System.IO.File.Delete(Path); return true;}
            catch {return false;}
        }
    }
    /// <summary> A remote service via TCP or Http </summary>
    public class LockUrl : ILockSrc
    {
        public LockUrl(string target = "localhost", int port = 0, EType type = EType.Any)
        {
            Target = target;
            Port = port;
            Type = type;
        }
        public string Target { get; private set; } // network adddress
        public int Port { get; private set; } // Port to connect to, zero for auto select
        public EType Type { get; private set; } = EType.Any;
          /// <summary>
          /// The hash depends only on Target, so endpoints that differ only by port or type share a
          /// hash code.
          /// </summary>
          public override int GetHashCode() => Target.GetHashCode();

        public enum EType
        {
            Any,
            Tcp,
            Http,
            /// <summary>
            /// AE200 has the same underlying value as Tcp, so the two compare equal and a switch
            /// cannot tell them apart.
            /// </summary>
            AE200 = Tcp,
        }
    }

    /// <summary> Information about a particular product for licensing purpose </summary>
    public struct Product
    {
        public int ProductID;
        public string Name;
        public int Version;
        /// <summary>
        /// Default struct: ProductID 0, Name null, Version 0.
        /// </summary>
        public static readonly Product None = new Product();
        public Product(int id, string name) : this(id, name, 0) { }
        public Product(int id, string name, int version) { ProductID = id; Name = name; Version = version; }
        /// <summary>
        /// Version 0 adds no suffix; Name "Viewer" with Version 3 gives "Viewer(3)".
        /// </summary>
        public override string ToString() => Name + (Version == 0 ? "" : "(" + Version.ToString() + ")");
    }
}
