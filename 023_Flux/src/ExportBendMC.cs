/*
 * Exports a bend machine, loaded by its numeric id, to a folder holding bmachine.ini and the
 * model, decal and SAT files that the INI names. ExportTo drives the whole run: it loads the
 * mechanism tree, can fold drawn joint offsets into geometry shifts, then calls a fixed sequence
 * of Output methods. Each Output method picks an INI section and writes keys, copying any file a
 * key refers to. The methods share the machine, the tree, the INI writer and the target folder
 * through fields, so ExportTo must set these first. RemoveDuplicates runs last and merges
 * byte-identical files.
 */
using System;
using System.IO;
using System.Linq;
using static System.IO.Path;
using static Flux.BA;

namespace Flux;

public class ExportBendMC
{
  /// <summary>
  /// Only the machine is loaded here; the mechanism tree stays a dummy and the folder stays empty
  /// until ExportTo fills them.
  /// </summary>
  public ExportBendMC(int id)
  {
    BM = (BendMachine)AuCurl.Load("mc:" + id + "/machine.curl");
    M = Mechanism.Dummy;
    Dir = "";
  }

  /// <summary>
  /// Writes the machine as a folder that ImportBendMC reads back: bmachine.ini plus the model files
  /// of each mechanism. resetJAsDrawn folds the drawn joint offsets into the geometry shifts first.
  /// </summary>
  public void ExportTo(string folder, bool resetJAsDrawn)
  {
    // Dir must be set before any copy, since CopyMechFile and the decal copies build their target
    // paths from it.
    Dir = folder;
    Directory.CreateDirectory(Dir);
    using (var s = OpenRead($"mc:{BM.IdN}/mechanism.curl"))
      M = Mechanism.LoadFrom(s, $"mc:{BM.IdN}/");
    if (resetJAsDrawn)
      ResetJAsDrawn();
    string iniFile = Combine(Dir, "bmachine.ini");
    // Deleting the old file means the export starts from an empty INI rather than one left by an
    // earlier run.
    if (File.Exists(iniFile))
      File.Delete(iniFile);
    Ini = new IniFile(iniFile, "MacData");
    OutputMacData();
    OutputNCCode();
    // The third argument is the colour treated as default; a mechanism whose colour matches it
    // gets no Color key.
    OutputMechanism("Frame", false, Color32.White.ToString());
    OutputMechanism("Frame2", true, Color32.White.ToString());
    OutputMechanism("Frame3", true, Color32.White.ToString());
    OutputMechanism("DieBed", false, Color32.White.ToString());
    OutputMechanism("DieRail", false);
    OutputMechanism("HemTable", true);
    OutputMechanism("DieBed2", true, Color32.White.ToString());
    OutputMechanism("DieRail2", true);
    OutputMechanism("Beam", false);
    OutputMechanism("Beam2", true);
    OutputBGSystem();
    OutputClamps();
    OutputBendGuard();
    OutputMechanism("BendGuardCover", true);
    OutputACBDisk();
    OutputACBLaser();
    // The laser mechanisms are requested only when the machine has a laser; the other optional
    // ones are always requested and skipped quietly if absent.
    if (BM.HasACBLaser)
    {
      OutputMechanism("ACBLaserF", true);
      OutputMechanism("ACBLaserR", true);
      OutputMechanism("ACBLaserRail", true, Color32.White.ToString());
    }
    OutputMechanism("SSRail", true, Color32.White.ToString());
    OutputMechanism("SSWagon", true, Color32.White.ToString());
    OutputMechanism("SSTable", true);
    OutputMaterials();
    OutputToolMap();
    OutputSATFiles();
    // This must stay last because it reads back every file already written to the folder.
    RemoveDuplicates();
  }

  const int Version = 1;
  readonly BendMachine BM;
  Mechanism M;
  IniFile Ini;
  string Dir;

  /// <summary>
  /// True only for the kinematic strings that BGMechs maps; any other value gives null.
  /// </summary>
  public bool CanExport => BGMechs != null;

  void CopyMechFile(string file, string outfile)
  {
    string infile = "mc:" + BM.IdN + "/" + file;
    string OutFile = Dir + "/" + outfile;
    CopyFile(infile, OutFile, false);

    // The crash variant is derived by name, e.g. beam.mesh becomes beam.crash.mesh, and it is
    // copied as optional.
    infile = infile.Replace(".mesh", ".crash.mesh").Replace(".geo", ".crash.geo");
    OutFile = OutFile.Replace(".mesh", ".crash.mesh").Replace(".geo", ".crash.geo");
    CopyFile(infile, OutFile, true);
  }

