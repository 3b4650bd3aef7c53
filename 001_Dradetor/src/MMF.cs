/*
 * Reads part drawings from a byte-coded stream into WPF PathGeometry and builds sheet layouts as
 * lists of (name, geometry) pairs. LoadLayout is the entry point: it first tries a compressed
 * ".geom" cache beside the layout, and falls back to DoLoadLayout when the cache is missing,
 * stale, blank or unreadable. DoLoadLayout parses ".lyt" files opcode by opcode and hands any
 * other extension to LoadFXLayout, which reads the layout through Flux.API. Both loaders add the
 * sheet rectangle under the layout's file name and add each placed part under its part file name.
 * LoadPart does the per-part parsing and keeps the current layer in the static CurLayer between
 * opcodes.
 */
using Dradetor;
using System.Windows;
using System.Windows.Media;
using System;
using System.IO;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Linq;

namespace Dradetor {
  using Flux.API;

  internal static partial class MMF {
    /// <summary>
    /// Opcodes are read as one byte and cast to this enum. Values after Version count up
    /// implicitly: BeginOpen is 2, Line is 3 and so on, so inserting a member shifts every later
    /// value and breaks existing files. EOF is -1 because Stream.ReadByte returns -1 at end of
    /// stream.
    /// </summary>
    enum T {
      EOF = -1,
      Version = 1,
      BeginOpen,
      Line,
      HLine,
      VLine,
      Circle,
      SetLayer,
      CWMinor,
      CCWMinor,
      CWMajor,
      CCWMajor,

      // no data
      EndClosed,
      EndOpen,
      EndOfPart,

      // Layfile opcodes
      SheetSize,
      PartFollows,
      InsertPart,
      EndOfLayout,
      BeginClosed,
      PartNestHeader,
      InnerGeom,
      OuterGeom,
      InnerPunch,
      OuterPunch,
      InnerLaser,
      OuterLaser,
      EndOfShape
    }

    /// <summary>
    /// Layer from the most recent SetLayer opcode. LoadPart resets it to 0 at the start of each
    /// part. Layer 0 is treated as the outline, and any other layer marks open figures as bends.
    /// </summary>
    static int CurLayer;

    /// <summary>
    /// Reads integer coordinates and negates Y, unlike ReadP, which returns the stored float
    /// coordinates unchanged.
    /// </summary>
    static System.Windows.Point ReadPOINT(Stream stm) {
      return new System.Windows.Point() {
        X = stm.ReadInt32(),
        Y = -stm.ReadInt32()
      };
    }

    static System.Windows.Point ReadP(Stream stm) {
      float x = stm.ReadSingle();
      float y = stm.ReadSingle();
      return new System.Windows.Point(x, y);
    }

    /// <summary>
    /// The length prefix is a single byte, so the string holds at most 255 UTF-8 bytes.
    /// </summary>
    static string ReadS(Stream stm) {
      byte len = (byte)stm.ReadByte();
      byte[] buf = new byte[len];
      stm.Read(buf, 0, len);
      return System.Text.Encoding.UTF8.GetString(buf);
    }

    /// <summary>
    /// Only Version and SetLayer carry a single data byte and can be skipped. Any other unexpected
    /// opcode throws, which ends the parse of the whole part or layout.
    /// </summary>
    static void Skip(Stream stm, T op) {
      switch (op) {
      case T.Version:
      case T.SetLayer:
        var data = stm.ReadByte();
        if (op == T.SetLayer)
          CurLayer = data;
        break;
      default:
        throw new Exception($"Unsupported {op}");
      }
    }

