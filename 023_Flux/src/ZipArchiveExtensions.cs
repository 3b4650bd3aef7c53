/*
 * Reads and writes typed content stored in zip entries or in compressed streams: ini text,
 * serialized objects, drawings, bitmaps and polylines. A serialized object is laid out as a marker
 * int, then a byte count, then the AuWriter bytes. GetObject reads what AddObject writes in a zip
 * entry, and LoadFXObject reads what SaveFXObject writes through a deflate stream. Drawings are
 * read by a reader chosen from the entry's extension. The polyline getters build on GetDrawing,
 * and failures while loading drawings or figures come back as null.
 */
using Flux.Hula;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Flux
{
  public static class ZipArchiveExtensions
  {
    /// <summary>
    /// Written before every serialized object and checked on read; a mismatch makes GetObject and
    /// LoadFXObject throw.
    /// </summary>
    const int OBJSTREAM = 0x4BCC11E1;

    public static IniFile GetIni(this ZipArchive zar, string name, string section = "")
    {
      byte[] b = zar.GetData(name);
      // Removing carriage returns makes CRLF and LF text give the same lines; missing data gives a
      // null result.
      string[] txt = b == null ? null : Encoding.UTF8.GetString(b).Split('\n')
          .Select(a => a.Replace("\r", ""))
          .ToArray();
      return txt != null ? new IniFile(txt, section) : null;
    }

    public static object GetObject(this ZipArchive zar, string name, params object[] ambient)
    {
      using (Stream stm = zar.Open(name))
      {
        if (stm != null)
        {
          if (stm.ReadInt32() != OBJSTREAM)
            throw new IOException("Stream " + name + " does not contain a Flux object");

          // The byte count comes from the int that follows the marker.
          byte[] bytes = new byte[stm.ReadInt32()];
          // A compressed entry hands out its bytes in pieces, so reading goes on until all are in.
          stm.ReadExactly(bytes, 0, bytes.Length);
          ByteStm byts = new ByteStm(bytes);

          AuReader aur = new AuReader(byts);
          return aur.Load(ambient);
        }
      }
      // Reached when Open returned no stream.
      return null;
    }

    public static Drawing2 GetDrawing(this ZipArchive zar, string name, Dictionary<string, object> keys = null)
    {
      try
      {
        using (Stream stm = zar.Open(name))
        {
          if (stm != null)
          {
            // Other extensions fall through and give null.
            if (name.EndsWithIC(".dxf"))
              return new DXFReader(stm, keys).Load();
            if (name.EndsWithIC(".geo") || name.EndsWithIC(".wzg"))
              return new GEOReader(stm, keys).Load();
          }
        }
      }
      catch (Exception) { }
      // Any exception while reading is swallowed and reported as null.
      return null;
    }

    public static Figure GetFigure(this ZipArchive zar, string name)
    {
      try
      {
        Stream stm = zar.Open(name);
        if (stm != null)
          return Figure.LoadBitmap(stm);
      }
      catch (Exception) { }
      return null;
    }

    public static Pline GetPline(this ZipArchive zar, string name)
    {
      Drawing2 drw = zar.GetDrawing(name);
      if (drw == null)
        return null;
      // Prefers the first closed polyline and otherwise takes the first polyline of any kind.
      var e2pl = drw.ClosedPlines.FirstOrDefault() ?? drw.E2Plines.FirstOrDefault();
      return e2pl != null ? e2pl.Pline.Freeze() : null;
    }

    public static Pline[] GetPlines(this ZipArchive zar, string name)
    {
      Drawing2 drw = zar.GetDrawing(name);
      // A missing drawing gives an empty array, not null.
      return drw == null ? Array.Empty<Pline>() : drw.E2Plines.Select(e2pl => e2pl.Pline.Freeze()).ToArray();
    }

    public static void AddObject(this ZipArchive zar, string name, object obj)
    {
      // A null object creates no entry at all.
      if (obj == null)
        return;

      ZipArchiveEntry entry = zar.CreateEntry(name);
      ByteStm byts = new AuWriter(obj).Save();

      using (Stream stm = entry.Open())
      {
        // Same layout that GetObject reads back: marker, length, data.
        stm.Write(OBJSTREAM);
        stm.Write(byts.Data.Length);
        stm.Write(byts.Data, 0, byts.Data.Length);
      }
    }

    /// <summary>
    /// Counterpart of SaveFXObject
    /// </summary>
    public static object LoadFXObject(this Stream stm, params object[] ambient)
    {
      // Disposing the DeflateStream also disposes the caller's stream.
      using (DeflateStream dfles = new DeflateStream(stm, CompressionMode.Decompress))
      {
        if (dfles.ReadInt32() != OBJSTREAM)
            throw new IOException();

        int size = dfles.ReadInt32();
        byte[] bytes = dfles.ReadBytes(size);
        ByteStm byts = new ByteStm(bytes);
        AuReader aur = new AuReader(byts);
        return aur.Load(ambient);
      }
    }

    /// <summary>
    /// Memory friendly way to save a compressed object stream
    /// </summary>
    public static void SaveFXObject(this Stream stm, object obj)
    {
      // The whole object is serialized into memory first, then written compressed; the caller's
      // stream is closed when the deflate stream is disposed.
      ByteStm byts = new AuWriter(obj).Save();
      using (var dfles = new DeflateStream(stm, CompressionMode.Compress))
      {
        dfles.Write(OBJSTREAM);
        dfles.Write(byts.Data.Length);
        dfles.Write(byts.Data, 0, byts.Data.Length);
      }
    }
  }
}
