/*
 * Writes a numbered press-brake parameter listing where every line is "NNNNNN=value". NNNNNN is
 * mParamID, zero-padded to six digits and incremented after each line. Generate writes general
 * data from ID 1, stations from 101, sections from 201, and each fold from 1000 times its
 * one-based bend number, with each block resetting mParamID first. OutFoldData records each
 * operation's No in mSeqNumbers, and the DXF and .euromac writers use that list to choose bend
 * lines, so they must run after it. When NCPictures is set and the part has a drawing, a .dxf and
 * a .euromac file are also saved beside the code file.
 */
using Flux;
using Flux.Base;

namespace Flux.API {
   internal class Euromac {
      readonly BendTech mTech;
      readonly PartInfo mInfo;
      readonly StringWriter mSW = new StringWriter();
      /// <summary>
      /// Collects the lines of the .euromac file until GenerateEuromacFile writes them out.
      /// </summary>
      readonly List<string> mEuroLines = new List<string>();
      /// <summary>
      /// The same layer names are used for the DXF entities and named in the .euromac header, so
      /// the two files stay in step.
      /// </summary>
      readonly string[] mDxfLayerNames = new[] { "Contour", "Bend_Lines", "Bend_Angles" };
      /// <summary>
      /// Operation numbers in bend order, filled by OutFoldData and used to filter drawing bend
      /// lines.
      /// </summary>
      readonly List<int> mSeqNumbers = new List<int>();
      /// <summary>
      /// Next parameter ID. Starts at 1 for the general block, which sets no ID of its own.
      /// </summary>
      int mParamID = 1;


      public Euromac(Part part) {
         var tech = part.BendTech;
         var info = part.Info;
         mTech = tech;
         mInfo = info;
      }
      public string Generate() {
         OutGeneralData();
         OutStationData();
         OutSectionData();
         OutFoldData();
         if (mTech.NCPictures) {
            GenerateDxfFile();
            GenerateEuromacFile();
         }
         return mSW.ToString();
      }

      void OutGeneralData() {
         Out(Path.GetFileNameWithoutExtension(mInfo.CodeFileName));
         Out("");
         Out(mTech.BendCount);
         Out(1);
         Out(0);
         Out(0);
         Out(0);
         Out(0);
         Out(mInfo.Thickness);
         BendMachine mc = mTech.Machine;
         Out(mc.MaterialMap.SafeGet(mInfo.MatlName, "Not Mapped"));
         Out(mInfo.MatlName);
         // Tensile is written divided by 10, so 450 becomes 45.
         Out(mInfo.Tensile / 10);
         Out(0);
         Out(1);
         Out(0);
         Out(1);
         Out(0);
         Out(0);

         Out("", 11);

         // The longer flat side is written here and the shorter side later: a 300 by 120 blank
         // writes 300 here and 120 below.
         Out((double)(mInfo.FlatSize.X > mInfo.FlatSize.Y ? mInfo.FlatSize.X : mInfo.FlatSize.Y));

         var setup = mTech.Setup;
         // The first punch and first die of the whole setup. First throws
         // InvalidOperationException if either kind is absent.
         var puncheTool = setup.Mounts.First(static a => a.Tool is BPunch);
         var dieTool = setup.Mounts.First(static a => a.Tool is BDie);
         Out(dieTool.CodeToolName + ".die");
         Out(puncheTool.CodeToolName + ".pun");
         Out("0.00");         // fixed leg length
         Out("0.00");         // clamp length
         Out("0.00");         // inttop radius
         Out("0.00");         // inttop to bending point
         Out("0.00");         // leg to fold hight
         Out("0.00");         // bend radius (default)
         Out("0.00");
         Out(0);                 // order
         Out(0);                 // sheet material

         // coordinates
         Out((double)(mInfo.FlatSize.X < mInfo.FlatSize.Y ? mInfo.FlatSize.X : mInfo.FlatSize.Y));
         Out("4");               // delta x
         Out("4");               // delta y
         Out("");                // origin
         Out(0);                 // unaligned sheet
         Out(1);                 // approach
         Out("");                // inverse
         Out(0);
         Out("", 11);
      }