    /// <summary>
    /// Parses opcodes until EOF, EndOfPart or EndOfShape. Segment opcodes append to the figure most
    /// recently begun, so a segment arriving before any Begin or Circle opcode has no figure to
    /// attach to.
    /// </summary>
    public static PathGeometry LoadPart(Stream stm, IList<PathFigure> bends = null) {
      CurLayer = 0;
      PathFigure pf = null;
      Point start = new Point(0, 0);
      var pg = new PathGeometry();

      for (;;) {
        var code = (T)stm.ReadByte();
        switch (code) {
          case T.EOF:
            return pg;
          case T.BeginOpen:     // start of open
          case T.BeginClosed: {  // and closed figures, respectively
            start = ReadP(stm);
            // Open figures on a non-zero layer go to bends when a list is supplied. Every other
            // figure, including all figures when bends is null, goes into the returned geometry.
            var append = code == T.BeginOpen && CurLayer != 0;
            pf = new PathFigure { IsClosed = code == T.BeginClosed, StartPoint = start };
            if (append && bends != null) {   // All layers save the 0 are bends
              bends.Add(pf);
            } else {
              pg.Figures.Add(pf);
            }
            break;
          }
          case T.Line:
            // start tracks the current pen position so HLine and VLine can change just one
            // coordinate. For example, with start at (10,5), an HLine of 20 draws to (20,5).
            pf.Segments.Add(new LineSegment(start = ReadP(stm), true));
            break;
          case T.HLine:
            start.X = stm.ReadSingle();
            pf.Segments.Add(new LineSegment(start, true));
            break;
          case T.VLine:
            start.Y = stm.ReadSingle();
            pf.Segments.Add(new LineSegment(start, true));
            break;
          // A circle becomes its own closed figure made of two half arcs. With centre (0,0) and
          // radius 5, it runs from (5,0) to (-5,0) and back to (5,0). pf now refers to this
          // figure, and start is left unchanged.
          case T.Circle: {  // center, plus radius
            var cnt = ReadP(stm);
            var rad = stm.ReadSingle();
            var p1 = new Point(cnt.X + rad, cnt.Y);
            var p2 = new Point(cnt.X - rad, cnt.Y);
            pf = new PathFigure {
              StartPoint = p1,
              IsClosed = true
            };
            pf.Segments.Add(new ArcSegment(p2, new System.Windows.Size(rad, rad), 0, false, SweepDirection.Counterclockwise, true));
            pf.Segments.Add(new ArcSegment(p1, new System.Windows.Size(rad, rad), 0, false, SweepDirection.Counterclockwise, true));
            pg.Figures.Add(pf);
            break;
          }

          // arc, end of arc, plus radius
          case T.CWMinor:
          case T.CCWMinor:
          case T.CWMajor:
          case T.CCWMajor: {
            // Each arc carries its end point and radius, and the end point becomes the new pen
            // position.
            start = ReadP(stm);
            var rad = stm.ReadSingle();
            var large = code == T.CWMajor || code == T.CCWMajor;
            // The mapping is crossed: CW opcodes give a Counterclockwise sweep and CCW opcodes
            // give Clockwise. Swapping it would flip the bulge of every arc.
            var dir = code == T.CWMajor || code == T.CWMinor ? SweepDirection.Counterclockwise : SweepDirection.Clockwise;
            pf.Segments.Add(new ArcSegment(start, new System.Windows.Size(rad, rad), 0, large, dir, true));
            break;
          }

          // no data
          case T.EndClosed:
          case T.EndOpen:
            break;
          case T.EndOfPart:
          case T.EndOfShape:
            return pg;

          default:
            Skip(stm, code);
            break;
        }
      }
    }

    #region Support for Caching Layouts
    /// <summary>
    /// The cache file is valid only when its write time equals the source file's write time.
    /// SaveToCache sets it that way. When caching is disabled, dwgfile is null, so LoadLayout also
    /// skips saving.
    /// </summary>
    internal static bool GetDrawingCache(string file, out string dwgfile) {
      if (Experimental.NoDrawingCache) {
        dwgfile = null;
        return false;
      }
      dwgfile = file.ChangePathExtn("geom");
      if (!dwgfile.IsFile()) return false;
      var t1 = File.GetLastWriteTime(file);
      var t2 = File.GetLastWriteTime(dwgfile);
      return t1 == t2;
    }

    internal static IList<Tuple<string, Geometry>> LoadLayout(
      string file, bool throwerr = false) {
      // If the cache cannot be read, it is deleted, with any failure ignored. A blank result falls
      // through to a full parse.
      if (GetDrawingCache(file, out var cfile)) {
        try {
          var rv1 = LoadFromCache(cfile);
          if (!rv1.IsBlank()) return rv1;
        } catch {
          try { File.Delete(cfile); } catch { }
        }
      }
      var rv = DoLoadLayout(file, throwerr);
      if (cfile != null) {
        try {
          SaveToCache(rv, cfile, File.GetLastWriteTime(file));
        } catch { }
      }
      return rv;
    }