  /// <summary>
  /// A missing optional source returns silently; a missing required one is reported and the export
  /// goes on without throwing.
  /// </summary>
  static void CopyFile(string infile, string outfile, bool optional)
  {
    var si = OpenRead(infile);
    if (optional && si == null)
      return;
    else if (si == null)
    {
      Error("File " + infile + " missing");
      return;
    }
    // The whole stream is read into one buffer sized by its Length.
    var buf = new byte[(int)si.Length];
    si.ReadExactly(buf, 0, buf.Length);
    File.WriteAllBytes(outfile, buf);
  }

  static void Error(string s)
  {
    // Only prints to the console; callers keep running after an error.
    Console.WriteLine();
    Console.WriteLine(s);
  }

  void OutputACBDisk()
  {
    if (!BM.HasACBDisk)
      return;

    var X = BM.ACB;
    Ini["ACB"].Set("MinDistBetween", X.MinDistBetween).Set("MaxDiskMeasures", X.MaxDiskMeasures);
    Ini.Set("MinDistToCrowning", X.MinDistToCrowning).Set("MaxDistCrowningToCenter", X.MaxDistCrowningToCenter);
    // ACBClassic is written only when false, so its absence means true.
    if (!BM.HasACBClassic)
      Ini.Set("ACBClassic", false);
    Ini.Set("ACBWireless", BM.HasACBWireless);
  }

  void OutputACBLaser()
  {
    if (!BM.HasACBLaser)
      return;
    Ini["ACB"].Set("MaxLaserMeasures", BM.ACB.MaxLaserMeasures);
  }

  void OutputBGSystem()
  {
    // Rails with geometry share the BGSystem section as Model, Model2 and so on.
    OutputMechanisms("BGSystem", Vector3.Zero,
                     "BGSystem", "BGRailFront", "BGRailBack", "BGYRail1", "BGYRail2");
    // MinXSpacing is taken only from the first gauge's gap.
    Ini["BGSystem"].Set("Count", BM.BGCount).Set("MinXSpacing", BM.Gauges[0].GapToNext).Set("BGSystem", BM.BGSystem);
    Ini.Set("Kinematic", BM.BGKinematic);
    if (BM.BGSystem == BendMachine.EBGSystem.T5Axis)
      Ini.Set("MaxYDiff", BM.BGMaxYDiff);
    // Each axis mechanism named by BGMechs is written to its own section.
    BGMechs.SplitCSV(',').ForEach(a => OutputMechanism(a, false, Color32.White.ToString()));
  }

  void OutputBendGuard()
  {
    if (!BM.HasBendGuard)
      return;
    OutputMechanism("BendGuard");
    Ini["BendGuard"].Set("BeamWidth", BM.BendGuardBeamWidth);
  }

  void OutputClamps()
  {
    if (!BM.HasPunchClamps)
      return;
    var Clamp = BM.Clamp;
    Ini["Clamp"].Set("Count", Clamp.Count).Set("MinPitch", Clamp.MinPitch).Set("Pitch", Clamp.Pitch);

    // Passing "Clamp" as the output name renames the copy, e.g. parts/clamp.mesh becomes
    // Clamp.mesh.
    OutputGeometry("", BM.Clamp.Geometry, Vector3.Zero, "Clamp");
  }

  void OutputFileGeometry(string suffix, FileGeometry fg, Vector3 vec, string outFileName = null)
  {
    // The source extension is kept; with no override, parts/beam.mesh gives beam.mesh.
    string outFile = (outFileName ?? GetFileNameWithoutExtension($"{fg.File}")) + GetExtension(fg.File);

    CopyMechFile(fg.File, outFile);
    Ini.Set($"Model{suffix}", outFile);
    // The caller's offset is added to the stored shift, and Shift is written only when the sum is
    // nonzero.
    var shft = fg.Shift + vec;
    if (!shft.IsZero)
      Ini.Set($"Shift{suffix}", shft);
  }

