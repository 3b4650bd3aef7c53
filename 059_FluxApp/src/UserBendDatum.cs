using System.Collections.Generic;
using System.IO;
using System.Linq;
using static Flux.FX;
using System;

namespace Flux.App;

// Hold a single user airbending/folding/coining deduction entry.

// Store fields consistently with TBSBendCalc.
//  BAngle=0 for fold. BAngle (<0? rare) & DAngle=actual angle for bend; BAngle=DAngle for coin. 
//  DeductionT & E always positive.
//  IRadius=MAXVALUE means undefined, special default condition. Use IRadius=0 for 0 radius

class UserBendDatum : IComparable<UserBendDatum> {
  public UserBendDatum Clone() => new UserBendDatum { Matl = Matl, Thickness = Thickness, PRadius = PRadius, VWidth = VWidth, DRadius = DRadius,
    DAngle = DAngle, BAngle= BAngle, DeductionT = DeductionT, DeductionE = DeductionE, IRadius = IRadius, Coining = Coining };
  private UserBendDatum() { }
  public static UserBendDatum MakeDefault() {
    return new UserBendDatum { Matl = FBoost.MatlNames[0], Thickness = 2, PRadius = 1, VWidth = 12, DRadius = 1, DAngle = 30, BAngle = 90,
      Coining = false, DeductionE = 1.81f, DeductionT = 1.81f, IRadius = 1.5f
    };
  }
  /// <summary>
  /// Columns are looked up by header name, so column order in the file does not matter. A missing
  /// column or short row throws instead of returning null; Load catches that per line.
  /// </summary>
  public static UserBendDatum Make(string[] header, EKind e, string csv) { // returns null if error
    var w = csv.Split(',');
    string Field(string key) => w[header.IndexOf(key)];
    // Unparsable numbers become 0.
    float Number(string key) => Field(key).ToFloat(0);

    var a = new UserBendDatum {
      Matl = Field("material"), Thickness = Number("sheetThicknessMM"), PRadius = Number("punchRadiusMM"), VWidth = Number("dieWidthMM"), DRadius = Number("dieRadiusMM"),
      DAngle = Number("dieAngleDEG") };
    // First maps the CSV name to a known material name; the Boost-name lookups below may overwrite
    // it.
    var ma = Material.Find(a.Matl, true);// match cnc name to boostmodel name
    if (ma != null) a.Matl = ma.Name;
    if (!BA.BoostCmd.IsBlank()) { // CMC imports tech names, rare--8.2.7603 leave for now
      if (ma != null) {
        // Several alternate names can match; the first intersecting one wins.
        var s2 = ma.AltNames.Select(m1 => m1.ToUpper()).Intersect(FBoost.MatlNames.Select(m2 => m2.ToUpper())).FirstOrDefault(); // several could match (e.g. 6061-T4 Aluminum)
        if (!s2.IsBlank()) a.Matl = s2;
      } else {
        var y = FBoost.MatlNames.FirstOrDefault(m1 => m1.EqualsIC(a.Matl));
        if (!y.IsBlank()) a.Matl = y;
      }
    }
    switch (e) {
      case EKind.Bend:
        // File deductions are positive; they are stored negated, and DeductionTS/ES negate them
        // back on save.
        a.BAngle = Number("angleDEG"); a.IRadius = Number("radiusMM"); a.DeductionT = -Number("bendDeductionTanMM"); a.DeductionE = -Number("bendDeductionEdgeMM"); break;
      case EKind.Fold:
        // BAngle 0 is what makes Kind report Fold; DeductionT is left at its default.
        a.BAngle = 0; a.IRadius = Number("radiusMM"); a.DeductionE = -Number("bendDeductionEdgeMM"); break;
      case EKind.Coin:
        // BAngle equal to DAngle plus Coining true marks a coin entry.
        a.BAngle = a.DAngle = Number("dieAngleDEG"); a.IRadius = Number("radiusMM"); a.DeductionT = -Number("bendDeductionTanMM"); a.DeductionE = -Number("bendDeductionEdgeMM");
        a.Coining = true; break;
      default: throw new ArgumentOutOfRangeException(nameof(e));
    }
    return a;
  }