      /// <summary>
      /// Writes a fixed table of six stations from ID 101, with nine lines per station. More than
      /// six clusters reports an error through FX.Out and the method carries on.
      /// </summary>
      void OutStationData() {
         mParamID = 101;
         var stationCount = mTech.Setup.Clusters.Count;
         if (stationCount > 6) {
            FX.Out(Flux.EOut.Error, "Setup has more than 6 stations");
         }
         var hornValues = new List<int>();
         foreach (var cluster in mTech.Setup.Clusters) {
            var punchTool = cluster.First(static a => a.Tool is BPunch);
            var dieTool = cluster.First(static a => a.Tool is BDie);
            Out(dieTool.CodeToolName + ".die");
            Out(dieTool.IsFlipped ? 1 : 0);
            Out(0);
            Out(punchTool.CodeToolName + ".pun");
            Out(punchTool.IsFlipped ? 1 : 0);
            Out(dieTool.Length);
            Out(punchTool.Length);
            Out(dieTool.LPosition);
            Out(punchTool.LPosition);
            // Horn values are collected in station order and written after the table, one per
            // station.
            hornValues.Add(GetHornValue(punchTool));
         }
         var unusedStations = 6 - stationCount;
         // Each unused station gets nine placeholder lines and a horn value of 0, so the horn list
         // also has six entries when there are six or fewer clusters.
         for (int i = 0; i < unusedStations; i++) {
            Out("");
            Out(0);
            Out(0);
            Out("");
            Out(0);
            Out("0.00");
            Out("0.00");
            Out("0.00");
            Out("0.00");
            hornValues.Add(0);
         }

         Out("", 6);
         hornValues.ForEach(a => Out(a));
      }

      /// <summary>
      /// Section block from ID 201: the bend count, a 0, then 18 blank parameters.
      /// </summary>
      void OutSectionData() {
         mParamID = 201;
         Out(mTech.BendCount);
         Out(0);
         Out("", 18);
      }

