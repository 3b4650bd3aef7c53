/*
 * Builds a line-per-value press-brake program from a part's bend technology. Generate writes a
 * header block and then one block per bend operation into one StringWriter, and returns the
 * accumulated text. When NCPictures is set, it also saves a part thumbnail and one image per bend
 * as JPG files. Each value goes on its own line through the Out overloads, so a field is
 * identified only by its position, and adding or dropping any call shifts every later field.
 */
using Flux.Base;

namespace Flux.API {
   internal class ESAWriter {
      const string mPnzPath = @"\Kvfile\Pnz\";
      const string mMatPath = @"\Kvfile\Mat\";
      readonly BendTech mTech;
      readonly PartInfo mInfo;
      readonly Part mPart;
      readonly StringWriter mSW = new StringWriter();
      readonly BendMachine mMC;


      /// <summary>
      /// Caches the part's tech, info and machine. mSW belongs to the instance, so a second call to
      /// Generate appends a second copy to the text already written.
      /// </summary>
      public ESAWriter(Part part) {
         mTech = part.BendTech;
         mInfo = part.Info;
         mMC = mTech.Machine;
         mPart = part;
      }

      public string Generate() {
         OutHeader();
         for (int i = 0; i < mTech.BendCount; i++)
            OutBendlData(i);

         if (mTech.NCPictures)
            GenerateImages();

         return mSW.ToString();
      }

   #region Helpers

      void OutHeader() {
         Out("Programma Numerico da 3.0");
         Out("CAM_REC2");
         var bendcount = mTech.BendCount;
         Out(bendcount);
         Out("0", 2);
         // Any MeasurementType other than "1", including a missing key, writes "0".
         string measurementType = mMC.Extra.SafeGet("MeasurementType") == "1" ? "1" : "0";
         Out(measurementType);
         Out(3);
         Out(80);
         Out("0.000000", 2);
         var ms = mTech.Setup.Mounts;
         // Dies and punches are paired by index, and the loop runs once per punch. With more
         // punches than dies, the extra punches reuse the last die: with 3 punches and 2 dies,
         // punch 2 pairs with die 1.
         var dies = ms.Where(a => a.Tool.Kind == BTool.EKind.Die).ToList();
         var puns = ms.Where(a => a.Tool.Kind == BTool.EKind.Punch).ToList();
         for (int i = 0; i < puns.Count; i++) {
            BendMount dm = i < dies.Count ? dies[i] : dies[^1];
            BendMount pm = puns[i];
            Out(mMatPath + dm.ToolName);
            Out(mPnzPath + pm.ToolName);
            Out(dm.Length);
            Out(pm.Length);
            double ldiff = 0, pdiff = 0;
            // With ToolLeftPosition "1", each X is reduced by half the tool length: a 100-long die
            // mounted at X 500 writes 450.
            if (mMC.Extra.SafeGet("ToolLeftPosition") == "1") {
               ldiff = dm.Length / 2;
               pdiff = pm.Length / 2;
            }
            Out(dm.MountPt.X - ldiff);
            Out(pm.MountPt.X - pdiff);
         }
         // Pads the tool table to four stations with 2 blank lines and 4 zero lines each. With
         // four or more punches, no padding is written.
         for (var j = puns.Count; j < 4; j++) {
            Out("", 2);
            Out("0.000000", 4);
         }

         Out(bendcount);
         Out((double)mInfo.FlatSize.X);         // workpiece flat size
         // Seven fixed pairs of an integer 0 and a "0.000000" line.
         for (int j = 0; j < 7; j++) {
            Out(0);
            Out("0.000000");
         }
      }