    /// <summary>
    /// The magic number and version are read and ignored. Each entry holds three strings: name,
    /// path markup and matrix. An empty markup string means the entry reuses the geometry stored
    /// earlier under the same name.
    /// </summary>
    internal static IList<Tuple<string, Geometry>> LoadFromCache(string file) {
      using (var stm = BA.OpenRead(file))
      using (var raw = new MemoryStream(stm.ReadAllBytes().Decompressed())) {
        raw.ReadUInt32();  // magic
        raw.ReadUInt16();  // version
        var count = raw.ReadInt32();
        var rc = new List<Tuple<string, Geometry>>();
        var geoms = new Dictionary<string, Geometry>();
        for (int i = 0; i < count; i++) {
          var n = raw.ReadString();
          var g = raw.ReadString();
          var x = raw.ReadString();
          Geometry geo = null;
          if (g.IsBlank()) {
            if (geoms.TryGetValue(n, out geo)) {
              geo = geo.GetPathGeometry();
            }
          } else {
            geo = Geometry.Parse(g);
            geoms[n] = geo;
          }
          if (!x.IsBlank() && geo != null) {
            var m = Matrix.Parse(x);
            if (!(geo is PathGeometry)) {
              geo = geo.GetPathGeometry();
            }
            geo.Transform = new MatrixTransform(m);
          }
          rc.Add(Tuple.Create(n, geo));
        }
        return rc;
      }
    }

    /// <summary>
    /// Markup is written only for the first entry with each name, and later entries with that name
    /// store an empty string. Round-tripping therefore assumes that every entry sharing a name has
    /// the same shape and differs only in transform. The file is stamped with tstamp so
    /// GetDrawingCache accepts it.
    /// </summary>
    internal static void SaveToCache(IList<Tuple<string, Geometry>> dwgs, string file,
      DateTime tstamp) {
      if (file == null) return;
      using (var raw = new MemoryStream()) {
        raw.Write(0xAAFD9982u);  // magic
        raw.Write((ushort)1);    // version
        raw.Write(dwgs.Count);
        var geomstr = new Dictionary<string, Geometry>();
        for (int i = 0; i < dwgs.Count; i++) {
          var dwg = dwgs[i];
          raw.Write(dwg.Item1);
          var g = "";
          if (!geomstr.ContainsKey(dwg.Item1)) {
            g = dwg.Item2.GetPathGeometry().ToString();
            geomstr[dwg.Item1] = dwg.Item2;
          }
          raw.Write(g);
          var x = "";
          if (dwg.Item2.Transform != Transform.Identity) {
            x = dwg.Item2.Transform.ToString();
          }
          raw.Write(x);
        }
        File.WriteAllBytes(file, raw.ToArray().Compressed());
        File.SetLastWriteTime(file, tstamp);
      }
    }
    #endregion

    private static IList<Tuple<string, Geometry>> DoLoadLayout(
      string file, bool throwerr) {
      // The first byte decides the format. If it is 1 or more, the rest is wrapped in LegoDecode.
      // Otherwise a second byte is checked the same way. When v is 2 or more, each PartFollows
      // record carries a rotation and a mirror value.
      if (!file.EndsWithIC(".lyt")) return LoadFXLayout(file, throwerr);
      var dwgs = new List<Tuple<string, Geometry>>();
      var name = Path.GetFileNameWithoutExtension(file);
      Stream s = null;
      try {
        var store = new StorageStream(file, "MMF", true);
        Stream m = (s = store).ToMemoryStream();
        var v = m.ReadByte();
        if (v >= 1) {
          m = new LegoDecode(m);
        } else if (m.ReadByte() >= 1) {
          m = new LegoDecode(m);
        }

        var parts = new List<Geometry>();
        var names = new List<string>();
        var rotmir = new List<Tuple<float, float>>();
        for (;;) {
          var code = (T)m.ReadByte();
          switch (code) {
            case T.SheetSize:
              var sht = ReadP(m);
              var rect = new Rect(0, 0, sht.X, sht.Y);
              var rg = new RectangleGeometry(rect);
              dwgs.Add(Tuple.Create(name, (Geometry)rg));
              break;

            // Parts are numbered in the order they appear, and InsertPart refers back to them by
            // that index. For a part stored with its own rotation, ApplyInvXform is applied once
            // at load time.
            case T.PartFollows:
              var partname = ReadS(m);
              names.Add(partname.GetNameWOExtn()); 
              var rot = 0f;
              var mirror = 999f;
              if (v >= 2) {
                rotmir.Add(new Tuple<float, float>(rot = m.ReadSingle(), mirror = m.ReadSingle()));
              }
              var g = LoadPart(m);
              if (rotmir.Count > 0) {
                ApplyInvXform(g, rot, mirror);
              }
              parts.Add(g);
              break;

            // EOF has no case here, so a stream that ends before EndOfLayout reaches Skip and
            // throws.
            case T.EndOfLayout:
              m.Close();
              return dwgs;

            // The rotation stored with the part is added to the insert's rotation. For example, a
            // part stored at 90 and inserted at 30 gets 120. A flag byte of 1 or more means a
            // mirror value follows. The part is cloned so each placement gets its own transform.
            case T.InsertPart:
              var pix = m.ReadInt16();
              var xy = ReadP(m);
              rot = m.ReadSingle();
              if (rotmir.Count > 0) {
                rot += rotmir[pix].Item1;
              }
              mirror = 999f;
              if (m.ReadByte() >= 1) {
                mirror = m.ReadSingle();
              }
              var geom = parts[pix].Clone();
              ApplyXform(geom, xy.X, xy.Y, rot, mirror, false);
              dwgs.Add(Tuple.Create(names[pix], geom));
              break;

            default:
              Skip(m, code);
              break;
          }
        }
      } catch (Exception) {
        // On failure the caller gets null unless throwerr is set. The finally block closes the
        // storage stream on either path.
        if (throwerr) throw;
        return null;
      } finally {
        s?.Close();
      }
    }