      void OutFoldData() {
         for (int bendOpIter = 0, bendOpCount = mTech.BendCount; bendOpIter < bendOpCount; bendOpIter++) {
            // The first bend's fold starts at ID 1000 and the third bend's at 3000, leaving each
            // fold its own ID range.
            mParamID = 1000 * (bendOpIter + 1);
            BendOp op = mTech.Ops[bendOpIter];
            mSeqNumbers.Add(op.No);
            Out(0);
            int pieceType;
            // Piece type 1 by default and 2 for BumpBend. Coining, Z-bend coining and both hem
            // methods give 3, and this check comes last so it wins.
            pieceType = 1;
            if (op.Method == "BumpBend")
               pieceType = 2;
            if (op.Method == "Coining" || op.IsZBendCoining || op.Method == "OpenHem" || op.Method == "ClosedHem")
               pieceType = 3;
            Out(pieceType);
            Out(op.BendLength);

            var mounts = op.Mounts;
            var dieMount = mounts.First(static a => a.Tool.Kind == BTool.EKind.Die);
            var punchMount = mounts.First(static a => a.Tool.Kind == BTool.EKind.Punch);
            var mc = mTech.Machine;
            Out(dieMount.CodeToolName + ".die");
            Out(1);                    // fixture
            Out(dieMount.Length);           // die length
            Out("");
            Out(punchMount.CodeToolName + ".pun");
            var settings = op.Settings;
            Out(0.0);    // left lateral offset
            Out(0.0);    // right lateral offset
            // Heights are sums of tool heights and thickness. A punch of 100, a die of 80 and 2 mm
            // stock give 182, and bendHeight adds the bend point to that.
            double punchOpenHeight = op.PunchHeight + op.DieHeight + mInfo.Thickness;
            double bendHeight = punchOpenHeight + op.BendPoint;
            // The approach is capped by the machine's remaining open height: OpenHeight 400 leaves
            // 218, and an OpenStroke of 150 makes it 150.
            double openApproach = Math.Min(mc.OpenHeight - punchOpenHeight, op.OpenStroke);
            Out(openApproach);       // open approach
            Out(0.0);  // Bridging reference
            Out(0.6);    // Brocching force
            Out(0.0);
            Out((double)settings.BGTransitionDelay);    // gauge transition time
            Out(1);
            Out(op.BendingForce * 0.1019716213);       // bending force
            Out(0);
            Out(0.0);      // micro adjust pos/neg
            Out(0);     // micro adjust lower/upper
            Out("");          // bend down type
            // Station number of the first punch mount, written one-based.
            Out(op.Setup.GetStationNumber(op.PunchMounts[0]) 
                  + 1);
            Out(0);     // light bending option
            Out("");        // idle strike
            Out("");        // programmed material
            // Mountain bends are written with a negated angle, for both the forming and the
            // springback angle.
            double intendedAngle = op.IntAngle;       // predictive intended angle for springback
            if (op.IsMountain)
               intendedAngle = -intendedAngle;
            Out(intendedAngle);       // predictive angle in forming
            Out(intendedAngle);       // predictive intended angle for springback
            Out(bendHeight);     // holddown height in forming
            Out(bendHeight);     // holddown height before springback
            var backgauge0 = op.BGData[0];
            var backgauge1 = op.BGData[1];
            var pos0 = backgauge0.Position;
            var pos1 = backgauge1.Position;
            Out(pos0.Y);    // y-axis position in forming
            Out(pos1.Y);    // "y-axis" position for springback
            Out(pos0.Z);    // radial-axis position in forming
            Out(pos1.Z);    // radial-axis position for springback
            Out("");                      // r reduction
            Out("");              // v reduction
            Out("");                      // proposed angle
            Out(pos0.X);    // z position proposed angle
            Out(pos1.X);    // z position 2 body operation
            Out(0, 4);                    // knife separation minor
            Out("", 8);
            Out("", 20);
            Out(0);
            Out("", 29);
            Out(dieMount.IsFlipped ? 1 : 0);
            Out(punchMount.IsFlipped ? 1 : 0);
            Out("", 3);
            Out(0.0);
            Out(0.0);                    // sensor limit
            Out(0.0);
            Out(0.0);
            double bridgeRetract;
            // The fifth and sixth bends (zero-based 4 and 5) write fixed retractions of 18 and 15
            // for both gauges. Other bends use each gauge's own retraction Y.
            switch (bendOpIter) {
               case 4:
                  bridgeRetract = 18.0;
                  break;
               case 5:
                  bridgeRetract = 15.0;
                  break;
               default:
                  bridgeRetract = backgauge0.Retraction.Y;
                  break;
            }
            Out(bridgeRetract);
            switch (bendOpIter) {
               case 4:
                  bridgeRetract = 18.0;
                  break;
               case 5:
                  bridgeRetract = 15.0;
                  break;
               default:
                  bridgeRetract = backgauge1.Retraction.Y;
                  break;
            }

            Out(bridgeRetract);
            Out("");     // compensation
            Out(0);                        // use tool down feedback
            Out(0);                     // program setup as stored
            // Written as the zero-based bend index.
            Out(bendOpIter);         // t71 program pass number
            Out(0);                     // actually select die length
            Out(0);                 // automatic tachometric correction
            // The open approach plus the open height: 150 plus 182 writes 332. The next line
            // writes 5 plus 182, which is 187.
            Out(openApproach +  punchOpenHeight); // t75 approach position
            Out(5.0 + punchOpenHeight);           // Ram height before bending
            Out(punchOpenHeight);                 // ram height after bending
            Out(op.DieHeight);
            Out("");              // ACB angle 1
            Out(1);                        // ACB threshold
            Out("");                      // ACB low value
            Out("");                      // ACB high value 
            Out("");                      // ACB force 1
            Out("");                      // fixed zone thickness
            Out("");                      // ACB angle 2
            Out("");                      // ACB force 2
            Out("");                      // ACB enrg. modification w/punch R1
            Out("");                      // ACB enrg. modification w/punch R2
            Out("");                      // ACB enrg. modification w/punch R3
            Out("");                      // Modification of max degrees due to material
            Out(0);                         // safe angle
            Out(0);
            Out(0);                      // crowning setup/automatic
            Out(0);
            Out("");
            Out(0);                       // force transfer correct
            Out("");
            Out(-1);
            Out("");
         }
      }