  void OutputGeometry(string suffix, GeometrySource geom, Vector3 vec, string outFileName = null)
  {
    // A null geometry or an unknown type writes nothing.
    if (geom is FileGeometry fg)
    {
      OutputFileGeometry(suffix, fg, vec, outFileName);
      return;
    }
    else if (geom is XExtrudedGeometry xg)
    {
      OutputXExtrudeGeometry(suffix, xg, vec, outFileName);
      return;
    }
    else if (geom is MultiGeometry mg)
    {
      // Items get the suffixes "", "2", "3" and so on, and they keep their own file names because
      // the override is dropped.
      for (int i = 1; i <= mg.Items.Length; i++)
      {
        string suf = i == 1 ? "" : $"{i}";
        OutputGeometry(suf, mg.Items[i - 1], vec, null);
      }
    }
  }

  void OutputMacData()
  {
    Ini.Set("ID", BM.IdN)
      .Set("Brand", BM.Brand)
      .Set("Name", BM.Name)
      .Set("NCName", BM.NCName)
      .Set("Wibu", BM.EPost)
      .Set("OpenHeight", BM.OpenHeight)
      .Set("ClosedHeight", BM.ClosedHeight)
      .Set("DieRefHeight", BM.DieRefHeight, 100)
      .Set("TableLength", BM.TableLength)
      .Set("NCXCenter", BM.NCXCenter, BM.TableLength / 2d)
      .Set("Tonnage", BM.Tonnage)
      .Set("MinTonnageFactor", BM.MinTonnageFactor, 0.04)
      .Set("PunchValency", BM.PunchValency.ToCSV(",", "'"))
      .Set("DieValency", BM.DieValency.ToCSV(",", "'"));
    // These flags are written only when set, as 1.
    if (BM.UseProgramNo)
      Ini.Set("UseProgramNo", 1);
    if (BM.HasPilzSafety)
      Ini.Set("PilzSafety", 1);
    if (!BM.CanAutoFlipTool)
      Ini.Set("DontAutoFlipTool", 1);
    Ini.Set("Version", Version);
  }

  void OutputMaterials()
  {
    Ini["Materials"].Set("Names", BM.Materials.ToCSV(",", "'"));
    // Each material map entry becomes a key in the Materials section.
    foreach (var kvp in BM.MaterialMap)
      Ini.Set(kvp.Key, kvp.Value);
  }

  void OutputMechanism(string name, Vector3 shift, bool optional = false, string defColor = null, string geomFileName = null,
                       int variant = 0)
  {
    var mech = M.FindChild(name);
    if (mech == null)
    {
      if (!optional)
        Error($"Mechanism {name} missing");
      return;
    }

    Ini.Section = name;
    // Variant 2, for example, uses Variants[1] and writes to a section such as Beam.VarB.
    if (variant > 0)
    {
      mech = mech.Variants[variant - 1];
      char ch = (char)('A' + variant - 1);
      Ini.Section = $"{name}.Var{ch}";
    }

    // A mechanism without geometry gets a Nil colour, and the check below keeps Color from being
    // written for it.
    if (mech.Geometry == null)
      mech.Color = Color32.Nil;

    OutputGeometry("", mech.Geometry, shift, geomFileName);
    if (defColor != null)
    {
      // The colour is compared with the default without regard to case, and Color is written only
      // when they differ.
      if (!mech.Color.ToString().EqualsIC(defColor) && mech.Geometry != null)
        Ini.Set("Color", mech.Color);
    }
    if (!mech.JAsDrawn.IsZero())
      Ini.Set("JAsDrawn", mech.JAsDrawn);
    if (mech.ChildsCollider)
      Ini.Set("ChildsCrash", true);
    if (mech.ParentsCollider)
      Ini.Set("ParentsCrash", true);
    if (mech.Decal != null)
    {
      var fn = GetFileName(mech.Decal.File);
      Ini.Set("Decal", fn).Set("DecalPos", mech.Decal.CS.Org).Set("DecalScale", mech.Decal.Scale.Round(3));
      // Paths starting with wad: are copied as given; other paths are resolved inside the machine
      // store, and the INI records only the bare file name.
      if (mech.Decal.File.StartsWith("wad:"))
        CopyFile(mech.Decal.File, Dir + "/" + fn, false);
      else
        CopyFile($"mc:{BM.IdN}/{mech.Decal.File}", Dir + "/" + fn, false);
    }
    if (mech.Decal2 != null)
    {
      var fn = GetFileName(mech.Decal2.File);
      Ini.Set("Decal2", fn).Set("Decal2Pos", mech.Decal2.CS.Org).Set("Decal2Scale", mech.Decal2.Scale.Round(3));
      if (mech.Decal2.File.StartsWith("wad:"))
        CopyFile(mech.Decal2.File, Dir + "/" + fn, false);
      else
        CopyFile($"mc:{BM.IdN}/{mech.Decal2.File}", Dir + "/" + fn, false);
    }

    // Each variant gets its own section after the base one; the check on variant == 0 stops
    // recursion into further variants. The section is saved and restored because the recursive
    // calls change it.
    if (mech.Variants != null && variant == 0)
    {
      var section = Ini.Section;
      for (int i = 0; i < mech.Variants.Length; i++)
        OutputMechanism(name, shift, optional, defColor, geomFileName, i + 1);
      Ini.Section = section;
    }
  }

