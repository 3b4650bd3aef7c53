/*
 * Serves read-only streams from compressed resources embedded in an assembly. Names outside the
 * prefix, or requests for anything but read access, yield null. Listing is unsupported, and every
 * name reports the same fixed time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using BA=Dradetor.BA; using PX=Dradetor.PX;

namespace Dradetor {

  public class ResStmLocator : IStmLocator {
    public ResStmLocator(Assembly assy, string prefix) {
      mAssy = assy; mPrefix=prefix;
    }

    public       int Priority => 20;
    public    string Prefix => mPrefix;
    public      void Dispose() { }
    public IList<string> Enum(string spec) => null;

    
    public Stream Open(string name,FileAccess access) {
      if (!name.StartsWith(mPrefix) || access!=FileAccess.Read) return null;
      // Path separators become dots to form the resource name, for example prefix+"a\b" becomes
      // "Dradetor.Res.a.b.z".
      string fullname = "Dradetor.Res." + name.Substring(mPrefix.Length).Replace('\\','.') + ".z";
      using var strm = mAssy.GetManifestResourceStream(fullname);
      if (strm==null)  return null;

      // The whole uncompressed content is read into memory, so the returned MemoryStream stays
      // usable after the using disposes the resource stream.
      int len = new BinaryReader(strm).ReadInt32(); // 32 bit length before compressed data.
      var decr = new DeflateStream(strm, CompressionMode.Decompress);
      var buf = new byte[len];
      decr.FullRead(buf);
      return new MemoryStream(buf);
    }

    public DateTime? GetTime(string name) => new DateTime(2016,1,1);

    Assembly mAssy; string mPrefix;
  }
}
