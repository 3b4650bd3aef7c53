/*
 * Computes press-brake bending results through a native library and manages that library's custom
 * database of scenarios and datum rows. GetBendStaples rounds its inputs into a cache key. On a
 * cache miss it builds marshalled workpiece, tool and material structs, then runs a create, calc,
 * get_data, get_info and release sequence chosen by bend kind. Any failure falls back to
 * StdBendCalc. TBSCustomDB and TBSScenario read and edit the custom database through TBS helpers.
 * Each successful add or delete calls TBSBendCalc.FlushMatlCache, so later calculations do not
 * reuse results or material structs cached before the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Flux {

  /// <summary>
  /// Singleton reached through It. The range and suggestion hooks pass straight to StdBendCalc, and
  /// only GetBendStaples calls into the native library.
  /// </summary>
  public class TBSBendCalc : IBendCalc {

    /// <summary>
    /// Status codes from the native calls. Check treats any value other than None, which is 0, as a
    /// failure.
    /// </summary>
    private enum Error {
      None,
      General,
      InvalidArgument,
      Bounds,
      DivByZero,
      Memory,
      IllegalState
    }
    /// <summary>
    /// Values are the implicit 0-based positions, and GetInfo fills a Source array with raw native
    /// codes. Reordering these names therefore changes how every reported origin is read.
    /// </summary>
    public enum Source { Unknown, Estimate, Customer, DIN, ABCEstimate, ABCEmpirical, ABCInterp, ABCGeometric, BoostDB, BoostDBExtrap, FEM, FEMInterp, FEMExtrap, ABCEmpiricalAlt, ABCInterpAlt }
    /// <summary>
    /// Passed to every create call. All shown calls pass CUSTOM.
    /// </summary>
    private enum ModuleType { CALC, CUSTOM }
    /// <summary>
    /// Passed by value into the native create functions, so field order and types fix the
    /// marshalled layout. Only Thickness and BendLen are set here, and GrainDir and FlangeHeight
    /// stay zero.
    /// </summary>
    private struct Workpiece {
      public double Thickness;
      public int GrainDir;
      public double BendLen; /* For arc bendings bending-line length, otherwise TotalFlangeLength */
      public double FlangeHeight;
    } /* structure */

    /// <summary>
    /// VWidth receives the converted base width from Geo.ConvertVSharpToVBase, not the raw dieV
    /// argument.
    /// </summary>
    private struct ToolSet {
      public double PunchAngle;
      public double PunchRadius;
      public double VWidth;
      public double DieAngle;
      public double DieRadius;
    } /* structure */

    /// <summary>
    /// Name and Alias point to unmanaged memory. MapMatl and MapMatlPtr fill only Name,
    /// TensileStrength and Alias, so every other field reaches the library as zero.
    /// </summary>
    private struct IMaterial {
      public IntPtr Name;
      public int RollDirection;
      public double ElasticModulus; /*  A */
      public double YieldPointStress; /* B */
      public double StrainHardeningExponent; /* C */
      public double TensileStrength;	/*D */
      public double UniformElongation; /* E */
      public double PoissonRatio;
      public double FlowCurveCoeff; /* 0.001 * B*pow( 1+A, C ) */
      public double FlowCurveInitConstant; /* 0.001 * B */
      public double FlowCurveStrainHardeningExponent; /* C */
      public double FlowCurveTrueStrainHardeningCoeff;
      public IntPtr Alias;
    } /* structure */

    /// <summary>
    /// Only instance, since the constructor is private.
    /// </summary>
    public static readonly TBSBendCalc It = new();

    private TBSBendCalc() {
    }

    #region Hooks

    public void GetDieVRange(double thickness, out int min, out int max) {
      StdBendCalc.It.GetDieVRange(thickness, out min, out max);
    }
    public double GetBendRadiusFactor(double thickness, double interiorAngle) {
      return StdBendCalc.It.GetBendRadiusFactor(thickness, interiorAngle);
    }
    public double SuggestDieWidth(double thickness, double radius, double interiorAngle) {
      return StdBendCalc.It.SuggestDieWidth(thickness, radius, interiorAngle);
    }
    public double SuggestPunchRadius(double thickness) {
      return StdBendCalc.It.SuggestPunchRadius(thickness);
    }
    #endregion

    /// <summary>
    /// Clears results and material structs but keeps sMatlPtr. FlushMatlCache clears all three
    /// dictionaries.
    /// </summary>
    public void FlushCache() {
      sCache.Clear();
      sMatl.Clear();
    }

    #region Private

    /// <summary>
    /// Throws on any nonzero status, with the code and the library's own error text. GetBendStaples
    /// catches this and switches to StdBendCalc.
    /// </summary>
    private void Check(int error) {
      if (error != (int)Error.None) {
        throw new ArgumentException($"TBSBendCalc Error: {error}\n{TBS.GetErrorDescription()}");
      }
    }

    /// <summary>
    /// Takes material, material name and part id from part.Info and passes everything else
    /// unchanged.
    /// </summary>
    public BendStaples GetBendStaples(Part part, double thick, double bendLen,
      double bendAngle, double punchR, double punchA, double dieV, double dieR, double dieA,
      EBendKind kind) {
      return GetBendStaples(
        part.Info.Material, part.Info.MatlName, part.Info.Guid,
        thick, bendLen, bendAngle, punchR, punchA, dieV, dieR, dieA, kind);
    }

    /// <summary>
    /// Requested outputs. Each position matches the same slot in sOutput and sSource: 0 force, 1
    /// deduction, 2 inner radius, 3 punch displacement, 4 springback. Slot 1 is rewritten on every
    /// call. Hem and coining requests ask only for the first three.
    /// </summary>
    private static readonly ETBSVar[] sVars = new[] { ETBSVar.Force, ETBSVar.BendDeductionEdge, ETBSVar.InnerRadius, ETBSVar.PunchDisplacement, ETBSVar.SpringbackAngle };
    /// <summary>
    /// Shared buffers reused on every call. GetData fills one row with as many columns as outputs
    /// were requested.
    /// </summary>
    private static readonly double[] sOutput = new double[5];
    private static readonly Source[] sSource = new Source[5];

    /// <summary>
    /// Returns a cached result when the rounded inputs match an earlier call. Otherwise it runs the
    /// native sequence for the bend kind and converts outputs 0 to 2 into force, deduction and
    /// radius. Any exception switches to StdBendCalc. The handle is then released and the result
    /// cached. The key holds the Material but not matlName or partGuid, so calls differing only in
    /// those share one entry.
    /// </summary>
    public BendStaples GetBendStaples(Material material, string matlName, Guid partGuid, double thick, double bendLen,
      double bendAngle, double punchR, double punchA, double dieV, double dieR, double dieA,
      EBendKind kind) {
      // Converted once, then used both in the key and as the tool's V width, so cached and
      // computed values agree.
      double vBaseV = DoubleExtensions.Round(Geo.ConvertVSharpToVBase(dieV, dieA, dieR), 2);
      // Rounding merges nearby requests. With thickness at two places, 1.996 and 2.004 both key as
      // 2.00 and share one result. Values are stored as float, so the key compares rounded floats.
      Hash hash = new() {
        Matl = material,
        Thick = (float)DoubleExtensions.Round(thick, 2),
        BendLen = (float)DoubleExtensions.Round(bendLen, 1),
        BendAngle = (float)DoubleExtensions.Round(bendAngle, 3),
        PunchR = (float)DoubleExtensions.Round(punchR, 1),
        PunchA = (float)DoubleExtensions.Round(punchA, 1),
        DieV = (float)vBaseV,
        DieR = (float)DoubleExtensions.Round(dieR, 1),
        DieA = (float)DoubleExtensions.Round(dieA, 1),
        Kind = kind
      };
      if (sCache.TryGetValue(hash, out var result)) {
        return result;
      }
      result = new();

      // The material struct is cached by name in sMatl, so its unmanaged name and alias are reused
      // across calls.
      IMaterial matlP = MapMatl(material, matlName, kind == EBendKind.AirBend);
      Workpiece wp = new() {
        Thickness = thick, BendLen = bendLen,
      };
      ToolSet tools = new() {
        DieAngle = dieA,
        DieRadius = dieR,
        VWidth = vBaseV,
        PunchRadius = punchR,
        PunchAngle = punchA,
      };
      // Filled by whichever create call runs. Release runs after the try/catch, on both the native
      // and the fallback paths.
      IntPtr handle = IntPtr.Zero; /* Struct pointer, returned from init function */
      // Must be reset each call because sVars is static. Hems and air bends under 90 degrees
      // switch this slot to the edge variant.
      sVars[1] = ETBSVar.BendDeduction;
      try {
        switch (kind) {
          case EBendKind.ClosedHem:
          case EBendKind.OpenHem: {
            sVars[1] = ETBSVar.BendDeductionEdge;
            // OpenHem folds with a gap and ClosedHem without one.
            TBS.EHemMethod hemMethod = (kind == EBendKind.OpenHem) ? TBS.EHemMethod.WithGap : TBS.EHemMethod.WithoutGap;
            Check(FoldingInit(ref handle, wp, tools, matlP, ModuleType.CUSTOM, hemMethod));
            // Only three outputs are requested here, so BendStroke and SpringbackD are not set in
            // this branch.
            Check(FoldingCalc(handle, sVars, 3));
            Check(GetData(handle, sOutput, 1, 3));
            Check(GetInfo(handle, sSource, 3));
            break;
          }
          case EBendKind.Coining:
          case EBendKind.ZBendCoining: {
            Check(CoiningInit(ref handle, wp, tools, matlP, ModuleType.CUSTOM));
            Check(CoiningCalc(handle, sVars, 3));
            Check(GetData(handle, sOutput, 1, 3));
            Check(GetInfo(handle, sSource, 3));
            break;
          }
          default: {
            // A zero die angle is replaced by 1.0 before create. The cache key was already built
            // and keeps the rounded original angle.
            if (DoubleExtensions.IsZero(tools.DieAngle)) {
              tools.DieAngle = 1.0;
            }
            Check(AirBendInit(ref handle, wp, tools, matlP, ModuleType.CUSTOM));
            // Input angle is in radians. For example, π/3 gives 60°, which is below 90, so the
            // edge deduction is requested.
            double bendAngleDeg = bendAngle.R2D();
            if (bendAngleDeg < 90) {
              sVars[1] = ETBSVar.BendDeductionEdge;
            }
            // Prebend kinds use the prebend entry point with the matching hem method, and other
            // kinds use the plain single calc. Both ask for all five outputs, keyed by the
            // unloaded inside bend angle.
            Check(kind is EBendKind.OpenHemPrebend or EBendKind.ClosedHemPrebend
              ? AirBendCalcFoldingPreBend(handle, ETBSVar.IInsideBendAngleUnloaded, bendAngleDeg, sVars, (uint)sVars.Length, kind == EBendKind.OpenHemPrebend ? TBS.EHemMethod.WithGap : TBS.EHemMethod.WithoutGap)
              : AirBendCalc(handle, ETBSVar.IInsideBendAngleUnloaded, bendAngleDeg, sVars, (uint)sVars.Length));
            Check(GetData(handle, sOutput, 1, (uint)sVars.Length));
            Check(GetInfo(handle, sSource, (uint)sVars.Length));
            // Slots 3 and 4 are filled only in this branch, since only here are five outputs
            // requested.
            result.BendStroke = (float)sOutput[3];
            result.SpringbackD = (float)sOutput[4];
            break;
          }
        }
        // Both flags come from the origin of the deduction output in slot 1.
        result.DINFormula = sSource[1] == Source.DIN;
        result.Custom = sSource[1] == Source.Customer;

        result.Force = (float)(sOutput[0] / 1000.0); /* Force value is in N/Meter */
        // Sign is flipped from the native value, so a native 3.2 becomes -3.2 here.
        result.Deduction = -(float)sOutput[1];
        result.ActualRadius = (float)sOutput[2];
        // Reads the material name back from the unmanaged string built by MapMatl.
        if (FX.ValdanoAnalyticsOn) {
          ValdanoAnalytics.TBSRequest(partGuid, Marshal.PtrToStringAnsi(matlP.Name),
            thick, punchR, vBaseV, dieR, dieA, bendAngle.R2D().Round(3), kind, sSource[1]);
        }
      } catch (Exception eX) {
        // The fallback result is cached under the same key as a native one, so later identical
        // requests skip the library until a flush.
        if (!BA.Testing) {
          Log.OutL(eX.Message);
        }
        result = StdBendCalc.It.GetBendStaples(material, matlName, partGuid, thick, bendLen, bendAngle, punchR, punchA, dieV, dieR, dieA, kind);
      }
      Release(ref handle);
      // When the cache holds 250 entries, all of them are dropped before the new one is added. The
      // size therefore never exceeds 250.
      if (sCache.Count >= 250) {
        sCache.Clear();
      }
      sCache.Add(hash, result);
      return result;
    }

    /// <summary>
    /// Keyed by the Hash struct, using default struct equality over all its fields.
    /// </summary>
    private static readonly Dictionary<Hash, BendStaples> sCache = new();
    /// <summary>
    /// Cache key of rounded float inputs, the Material reference and the bend kind.
    /// </summary>
    private struct Hash {
      public Material Matl;
      public float Thick;
      public float BendLen;
      public float BendAngle;
      public float PunchR;
      public float PunchA;
      public float DieV;
      public float DieR;
      public float DieA;
      public EBendKind Kind;
    }

    /// <summary>
    /// Native calls must follow this order: a create call sets the handle, a calc call runs,
    /// get_data and get_info read the requested outputs, and release frees the handle.
    /// </summary>
    [DllImport(@"tbs_x64.dll", EntryPoint = "die_bending_free_create", CallingConvention = CallingConvention.Cdecl)]
    private static extern int AirBendInit(ref IntPtr handle, Workpiece workpiece, ToolSet tools,
                                          IMaterial material, ModuleType type);

    [DllImport(@"tbs_x64.dll", EntryPoint = "die_bending_free_calc_single", CallingConvention = CallingConvention.Cdecl)]
    private static extern int AirBendCalc(IntPtr handle, ETBSVar input, double value,
                                             ETBSVar[] desiredOutputs, uint desiredOutputCount);

    [DllImport(@"tbs_x64.dll", EntryPoint = "die_bending_free_calc_single_prebend", CallingConvention = CallingConvention.Cdecl)]
    private static extern int AirBendCalcFoldingPreBend(IntPtr handle, ETBSVar input, double value,
                                                       ETBSVar[] desiredOutputs, uint desiredOutputCount, TBS.EHemMethod method);

    [DllImport(@"tbs_x64.dll", EntryPoint = "die_bending_coin_create", CallingConvention = CallingConvention.Cdecl)]
    private static extern int CoiningInit(ref IntPtr handle, Workpiece workpiece, ToolSet tools,
                                          IMaterial material, ModuleType type);
    [DllImport(@"tbs_x64.dll", EntryPoint = "die_bending_coin_calc_single", CallingConvention = CallingConvention.Cdecl)]
    private static extern int CoiningCalc(IntPtr handle,
                                         ETBSVar[] desiredOutputs, uint desiredOutputCount);

    [DllImport(@"tbs_x64.dll", EntryPoint = "die_bending_fold_create", CallingConvention = CallingConvention.Cdecl)]
    private static extern int FoldingInit(ref IntPtr handle, Workpiece workpiece, ToolSet tools,
                                          IMaterial material, ModuleType type, TBS.EHemMethod method);

    [DllImport(@"tbs_x64.dll", EntryPoint = "die_bending_fold_calc_single", CallingConvention = CallingConvention.Cdecl)]
    private static extern int FoldingCalc(IntPtr handle,
                                         ETBSVar[] desiredOutputs, uint desiredOutputCount);

    /// <summary>
    /// Copies rowCount by columnCount doubles into the caller's buffer. Every call in this file
    /// asks for one row.
    /// </summary>
    [DllImport(@"tbs_x64.dll", EntryPoint = "get_data", CallingConvention = CallingConvention.Cdecl)]
    public static extern int GetData(IntPtr handle,
                                    double[] result_buffer,
                                    uint rowCount, uint columnCount);

    [DllImport(@"tbs_x64.dll", EntryPoint = "get_info", CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetInfo(IntPtr handle, Source[] source, uint count);


    /// <summary>
    /// Custom database maintenance calls. They return status codes that this class does not check.
    /// </summary>
    [DllImport(@"tbs_x64.dll", EntryPoint = "customdb_clear", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ResetCustom();

    [DllImport(@"tbs_x64.dll", EntryPoint = "customdb_import", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ImportCustom(string path, char delimiter = ',', char separator = '.', bool append = true);

    [DllImport(@"tbs_x64.dll", EntryPoint = "customdb_export", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ExportCustom(
#pragma warning disable CA1068
      string folder, char delimiter = ',', char separator = '.');
#pragma warning restore CA1068

    [DllImport(@"tbs_x64.dll", EntryPoint = "customdb_export_single_material", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ExportMatlCustom(
#pragma warning disable CA1068
      string material, string folder, char delimiter = ',', char separator = '.');
#pragma warning restore CA1068

    [DllImport(@"tbs_x64.dll", EntryPoint = "release", CallingConvention = CallingConvention.Cdecl)]
    public static extern int Release(ref IntPtr handle);

    [DllImport(@"tbs_x64.dll", EntryPoint = "customdb_copy", CallingConvention = CallingConvention.Cdecl)]
    public static extern int CopyCustom(string targetPath);

    [DllImport(@"tbs_x64.dll", EntryPoint = "customdb_replace", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ReplaceCustom(string sourceFilePath);

    /// <summary>
    /// Unmanaged copies of alias materials, keyed by TechName. Each one is a block allocated by
    /// AllocHGlobal, so an IMaterial.Alias field can point at it.
    /// </summary>
    private static readonly Dictionary<string, IntPtr> sMatlPtr = new();

    /// <summary>
    /// Clears cached results and both material maps. TBSCustomDB calls this after every successful
    /// edit.
    /// </summary>
    public static void FlushMatlCache() {
      sMatlPtr.Clear();
      sMatl.Clear();
      sCache.Clear();
    }

    /// <summary>
    /// A null material gives a zero pointer, meaning no alias. Otherwise the struct is marshalled
    /// into unmanaged memory once per TechName, carrying only name and tensile strength.
    /// </summary>
    private static IntPtr MapMatlPtr(Material matl) {
      if (matl == null) {
        return IntPtr.Zero;
      }
      string name = matl.TechName;
      if (!sMatlPtr.TryGetValue(name, out var ptr)) {
        IMaterial result = new() {
          Name = Marshal.StringToHGlobalAnsi(name),
          TensileStrength = matl.Tensile
        };
        ptr = Marshal.AllocHGlobal(Marshal.SizeOf(result));
        Marshal.StructureToPtr(result, ptr, false);
        sMatlPtr[name] = ptr;
      }
      return ptr;
    }

    private static readonly Dictionary<string, IMaterial> sMatl = new();

    /// <summary>
    /// If matlName matches any alternative name of the material, ignoring case, TechName becomes
    /// both the key and the name passed to the library. The alias comes from the material's
    /// BendAlias id. matl is dereferenced here, so it must not be null.
    /// </summary>
    private static IMaterial MapMatl(Material matl, string matlName, bool newStyle) {
      string name = matlName;
      if (matl.AltNames.Any(a => a.EqualsIC(name))) {
        name = matl.TechName;
      }
      if (!sMatl.TryGetValue(name, out var result)) {
        float tensile = matl.Tensile;
        if (BA.BoostCmd.IsNotBlank()) {
          tensile = matl.Tensile;
        }
        var aliasMatl = Material.FindById(matl.BendAlias);
        result = new IMaterial {
          Name = Marshal.StringToHGlobalAnsi(name),
          TensileStrength = tensile,
          Alias = MapMatlPtr(aliasMatl)
        };
        sMatl[name] = result;
      }
      return result;
    }
    #endregion
  }


  /// <summary>
  /// In-memory copy of the custom database. Errors holds the unknown material names collected while
  /// reading scenarios.
  /// </summary>
  public class TBSCustomDB {

    public List<TBSScenario> Scenarios = new();
    public List<TBSDatum> Datums = new();
    public List<string> Errors = new();
    /// <summary>
    /// Scenarios must be loaded first, because the per-scenario datum loading looks each id up in
    /// Scenarios.
    /// </summary>
    public static TBSCustomDB Get() {
      var result = GetScenarios();
      foreach (var s in result.Scenarios) {
        result.GetDatums(s.Id);
      }
      return result;
    }

    public static TBSCustomDB GetScenarios() {
      TBSCustomDB result = new TBSCustomDB();
      var a = TBSScenario.GetAll();
      result.Scenarios = a.Item1;
      result.Errors = a.Item2;
      return result;
    }

    /// <summary>
    /// Merges air bend, hem and coining datums for one scenario. The hem query uses ClosedHem,
    /// which also covers open hems in the private overload. An id of 0 adds nothing.
    /// </summary>
    public void GetDatums(int scenarioId) {
      MergeDatums(GetDatums(EBendKind.AirBend, scenarioId, Scenarios));
      MergeDatums(GetDatums(EBendKind.ClosedHem, scenarioId, Scenarios));
      MergeDatums(GetDatums(EBendKind.Coining, scenarioId, Scenarios));
    }

    /// <summary>
    /// The list entry is removed only if the database delete succeeds. A datum not already in the
    /// list is rejected without touching the database.
    /// </summary>
    public bool DeleteDatum(TBSDatum data) {
      if (data == null || !Datums.Contains(data)) {
        return false;
      }
      if (data.Delete()) {
        Datums.Remove(data);
        TBSBendCalc.FlushMatlCache();
        return true;
      }
      return false;
    }

    public bool DeleteScenario(TBSScenario scenario) {
      if (scenario == null || !Scenarios.Contains(scenario)) {
        return false;
      }
      if (scenario.Delete()) {
        Scenarios.Remove(scenario);
        TBSBendCalc.FlushMatlCache();
        return true;
      }
      return false;
    }

    /// <summary>
    /// Duplicates are judged by the list's equality test. After a successful insert, the list is
    /// rebuilt through TBSDatum.Sort.
    /// </summary>
    public bool AddDatum(TBSDatum data) {
      if (data == null || Datums.Contains(data)) {
        return false;
      }
      if (data.Insert()) {
        Datums.Add(data);
        Datums = TBSDatum.Sort(Datums);
        TBSBendCalc.FlushMatlCache();
        return true;
      }
      return false;
    }

    /// <summary>
    /// Returns the id assigned by Insert, or 0 on any rejection or failure.
    /// </summary>
    public int AddScenario(TBSScenario scenario) {
      if (scenario == null || Scenarios.Contains(scenario)) {
        return 0;
      }
      if (scenario.Insert()) {
        Scenarios.Add(scenario);
        Scenarios = TBSScenario.Sort(Scenarios);
        TBSBendCalc.FlushMatlCache();
        return scenario.Id;
      }
      return 0;
    }

     /// <summary>
     /// Returns null for id 0. Otherwise the id must belong to a scenario in the list, since the
     /// FirstOrDefault result is dereferenced. Datums equal to the default value are skipped.
     /// </summary>
     private static List<TBSDatum> GetDatums(EBendKind kind, int scenarioId, List<TBSScenario> scenarios) {
      if (scenarioId == 0) {
        return null;
      }
      var scenario = scenarios.Where(s => s.Id == scenarioId).FirstOrDefault();
      List<int> rows = new();
      List<TBSDatum> list = new();
      switch (kind) {
        case EBendKind.AirBend: {
          rows = scenario.GetDatumRows(EBendKind.AirBend);
          foreach (int row in rows) {
            var datum = TBSDatum.GetAsAirbend(row, scenarioId);
            if (!datum.Equals(default(TBSDatum))) {
              list.Add(datum);
            }
          }
          break;
        }
        case EBendKind.ClosedHem:
        case EBendKind.OpenHem: {
          rows = scenario.GetDatumRows(EBendKind.ClosedHem);
          foreach (int row in rows) {
            var datum = TBSDatum.GetAsFolding(row, scenarioId);
            if (!datum.Equals(default(TBSDatum))) {
              list.Add(datum);
            }
          }
          break;
        }
        case EBendKind.Coining: {
          rows = scenario.GetDatumRows(EBendKind.Coining);
          foreach (int row in rows) {
            var datum = TBSDatum.GetAsCoining(row, scenarioId);
            if (!datum.Equals(default(TBSDatum))) {
              list.Add(datum);
            }
          }
          break;
        }
      }
      return list;
    }

    /// <summary>
    /// Each incoming datum replaces every entry with the same Kind and RowId. The flag records that
    /// a replacement happened, and only when none did is the datum appended.
    /// </summary>
    private void MergeDatums(List<TBSDatum> list) {
      if (list == null) {
        return;
      }
      foreach (var datum in list) {
        bool newOne = false;
        for (int i = 0; i < Datums.Count; i++) {
          if (Datums[i].Kind == datum.Kind && Datums[i].RowId == datum.RowId) {
            Datums[i] = datum;
            newOne = true;
          }
        }
        if (!newOne) {
          Datums.Add(datum);
        }
      }
    }

    /// <summary>
    /// Filters the loaded datums by owning scenario id.
    /// </summary>
    public List<TBSDatum> GetDatumsById(int id) => Datums.Where(d => d.ScenarioId == id).ToList();
  }

  /// <summary>
  /// Id 0 marks a scenario not yet stored. Update refuses such a scenario, and Insert assigns the
  /// real id.
  /// </summary>
  public class TBSScenario {
    private string mMatl;
    private double mThickness, mPRadius, mVWidth, mDAngle, mDRadius;
    private int mId;

    public string Matl {
      get { return mMatl; }
      set { mMatl = value; }
    }
    public double Thickness {
      get { return mThickness; }
      set { mThickness = value; }
    }
    public double PRadius {
      get { return mPRadius; }
      set { mPRadius = value; }
    }
    public double VWidth {
      get { return mVWidth; }
      set { mVWidth = value; }
    }
    public double DAngle {
      get { return mDAngle; }
      set { mDAngle = value; }
    }
    public double DRadius {
      get { return mDRadius; }
      set { mDRadius = value; }
    }
    public int Id => mId;
    /// <summary>
    /// Zero values show as empty text.
    /// </summary>
    public string DAngleT => !DAngle.IsZero() ? DAngle.ToString() : "";
    public string DRadiusT => !DRadius.IsZero() ? DRadius.ToString() : "";

    // Default sorting method.
    public static List<TBSScenario> Sort(List<TBSScenario> list) {
      return list.OrderBy(s => s.Matl).ThenBy(s => s.Thickness).ToList();
    }
    /// <summary>
    /// The native iterator advances index, and the index left after each successful read becomes
    /// that scenario's Id. Errors other than NOT_EXISTING are reported and the read repeats.
    /// Unknown material names are localized and listed once each. When more than one is found, a
    /// localized "Unknown" entry is added, so two unknown names give three entries.
    /// </summary>
    public static Tuple<List<TBSScenario>, List<string>> GetAll() {
      var result = new List<TBSScenario>();
      int index = 0;
      int error = (int)TBS.EError.SUCCESS;
      var unknown = new List<string>();
      while (error != (int)TBS.EError.NOT_EXISTING) {
        // A fresh buffer is created for every read.
        var thisRow = TBS.ScenarioRow.CreateToRead();
        error = TBS.GetScenarioIterated(ref index, ref thisRow);
        switch (error) {
          case (int)TBS.EError.SUCCESS:
          case (int)TBS.EError.NOT_EXISTING:
            break;
          default:
            TBS.OutputError();
            continue;
        }
        if (error != (int)TBS.EError.NOT_EXISTING) {
          string matlName;
          var mt = Material.Find(thisRow.Matl, true);
          if (mt != null) {
            matlName = mt.Name;
          } else {
            matlName = thisRow.Matl;
            if (!unknown.Contains(thisRow.Matl.XL())) {
              unknown.Add(thisRow.Matl.XL());
            }
          }
          TBSScenario scenario = new(matlName, thisRow.Thickness, thisRow.PRadius, thisRow.VWidth, thisRow.DAngle, thisRow.DRadius, index);
          result.Add(scenario);
        }
      }
      if (unknown.Count > 1 && !unknown.Contains("Unknown".XL())) {
        unknown.Add("Unknown".XL());
      }
      return Tuple.Create(result, unknown);
    }

    /// <summary>
    /// kindRowId is passed by reference, and each successful read appends the id it holds
    /// afterwards. NOT_EXISTING ends the loop. Other errors are reported and the read repeats. The
    /// coining and fold buffers are filled, but only the row ids are returned.
    /// </summary>
    public List<int> GetDatumRows(EBendKind kind) {
      var resultRows = new List<int>();
      bool anotherRow = true;
      int kindRowId = 0;

      while (anotherRow) {
        int error = (int)TBS.EError.SUCCESS;
        switch (kind) {
          case EBendKind.AirBend: {
            error = TBS.GetAirbendRowsIterated(mId, ref kindRowId);
            break;
          }
          case EBendKind.Coining: {
            var row = TBS.BendingRow.CreateToRead(new[] { ETBSVar.BendDeduction, ETBSVar.BendDeductionEdge, ETBSVar.InnerRadius });
            error = TBS.GetCoiningRowsIterated(mId, ref kindRowId, row);
            break;
          }
          case EBendKind.ClosedHem:
          case EBendKind.OpenHem: {
            var row = TBS.FoldingRow.CreateToRead(new[] { ETBSVar.InnerRadius, ETBSVar.BendDeductionEdge });
            error = TBS.GetFoldRowsIterated(mId, ref kindRowId, ref row);
            break;
          }
        }
        switch (error) {
          case (int)TBS.EError.SUCCESS:
          case (int)TBS.EError.NOT_EXISTING:
            break;
          default:
            TBS.OutputError();
            continue;
        }
        if (error != (int)TBS.EError.NOT_EXISTING) {
          resultRows.Add(kindRowId);
          continue;
        }
        anotherRow = false;
      }
      return resultRows;
    }

    /// <summary>
    /// On success the native call's new id replaces mId. On failure mId is left unchanged and the
    /// error is reported.
    /// </summary>
    public bool Insert()
    {
      int scenarioID = 0;

      TBS.ScenarioRow row = TBS.ScenarioRow.CreateToWrite(this);

      int error = TBS.AddScenarioRow(ref scenarioID, row);

      if (error == (int)TBS.EError.SUCCESS) {
        mId = scenarioID;
        return true;
      }
      TBS.OutputError();
      return false;
    }

    public bool Delete() {
      int error = TBS.DeleteScenarioRow(Id);

      if (error == (int)TBS.EError.SUCCESS) {
        return true;
      }
      TBS.OutputError();
      return false;
    }

    /// <summary>
    /// Writes the current field values over the stored row with this Id.
    /// </summary>
    public bool Update() {
      if (mId == 0) {
        return false;
      }
      TBS.ScenarioRow row = TBS.ScenarioRow.CreateToWrite(this);

      int error = TBS.UpdateScenario(mId, row);

      if (error == (int)TBS.EError.SUCCESS) {
        return true;
      }
      TBS.OutputError();
      return false;
    }

    /// <summary>
    /// Compares field by field in declaration order. Sort uses only the first two keys, Matl and
    /// Thickness.
    /// </summary>
    public int CompareTo(TBSScenario other) {
      int order = Matl.CompareTo(other.Matl);
      if (order != 0) {
        return order;
      }
      order = Thickness.CompareTo(other.Thickness);
      if (order != 0) {
        return order;
      }
      order = PRadius.CompareTo(other.PRadius);
      if (order != 0) {
        return order;
      }
      order = VWidth.CompareTo(other.VWidth);
      if (order != 0) {
        return order;
      }
      order = DAngle.CompareTo(other.DAngle);
      if (order != 0) {
        return order;
      }
      order = DRadius.CompareTo(other.DRadius);
      if (order != 0) {
        return order;
      }
      return 0;
    }

    /// <summary>
    /// Still used by MakeDefault and Clone through their object initializers.
    /// </summary>
    private TBSScenario() { /* prevent code from using paramterless constructor */}

    public TBSScenario(string material, double thickness, double pRadius, double vWidth, double dAngle, double dRadius, int id) {
      mMatl = material;
      mThickness = thickness;
      mPRadius = pRadius;
      mVWidth = vWidth;
      mDAngle = dAngle;
      mDRadius = dRadius;
      mId = id;
    }

    /// <summary>
    /// Default scenario with Id 0, so it must be inserted before it can be updated. It uses the
    /// first name from FBoost.MatlNames.
    /// </summary>
    public static TBSScenario MakeDefault() {
      return new TBSScenario {
        mMatl = FBoost.MatlNames[0],
        mThickness = 2.0,
        mPRadius = 1.0,
        mVWidth = 12.0,
        mDRadius = 1.0,
        mDAngle = 30.0,
      };
    }

    /// <summary>
    /// The clone keeps the same Id, so calling Update on it overwrites the original's stored row.
    /// </summary>
    public TBSScenario Clone() {
      return new TBSScenario {
        mMatl = Matl,
        mThickness = Thickness,
        mPRadius = PRadius,
        mVWidth = VWidth,
        mDRadius = DRadius,
        mDAngle = DAngle,
        mId = Id
      };
    }
  }

}