      /// <summary>
      /// Does nothing when the part has no drawing. Contours are copied to the first layer. Each
      /// bend line whose SeqNo was recorded in OutFoldData gets a red segment and a text of its
      /// interior angle in degrees at the segment midpoint.
      /// </summary>
      void GenerateDxfFile() {
         var dwg = mInfo.P.Dwg;
         if (dwg is null) {
            return;
         }

         dwg.UpdateBendAnnotations();
         mInfo.P.GetInfo(out Dictionary<string, object> opts);
         var pointsLayer = new Flux.Layer2(
         mDxfLayerNames[0],
         Flux.Color32.White,
         Flux.ELType.Solid);
         var lineLayer = new Flux.Layer2(
            mDxfLayerNames[1],
            Flux.Color32.Red,
            Flux.ELType.Solid
            );
         var annotationsLayer = new Flux.Layer2(
            mDxfLayerNames[2],
            Flux.Color32.White,
            Flux.ELType.Solid
            );
         var euroDwg = new Flux.Drawing2();
         foreach (var plineEnt in dwg.E2Plines) {
            euroDwg.Entities.Add(new Flux.E2Pline(plineEnt.Pline) { Layer = pointsLayer });
         }

         foreach (var bendLine in dwg.Bendlines) {
            if (mSeqNumbers.Contains(bendLine.SeqNo)) {
               double iangle = bendLine.InteriorAngle.R2D().RoundN();
               // Pts is read in consecutive pairs, start then end, so a bend line with four points
               // yields two segments and two labels.
               for (int bendPtIter = 0; bendPtIter < bendLine.Pts.Length; bendPtIter += 2) {
                  var start = bendLine.Pts[bendPtIter];
                  var end = bendLine.Pts[bendPtIter + 1];
                  euroDwg.Entities.Add(new Flux.E2Text($"{iangle}", start.Midpoint(end), 5, "simplex", 0, false) { Layer = annotationsLayer });
                  euroDwg.Entities.Add(new Flux.E2Pline(Flux.Pline.MakeLine(start, end)) { Layer = lineLayer });
               }
            }
         }
         string path = Path.GetDirectoryName(mInfo.CodeFileName);
         string filenameExtless = Path.GetFileNameWithoutExtension(mInfo.CodeFileName);
         // The options come from the part's GetInfo, with entity color and bend info output
         // switched on. The file is saved in millimetres beside the code file.
         opts["OutEntColor"] = true;
         opts["OutBendInfo"] = true;
         Flux.DXFWriter.Save(euroDwg, path + "\\" + filenameExtless + ".dxf", Flux.EUnit.MM, opts);
      }

      /// <summary>
      /// Writes a [PEZZO] header and then one [GRUPPOPIEGA_n] section per distinct bend sequence,
      /// with n counting from 0.
      /// </summary>
      void GenerateEuromacFile() {
         if (mInfo.P.Dwg is null)
            return;
         EuroOut("[PEZZO]");
         EuroOut("NOME_FILE", Path.GetFileNameWithoutExtension(mInfo.CodeFileName));
         EuroOut("LAY_ABILITATO", "1");
         EuroOut("LAY_BORDO", mDxfLayerNames[0]);
         EuroOut("LAY_PIEGA", mDxfLayerNames[1]);
         EuroOut("LAY_ANGOLO", mDxfLayerNames[2]);
         EuroOut("NUMERO_GRUPPI", mTech.BendCount.ToString());
         EuroOut("");
         List<Flux.E2Bendline> bendLines = mInfo.P.Dwg.Bendlines.ToList();

         HashSet<int> entUids = new HashSet<int>();
         int bendDefIndex = 0;
         int bendSeqIndex = 0;

         foreach (var bendLine in bendLines) {
            // A bend line is skipped if its UID was already written or its SeqNo is not a recorded
            // operation. For group bends, this prevents the other members of a group from starting
            // groups of their own.
            if (!entUids.Add(bendLine.UID) || !mSeqNumbers.Contains(bendLine.SeqNo)) {
               continue;
            }
            // An operation always matches here, because mSeqNumbers holds only operation numbers.
            var op = mTech.Ops.First(x => x.No == bendLine.SeqNo);
            EuroOut($"[GRUPPOPIEGA_{bendSeqIndex}]");
            EuroOut("GRUPPOPIEGA_OFFSET_STAZIONE", "0.000");
            if (op.IsGroupBend) {
               // A group bend writes every bend line with the same SeqNo in one group and marks
               // each UID as written.
               var group = bendLines.Where(a => a.SeqNo == bendLine.SeqNo).ToList();
               int bendPointCount = group.Count;
               EuroOut("GRUPPOPIEGA_NUMERO_PIEGHE", bendPointCount.ToString());
               EuroOut("");
               for (int bendPointIndex = 0; bendPointIndex < bendPointCount; bendPointIndex++) {
                  var bend = group[bendPointIndex];
                  entUids.Add(bend.UID);
                  // bendDefIndex keeps counting across groups. If group 0 has two bends and group
                  // 1 has one, the headers are [PIEGA_0_0], [PIEGA_0_1] and [PIEGA_1_2].
                  WriteBendDef(bend.Pts, op, bendSeqIndex, bendDefIndex++);
               }
            } else {
               EuroOut("GRUPPOPIEGA_NUMERO_PIEGHE", "1");
               EuroOut("");
               WriteBendDef(bendLine.Pts, op, bendSeqIndex, bendDefIndex++);
            }
            bendSeqIndex++;
         }
         string path = Path.GetDirectoryName(mInfo.CodeFileName);
         string filenameExtless = Path.GetFileNameWithoutExtension(mInfo.CodeFileName);
         // Every bend definition, and the header, ends with an empty line, so SkipLast(1) drops
         // only the trailing blank line.
         File.WriteAllLines(path + "\\" + filenameExtless + ".euromac", mEuroLines.SkipLast(1));
      }