    // Now version
    static IList<Tuple<string, Geometry>>
    LoadFXLayout(string file, bool throwerr = false) {
      // Copies Flux.API.Matrix2 into a WPF Matrix field by field.
      Matrix X(Flux.API.Matrix2 y) => new Matrix(y.M11, y.M12, y.M21, y.M22, y.DX, y.DY);
      var dwgs = new List<Tuple<string, Geometry>>();
      var partGeo = new Dictionary<Flux.API.Part, PathGeometry>();
      var name = Path.GetFileNameWithoutExtension(file);
      // Recurses into nested groups. At every depth, a part's transform is its own Xfm followed by
      // the top-level insert's Xfm.
      void LoadCLGroup(LayInsert insert, CLGroup clg) {
        foreach (var ins in clg.PartInserts) {
          var part = ins.Part;
          if (!part.IsNull()) {
            AddPart(part, ins.Xfm * insert.Xfm);
          } else {
            if (ins.OriginalTech is CLGroup clg1) {
              LoadCLGroup(insert, clg1);
            }
          }
        }
      }
      // Geometry is built once per Part and cached in partGeo. Each placement gets a clone, so
      // assigning its Transform leaves the cached copy and other placements untouched.
      void AddPart(Flux.API.Part part, Matrix2 mat) {
        if (!partGeo.TryGetValue(part, out var geo)) {
          geo = GetMMFGeometry(part);
          partGeo[part] = geo;
        }
        var geo2 = geo.Clone();
        geo2.Transform = new MatrixTransform(X(mat));
        var fileName = part.Info.FileName.GetNameWOExtn();
        dwgs.Add(Tuple.Create(fileName, (Geometry)geo2));
      }
      try {
        var L = Flux.API.Layout.Load(file);
        var rect = new Rect(0, 0, L.SheetSize.X, L.SheetSize.Y);
        var rg = new RectangleGeometry(rect);
        dwgs.Add(Tuple.Create(name, (Geometry)rg));
        foreach (var insert in L.Inserts) {
          var part = insert.Part;
          if (!part.IsNull()) {
            AddPart(part, insert.Xfm);
          } else {
            if (insert.OriginalTech is CLGroup clg) {
              LoadCLGroup(insert, clg);
            }
          }
        }
        // Remnants are numbered from 1, giving "_Remnant-1", "_Remnant-2" and so on.
        if (FX.HasRemnants(L)) {
          var n = 0;
          foreach (var remnant in L.RemnantParts) {
            dwgs.Add(Tuple.Create($"_Remnant-{++n}", Dwg.GetGeometry(new RemnantData(remnant), 1)));
          }
        }
      } catch (Exception) {
        if (throwerr) throw;
        return null;
      }
      return dwgs;
    }

    /// <summary>
    /// Same as ApplyXform with a zero offset and the inverse flag set.
    /// </summary>
    static void ApplyInvXform(Geometry part, float rot, float mirror) {
      ApplyXform(part, 0, 0, rot, mirror, true);
    }

    /// <summary>
    /// Writes the part's drawing as MMF into memory and rewinds it before parsing. Bends are
    /// collected into a throwaway list, so open figures on non-zero layers are left out of the
    /// result.
    /// </summary>
    internal static PathGeometry GetMMFGeometry(Flux.API.Part part) {
      using (var m = new MemoryStream()) {
        part.Dwg.SaveMMF(m);
        m.Position = 0;
        var pf = new List<PathFigure>();
        return LoadPart(m, pf);
      }
    }
  }
}