  void OutputMechanism(string name, bool optional = false, string defColor = null, string geomFileName = null) =>
    OutputMechanism(name, Vector3.Zero, optional, defColor, geomFileName);

  void OutputMechanisms(string section, Vector3 vec, params string[] mechs)
  {
    // n counts only mechanisms that have geometry, so the suffixes have no gaps; a single
    // SkipCollisions flag marks the whole section.
    var n = 1;
    var skip = false;
    foreach (var name in mechs)
    {
      var mech = M.FindChild(name);
      if (mech?.Geometry != null)
      {
        skip |= mech.SkipCollisions;
        Ini.Section = section;
        string suf = n == 1 ? "" : n.ToString();
        OutputGeometry(suf, mech.Geometry, vec, null);
        if (!mech.Color.IsNil)
          Ini.Set("Color", mech.Color);
        n++;
      }
    }
    if (skip)
      Ini.Set("SkipCrash", true);
  }

  void OutputNCCode()
  {
    // Type is the post name with its extension removed.
    Ini["NCCode"].Set("Type", GetFileNameWithoutExtension(BM.Post)).Set("Extension", BM.NCExtension).Set("ControlType", BM.ControlType);
  }

  void OutputSATFiles()
  {
    // Writes the generated SAT text to name.sat and records that file name under the key name.
    void CopySAT(BendMachine.ESATModel sat, string name)
    {
      Ini.Set(name, name + ".sat");
      File.WriteAllText(Dir + "/" + name + ".sat", BM.GetSATModel(sat));
    }

    if (!BM.UseSATFiles)
      return;

    Ini.Section = "SATFiles";
    CopySAT(BendMachine.ESATModel.Base, "Base");
    CopySAT(BendMachine.ESATModel.Beam, "Beam");
    CopySAT(BendMachine.ESATModel.IAxis, "IAxis");
    // A single gauge gets one model called BG; any other count writes BG1 and BG2.
    if (BM.BGCount == 1)
      CopySAT(BendMachine.ESATModel.BG1, "BG");
    else
    {
      CopySAT(BendMachine.ESATModel.BG1, "BG1");
      CopySAT(BendMachine.ESATModel.BG2, "BG2");
    }
  }

  void OutputToolMap()
  {
    var tm = BM.ToolMap;
    // An empty map writes no ToolMap section.
    if (tm.Count == 0)
      return;
    // A Valdano tool map equal to the standard map for its NC extension is left out of the file.
    if (BM is { IsValdano: true, NCExtension: "dlc" } && tm.EQ(BendMachine.GetStdToolmap("valdano-dlc")))
      return;
    if (BM is { IsValdano: true, NCExtension: "dld" } && tm.EQ(BendMachine.GetStdToolmap("valdano-dld")))
      return;

    Ini.SetSection("ToolMap");
    foreach (var kvp in tm)
      Ini.Set(kvp.Key, kvp.Value);
  }

  /// <summary>
  /// Every file in the folder, the INI included, is compared with each earlier one. When two match,
  /// the later file is deleted and the first INI line ending with its name is repointed, e.g.
  /// Model=b.mesh becomes Model=a.mesh. All contents are read up front, so the comparisons use data
  /// loaded before any deletion.
  /// </summary>
  void RemoveDuplicates()
  {
    Ini.Flush();
    string[] lines = ReadAllLines(Ini.Filename);
    string[] files = Directory.GetFiles(GetDirectoryName(Ini.Filename));
    byte[][] datas = files.Select(File.ReadAllBytes).ToArray();
    for (int i = 1; i < files.Length; i++)
    {
      for (int j = 0; j < i; j++)
        if (datas[i].SequenceEqual(datas[j]))
        {
          var fn1 = GetFileName(files[i]);
          var fn2 = GetFileName(files[j]);
          var line = lines.FirstOrDefault(a => a.EndsWithIC(fn1));
          if (line != null)
          {
            int n = lines.IndexOf(line);
            lines[n] = line.Replace(fn1, fn2);
          }
          DeleteFile(files[i]);
        }
    }
    // The repointed lines are written back after all deletions.
    File.WriteAllLines(Ini.Filename, lines);
  }