      /// <summary>
      /// Only the first two points are used, as the cylinder start and end, each written as
      /// X;thickness;Y.
      /// </summary>
      void WriteBendDef(Flux.Point2[] bendPoint, BendOp op, int bendDefNum, int groupNum) {
         EuroOut($"[PIEGA_{bendDefNum}_{groupNum}]");
         EuroOut("PIEGA_INDEX_NORMALE", "-01");
         EuroOut("PIEGA_INDEX_RIBATTUTA", "-01");
         // Mountain bends are written with a negated angle.
         double angle = op.IsMountain ? -op.IntAngle : op.IntAngle;
         EuroOut("PIEGA_ANGOLO_FATTA", angle.ToS());
         EuroOut("PIEGA_ANGOLO_DAFARE", "0.000");
         var intRadiusBase = op.Radius.ToS();
         EuroOut("PIEGA_RAGGIO_INT_BASE", intRadiusBase);
         EuroOut("PIEGA_RAGGIO_INT_TOP", intRadiusBase);
         // The outer radius is the inner radius plus thickness: 2 plus 1.5 gives 3.5, used for
         // both base and top.
         var extRad = (op.Radius + mInfo.Thickness).ToS();
         EuroOut("PIEGA_RAGGIO_EST_BASE", extRad);
         EuroOut("PIEGA_RAGGIO_EST_TOP", extRad);
         var start = bendPoint[0];
         var end = bendPoint[1];
         var thickness = mInfo.Thickness.ToS();

         EuroOut("PIEGA_CILINDRO_START_DXF", $"{start.X.ToS()};{thickness};{start.Y.ToS()}");
         EuroOut("PIEGA_CILINDRO_END_DXF", $"{end.X.ToS()};{thickness};{end.Y.ToS()}");

         EuroOut("PIEGA_INVERTITA", "0");
         EuroOut("");
      }

      /// <summary>
      /// Returns ear flags as bits: a left ear gives 1, a right ear gives 2, both give 3, and
      /// neither gives 0.
      /// </summary>
      int GetHornValue(BendMount m) {
         bool leftEar = m.Pieces.Any(static a => a.Kind == BTool.EPiece.LeftEar);
         bool rightEar = m.Pieces.Any(static a => a.Kind == BTool.EPiece.RightEar);
         int setupValue = 0;
         if (leftEar)
            setupValue |= 1;
         if (rightEar)
            setupValue |= 2;
         return setupValue;
      }

      /// <summary>
      /// Doubles are written with two decimals through ToS(2).
      /// </summary>
      void Out(double f) {
         Out(f.ToS(2));
      }

      void Out(int n) {
         Out(n.ToString());
      }

      void Out(double f, int n) {
         n.Times(() => Out(f));
      }

      /// <summary>
      /// Every call uses one ID, blank values included: with mParamID at 1005 the line is
      /// "001005=value" and the next ID is 1006.
      /// </summary>
      void Out(string s) {
         mSW.WriteLine($"{(mParamID++).ToString().PadLeft(6, '0')}={s}");
      }

      void Out(string s, int n) {
         n.Times(() => Out(s));
      }

      /// <summary>
      /// Key=value lines for the .euromac file. These do not use or change mParamID.
      /// </summary>
      void EuroOut(string parameter, string value) {
         mEuroLines.Add($"{parameter}={value}");
      }

      void EuroOut(string heading) {
         mEuroLines.Add($"{heading}");
      }
   }
}
