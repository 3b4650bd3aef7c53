/*
 * Reads a whole IGES file into memory, parses its fixed 80-column Start, Global, Directory and
 * Parameter records, and turns the parsed entities into either a 3D surface model or a 2D drawing.
 * The constructor parses eagerly. The Global section supplies part properties and a unit scale.
 * Each directory entry and its parameter text go to IGSEntParser in parallel, and transform
 * matrices are then folded into the entities. Load converts subfigures, then manifolds, then any
 * surfaces still unused into Model3 entities, while Load2D flattens curves, notes and points into
 * a Drawing2. Entities refer to each other by index into Data, and IsUsed flags keep an entity
 * from being emitted twice.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static Flux.Internal.IGS;

namespace Flux
{
  using Internal;

  /// <summary>Converts from the ANSI/IGES format (.igs) to <see cref="Model3"/></summary>
  public sealed class IGESReader
  {
    static readonly Encoding sASCII = Encoding.ASCII;
    /// <summary>Distance within which four points count as lying in one plane.</summary>
    const double PlanarTol = 1e-3;

    /// <summary>
    /// Stays the default token unless LoadAsync sets it, so CheckCancel never throws during a plain
    /// synchronous Load.
    /// </summary>
    private CancellationToken mCancel;
    private readonly Model3 Model;
    /// <summary>
    /// Counts each distinct warning message instead of storing repeats.
    /// </summary>
    private readonly Dictionary<string, int> Warnings = new Dictionary<string, int>();
    private readonly Dictionary<string, object> mKeys;
    private readonly string FileName;
    /// <summary>
    /// Record counter used in parse errors; both the sequential reader and the parameter reader
    /// advance it.
    /// </summary>
    private int NLine;
    private readonly byte[] RawData;
    /// <summary>
    /// NRaw is the byte offset of the next record for GetLine, and NPrevRaw keeps the previous
    /// offset so UngetLine can step back exactly one record.
    /// </summary>
    private int NRaw;
    private int NPrevRaw;
    /// <summary>
    /// Separate cursor into the Parameter section, started where the Directory section ends and
    /// advanced only by GetParamLine.
    /// </summary>
    private int NRawData;
    /// <summary>
    /// Indexed by directory sequence number: entry k is stored at slot 2k+1, matching the odd
    /// numbers IGES uses for directory pointers, and even slots hold a shared placeholder.
    /// </summary>
    private IGSEnt[] Data = [];
    private string RawLine = "";
    /// <summary>
    /// Uniform scale from the file's units to millimetres, taken from the Global section. It is
    /// applied to WCS curves and to 2D output, and subfigure import refuses it when it is not
    /// identity.
    /// </summary>
    public Matrix3 ScaleXfm = Matrix3.Identity;

    public IGESReader(string infile, Dictionary<string, object> keys = null)
       : this(File.OpenRead(infile), keys)
    { }

    readonly List<Entity2> mEnts2 = new List<Entity2>();

    /// <summary>
    /// Caches one Block3 per subfigure definition, so every instance of a definition shares the
    /// same block.
    /// </summary>
    readonly Dictionary<IGSSubFigureDef, Block3> mBlocks = new Dictionary<IGSSubFigureDef, Block3>();
    readonly List<Entity3> mEnts = new List<Entity3>();
    /// <summary>
    /// Indices and entities currently being expanded; an index or entity met again while still on
    /// its path means a reference cycle, and the code throws.
    /// </summary>
    readonly HashSet<int> mContourPath = new HashSet<int>();
    readonly HashSet<IGSEnt> mEntityPath = new HashSet<IGSEnt>();

    /// <summary>Constructor, opens stm as a .igs file, sets args as keys applied to the data read</summary>
    public IGESReader(Stream stm, Dictionary<string, object> keys = null)
    {
      // A caller-supplied dictionary is written to directly, so the caller sees Name, Author and
      // the other keys the reader sets.
      mKeys = keys ?? [];
      FileName = stm.GetFilename();
      RawData = stm.ReadAllBytes();
      if (FX.IsFilenameValid(FileName)) mKeys["Name"] = Path.GetFileNameWithoutExtension(FileName);
      Model = new Model3();
      // The reader owns the stream and disposes it once the bytes are copied, so parsing in
      // LoadFromRaw works only on RawData and a bad file throws from the constructor.
      stm.Dispose();
      LoadFromRaw();
    }

    static List<string> SplitGlobal(string s)
    {
      int i = 0;
      List<string> retval = new List<string>();
      string token = "";
      string fmt = "SSSSSSIIIIISRISIRSRRSSIISS";
      foreach (char f in fmt)
      {
        // A ';' ends the section early, and the remaining fields are padded below.
        if (i >= s.Length || s[i] == ';')
          break;
        switch (f)
        {
          case 'S':
            // Reads the Hollerith length digits. The H itself is not consumed here, so a plain
            // value without H ends up as the count instead.
            while (i < s.Length && s[i] != 'H' && s[i] != ',' && s[i] != ';')
              token += s[i++];//delimiter unspec,better to check for other datatypes
            int n = token.ToInt();
            token = "";
            if (i < s.Length && s[i] == 'H')
              i++;// skip the 'H'
            for (int j = 0; j < n; j++)
              if (i < s.Length)
                token += s[i++];
            break;
          case 'I':
          case 'R':
            while (i < s.Length && s[i] != ',' && s[i] != ';')
              token += s[i++];
            break;
        }
        retval.Add(token);
        token = "";
        // Steps past the delimiter that ends each field.
        i++;
      }
      // Padding plus the leading empty entry lets callers use 1-based global parameter numbers,
      // such as p[14] for the unit flag, without range checks.
      while (retval.Count < fmt.Length)
        retval.Add("");
      retval.Insert(0, "");
      return retval;
    }

    private void SetPartProperties(IReadOnlyList<string> p)
    {
      mKeys["SrcFilename"] = FileName;
      mKeys["Src3D"] = true;
      mKeys["SrcTimestamp"] = FX.GetFileTime(FileName);
      // Placeholder product names are ignored, so the file name set in the constructor stays as
      // Name.
      var name = p[12].ToUpper();
      if (name != "NONAME" && name != "UNKNOWN" && name != "IGES")
        mKeys["Name"] = p[12];
      mKeys["SrcSystem"] = p[5];
      mKeys["Author"] = p[21];
      mKeys["Organization"] = p[22];
    }

    private void LoadFromRaw()
    {
      // Skips Start records. The loop exits having already read the first G record into RawLine,
      // which the next loop appends before reading further.
      do ;
      while (GetLine() == 'S');
      string parms = "";
      do
      {
        parms += RawLine;
      } while (GetLine() == 'G');
      // Accepts only headers that declare the default ',' and ';' delimiters, or leave both
      // defaulted, because SplitGlobal always splits on those characters.
      if (!parms.StartsWith("1H,,1H;,") && !parms.StartsWith(",,"))
        Throw("Invalid header in IGES file");
      // The last GetLine read the first D record, so it is pushed back for the directory loop.
      UngetLine();
      var ws = SplitGlobal(parms);
      SetPartProperties(ws);

      double sf = GetScaleFactor(ws);
      if (!sf.EQ(1.0)) ScaleXfm *= Matrix3.Scaling(sf);
      CheckCancel();
      var tabular = new List<string>();
      var par = new List<int>();
      // Each directory entry spans two records, and only the first 72 columns of each are kept.
      // Field 14 of the joined text gives the number of parameter records, used below as a count.
      while (GetLine() == 'D')
      {
        string sd = RawLine;
        GetLine();
        sd += RawLine; // idc bout the rest
        tabular.Add(sd);
        par.Add(IGSEntParser.Col(sd, 14));
      }
      // After the push-back, NRaw points at the first P record, where the parameter cursor starts.
      UngetLine();
      //data section read into tabular format now
      NRawData = NRaw;
      //read up various paramter lines for data we are handling
      var free = new List<string>(tabular.Count);
      var sb = new StringBuilder();
      // Parameter records are consumed in directory order, assuming each entity's records directly
      // follow the previous entity's. The 64 data columns of each record are joined into one
      // string per entity.
      foreach (int k in par)
      {
        sb.Remove(0, sb.Length);
        for (int j = k - 1; j >= 0; j--)
          sb.Append(GetParamLine());
        free.Add(sb.ToString());
      }


      Data = new IGSEnt[tabular.Count * 2];
      var empty = new IGSEnt();
      // Each worker writes only its own odd slot of Data, so the parallel parse needs no locking
      // between entries.
      var entqs = Partitioner.Create(Enumerable.Range(0, tabular.Count).ToArray(), loadBalance: true);
      Parallel.ForEach(entqs, (k) =>
      {
        var l = new IGSEntParser(this, tabular[k], free[k]);
        Data[k * 2 + 1] = l.Parse();
      });
      CheckCancel();
      // Null slots receive one shared placeholder, so later loops over Data need no null checks.
      for (int i = 0; i < Data.Length; i++)
        (Data[i] ?? (Data[i] = empty)).ID = i;

      CheckCancel();
      // Resolves each entity's transform chain. When Transform reports that it baked the matrix
      // in, XfmID is cleared so the transform is not applied again later.
      Data.ForEach(a =>
      {
        if (a.XfmID != 0)
        {
          var m1 = GetTransform(a.XfmID);
          if (a.Transform(m1))
            a.XfmID = 0;
        }
      });
    }

    public Task<Model3> LoadAsync(CancellationToken cts)
    {
      this.mCancel = cts;
      // Exceptions thrown inside Load, cancellation included, become a null result instead of a
      // faulted task. A token already cancelled before the task starts cancels the task.
      return Task.Factory.StartNew(() => { try { return Load(); } catch (Exception) { return null; } }, cts);
    }

    public Model3 Load()
    {
      // Order matters: subfigures and manifolds mark their members IsUsed, so AddSurfaces only
      // adds surfaces that nothing else referenced.
      AddSubfigures();
      AddManifolds();
      AddSurfaces();
      CheckCancel();
      // Repeatedly unwraps a lone untransformed insert. For example, an insert whose block holds a
      // single identity insert is peeled twice, leaving that inner block's entities at top level.
      while (mEnts.Count == 1)
      {
        bool brk = true;
        if (mEnts[0] is E3Insert ins && ins.Xfm.IsIdentity)
        {
          mEnts.Clear();
          mEnts.AddRange(ins.Block.Ents);
          brk = false;
        }
        if (brk) break;
      }
      Model.Entities.AddRange(mEnts); Model.IsConnectivitySuspect = true;
      // Every surface, including those inside inserted blocks, is given the model's surface
      // colour, which overrides the colours set from the file.
      mEnts.ForEach(a => a.Color = Model3.ClrSurfaces);
      var blks = mEnts.OfType<E3Insert>().Select(a => a.Block).ToHashSet();
      blks.SelectMany(a => a.Ents).ForEach(a => a.Color = Model3.ClrSurfaces);

      Model.Category = Model3.ECategory.Surface;
      return Model;
    }
    private char GetLine()
    {
      try
      {
        NLine++;
        NPrevRaw = NRaw;
        // Takes columns 1 to 72 as data and reads the section letter from column 73. It then skips
        // the rest of the 80-byte record and any CR/LF bytes, so files with or without line breaks
        // both work. For example, from offset 0 with CRLF endings the next record starts at 82.
        RawLine = sASCII.GetString(RawData, NRaw, 72);
        char t = (char)RawData[NRaw + 72];
        NRaw += 80;
        while (NRaw < RawData.Length)
        {
          byte s = RawData[NRaw];
          if (s != '\n' && s != '\r') break;
          NRaw++;
        }
        return t;
      }
      catch (Exception)
      {
        // Reading past the end of RawData becomes a parse error carrying the current record
        // number.
        throw new FileParseException(FileName, NLine, 0, "Read error");
      }
    }

    private string GetParamLine()
    {
      // Only columns 1 to 64 carry parameter data; columns 65 to 72 hold the back-pointer.
      string pline = sASCII.GetString(RawData, NRawData, 64);
      // Column 73 should hold 'P'. A 'P' anywhere in columns 65 to 72 is also accepted; otherwise
      // the record is taken as truncated.
      if (RawData[NRawData + 72] != 'P')
      {
        bool found = false;
        for (int k = 0; k < 8; k++)
          if (RawData[NRawData + 71 - k] == 'P')
          {
            found = true; break;
          }
        if (!found) Throw("Parameter data truncated");
      }
      NRawData += 80;
      NLine++;
      while (NRawData < RawData.Length)
      {
        byte s = RawData[NRawData];
        if (s != '\n' && s != '\r') break;
        NRawData++;
      }
      return pline;
    }

    //The length of global section records is fixed at 80 characters, delimiter character is ',' and is sometimes subsituted with another character

    private double GetScaleFactor(IReadOnlyList<string> ws)
    {//first param is the units flag, followed by the units
      // Both tables share indices. The unit flag indexes uv directly, and a unit name indexes it
      // through its position in units. Entry 3 is a filler that matches flag 3.
      string[] units = new string[] { "IN", "INCH", "MM", "X", "FT", "MI", "M", "KM", "MIL", "UM", "CM", "UIN" };
      double[] uv = new double[]
      {//   in to mm,    1,   ft,  mi,  m, km,mil, um, cm, uin
           25.4, 25.4, 1.0, 1.0, 304.8, 1609344, 1000, 1000000, 0.0254, 0.001, 10, 0.0000254
      };
      int flag = ws[14].ToInt();
      // Flag 3 and out-of-range flags fall through to the unit name. For example, flag 2 gives
      // uv[2] = 1.0 (millimetres), and name "FT" gives index 4, so 304.8.
      if (flag != 3 && flag >= 1 && flag <= 11) return uv[(flag)];
      flag = units.IndexOf(ws[15].ToUpper());
      if (flag != -1) return uv[(flag)];
      Warning("Unknown units, assuming inch");
      return 25.4;
    }

    /// <summary>
    /// The entry at n must be an IGSMatrix, otherwise the cast throws. The parent chain is
    /// multiplied into the child, and XfmID is cleared first, so later lookups return the composed
    /// matrix without composing again.
    /// </summary>
    private Matrix3 GetTransform(int n)
    {
      if (n == 0) return Matrix3.Identity;
      IGSMatrix mx = (IGSMatrix)Data[n];
      if (mx.XfmID > 0)
      {
        int parent = mx.XfmID;
        mx.XfmID = 0;
        mx.Xfm *= GetTransform(parent);
      }
      return mx.Xfm;
    }

    internal void Throw(string fmt, params object[] args)
    {
      throw new FileParseException(FileName, NLine, 1, fmt, args);
    }

    /// <summary>
    /// Only one step back is possible, because only the previous offset is kept.
    /// </summary>
    private void UngetLine()
    {
      NLine--;
      NRaw = NPrevRaw;
    }

    private void Warning(string fmt, params object[] args)
    {
      var s = String.Format(fmt, args);
      Warnings.TryGetValue(s, out var i);
      Warnings[s] = i + 1;
    }

    private void CheckCancel()
    {
      mCancel.ThrowIfCancellationRequested();
    }

    public Drawing2 Load2D()
    {
      // Output entities appended while converting Data[i] are stamped with that entity's ID and
      // colour. Curves emitted through a composite curve therefore take the composite's ID and
      // colour.
      for (int i = 0; i < Data.Length; i++)
      {
        if (i % 100 == 0) CheckCancel();
        var ent = Data[i];
        var n = mEnts2.Count;
        MakeEntity2(Data[i]);
        for (int j = n; j < mEnts2.Count; j++)
        {
          var r = mEnts2[j];
          r.UID = ent.ID;
          r.Color = GetColor(ent.Color);
        }
      }
      // scale the geometry according to the scalefactor xfm
      if (!ScaleXfm.IsIdentity)
      {
        // Applies the unit scale once, after everything is built, as a uniform 2D scale.
        var t = Matrix2.Scaling(ScaleXfm.ScaleFactor);
        foreach (var r in mEnts2)
          r.XForm(t);
      }
      var dwg = new Drawing2();
      dwg.Entities.AddRange(mEnts2);
      return dwg;
    }

    void AddPline(Pline p)
    {
      mEnts2.Add(new E2Pline(p));
    }

    void MakeEntity2(IGSEnt ent)
    {
      // Already-emitted entities are skipped, so a curve reached both through a composite and
      // directly from the top-level loop appears only once.
      if (ent.IsUsed) return;
      switch (ent.Kind)
      {
        case Arc:
          {
            var a = (IGSArc)ent;
            a.IsUsed = true;
            // Coinciding start and end points mean a full circle; otherwise the arc is passed
            // through its start, midpoint and end points.
            if (a.Arc.Start.EQ(a.Arc.End))
            {
              var ctr = a.Arc.Center;
              AddPline(Pline.MakeCircle(ctr.ToPoint2(), a.Arc.Radius));
            }
            else
            {
              var pl = new Pline();
              pl.Add(a.Arc.Start.ToPoint2(), a.Arc.Midpoint.ToPoint2(), a.Arc.End.ToPoint2());
              pl.Add(a.Arc.End.ToPoint2());
              AddPline(pl);
            }
            return;
          }
        case CompositeCurve:
          {
            var a = (IGSCompositeCurve)ent;
            a.IsUsed = true;
            foreach (var c in a.Curves)
              MakeEntity2(Data[c]);
          }
          break;
        case ConicArc:
          {
            var a = (IGSConicArc)ent;
            a.IsUsed = true;
            // A conic that simplifies to a circular arc is kept as an arc; any other result is
            // sampled into a polyline at 0.001.
            var simple = a.Arc.GetSimplified(Geo.TessErr);
            if (simple is Arc3 b)
            {
              var pl = new Pline();
              pl.Add(b.Start.ToPoint2(), b.Midpoint.ToPoint2(), b.End.ToPoint2());
              pl.Add(b.End.ToPoint2());
              AddPline(pl);
            }
            else
              AddPline(new Pline(simple.Discretize(.001).Select(a => a.ToPoint2())));
          }
          break;
        case CopiousData:
          {
            var a = (IGSCopiousData)ent;
            a.IsUsed = true;
            AddPline(new Pline(a.Curve.Discretize(.001).Select(a => a.ToPoint2())));
          }
          break;
        case GeneralNote:
          {
            var a = (IGSGeneralNote)ent;
            a.IsUsed = true;
            foreach (var ln in a.Lines)
              mEnts2.Add(new E2Text(ln.Text, ln.Pt, ln.Size, "Simplex", ln.Angle));
          }
          break;
        case Line:
          {
            var a = (IGSLine)ent;
            a.IsUsed = true;
            AddPline(Pline.MakeLine(a.Line.Start.ToPoint2(), a.Line.End.ToPoint2()));
          }
          break;
        case Point:
          {
            var a = (IGSPoint)ent;
            a.IsUsed = true;
            mEnts2.Add(new E2Point(a.Pt.ToPoint2()));
          }
          break;
        case IGS.Matrix:// top level matrix just ignore
        case Unknown:
          break;
        default:
          Debug.WarnOnce($"Unhandled {ent.Kind} in IGESReader");
          break;
      }
    }

    /// <summary>
    /// Appends the curves an entity resolves to. cs selects model-space (WCS) or parameter-space
    /// (UV) versions of boundaries, curves on surfaces and loops. Unsupported kinds throw
    /// NotImplementedException, while points and unknown entries add nothing.
    /// </summary>
    private void AddCurveToContour(Contour3 c, int nCurve, ECSpace cs)
    {
      var ent = Data[nCurve];
      if (!mContourPath.Add(nCurve)) Throw("Circular curve reference");
      try
      {
        switch (ent.Kind)
        {
          case Arc:
          case ConicArc:
          case CopiousData:
          case Line:
          case PolynomialCurve:
          case RBSplineCurve:
            c.AddCurve(MakeCurve(nCurve, cs));
            break;
          case CompositeCurve:
            AddCurvesToContour(c, ((IGSCompositeCurve)ent).Curves, cs);
            break;
          case CurveOnSurface:
            var d = (IGSCurveOnSurf)ent;
            AddCurveToContour(c, cs == ECSpace.WCS ? d.Curve3D : d.CurveUV, cs);
            break;
          case Boundary:
            var e = (IGSBoundary)ent;
            if (cs == ECSpace.WCS)
              AddCurvesToContour(c, e.Curve3D, cs);
            else
              AddCurvesToContour(c, e.CurveUV, cs);
            break;
          case Loop:
            var f = (IGSLoop)ent;
            if (cs == ECSpace.WCS)
            {
              // Each loop edge names an edge-list entity and a position within it, and that edge's
              // curve is added in WCS.
              foreach (var (eof, pret, _) in f.Edges)
              {
                var efor = (IGSEdgeList)Data[eof];
                var edge = efor.Edges[pret];
                AddCurveToContour(c, edge.Curve, cs);
              }
            }
            else
              AddCurvesToContour(c, f.CurveUV, cs);

            break;
          default:
            throw new NotImplementedException();
          case Unknown:
          case Point:
            break;
        }
      }
      finally
      {
        // Removing the index afterwards lets the same curve appear in sibling branches; only
        // re-entry along one path counts as circular.
        mContourPath.Remove(nCurve);
      }
    }

    private void AddCurvesToContour(Contour3 c, IEnumerable<int> aCurve, ECSpace cs)
    {
      foreach (var nCurve in aCurve)
        AddCurveToContour(c, nCurve, cs);
    }

    private Color32 GetColor(int colorEnt)
    {
      // Values 1 to 8 pick fixed colours, and 0 or values above 8 give Nil. A negative value
      // points to a colour-definition entity, so -15 reads Data[15].
      if (colorEnt >= 0)
      {
        return colorEnt switch
        {
          1 => Color32.Black,
          2 => Color32.Red,
          3 => Color32.Green,
          4 => Color32.Blue,
          5 => Color32.Yellow,
          6 => Color32.Magenta,
          7 => Color32.Cyan,
          8 => Color32.White,
          _ => Color32.Nil,
        };
      }
      if (Data[-colorEnt] is not IGSColorDef c)
      {
        return Color32.Nil;
      }
      return c.Value;
    }

    private Block3 MakeBlock3(IGSSubFigureDef def)
    {
      if (!mBlocks.TryGetValue(def, out Block3 block))
      {
        var lst = new List<Entity3>();
        // Members that fail to convert come back null and are dropped, so a block can end up
        // empty, which is only warned about.
        lst.AddRange(def.Ents.Select(a => MakeEntity(Data[a])).NonNull2());
        if (lst.Count == 0) Warning("Empty block");
        mBlocks[def] = block = new Block3(def.Name, lst);
      }
      return block;
    }

    private Curve3 MakeCurve(int nCurve, ECSpace cs)
    {
      IGSEnt ent = Data[nCurve];
      // Only WCS curves receive the unit scale; UV curves stay in parameter units.
      if (cs == ECSpace.WCS) ent.Scale(this);
      Curve3 t = ent.Kind switch
      {
        Line => (Curve3)((IGSLine)ent).Line,
        PolynomialCurve => (Curve3)((IGSPolynomial)ent).Curve,
        CopiousData => (Curve3)((IGSCopiousData)ent).Curve,
        ConicArc => (Curve3)((IGSConicArc)ent).Arc,
        Arc => (Curve3)((IGSArc)ent).Arc,
        RBSplineCurve => (Curve3)((IGSSplineCurve)ent).Spline,
        _ => null,
      };
      if (t is null) return t;
      if (cs == ECSpace.UV)
        t.IsUVCurve = true;
      // Unsupported kinds return null before simplification; supported curves are reduced to
      // simpler forms within the tessellation tolerance.
      return (Curve3)t.GetSimplified(Geo.TessErr);
    }

    private Contour3 MakeContour(int nCurve, ECSpace cs)
    {
      var ret = new Contour3();
      AddCurveToContour(ret, nCurve, cs);
      // UV contours are simplified with a fixed 0.001 tolerance instead of the model-space
      // tolerance.
      ret.Simplify(cs == ECSpace.WCS ? Geo.TessErr : 0.001);
      if (cs == ECSpace.UV) ret.IsUVCurve = true;
      return ret;
    }

    private void AddSubfigures()
    { //make all the block definitions - traverse all subfigures (removing nested defs from the list first)
      CheckCancel();
      // Marks every instance listed inside a definition as nested, so only top-level instances
      // become model entities; nested ones are reached through MakeBlock3.
      foreach (var def in Data.OfType<IGSSubFigureDef>())
        for (int i = def.Ents.Count - 1; i >= 0; i--)
        {
          IGSEnt ent = Data[def.Ents[i]];
          if (ent.Kind == SubfigureInstance)
            ((IGSSubFigureInstance)ent).IsNested = true;
        }
      CheckCancel();
      foreach (var e in Data.OfType<IGSSubFigureInstance>())
      {
        if (!e.IsNested)
        {
          var e3 = MakeEntity(e);
          if (e3 != null)
            mEnts.Add(e3);
        }
      }
    }

    private void AddTrims(Surface para, int[] curv)
    {
      var l = new List<ECSpace>();
      // For surfaces where IsGetUVFast is set, or for spun surfaces, WCS trims are tried first;
      // otherwise UV trims are tried first. The other space is used only when the first produces
      // no non-empty contour, and if neither does, the surface stays untrimmed.
      bool paraIsCrud = para.IsGetUVFast || (para is SpunSurface);
      if (paraIsCrud)
        l.AddM(ECSpace.WCS, ECSpace.UV);
      else
        l.AddM(ECSpace.UV, ECSpace.WCS);
      foreach (var con in l)
      {
        var cons = MakeContours(curv, con);
        if (cons.Length > 0)
        {
          cons.ForEach(para.AddContour);
          break;
        }
      }
    }

    private void AddManifolds()
    {
      CheckCancel();
      foreach (var m in Data.OfType<IGSManifold>())
        if (!m.IsUsed)
        {
          var e3 = MakeEntity(m);
          if (e3 != null)
            mEnts.Add(e3);
        }
    }

    private Contour3[] MakeContours(int[] curv, ECSpace cs)
    {
      // Contours that resolved to no curves are dropped, so the result may be empty even when trim
      // curves were given.
      return curv.Select(a => MakeContour(a, cs)).Where(a => a.Curves.Any()).ToArray();
    }

    private Surface MakeTrimmedSurface(IGSEnt surf, int[] curv)
    {
      // Marked before conversion, so AddSurfaces will not emit the base surface again on its own.
      surf.IsUsed = true;
      switch (surf.Kind)
      {
        case PlaneSurface:
          var cons = MakeContours(curv, ECSpace.WCS);
          return MakeFlatSurface(cons, ((IGSVector)Data[((IGSPlaneSurface)surf).Normal]).Vec);
        case IGS.Cylinder:
          var cyl = (IGSCylinder)surf;
          var cl = MakeContours(curv, ECSpace.WCS);
          // Trims that outline a cylinder win. Otherwise a cylinder is built from the vertex, the
          // axis direction and a radial point from a basis vector, which requires at least one
          // contour.
          Surface cylip = TryMakeCylinderOrCone(cl);
          if (cylip != null) return cylip;
          if (cl.Length != 0)
          {
            var v = ((IGSPoint)Data[cyl.Vertex]).Pt;
            var d = ((IGSVector)Data[cyl.Direction]).Vec;
            Vector3 v2 = default, v3 = default;
            Geo.GetBasisVectors(d, out v2, out v3);
            return new Cylinder(v, v + d, v + v2 * cyl.Radius, cl);
          }
          Warning("Unsupported Cylinder in MakeTrimmedSurface");
          break;
        case TabulatedCylinder:
          var tab = (IGSTabulatedCylinder)surf;
          var mk = MakeCurve(tab.Generatrix, ECSpace.WCS);
          if (mk is null) return null;
          // A straight generatrix swept along a straight direction is flat, with its normal taken
          // from the line's ends and the sweep end.
          if (mk.IsLine)
          {
            var v2 = Geo.GetNormal([mk.Start, mk.End, tab.End]);
            var cs = MakeContours(curv, ECSpace.WCS);
            return MakeFlatSurface(cs, v2);
          }
          var sw = new SweptSurface(mk, tab.End - mk.Start);
          AddTrims(sw, curv);
          return sw;
        case SurfaceOfRevolution:
          var sg = (IGSSor)surf;
          // The axis line does not go through MakeCurve, so it is scaled here explicitly.
          Data[sg.Line].Scale(this);
          var ln = ((IGSLine)Data[sg.Line]).Line;
          var gn = MakeCurve(sg.Generatrix, ECSpace.WCS);
          if (gn != null && gn.IsLine)
          {
            var line = new Point3[] { ln.Start, ln.End, gn.Start, gn.End };
            if (Geo.ArePlanar(line, PlanarTol))
            {
              var v = MakeContours(curv, ECSpace.WCS);
              var vc = TryMakeCylinderOrCone(v);
              if (vc != null) return vc;
              var v2 = (gn.End - gn.Start).Normalized();
              var v3 = (ln.End - ln.Start).Normalized();
              var cosine = Math.Abs(v2.CosineTo(v3));
              const double eps = .999;
              // |cos| > 0.999 means the generatrix is within about 2.6 degrees of parallel to the
              // axis, so the revolution is a cylinder.
              if (cosine > eps)
              {
                if (v.Length == 0)
                  return new Cylinder(ln, new Line3(gn.Start, gn.End), sg.StartAng, sg.EndAng);
                else
                  return new Cylinder(ln.Start, ln.End, gn.Start, v);
              }
            }
          }
          var rev = SpunSurface.Make(ln.Start, (ln.End - ln.Start).Normalized(), gn);
          // Without trims, the angular range of the surface comes from the start and end angles of
          // the revolution.
          if (curv.Length == 0)
            rev.Domain = new UVDomain(sg.StartAng, rev.Domain.V0, sg.EndAng, rev.Domain.V1);
          AddTrims(rev, curv);
          return rev;
        case RBSplineSurface:
          var ss = (IGSSplineSurface)surf;
          ss.Scale(this);
          if (ss.Nurb.IsPlanar)
          {
            // Flat NURBS become planes, with the normal taken from the corners and negated.
            // Without usable trims, the patch's own edge curves bound the plane.
            var uu = -Geo.GetNormal(ss.Nurb.GetCorners(false));
            var nu = MakeFlatSurface(MakeContours(curv, ECSpace.WCS), uu);
            if (nu != null) return nu;
            return new Plane(new Contour3[] { ss.Nurb.GetEdgeCurves() }, uu);
          }
          else if (ss.Nurb.IsLinearU || ss.Nurb.IsLinearV)
          {
            var b = MakeContours(curv, ECSpace.WCS);
            var bb = TryMakeCylinderOrCone(b);
            if (bb != null) return bb;
            // If the trims don't form a cylinder outline, the patch's edge curves are tried, and
            // the trims are then applied to the result.
            var nc = ss.Nurb.GetEdgeCurves();
            b = [nc];
            var bn = TryMakeCylinderOrCone(b);
            if (bn != null)
            {
              AddTrims(bn, curv);
              return bn;
            }
          }
          AddTrims(ss.Nurb, curv);
          return ss.Nurb;
        case IGS.Plane:
          return MakeFlatSurface(MakeContours(curv, ECSpace.WCS), ((IGSPlane)surf).Normal);
        case IGS.RuledSurface:
          var rs = (IGSRuledSurface)surf;
          var c1 = MakeCurve(rs.Curve1, ECSpace.WCS)?.Wrap();
          var c2 = MakeCurve(rs.Curve2, ECSpace.WCS)?.Wrap();
          if (c1 is null || c2 is null) return null;
          var strl = new Point3[] { c1.Start, c1.End, c2.End, c2.Start };
          // Two coplanar straight rails make a flat face; two arc rails may outline a cylinder.
          // Anything else becomes a general ruled surface.
          if (c1.IsLine && c2.IsLine && Geo.ArePlanar(strl, PlanarTol))
          {
            var v1 = MakeContours(curv, ECSpace.WCS);
            return MakeFlatSurface(v1, Geo.GetNormal(strl));
          }
          if (c1.IsArc && c2.IsArc)
          {
            var ll = MakeContours(curv, ECSpace.WCS);
            var lv = TryMakeCylinderOrCone(ll);
            if (lv != null) return lv;
          }
          var lx = new RepaSurface(new RuledSurface(c1, c2), false, 1, 0, 1, 0);
          AddTrims(lx, curv);
          return lx;
        case Toroid:
          var tor = (IGSToroid)surf;
          var ce = ((IGSPoint)Data[tor.Center]).Pt;
          var a3 = ((IGSVector)Data[tor.AxisDir]).Vec.Normalized();
          Vector3 a1 = default, a2 = default;
          // A RefDir of zero or less means no reference direction is given, so one is derived
          // perpendicular to the axis.
          if (tor.RefDir <= 0)
            Geo.GetBasisVectors(a3, out a1, out a2);
          else
            a1 = ((IGSVector)Data[tor.RefDir]).Vec;
          a1 = a1.Normalized();
          var pt = ce + a1 * tor.Major;
          // The tube is a full circle of radius Minor, centred Major away from the centre along
          // a1, spun about the axis.
          var arc = new Arc3(Matrix3.To(pt, a3, a1), tor.Minor, Math.PI * 2);
          var rev1 = new SpunSurface(new CoordSystem(ce, a1, a3 * a1), arc);
          AddTrims(rev1, curv);
          return rev1;
        case BoundedSurface:
        case TrimmedSurface:
        case IGS.Face:
        default:
          Warning("MakeTrimmedSurface not supporing {0}", surf.Kind);
          break;
      }
      return null;
    }

    private static Surface MakeFlatSurface(Contour3[] cons, Vector3 normal)
    {
      // Returns null when there are no contours. A single contour made only of straight segments
      // becomes a Polygon3 through the segment start points.
      if (cons.Length == 0) return null;
      cons.ForEach(a => a.Simplify(a.IsUVCurve ? .001 : Geo.TessErr));
      if (cons.Length == 1 && cons[0].IsPolygon)
        return new Polygon3(cons[0].Curves.Select(a => a.Start), normal);
      return new Plane(cons, normal);
    }

    private Surface MakeSurface(IGSEnt ent)
    {
      switch (ent.Kind)
      {
        case BoundedSurface:
          var bs = (IGSBoundedSurface)ent;
          // A bounded surface with no surface pointer takes it from its first Boundary entity.
          if (bs.NSurface == 0 && bs.Curves.Length != 0 && Data[bs.Curves[0]].Kind == Boundary)
            bs.NSurface = ((IGSBoundary)Data[bs.Curves[0]]).Surface;
          return MakeTrimmedSurface(Data[bs.NSurface], bs.Curves);
        case TrimmedSurface:
          var ts = (IGSTrimSurf)ent;
          var s = MakeTrimmedSurface(Data[ts.NSurface], ts.Curves);
          if (s != null) s.IsOuterTrimAt0 = true;
          return s;
        case IGS.Face:
          var fa = (IGSFace)ent;
          s = MakeTrimmedSurface(Data[fa.NSurface], fa.Curves);
          if (fa.FirstIsOuter && s != null) s.IsOuterTrimAt0 = true;
          return s;
        case IGS.Plane:
          var pl = (IGSPlane)ent;
          // Planes, splines and revolutions become surfaces on their own only when IsIndependent
          // is set; otherwise they are reached through the entity that trims them.
          if (pl.IsIndependent && pl.Outer != 0)
            return MakeTrimmedSurface(pl, [pl.Outer]);
          break;
        case RBSplineSurface:
          var nu = (IGSSplineSurface)ent;
          if (nu.IsIndependent)
            return MakeTrimmedSurface(nu, BA.NoInts);
          break;
        case SurfaceOfRevolution:
          if (ent.IsIndependent)
            return MakeTrimmedSurface(ent, []);
          break;
      }
      return null;
    }

    private Entity3 MakeEntity(IGSEnt ent)
    {
      // Guards against subfigures or manifolds that contain themselves; the finally block keeps
      // the path set correct even when conversion throws.
      if (!mEntityPath.Add(ent)) Throw("Circular entity reference");
      try
      {
        return MakeEntityCore(ent);
      }
      finally
      {
        mEntityPath.Remove(ent);
      }
    }

    private Entity3 MakeEntityCore(IGSEnt ent)
    {
      // Surfaces are tried first; subfigure instances and manifolds are handled only when
      // MakeSurface returns null.
      var sf = MakeSurface(ent);
      if (sf != null)
      {
        ent.IsUsed = true;
        return new E3Surface(sf) { UID = ent.ID, Color = GetColor(ent.Color) };
      }
      else
      {
        if (ent.Kind == SubfigureInstance)
        {
          var sb = (IGSSubFigureInstance)ent;
          var def = MakeBlock3((IGSSubFigureDef)Data[sb.Subfigure]);
          var x = sb.Xfm;
          if (!ScaleXfm.IsIdentity) throw new NotImplementedException("IGS.SubfigureInstance import from non-metric IGES not implemented");
          // The instance transform is followed by a translation to the instance node.
          x *= Matrix3.Translation((Vector3)sb.Node);
          sb.IsUsed = true;
          return new E3Insert(def, x) { UID = sb.ID };
        }
        if (ent.Kind == Manifold)
        {
          var m = (IGSManifold)ent;
          m.IsUsed = true;
          var blst = new List<Entity3>();
          foreach (var sh in m.Shells.Select(a => (IGSShell)Data[a]))
          {
            for (int j = 0; j < sh.Faces.Count; j++)
            {
              int npsurf = sh.Faces[j];
              var set = MakeEntity(Data[npsurf]);
              if (set != null)
              {
                // A face whose orientation disagrees with its shell has its surface flipped.
                if (!sh.Agrees[j])
                  if (set is E3Surface c)
                    c.Surface.IsFlipped = !c.Surface.IsFlipped;
                blst.Add(set);
              }
            }
          }
          var q = new Block3("<Manifold>", blst);
          return new E3Insert(q, Matrix3.Identity) { UID = m.ID };
        }
      }
      return null;
    }

    private static Surface TryMakeCylinderOrCone(Contour3[] cons)// attempts to make a cylindrical, conical surface from a bordering forward and back edge curve
    {
      // Only a single contour that outlines a cylinder gives a result, built from its first two
      // arcs; every other case returns null.
      if (cons.Length == 1)
        if (cons[0].IsCylinderOutline || cons[0].IsConeOutline)
        {
          var temp = cons[0].Curves.OfType<Arc3>().ToArray();
          if (cons[0].IsCylinderOutline)
            return new Cylinder(temp[0], temp[1]);

        }
      return null;
    }

    private void AddSurfaces()
    {
      for (int i = 0, imax = Data.Length; i < imax; i++)
      {
        // Checks for cancellation every 100 entries rather than on each one, and skips entities
        // already consumed by subfigures, manifolds or trimmed surfaces.
        if (i % 100 == 0) CheckCancel();
        var ent = Data[i];
        if (!ent.IsUsed)
        {
          var surf = MakeSurface(Data[i]);
          if (surf is not null)
            mEnts.Add(new E3Surface(surf) { UID = ent.ID, Color = GetColor(ent.Color) });
        }
      }
    }
  }
}