  public static List<UserBendDatum> Load() { // all custom bend deductions currently in Boost
    var tmp = DataDir + "/System/Tmp1";// export to temp and read
    // Clears leftovers from an earlier run so only this export's files are read.
    BA.DeleteDirectory(tmp);
    try {
      Directory.CreateDirectory(tmp);// 7.3179 (enool spinner) if this does not exist, the export fails because can't find prg process with same name ("?")
    } catch { } // ignore any error
    TBSBendCalc.ExportCustom(tmp, ',', '.');
    var a = new List<UserBendDatum>();
    // Relies on EKind order Bend, Fold, Coin to visit each kind once.
    for (var t = EKind.Bend; t <= EKind.Coin; ++t) {// for each kind of deduction
      string type = "airbending";
      switch (t) {
        case EKind.Fold: type = "folding"; break;
        case EKind.Coin: type = "coining"; break;
      }
      var fn = tmp + "/CustomDB_" + type + ".csv";
      if (File.Exists(fn)) {
        var ss = BA.ReadAllLines(fn); // allow comments
        // The header is the line just after "@data" and data rows follow it; with no "@data" line
        // the header is taken from the first line.
        var header = ss[ss.IndexOf("@data") + 1].Split(',').Select(a => a.Trim()).ToArray(); // disallows spaces, etc.--8.3.4
        for (int i = ss.IndexOf("@data") + 2; i < ss.Length; ++i)
          try { a.Add(Make(header, t, ss[i])); } catch { } // 8.2.7620 ignore a bad line like when Empty. 8.4.7648 ignore warning on overwrite
      }
    }
    try {// 8.3.4 ignore if delete fails
      Directory.Delete(tmp, true);
    } catch { }
    // Sort uses CompareTo, grouping entries by material, tooling and then angle.
    a.Sort();
    return a;
  }
  public static void Save(List<UserBendDatum> data) { // the wanted list

    // The file is created even when no rows are written; only files with rows are imported.
    bool WriteCSV(UserBendDatum.EKind e, string file) { // write a single bend kind to a csv file -- true if any rows written
      bool rows = false;
      using (var writer = new StreamWriter(file)) {
        string type, cols;
        switch (e) {
          case EKind.Fold: type = "folding"; cols = "bendDeductionEdgeMM,radiusMM,method"; break;

          case EKind.Coin: type = "coining"; cols = "bendDeductionTanMM,bendDeductionEdgeMM,radiusMM"; break;

          default: type = "airbending"; cols = "angleDEG,bendDeductionTanMM,bendDeductionEdgeMM,radiusMM"; break;
        }
        writer.WriteLine("technology,{0}", type);
        writer.WriteLine("@data");
        writer.WriteLine("material,sheetThicknessMM,punchRadiusMM,dieWidthMM,dieRadiusMM,dieAngleDEG" + ',' + cols);
        foreach (var d in data) {
          if (d.Kind != e) continue;
          // Same 0.105 threshold as the Method property, so saved method and displayed method
          // agree.
          int method = d.IRadius < 0.105 ? 1 : 0; // after checking IsMax, method n ot used if rad<0.1 and used if >=0.1, so which? set 1 (DINLike, which new CNC ver. actually uses) 8.5.

          var mat = d.Matl.ToLower(); // CNC accepts either case of boost names, so maybe matl name shows up in either case in file
          var ma = Material.Find(d.Matl, true);// if standard, export that name
          if (ma != null && ma.Standard) mat = ma.TechName.ToLower();

          // Numbers are written with the invariant culture; import is told ',' separates fields and
          // '.' is the decimal point.
          writer.Write(FormattableString.Invariant($"{mat},{d.Thickness},{d.PRadius},{d.VWidth},{d.DRadius},{d.DAngle},"));
          switch (e) {

            case EKind.Fold: writer.WriteLine(FormattableString.Invariant($"{d.DeductionES},{d.IRadius},{method}")); break;
            case EKind.Coin: writer.WriteLine(FormattableString.Invariant($"{d.DeductionTS},{d.DeductionES},{d.IRadius}")); break;
            default: writer.WriteLine(FormattableString.Invariant($"{d.BAngle},{d.DeductionTS},{d.DeductionES},{d.IRadius}")); break;
          }
          rows = true;
        }
      }
      return rows;
    }//WriteCSV
    // Existing custom deductions are reset first, so the list passed in replaces them entirely.
    TBSBendCalc.ResetCustom();
    var tmp = DataDir + "/System/Tmp1";
    Directory.CreateDirectory(tmp);
    for (var k = EKind.Bend; k <= EKind.Coin; ++k) {
      var file = $"{tmp}/{k}.csv";// a given bend kind saved here
      if (WriteCSV(k, file)) {
        var a = TBSBendCalc.ImportCustom(file, ',', '.', true);
        if (a != 0) Log.OutL($"Error {a} importing {k} deductions");
      }
    }
    // Cached bend results may reflect the old deductions.
    TBSBendCalc.It.FlushCache();
    BA.DeleteDirectory(tmp);
  }

  /// <summary>
  /// Compares only material and tooling fields, the keys that group entries together.
  /// </summary>
  public int PageCompare(UserBendDatum other) {
    int a = Matl.CompareTo(other.Matl);
    if (a != 0) return a;
    a = Thickness.CompareTo(other.Thickness);
    if (a != 0) return a;
    a = PRadius.CompareTo(other.PRadius);
    if (a != 0) return a;
    a = VWidth.CompareTo(other.VWidth);
    if (a != 0) return a;
    a = DRadius.CompareTo(other.DRadius);
    if (a != 0) return a;
    return DAngle.CompareTo(other.DAngle);
  }
  public int CompareTo(UserBendDatum other) {
    int a = PageCompare(other);
    if (a != 0) return a;
    a = BAngle.CompareTo(other.BAngle);
    if (a != 0) return a;
    a = IRadius.CompareTo(other.IRadius);
    if (a != 0) return a;
    // Orders coining after non-coining when every other field is equal.
    if (Coining != other.Coining) return Coining ? 1 : -1; // coining and non together in either order
    return 0;
  }

  // Properties

  public string DAngleT => !DAngle.IsZero() ? DAngle.ToString() : "";
  public string DRadiusT => !DRadius.IsZero() ? DRadius.ToString() : "";

  public string DeductionTS => (-DeductionT).ToS(4);
  public string DeductionES => (-DeductionE).ToS(4);

  public string Method => EnumExtensions.XL(IRadius < 0.105 ? EBendKind.DINLike : EBendKind.ThreeD);// "DIN-Like" : "3D Bending"

  /// <summary>
  /// Coining wins over BAngle; otherwise a zero BAngle means fold.
  /// </summary>
  public EKind Kind => Coining ? EKind.Coin : (!BAngle.IsZero() ? EKind.Bend : EKind.Fold);

  // Fields

  public string Matl { get; set; }
  public float Thickness { get; set; }
  public float PRadius { get; set; }
  public float VWidth { get; set; }
  public float DRadius { get; set; }
  public float DAngle { get; set; }
  public float BAngle { get; set; }
  public float DeductionT { get; set; }
  public float DeductionE { get; set; }
  public float IRadius { get; set; }
  public bool Coining { get; set; }

  public enum EKind { Bend, Fold, Coin }
}
