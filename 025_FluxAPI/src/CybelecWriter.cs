/*
 * Builds a Cybelec program as text from a part's bend technology and hands it to the external
 * annotate-c.exe, which turns it into the controller file named by the part's code file name.
 * GenerateText writes four sections: piece data, one element per bend step, the die mounts and the
 * punch mounts. It can also package one rendered JPG per bend into a .img file. All output goes
 * through a single StringWriter, so each instance should produce one program. AdjustBGPos fills
 * the backgauge offset and name caches that the bend loop reads later.
 */
namespace Flux.API {
  class CybelecWriter {
    readonly BendTech mTech;
    readonly PartInfo mInfo;
    readonly BendMachine mMC;
    /// <summary>
    /// Backgauge surface names keyed by surface number; AdjustBGPos fills it, taken from machine
    /// extras and falling back to the surface number as text.
    /// </summary>
    readonly Dictionary<int, string> mBGNames =
      new Dictionary<int, string>();
    /// <summary>
    /// Backgauge X/Y/Z offsets per surface, read once from the machine's "BGS{n}Offset" extra and
    /// then reused.
    /// </summary>
    readonly Dictionary<int, double[]> mBGAdjust =
      new Dictionary<int, double[]>();

    readonly StringWriter mSW = new StringWriter();

    public CybelecWriter(Part part) {
      mTech = part.BendTech;
      mInfo = part.Info;
      mMC = mTech.Machine;
    }

    /// <summary>
    /// In testing mode the text is returned without touching disk; otherwise the program is written
    /// to a temporary .cxf, converted, and 0 is returned.
    /// </summary>
    public object Generate() {
      var text = GenerateText();
      string far = mInfo.CodeFileName;
      string far_cxf = Path.ChangeExtension(far, ".cxf");
      string local = BA.GetLocalFile("");
      string com = FX.DataDir + @"\System";

      if (BA.Testing) return text;

      File.WriteAllText(far_cxf, text);

      // note: cannot specify output dir, hardcoded to base file's dir
      int exitcode;
      FX.RunHiddenCommandLineApp(BA.GetLocalFile("annotate-c.exe"),
        $"\"{far_cxf}\" \"{far}\" \"{com}\"", out exitcode, workingdir: local);
      // Exit codes -2 and -1 get their own localized messages, and any other nonzero code is
      // reported as its number; the temporary .cxf is deleted either way.
      if (exitcode != 0) {
        var exitmsg = exitcode == -2
          ? MiscExtensions.XL(3008)
          : exitcode == -1
            ? MiscExtensions.XL(3007)
            : exitcode.ToString();

        Sys.Out(EOut.Error, 3006, exitmsg);
      }

      BA.DeleteFile(far_cxf);

      return 0;
    }

    /// <summary>
    /// Counts output elements as one per bend, or one per bump step when bumping, so bends with 0
    /// and 5 bump steps give 1 + 5 = 6. This must match the element count that the Seq_k loop
    /// writes.
    /// </summary>
    int GetModevaSteps() {
      var sum = 0;
      for (var p = 0; p < mTech.BendCount; p++) {
        var op = mTech.Ops[p];
        sum += Math.Max(op.BumpSteps, 1);
      }
      return sum;
    }