      /// <summary>
      /// Writes the block for the operation at bendNum. It reads the first punch and die mounts and
      /// the first two backgauge entries of that operation.
      /// </summary>
      void OutBendlData(int bendNum) {
         var op = mTech.Ops[bendNum];

         Out("Piega");
         // AirBend and BumpBend write scheme 1; every other method writes 3.
         int setscheme = op.Method == "AirBend" || op.Method == "BumpBend" ? 1 : 3;
         Out(setscheme);
         Out("Dati Generali");
         Out(op.BendLength.ToS());
         Out(mInfo.Thickness);

         Out(mMC.MaterialMap.SafeGet(mInfo.MatlName, "1"));
         var key = $"{mInfo.MatlName}-{mInfo.Thickness}";
         // The "material-thickness" key only decides the case: a lookup of "-1", which is also the
         // default when the key is absent, writes a fixed 44. Otherwise the part's own Tensile is
         // written, not the mapped value.
         var tensile = mMC.MaterialMap.SafeGet(key, "-1");
         if (tensile == "-1")
            tensile = "44";
         else
            tensile = mInfo.Tensile.ToS();
         Out(tensile);

         var punchMount = op.Setup.Mounts[op.PunchMounts[0]];
         var dieMount = op.Setup.Mounts[op.DieMounts[0]];
         // A die group containing "2V" in any letter case writes tool type 2; otherwise it writes
         // 1.
         int tooltype = dieMount.Tool.Group.ToUpper().Contains("2V") ? 2 : 1;
         Out(mMatPath + dieMount.ToolName);
         Out(tooltype);
         Out(0);
         Out(mPnzPath + punchMount.ToolName);
         Out(0, 2);
         Out("0.000000", 3);
         // Punch mount index written one-based.
         Out(punchMount.Index + 1);
         Out(0, 3);

         Out("Dati");
         Out("0.400000");

         // Mountain bends are written with a negated angle, so 90 becomes -90, and it is written
         // twice.
         double pressAngle = op.IntAngle;
         if (op.IsMountain)
            pressAngle = -pressAngle;
         Out(pressAngle, 2);

         var pos0 = op.BGData[0].Position;
         var pos1 = op.BGData[1].Position;

         // When ZAxisAbsolute is 1, the second Y is relative to the first: pos0.Y 200 and pos1.Y
         // 250 write 200 then 50. Otherwise they write 200 then 250.
         int yref = mMC.Extra.SafeGet("ZAxisAbsolute").ToInt();
         double springback = pos1.Y;
         if (yref == 1)
            springback -= pos0.Y;
         Out(pos0.Y);
         Out(springback);

         Out(0, 2);

         // The radial correction is added to both Z values, while each X gets its own gauge's
         // correction.
         double radDeflectCorrect = mMC.Extra.SafeGet("BG_RCorrection").ToDouble();
         Out(pos0.Z + radDeflectCorrect);
         Out(pos1.Z + radDeflectCorrect);
         Out(pos0.X + mMC.Extra.SafeGet("BG1_ZCorrection").ToDouble());
         Out(pos1.X + mMC.Extra.SafeGet("BG2_ZCorrection").ToDouble());
         Out(0, 8);
         Out("0.000000", 6);
         double pullback = mMC.Extra.SafeGet("BGPullbackValue").ToDouble();
         // A nonzero BGPullbackValue is written twice in place of both retractions. Otherwise the
         // first gauge's retraction Y is written, followed by the second gauge's only when
         // PullbackAbsolute is "1", else 0.
         if (pullback != 0) {
            Out(pullback, 2);
         } else {
            Out(op.BGData[0].Retraction.Y);
            if (mMC.Extra.SafeGet("PullbackAbsolute") == "1")
               Out(op.BGData[1].Retraction.Y);
            else
               Out(0);
         }
         Out("0.000000");

         // The force is scaled by TonnageFactor, which defaults to 1. Then 0.1019716213, which is
         // 1/9.80665, converts kilonewtons to tonnes-force.
         double force = op.BendingForce * mMC.Extra.SafeGet("TonnageFactor", "1").ToDouble();
         Out(force * 0.1019716213);                    // tonnage
         Out(2);

         double tdcValue = mMC.Extra.SafeGet("TDCValue").ToDouble();
         // A nonzero TDCValue replaces the operation's open stroke.
         if (tdcValue != 0)
            Out(tdcValue);
         else
            Out((double)op.OpenStroke);                // safe stroke

         Out("0.000000");
         Out(1);
         Out(op.IsMountain ? -1 : 1);
         Out(0, 6);

      }
      /// <summary>
      /// Images go to ImagePath, or else to an Img folder beside the code file's directory, which
      /// is created if needed. Files are named after the code file: base.jpg for the thumbnail and
      /// base.0.jpg, base.1.jpg and so on for each bend, counted zero-based.
      /// </summary>
      void GenerateImages() {
         string pathName = mMC.Extra.SafeGet("ImagePath", Path.GetFullPath(Path.Combine(Path.GetDirectoryName(mInfo.CodeFileName), @"../Img")));
         Directory.CreateDirectory(pathName);
         string basename = Path.Combine(pathName, Path.GetFileNameWithoutExtension(mInfo.CodeFileName));
         var bkColor = Color32.White;
         Figure fm = mPart.Model.GetThumbnail(bkColor, 400, 400, -60, 135);
         fm.Save(basename + ".jpg");
         for (int bidx = 0; bidx < mTech.BendCount; bidx++) {
            Figure f = mTech.Ops[bidx].GetImage(400, 400, 0, bkColor, -60, 135, BendTech.EView.Default);
            string name = $"{basename}.{bidx}.jpg";
            f.Save(name);
         }
      }

      /// <summary>
      /// Doubles are formatted by ToS, and each value ends its own line.
      /// </summary>
      void Out(double f) {
         mSW.WriteLine(f.ToS());
      }

      /// <summary>
      /// Writes the same value on n consecutive lines.
      /// </summary>
      void Out(double f, int n) {
         n.Times(() => Out(f));
      }

      void Out(string s) {
         mSW.WriteLine(s);
      }

      void Out(string s, int n) {
         n.Times(() => Out(s));
      }
   #endregion
   }
}