  /// <summary>
  /// A tree with a nonzero drawn offset, and with no rotating joint or socket anywhere in it, is
  /// moved back along its joint vector and its offset is zeroed. For example, JVector (0,0,1) with
  /// JAsDrawn 50 shifts every geometry in that tree by (0,0,-50).
  /// </summary>
  void ResetJAsDrawn()
  {
    foreach (var m in M.EnumTree)
    {
      if (m.JAsDrawn.IsZero())
        continue;
      if (m.EnumTree.Any(a => a.Joint == Mechanism.EJoint.Rotate))
        continue;
      if (m.EnumTree.Any(a => !a.Sockets.IsBlank()))
        continue;

      var shift = m.JVector * -m.JAsDrawn;
      m.JAsDrawn = 0;
      foreach (var a in m.EnumTree)
        ShiftGeometry(a.Geometry, shift);
    }
  }

  static void ShiftGeometry(GeometrySource gs, Vector3 shift)
  {
    // Null is ignored, items are shifted recursively, and any other geometry type throws.
    if (gs == null)
      return;
    if (gs is FileGeometry fg)
      fg.Shift += shift;
    else if (gs is XExtrudedGeometry xg)
      xg.Shift += shift;
    else if (gs is MultiGeometry mg)
      mg.Items.ForEach(a => ShiftGeometry(a, shift));
    else
      throw new BadCaseException(gs.GetType().Name);
  }

  static string ToS(object obj)
  {
    // Arrays become comma-separated values with quotes; other objects use ToString.
    if (obj is Array arr)
      return arr.ToObjArray().ToCSV(",", "'");
    return obj.ToString();
  }

  /// <summary>
  /// Every ':' in the range text becomes ','.
  /// </summary>
  static string ToS(DRange dr) => dr.ToString().Replace(':', ',');

  /// <summary>
  /// Maps the kinematic string to the mechanism names for the gauge axes, e.g. Y.Z.X1.X2 gives
  /// BG1Y,BG1Z,BG1X,BG2X.
  /// </summary>
  string BGMechs =>
    BM.BGKinematic == "X1.Z1.Y1" ? "BG1X,BG1Z,BG1Y" :
    BM.BGKinematic == "Y.Z.X1.X2" ? "BG1Y,BG1Z,BG1X,BG2X" :
    BM.BGKinematic == "Z.Y.X1.X2" ? "BG1Z,BG1Y,BG1X,BG2X" :
    BM.BGKinematic == "Y.Z.X1.YAux.X2" ? "BG1Y,BG1Z,BG1X,BGYDiff,BG2X" :
    BM.BGKinematic == "Y.Z.Rail.X1.X2" ? "BG1Y,BG1Z,BGXRail,BG1X,BG2X" :
    BM.BGKinematic == "Y.Z.Rail.X1.YAux.X2" ? "BG1Y,BG1Z,BGXRail,BG1X,BGYDiff,BG2X" :
    BM.BGKinematic == "X1.Y1.Z1.X2.Y2.Z2" ? "BG1X,BG1Y,BG1Z,BG2X,BG2Y,BG2Z" :
    BM.BGKinematic == "X1.Z1.Y1.X2.Z2.Y2" ? "BG1X,BG1Z,BG1Y,BG2X,BG2Z,BG2Y" :
    BM.BGKinematic == "Floating" ? "BG1X,BG1Y,BG1Z,BG2X,BG2Y,BG2Z" : null;

  void OutputXExtrudeGeometry(string suffix, XExtrudedGeometry xg, Vector3 vec, string outFileName = null)
  {
    string outFile = (outFileName ?? GetFileNameWithoutExtension($"{xg.File}")) + GetExtension(xg.File);
    Ini.Set($"Model{suffix}", outFile);
    // Only the first span is exported, with the keys written before the file is copied.
    Ini.Set($"XSpan{suffix}", ToS(xg.Spans[0]));
    var shft = xg.Shift + vec;
    if (!shft.IsZero)
      Ini.Set($"Shift{suffix}", shft);
    CopyMechFile(xg.File, outFile);
  }
}