    string GenerateText() {
      // header
      Out("4 SECTIONS;");

      // section seq_0 (piece geometry)
      var lines = new[] {
        "SECTION Seq_0;",
        "6 FIELDS; {of 154}",
        "  Epaisseur R;",
        "      Sigma R;",
        " PieceLevel B;",
        " Matr_num_1 A;",
        " Poin_num_1 A;",
        "    Matiere B;",
        "1 ELEMENTS;",
      };
      lines.ForEach(Out);

      Out($"{{  Thickness[  1]=}}  {mInfo.Thickness};");
      Out($"{{    Tensile[  1]=}}  {mInfo.Tensile};");
      Out("{ PieceLevel[  1]=} 2;");

      var die = mTech.Setup.Mounts.FirstOrDefault(a => a.Tool is BDie);
      var punch = mTech.Setup.Mounts.FirstOrDefault(a => a.Tool is BPunch);
      Out("{        Die[  1]=} '" + RemapTool(die, false) + "';");
      Out("{      Punch[  1]=} '" + RemapTool(punch, false) + "';");

      var mat = mMC.MaterialMap.SafeGet(mInfo.MatlName, "0");
      Out("{    Matiere[  1]=} " + mat + ";");
      Out("ENDEL");

      // section seq_k (bends)
      lines = new[] {
        "SECTION Seq_k;",
        "24 FIELDS; {of 270}",
        "  Rayon_int R;",
        " Matr_seq_k A;",
        " Poin_seq_k A;",
        "    Largeur R;",
        "      Alpha R;",
        "   Pli_type B;",
        "      Axe_X R;",
        "     Axe_X2 R;",
        "      Axe_R R;",
        "     Axe_R2 R;",
        "     Axe_Z1 R;",
        "     Axe_Z2 R;",
        "     Axe_Y1 R;",
        "     Axe_Y2 R;",
        "    Recul_X R;",
        "  Pt_m_haut R;",
        "   BASupApp A;",
        "    PosTole R;",
        "    Bombage I;",
        "    CtrlPli B;",
        "  VarPCTCor R;",
        "  DownPourc R;",
        "    UpPourc R;",
        " PourcPVRem R;",
      };
      // workaround Axe_X1 read-only in manual
      var yAbs = mMC.Extra.SafeGet("YAxisAbsolute", "0.0").ToDouble();
      var zAbs = mMC.Extra.SafeGet("ZAxisAbsolute", "0.0").ToDouble();

      // With an absolute Y axis, the Axe_X2 field header (index 9) is replaced by Axe_X1.
      if (yAbs == 1.0)
        lines[9] = "     Axe_X1 R;";

      lines.ForEach(Out);
      var k = 0;

      Out($"{GetModevaSteps()} ELEMENTS;");
      for (var p = 0; p < mTech.BendCount; p++) {
        var op = mTech.Ops[p];
        var steps = Math.Max(op.BumpSteps, 1);

        for (var i = 0; i < steps; i++) {
          // pos numbers elements consecutively across all bends and their bump steps, starting at
          // 1.
          var pos = ++k;

          // bend value affects index of BGLength dim, adjust before
          Out($"{{ BendRadius[  {pos}]=}}  {(steps > 1 ? mInfo.Thickness : op.Radius)};");

          bool hem = op.Method is "ClosedHem" or "OpenHem";
          Out($"{{      Die_k[  {pos}]=}} '{RemapTool(die, hem)}';");
          Out($"{{    Punch_k[  {pos}]=}} '{RemapTool(punch, false)}';");
          Out($"{{ BendLength[  {pos}]=}}  {op.BendLength.Round(3)};");

          // Pli_type is 1 for a hem prebend and 2 for other bends; hems override it to 4 below and
          // have no angle.
          var type = op.IsHemPrebend ? 1 : 2;

          if (hem) {
            Out($"{{      Angle[  {pos}]=}}  UNDEF;");
            type = 4;
          }
          else {
            // controller doesn't apply angular adjust, so do it manually
            var ang = op.IntAngle;
            // Bumping spreads the bend over the steps, and the first and last steps take half
            // shares. For IntAngle 90 and 3 steps the share is 45, so the angles are 157.5, 135
            // and 157.5, which deflect 22.5 + 45 + 22.5 = 90 degrees in total.
            if (steps > 1) {
              ang = (180.0 - op.IntAngle) / (steps - 1);
              if (i == 0 || i == steps - 1) ang /= 2.0;

              ang = 180.0 - ang;
            }
            Out($"{{      Angle[  {pos}]=}}  {ang};");
          }

          Out($"{{   Pli_type[  {pos}]=}}  {type};");

          var bg1 = op.BGData[0];
          var bg2 = op.BGData[1];

          var p1 = bg1.Position;
          var p2 = bg2.Position;
          var s1 = bg1.Surface;
          var s2 = bg2.Surface;

          // Both gauges are forced onto one surface so that the same offset and BGFace name apply
          // to both fingers.
          if (s1 != s2) s1 = s2 = 0; // avoid adjust mismatch
          if (s1 < 0) s1 = 0; // base bg is invalid? default back surface
          if (s2 < 0) s2 = 0; // FlatBG only supported on front/back

          // This call also caches the surface name that the BGFace line reads from mBGNames[s1],
          // so it must come before that lookup.
          p1 = AdjustBGPos(p1, s1);
          p2 = AdjustBGPos(p2, s2);

          var y1 = p1.Y;
          var y2 = p2.Y;

          // Each bump step moves the gauges back in even fractions of the flat width. With
          // FlatWidth 10 and 3 steps the shifts are 0, 5 and 10.
          if (steps > 1) {
            var adjust = op.FlatWidth * i / (steps - 1);

            y1 -= adjust;
            y2 -= adjust;
          }

          // compensate for machine axis settings
          if (yAbs == 1.0) y2 -= y1;
          if (zAbs == 1.0) p2 = new Point3(p2.X, p2.Y, p2.Z - p1.Z);

          Out($"{{      BG1.Y[  {pos}]=}}  {y1.Round(3)};");
          Out($"{{      BG2.Y[  {pos}]=}}  {y2.Round(3)};");
          Out($"{{      BG1.Z[  {pos}]=}}  {p1.Z.Round(3)};");
          Out($"{{      BG2.Z[  {pos}]=}}  {p2.Z.Round(3)};");
          Out($"{{      BG1.X[  {pos}]=}}  {p1.X.Round(3)};");
          Out($"{{      BG2.X[  {pos}]=}}  {p2.X.Round(3)};");
          // beam pos
          Out($"{{     Beam.1[  {pos}]=}}  UNDEF;");
          Out($"{{     Beam.2[  {pos}]=}}  UNDEF;");
          Out($"{{ BGPullback[  {pos}]=}}  {bg1.Retraction.Y.Round(3)};");


          var s = op.Settings;

          var opening = op.OpenStroke;
          // Intermediate bump steps open only to thickness + 6; the last step uses the operation's
          // own open stroke.
          if (steps > 1 && i < steps - 1)
            opening = (float)(mInfo.Thickness + 6.0);

          Out($"{{    Opening[  {pos}]=}}  {opening};");

          var face = mMC.Extra.SafeGet("BASupApp", "0");
          var md = mBGNames[s1];
          Out($"{{     BGFace[  {pos}]=}} '{(md.IsBlank() ? face : md)}';");
          // Sheet position is the left end of the bend line, its centre minus half the bend
          // length.
          Out($"{{   SheetPos[  {pos}]=}}  {(op.XPosition - op.BendLength/2.0).Round(3)};");
          Out($"{{   Crowning[  {pos}]=}}  UNDEF;");
          Out($"{{    CtrlPli[  {pos}]=}}  0;");
          Out($"{{   VarPCTCor[ {pos}]=}}  {s.RamPinchCorrect};");

          // Speeds are rescaled by 100 / BendSpeed and clamped. With BendSpeed 50 and RamVPinch 30
          // the result is 60; opening may reach 300.
          var factor = 1.0f / op.BendSpeed * 100.0f;
          Out($"{{   DownPourc[ {pos}]=}}  {(s.RamVPinch * factor).Clamp(1, 100)};");
          Out($"{{     UpPourc[ {pos}]=}}  {(s.RamVDecompress * factor).Clamp(1, 100)};");
          Out($"{{  PourcPVRem[ {pos}]=}}  {(s.RamVOpen * factor).Clamp(1, 300)};");
          Out("ENDEL");
        }
      }

      // tool data
      lines = new[] {
        "SECTION DefMPstPce;",
        "4 FIELDS;",
        " OutMPstPce A;",
        " PosMPstPce R;",
        " LrgMPstPce R;",
        " InvMPstPce B;",
      };
      lines.ForEach(Out);

      var dies = mTech.Setup.Mounts.Where(a => a.Tool is BDie).ToList();
      Out($"{dies.Count} ELEMENTS;");
      // The element count is written even when there are no dies, but then no element blocks
      // follow.
      if (die != null)
        foreach (var (p, ii) in dies.Numbered()) {
          var pos = (ii + 1).ToString();
          Out($"{{        Die[  {pos}]=}} '{RemapTool(p, false)}';");
          Out($"{{     DiePos[  {pos}]=}}  {p.XPosition};");
          Out($"{{  DieLength[  {pos}]=}}  {p.Length};");
          Out($"{{       Flip[  {pos}]=}}  {(p.IsFlipped ? "1" : "0")};");
          Out("ENDEL");
        }

      // tool data
      lines = new[] {
        "SECTION DefPstPce;",
        "5 FIELDS;",
        " OutiPstPce A;",
        "  PosPstPce R;",
        " LargPstPce R;",
        "  InvPstPce B;",
        "CornePstPce B;",
      };
      lines.ForEach(Out);

      var punches = mTech.Setup.Mounts.Where(a => a.Tool is BPunch).ToList();
      Out($"{punches.Count} ELEMENTS;");
      if (punch != null)
        foreach (var (p, ii) in punches.Numbered()) {
          var pos = (ii + 1).ToString();
          Out($"{{      Punch[  {pos}]=}} '{RemapTool(p, false)}';");
          Out($"{{   PunchPos[  {pos}]=}}  {p.XPosition};");
          Out($"{{PunchLength[  {pos}]=}}  {p.Length};");
          Out($"{{       Flip[  {pos}]=}}  {(p.IsFlipped ? "1" : "0")};");
          Out($"{{        Ear[  {pos}]=}}  0;"); // not yet supported
          Out("ENDEL");
        }

      var resolution = mMC.Extra.SafeGet("ModevaRA", "0").ToInt();
      // Images are packaged only when ModevaRA is 0 and not in testing mode.
      var approvedModeva = resolution == 0 && !BA.Testing;
      if (approvedModeva) {
        // package images in .IMG file
        var farbase = mInfo.CodeFileName;
        var far_img = Path.ChangeExtension(farbase, ".img");
        // The old .img is deleted first, so the writer opened below starts from an empty file.
        BA.DeleteFile(far_img);

        var images = new List<string>();
        long totalBytes = 0;

        for (var p = 0; p < mTech.BendCount; p++) {
          var bend = mTech.Ops[p];
          // Each bend's image is named after the .img path without its extension plus a
          // three-digit bend number, such as "-001.jpg".
          var farjpg = $@"{far_img[..^4]}-{p + 1:d3}.jpg";

          // render isn't particularly good quality but it is what it is
          // also ignores mouse angles
          var fig = bend.GetImage(816, 528, 0, Color32.White, -60, -45, BendTech.EView.Default);

          fig.Save(farjpg);
          totalBytes += new FileInfo(farjpg).Length;
          images.Add(farjpg);
        }

        using var bw = new BinaryWriter(File.OpenWrite(far_img));
        bw.Seek(0, SeekOrigin.End);
        bw.Write(Convert.ToByte(151));
        bw.Write(Convert.ToByte(104));
        bw.Write(Convert.ToInt16(514));
        // Each image record adds 94 bytes to the total: a 4-byte length, a 9-byte type field and
        // an 81-byte name field.
        bw.Write(Convert.ToInt32(totalBytes + mTech.BendCount * 94));

        foreach (var farjpg in images) {
          var fi = new FileInfo(farjpg);

          // The record length counts the JPG bytes plus the two string fields, which take 9 + 81 =
          // 90 bytes.
          bw.Write(Convert.ToInt32(fi.Length + 90));

          WriteString(bw, "JPG", 8);

          var name = fi.FullName;
          // Full paths longer than 80 characters are shortened to the bare file name to fit the
          // name field.
          name = name.Length > 80 ? fi.Name : name;
          WriteString(bw, name, 80); // file name
          bw.Write(File.ReadAllBytes(farjpg));

          // Each temporary JPG is removed once its bytes are copied into the package.
          fi.Delete();
        }
      }

      return mSW.ToString();
    }

