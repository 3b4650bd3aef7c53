/*
 * Builds an in-memory zip of XML files that describe a press-brake program for one part. The order
 * is a top-level info.xml, then for each setup a solution info file, an NC sequence file and tool
 * setup files, and optionally one JPEG per bend step. One XDoc builder is shared: each generator
 * clears it (except GenerateInfo, which runs first on the fresh document), builds one tree and
 * adds it to the zip. Generate closes the zip after the last setup, so an instance yields one
 * archive. The bytes are then passed through xnc-sign.exe unless BA.Testing is set.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Flux.Hex;

namespace Flux.API
{
	class RALLERIXWriter
	{
		/// <summary>
		/// Shared by all generators; every file is built here and serialized before the next
		/// generator clears it.
		/// </summary>
		readonly XDoc D = XDoc.Make();
		readonly BendTech mTech;
		readonly PartInfo mInfo;
		readonly BendMachine mMC;
		readonly string mMacID, mMatl;
		/// <summary>
		/// Backing store for mZip; Generate reads it with ToArray only after mZip.Close().
		/// </summary>
		readonly MemoryStream mStm = new MemoryStream();
		readonly ZDoc mZip;

		/// <summary>
		/// Maps the backgauge transition to the NEXT_TRIG code; transitions not listed here (such
		/// as DownButton) become 0 through SafeGet in GenerateNC.
		/// </summary>
		static readonly Dictionary<EBGTransition, int> sStepChangeMap = new Dictionary<EBGTransition, int>{
				{ EBGTransition.Decompression, 10 },
				{ EBGTransition.TDC,           6 },
				{ EBGTransition.TDCStop,       0 },
		};

		/// <summary>
		/// Keys are the ToString names of op.PartFlip; any other value is written as TURN "0".
		/// </summary>
		static readonly Dictionary<string, string> sTurnMap = new Dictionary<string, string>{
				{ "RotateL", "4" },
				{ "RotateR", "5" },
				{ "Rotate180", "2" },
				{ "Flip", "3" },				
		};

		public RALLERIXWriter(Part part)
		{
			mTech = part.BendTech;
			mInfo = part.Info;
			mMC = mTech.Machine;
			D.SetDeclaration("1.0", "UTF-8", "no");
			// Uses the machine's NCId extra, or "1" if it is absent; under Sys.Testing a fixed ID
			// replaces it.
			mMacID = mMC.Extra.SafeGet("NCId", "1");
		  if (Sys.Testing) mMacID = "38114";
			// Maps the part's material name through the machine's material map; unmapped names
			// fall back to DC01.
			mMatl = mMC.MaterialMap.SafeGet(mInfo.MatlName, "DC01");
			mZip = new ZDoc(mStm);
		}

		public byte[] Generate()
		{
			GenerateInfo();

			// Each setup index i produces files under PBSolution{i+1}; GenerateToolSetup itself
			// loops over every setup, so N setups give N×N tool-setup files in total.
			for (int i = 0; i < mTech.Setups.Length; i++) {
				GenerateSolutionInfo(i);
				GenerateNC(i);
				GenerateToolSetup(i);
			}

			mZip.Close();

			var blob = mStm.ToArray();
			// The blob is written to a temp file, signed in place, and read back; the exit status
			// is not checked, and on an exception the unsigned bytes are returned after logging.
			if (!BA.Testing) {
				try {
					var tempFile = BA.GetTempFileName();
					File.WriteAllBytes(tempFile, blob);
					FX.RunHiddenCommandLineApp(BA.GetLocalFile("xnc-sign.exe"), tempFile, out var exitStatus);
					blob = File.ReadAllBytes(tempFile);
					BA.DeleteFile(tempFile);
				} catch (Exception ex) {
					Log.OutL("Exception {0} running xnc-sign.exe", ex.Message);
				}
			}
			return blob;
		}


		void AddSubstaion(BendMount m, string segname, bool isPunch)
		{
			// A mount is only written if some operation uses a mount with the same tool name and X
			// position; otherwise no SUBSTATION element appears.
			var c = mTech.Ops.FirstOrDefault(a => a.Mounts.Any(b => b.Tool.Name == m.Tool.Name && b.XPosition == m.XPosition));
			if (c == null) return;
			var turned = m.IsFlipped ? 1 : 0;
			using (new XBlock(D, "SUBSTATION")) {
				Elem("ID", m.CodeToolName);
				Elem("Rev", 1);
				Elem("SubRev", 0);
				Elem("Turned", turned);

				// The mount is centred on XPosition, so MinZ is its left edge: XPosition 500 and
				// Length 200 give a range of 400..600, MinZ 400.00 and Length 200.00.
				var r = new DRange(m.XPosition - m.Length / 2, m.XPosition + m.Length / 2);
				Elem("MinZ", r.Min);
				Elem("Length", r.Length);
				Elem("YOffset", 0);
				if (isPunch) {
					// Horn flags apply to punches only: value 1 sets the left flag, 2 the right,
					// and 3 both.
					int horns = GetHornValue(m);
					Elem("NeedLeftHorn", horns == 1 || horns == 3 ? 1 : 0);
					Elem("NeedRightHorn", horns == 2 || horns == 3 ? 1 : 0);
				}
				using (new XBlock(D, "SEGMENTS")) {
					// Segment MinZ is the running sum of earlier piece lengths, relative to the
					// substation: pieces of 100 and 50 give MinZ 0.00 and 100.00.
					var pos = 0.0;
					foreach (var p in m.Pieces) {
						using (new XBlock(D, segname)) {
							Elem("ToolID", m.CodeToolName);
							Elem("ToolRev", 1);
							Elem("ToolSubRev", 0);
							Elem("SegmentID", $"{m.CodeToolName} - {p.Length:F2}");
							Elem("SegmentRev", 1);
							Elem("SegmentSubRev", 0);
							
							Elem("Turned", turned);
							Elem("MinZ", pos);
							Elem("Length", p.Length);
							Elem("YOffset", 0);
							pos += p.Length;
						}
					}
				}
			}
		}

		// --------- Helpers ---------
		void Elem(string key, string value) => D.PushPop(key, value);
		void Elem(string key, int n) => Elem(key, $"{n}");
		/// <summary>
		/// Doubles are written with two decimals, ints as plain digits.
		/// </summary>
		void Elem(string key, double f) => Elem(key, $"{f:F2}");

		/// <summary>
		/// Writes the value as element text with Calculated/Copied/Enabled attributes, defaulting
		/// to 0/0/1; callers pass enabled 0 for NEXT_TRIG, LEG and LSRS.
		/// </summary>
		void NCElem(string elem, string value, int calculated=0, int copied=0, int enabled=1)
		{
			D.Push(elem).SetValue(value).Set("Calculated", calculated).Set("Copied", copied).Set("Enabled", enabled).Pop();
		}
		
		void NCElem(string elem, double f) => NCElem(elem, $"{f:F2}");
		void NCElem(string elem, int n) => NCElem(elem, $"{n}");

		void GenerateInfo()
		{
			using (new XBlock(D, "CADMANPART")) {
				D.Set("Version", 1);
				// The part ID is the code file name without its extension.
				Elem("ID", Path.GetFileNameWithoutExtension(mInfo.CodeFileName));
				Elem("Rev", 1);
				Elem("SubRev", 0);
				Elem("Application", "CadmanTouch.exe");
				Elem("AppVersion", "2.4.3.999");
			}
			// D is not cleared here, so this must be the first generator to run on the new XDoc.
			mZip.AddFile("info.xml", D.ToStringWithDeclaration());
		}

		void GenerateNC(int idx)
		{
      D.Clear();
      using (new XBlock(D, "CADMANPART")) {
        D.Set("Version", 1);
        using (new XBlock(D, "PBPROGRAM")) {
          D.Set("ID", "").Set("Rev", -1).Set("SubRev", -1);
          // Pass j=0 writes DateCreated from PartTimestamp, and pass j=1 writes DateUpdated from
          // CodeTimestamp.
          for (var j = 0; j < 2; j++) {
            var t = j == 0 ? mInfo.PartTimestamp : mInfo.CodeTimestamp;
            using (new XBlock(D, j == 0 ? "DateCreated" : "DateUpdated")) {
              Elem("year", t.Year);
              Elem("month", t.Month);
              Elem("day", t.Day);
              Elem("hour", t.Hour);
              Elem("min", t.Minute);
              Elem("sec", t.Second);
              Elem("msec", t.Millisecond);
            }
          }
          Elem("Description", "");
          using (new XBlock(D, "Comment")) {
            D.Set("Type", "ML");
          }
          Elem("Unit", 0);
          Elem("NCVersion", 1);
          Elem("MachineID", mMacID);
          Elem("MachineRev", 1);
          Elem("MachineSubRev", 0);
          Elem("MaterialID", mMatl);
          Elem("MaterialRev", 1);
          Elem("MaterialSubRev", 0);
          Elem("Thickness", mInfo.Thickness);
          Elem("Author", mInfo.Author);
          Elem("Tandem", 0);
          Elem("ProgramRunned", 0);
          Elem("ProgCorrsOn", 0);
          Elem("NumRuns", 0);
          Elem("TotalTime", 0);
          Elem("MinTime", 0);
          Elem("MaxTime", 0);
          Elem("PartName", "");
          using (new XBlock(D, "SEQUENCES")) {
            // Only this setup's operations are included, so SEQ restarts at 1 in each solution.
            var ops = mTech.Ops.Where(a => a.SetupNo == idx).ToArray();
            var len = ops.Length;
            for (var i = 0; i < len; i++) {
              var op = ops[i];
              var cfg = op.Settings;
              var mounts = op.Mounts;
              var dies = mounts.Where(a => a.Tool.Kind == BTool.EKind.Die);
              var punches = mounts.Where(a => a.Tool.Kind == BTool.EKind.Punch);
              var dieholders = mounts.Where(a => a.Tool.Kind == BTool.EKind.DieHolder);
              var punchholders = mounts.Where(a => a.Tool.Kind == BTool.EKind.PunchHolder);
              var fdie = dies.FirstOrDefault();
              var fpunch = punches.FirstOrDefault();
              var fdieholder = dieholders.FirstOrDefault();
              var fpunchholder = punchholders.FirstOrDefault();
              // Requires at least two backgauge entries per operation.
              var g1 = op.BGData[0];
              var g2 = op.BGData[1];
              var p1 = g1.Position;
              var p2 = g2.Position;
              using (new XBlock(D, "SEQUENCE")) {
                D.Set("LinkedToSeq", 0);
                using (new XBlock(D, "Values")) {
                  NCElem("ALFA", op.IntAngle);
                  NCElem("DIE", fdie?.CodeToolName ?? "");
                  NCElem("DIEHOLDER", fdieholder?.CodeToolName ?? "");
                  NCElem("DIEHOLDERTURN", fdieholder?.IsFlipped == true ? 1 : 0);
                  NCElem("DIETURN", fdie?.IsFlipped == true ? 1 : 0);
                  NCElem("DIE_LEN", fdie?.Length ?? 0);
                  // The left edge of the die; if there is no die, the whole expression is null and
                  // 0 is written.
                  NCElem("DIE_POS", fdie?.XPosition - fdie?.Length/2 ?? 0);
                  NCElem("FRY", cfg.RamVDecompress);
                  NCElem("HT", cfg.RamBendDelay);
                  NCElem("LEN", op.BendLength);
                  NCElem("MACH", mMacID);
                  NCElem("MATE", mMatl);
                  NCElem("MDIR", 0);
                  // Uses the first gauge's surface when it is engaged, otherwise the second's.
                  NCElem("MLAA", g1.Engaged ? g1.Surface : g2.Surface);
                  // Force is kept within 30%–100% of machine tonnage: with tonnage 100, a force of
                  // 20 is written as 30.00.
                  NCElem("P", op.BendingForce.Clamp(mMC.Tonnage * 0.3, mMC.Tonnage));
                  NCElem("PLAA", mInfo.Thickness);
                  NCElem("PUNCHHOLDER", fpunchholder?.CodeToolName ?? "");
                  NCElem("PUNCHHOLDERTURN", fpunchholder?.IsFlipped == true ? 1 : 0);
                  NCElem("PUNCH", fpunch?.CodeToolName ?? "");
                  NCElem("PUNCHTURN", fpunch?.IsFlipped == true ? 1 : 0);
                  NCElem("PUNCH_HORN", GetHornValue(fpunch));
                  NCElem("PUNCH_LEN", fpunch?.Length ?? 0);
                  NCElem("PUNCH_POS", fpunch?.XPosition - fpunch?.Length/2 ?? 0);
                  // Axis names can be renamed through the machine extras; R and R1 take the
                  // gauges' Z, X1/X2 their Y, and Z1/Z2 their X.
                  NCElem(MapAxisName("R"), p1.Z);
                  NCElem(MapAxisName("R1"), p2.Z);

                  var mtd = op.Method;
                  // RLFS is 2 for coining and hem methods and 0 otherwise; a skipped operation
                  // forces 1 regardless of method.
                  var useTri = mtd == "Coining" || mtd == "ZBendCoining" || mtd == "OpenHem" || mtd == "ClosedHem";
                  var rlfs = useTri ? 2 : 0;
                  if (op.IsSkipped) rlfs = 1;
                  NCElem("RLFS", rlfs);
                  NCElem("RTX1", g1.Retraction.Y);
                  NCElem("RY", cfg.RamZDecompress);
                  // Thickness 2, die height 30 and pinch correction 0.1 give RTY1 32.10; MP adds
                  // RamZSafety on top of that.
                  var ram = mInfo.Thickness + op.DieHeight + cfg.RamPinchCorrect;
                  NCElem("RTY1", ram);
                  NCElem("MP", cfg.RamZSafety + ram);
                  NCElem("SEQ", i + 1);
                  NCElem("SOL", 0);
                  NCElem("TLSTP", op.SetupNo + 1);
                  NCElem("TURN", sTurnMap.SafeGet(op.PartFlip.ToString(), "0"));
                  NCElem("MARK", op.IsMountain ? 1 : -1);
                  NCElem("VEL", op.BendSpeed);

                  var step = sStepChangeMap.SafeGet(cfg.BGTransition, 0);
                  NCElem("NEXT_TRIG", step.ToString(), enabled: 0);
                  NCElem("NEXT_WAIT", cfg.BGTransitionDelay);
                  // A DownButton transition writes the fixed wait 99.9 instead of the configured
                  // delay.
                  NCElem("WAIT", cfg.BGTransition == EBGTransition.DownButton ? 99.9 : cfg.BGTransitionDelay);

                  NCElem(MapAxisName("X1"), p1.Y);
                  NCElem(MapAxisName("X2"), p2.Y);
                  // XZ and ZDIF are second gauge minus first, e.g. Y values of 100 and 120 give XZ
                  // 20.00.
                  NCElem("XZ", p2.Y - p1.Y);
                  NCElem(MapAxisName("Z1"), p1.X);
                  NCElem(MapAxisName("Z2"), p2.X);
                  NCElem("ZDIF", p2.X - p1.X);

                  NCElem("MLEN", op.BendLength);
                  NCElem("LEG", "-999999", enabled: 0);
                  NCElem("LSRS", "0", enabled: 0);
                }
              }
              // One 1280×630 image per operation, stored under the solution's Simulation/Step{n}
              // folder.
              if (mTech.NCPictures) {
                var b = op.GetImage(1280, 630, 0, Color32.White, -60, 45, BendTech.EView.Default);
                mZip.AddFile($"PBSolution{idx + 1}/Simulation/Step{i + 1}/Step{i + 1}.jpg", b.ToBytes("jpg"));
              }
            }
          }
        }
      }
			mZip.AddFile($"PBSolution{idx + 1}/NC/NC.xml", D.ToStringWithDeclaration());
		}

		void GenerateSolutionInfo(int idx)
		{
			D.Clear();
			using (new XBlock(D, "CADMANPART")) {
				D.Set("Version", 1);
				using (new XBlock(D, "Machine")) {
					Elem("ID", mMacID);
					Elem("Rev", 1);
					Elem("SubRev", 0);
				}				
			}
			mZip.AddFile($"PBSolution{idx + 1}/info.xml", D.ToStringWithDeclaration());
		}

		void GenerateToolSetup(int idx)
		{
      var numSetups = mTech.Setups.Length;
      string[] substations = {
        "DIESUBSTATIONS",
        "PUNCHSUBSTATIONS",
        "DIEHOLDERSUBSTATIONS",
        "PUNCHHOLDERSUBSTATIONS",
      };
      string[] segments = {
        "DIESEGMENTS",
        "PUNCHSEGMENTS",
        "DIEHOLDERSEGMENTS",
        "PUNCHHOLDERSEGMENTS",
      };

			// Writes one file per setup; only the file whose index equals idx gets full substation
			// details.
			for (var i = 0; i < numSetups; i++) {
				D.Clear();
				var mounts = mTech.Setups[i].Mounts;
				var dies = mounts.Where(a => a.Tool.Kind == BTool.EKind.Die).ToList();
				var punches = mounts.Where(a => a.Tool.Kind == BTool.EKind.Punch).ToList();
				var dieholders = mounts.Where(a => a.Tool.Kind == BTool.EKind.DieHolder).ToList();
				var punchholders = mounts.Where(a => a.Tool.Kind == BTool.EKind.PunchHolder).ToList();
				using (new XBlock(D, "CADMANPART")) {
					D.Set("Version", 1);
					using (new XBlock(D, "PBTOOLSETUP")) {
						Elem("Unit", 0);
            var tools = new []{ dies, punches, dieholders, punchholders };
            for (int j = 0; j < 4; j++) {
              var t = tools[j];
              using (new XBlock(D, substations[j])) {
                // For other setups the substation groups are written empty, while the STATION
                // block below still lists their counts.
                if (idx == i) {
                  foreach (var a in t)
                    AddSubstaion(a, segments[j], j == 1);
                }
              }
            }

						var fdie = dies.FirstOrDefault();
						var fpunch = punches.FirstOrDefault();
						var fdieholder = dieholders.FirstOrDefault();
						var fpunchholder = punchholders.FirstOrDefault();

						using (new XBlock(D, "STATIONS")) {
							using (new XBlock(D, "STATION")) {
								Elem("DieID", fdie?.CodeToolName ?? "");
								Elem("DieRev", 1);
								Elem("DieSubRev", 0);
								// A missing tool writes an empty ID and Turned 0; a missing holder
								// also writes Rev and SubRev as -1.
								Elem("DieTurned", fdie == null ? 0 : fdie.IsFlipped ? 1 : 0);
								Elem("DieHolderID", fdieholder?.CodeToolName ?? "");
								Elem("DieHolderRev", fdieholder == null ? -1 : 1);
								Elem("DieHolderSubRev", fdieholder == null ? -1 : 0);
								Elem("DieHolderTurned", fdieholder == null ? 0 : fdieholder.IsFlipped ? 1 : 0);
								Elem("PunchID", fpunch?.CodeToolName ?? "");
								Elem("PunchRev", 1);
								Elem("PunchSubRev", 0);
								Elem("PunchTurned", fpunch == null ? 0 : fpunch.IsFlipped ? 1 : 0);
								Elem("PunchHolderID", fpunchholder?.CodeToolName ?? "");
								Elem("PunchHolderRev", fpunchholder == null ? -1 : 1);
								Elem("PunchHolderSubRev", fpunchholder == null ? -1 : 0);
								Elem("PunchHolderTurned", fpunchholder == null ? 0 : fpunchholder.IsFlipped ? 1 : 0);
								Elem("ProductionSetID", "");
								Elem("ProductionSetRev", -1);
								Elem("ProductionSetSubRev", -1);
                for (int j = 0; j < 4; j++) {
                  var c = tools[j].Count;
                  using (new XBlock(D, substations[j])) {
                    // References substations by 1-based position in each group's list.
                    for (int k = 1; k <= c; k++)
                      Elem("SUBSTATION", k);
                  }
                }
							}
						}
					}
				}
				mZip.AddFile($"PBSolution{idx + 1}/ToolSetup/ToolSetup{i + 1}.xml", D.ToStringWithDeclaration());
			}
		}

		string MapAxisName(string name)
		{
			// Returns the machine's mapped name if one exists, otherwise the name unchanged.
			return mMC.Extra.TryGetValue(name, out var mapped) ? mapped : name;
		}

		static int GetHornValue(BendMount m)
		{
			if (m == null) return 0;
			var l = m.Pieces.Any(a => a.Kind == BTool.EPiece.LeftEar);
			var r = m.Pieces.Any(a => a.Kind == BTool.EPiece.RightEar);
			var v = 0;
			// Left only gives 1, right only 2, both 3, neither 0; a null mount gives 0.
			if (l) v = 1;
			if (r) v = 2;
			if (l && r) v = 3;
			return v;
		}
	}
}