    /// <summary>
    /// Applies the cached X/Y/Z offset of surface surf to a backgauge position, reading the offset
    /// and name from machine extras on first use.
    /// </summary>
    Point3 AdjustBGPos(Point3 bgpos, int surf) {
      // build BG position adjust cache
      if (!mBGAdjust.TryGetValue(surf, out var adjust)) {
        var key = "BGS" + surf + "Offset";
        var vals = mMC.Extra.SafeGet(key, "")
          .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
          .Select(a => a.ToDouble()).ToList(3);

        adjust = mBGAdjust[surf] = vals.ToArray();

        key = "BGS" + surf + "Name";
        mBGNames[surf] = mMC.Extra.SafeGet(key, surf.ToString());
      }

      bgpos += new Vector3(adjust[0], adjust[1], adjust[2]);
      return bgpos;
    }

    void Out(string s) {
      mSW.WriteLine(s);
    }

    /// <summary>
    /// A missing mount gives "UNDEF". Hem dies are looked up under the tool name plus ".HEM", and
    /// the plain tool name is used when the tool map has no entry.
    /// </summary>
    string RemapTool(BendMount m, bool iHem) {
      if (m == null) return "UNDEF";

      var name = m.Tool.Name + (iHem ? ".HEM" : "");
      return mMC.ToolMap.SafeGet(name, m.Tool.Name);
    }

    /// <summary>
    /// Writes a length byte, the characters as single bytes, then zero padding up to fieldLength,
    /// so each field takes fieldLength + 1 bytes.
    /// </summary>
    static void WriteString(BinaryWriter bw, string str, int fieldLength) {
      bw.Write((byte)str.Length);

      str.ForEach(ch => bw.Write((byte)ch));

      var spaces = fieldLength - str.Length;
      for (var i = 0; i < spaces; i++)
        bw.Write('\0');
    }
  }
}
