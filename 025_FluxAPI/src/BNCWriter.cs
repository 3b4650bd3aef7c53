/*
 * Builds one text program for a bending machine from a Part's tech, setup, machine and info, and
 * adds robot cell data when the tech is robotic. Generate calls the table writers in a fixed
 * order. Each writer opens a table with StartTable, queues values through Add, links rows to rows
 * of other tables with AddGEPA and closes with EndTable, which back-fills the row count. Rows are
 * named from the table's item name plus a 1-based counter, and later tables refer to earlier rows
 * by those names, so the order and number of rows each writer emits must stay in step. Column
 * headers for every table come from a resource file that is read once into a static cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Flux.UI;
using Flux;
using Flux.BNC;

namespace Flux.API
{
	internal  class BNCWriter
	{
		/// <summary>
		/// Values and format markers queued for the current DA row; FlushRow turns them into text
		/// and then clears the list.
		/// </summary>
		private readonly List<object> mRowValues=new ();
		/// <summary>
		/// Maps a suction group number to the SgGrp row that OutSuctionGroups wrote for it, so
		/// OutGripperConfig can refer to groups by row; a repeated group number keeps the later
		/// row.
		/// </summary>
		private readonly Dictionary<int, int> mGroupToSg=new ();
		/// <summary>
		/// Keys are comma-separated active cup group lists already written as a Grip003 tool row in
		/// OutGripperConfig, so each combination is emitted only once.
		/// </summary>
		private readonly Dictionary<string, int> mToolNo=new ();
		/// <summary>
		/// Scratch buffer for the text line being built; FlushRow and AddGEPA leave it empty when
		/// they return.
		/// </summary>
		private readonly StringBuilder mLine=new ();
		/// <summary>
		/// Every output line in order; Generate joins them with CRLF.
		/// </summary>
		private readonly List<string> mText=new ();
		/// <summary>
		/// Same object as mCell, set only for robotic tech; the robot writers read cell data
		/// through it.
		/// </summary>
		private readonly BCellWriter? mBNCSource;
		
		/// <summary>
		/// Coordinate-system row numbers that OutCoordSystems captures for the pickup and separator
		/// stacks; both stay 0 if no row matches, and OutRecognitions writes them as stack
		/// references.
		/// </summary>
		private int mCSPickupStack, mCSSepStack;
		/// <summary>
		/// mZADAText is the index in mText of the current table's "ZA,DA" placeholder line; mRows
		/// counts the DA rows written in the current table and supplies their 3-digit suffixes.
		/// </summary>
		private int mZADAText, mRows;
		private string? mTableName, mItemName;
		
		private readonly Part mPart;
		private readonly bool mRobot;
		private readonly PartInfo mInfo;
		private readonly BendTech mTech;
		private readonly BCellWriter? mCell;
		private readonly BendMachine mMC;
		/// <summary>
		/// Machine NC X-center offset, added to X values taken from the robot and model frames.
		/// </summary>
		private readonly double mXCenter;
		private readonly BendSetup mSetup;

		/// <summary>
		/// Codes for the safety column of BIEGESCHRITTDATEN; OutBendSteps falls back to 1 for a
		/// setting missing here and writes 5 for robotic parts.
		/// </summary>
		internal static  readonly  Dictionary<EBendSafety, int> SafetyMap=new ()
		{
			[EBendSafety.Normal]=1,
			[EBendSafety.Box]=2,
			[EBendSafety.NormalStop]=3,
			[EBendSafety.BoxStop]=4,
			[EBendSafety.None]=5,
			[EBendSafety.NoneStop]=6,
		};

		/// <summary>
		/// Codes for the backgauge transition column of each bend step; unmapped values fall back
		/// to 2, and robotic parts always write 5.
		/// </summary>
		internal static readonly Dictionary<EBGTransition, int> StepChangeMap = new()
		{
			[EBGTransition.Decompression] = 0,
			[EBGTransition.MutePoint] = 1,
			[EBGTransition.TDC] = 2,
			[EBGTransition.TDCStop] = 3,
			[EBGTransition.DownButton] = 4,
		};

		/// <summary>
		/// Markers mixed into Add's values. ROW ends a row, and NL continues the same row on a new
		/// "*  " line. SP puts a space after the next comma. G, F1, F2, F3, F9 and F0 choose how
		/// doubles are formatted for the rest of the row.
		/// </summary>
		enum E
		{
			NL,ROW,G,F1,F2,F3,F9,SP,F0,
		}
		
		/// <summary>
		/// Maps a table name to its column-definition lines; it is loaded on the first construction
		/// and shared by all later instances.
		/// </summary>
		private static Dictionary<string, string[]>? sTable;
		
		public BNCWriter(Part part)
		{
			mPart=part;
			mSetup=(mTech=part.BendTech).Setup;
			mXCenter=(mMC=mTech.Machine).NCXCenter;
			// The cell writer is created and prepared only for robotic tech; otherwise mCell and
			// mBNCSource stay null, and Generate calls the writers that need them only when mRobot
			// is set.
			if (mRobot=mTech.Robotic)
			{
				mBNCSource=mCell=new BCellWriter(mTech);
				mCell.PrepareForCode();
			}

			mInfo=part.Info;
			if (sTable==null)
			{
				sTable=new Dictionary<string, string[]>();

				using var s=BA.OpenRead("wad:core/bend/bnctables.txt");
				var list=new List<string>();
				// The resource holds blocks separated by blank lines: a block's first line is the
				// table name and the rest are its column lines. Reading stops at "END", so a block
				// not closed by a blank line before "END" is dropped. Each blank line must follow
				// at least one non-blank line, since list[0] is read.
				foreach (var line in s.ReadAllLines())
				{
					if (line=="END") break;

					if (line.IsBlank())
					{
						sTable[list[0]]=list.Skip(1).ToArray();
						list.Clear();
					}
					else
						list.Add(line);
				}
			}
		}

		/// <summary>
		/// The call order carries state: OutCoordSystems must run before OutRecognitions for the
		/// stack rows, and OutSuctionGroups before OutGripperConfig for mGroupToSg. Robot tables
		/// appear only for robotic tech, tool tables only with a setup, and model tables with their
		/// geometry blocks only when NCPictures is set.
		/// </summary>
		public string Generate()
		{
			mText.AddM("C", "BD", "SET_METRIC", "C");
			
			OutConfig();

			OutOrderInfo();
			OutPartInfo();
			if (mRobot)
			{
				OutProductionPlan();
				OutCoordSystems();
			}

			if (mSetup!=null)
			{
				OutToolPieces();
				OutMounts();
				OutStations();
			}

			if (mRobot)
			{
				OutSuctionCups();
				OutSuctionMounts();
				OutSuctionGroups();
				OutGripper();
				OutGripperStations();
				OutGripperConfig();
				OutSeparations();
				if (mCell!=null)
				{
					// The extra-axes tables are written only when the cell has a jaw gripper
					// offset or a profile gripper offset, or uses the S gripper; OutExtraAxes
					// picks the axis layout from the same three values.
					if (mCell.DXJawGripper>0 || mCell.DYProfileGripper>0 || mCell.UsingGripperS) 
						OutExtraAxes();
				}

				OutAreas();
				OutStacks();
				OutLayers();
				OutRecognitions();
			}

			if (mTech?.NCPictures==true)
			{
				OutModels();
				OutModelPoses();
				OutModelScene();
			}

			OutBGPosition();
			OutClamping();
			OutBending();
			OutRelease();
			OutBendSteps();

			if (mRobot)
			{
				OutRegripStnPos();
				OutSupportPoints();

			}
			
			if (mTech?.NCPictures==true)
			{
				OutMachineSAT();
				OutModelSAT();
				OutPreviewBMP();
			}

			if (mRobot)
			{
				OutRobotProgram();
				OutCameraImages();
			}
			
			// The empty Out makes the joined text end with CRLF.
			Out("ED");
			Out("");
			
			return string.Join("\r\n", mText);
		}

		void OutConfig()
		{
			StartTable("KONFIGURATIONSDATEN", "Config");

			string? lgrip = null;
			string? rgrip = null;

			// Without a machine, one fixed default machine row replaces the brand, cleaned NC name
			// and control type rows.
			if (mMC!=null)
			{
				lgrip=mMC.Extra.SafeGet("LeftBGName");
				rgrip=mMC.Extra.SafeGet("RightBGName");

				Add(mMC.Brand, CleanMCName(mMC.NCName), "1.0", E.ROW);
				Add("CNC_Biegemaschine", mMC.ControlType, "1.0", E.ROW);
			}
			else
				Add("TruBend Center", "Siemens", 1.0, E.ROW);

			if (mRobot)
			{
				Add("BendMaster", "Valdano", "1.0", E.ROW);
				Add("CNC_BendMaster", "KemroK2", "7.0", E.ROW);
				Add("MCS", "Keba", "Valdano443_3.27i", E.ROW);
			}

			Add("Programmiersystem", "Flux", Sys.FluxVersion, E.ROW);

			// The finger rows are written as a pair whenever the left name is non-blank; the right
			// name is written even if it is blank.
			if (!lgrip.IsBlank())
			{
				Add("BackgaugeFingerLeft", lgrip, "1", E.ROW);
				Add("BackgaugeFingerRight", rgrip, "1", E.ROW);
			}

			if (mCell!=null)
			{
				// Optional container names, each written only when non-blank.
				var (left, right)=mCell.FABContainers;

				if (!left.IsBlank())
					Add("Sonderaufnahme", left, "1", E.ROW);
				if (!right.IsBlank())
					Add("Sonderablage", right, "1", E.ROW);
			}
			
			EndTable();
		}

		/// <summary>
		/// Shortens a machine NC name by removing fixed option fragments and a fixed 8-character
		/// leading prefix. Longer fragments are replaced before the shorter ones they contain, such
		/// as ", BM60" before ", BM" and " 1000mmV2" before " 1000mm"; otherwise the shorter match
		/// would leave "60" or "V2" behind. Example: "X 1000mmV2, BM60" loses " 1000mmV2" and then
		/// ", BM60", giving "X".
		/// </summary>
		public static string CleanMCName(string name)
		{
			name=name.Replace("5-axes V2)","5-axes)");
			name=name.Replace("6-axes V1)","6-axes)");

			if (name.StartsWith("TruBend "))
				name=name[8..];
			
			name=name.Replace("_B23", "").Replace("_B28", "").Replace(" 1000mmV2", "");
			name=name.Replace(" 1160mm", "").Replace(" 1000mm", "");
			name=name.Replace(", G1000", "").Replace(", G1160", "");
			name=name.Replace(", BM60", "").Replace(", ACBL", "").Replace(", BM150", "").Replace(", TM", "").Replace(", BM", "");
			name=name.Replace(" BM60", "").Replace(" BM150", "");
			return name;
		}

		void OutOrderInfo()
		{
			StartTable("FERTIGUNG_AUFTRAG_TMP", "Order");
			Add(mInfo.JobNumber, 1, mInfo.CodeFileName, 0, 0, 0);
			EndTable();
		}

		void OutPartInfo()
		{
			var pass="";
			// A pass suffix is written only when the tech is split into several NC programs:
			// NCIndex 0 gives "01" and 1 gives "02", while 9 gives "010" because the zero is a
			// literal prefix.
			if ((mTech?.NCCount??0)>1)
			{
				pass="0"+(mTech.NCIndex+1);
			}
			
			StartTable("BIEGETEILSTAMM", "Part");

			Add(E.F2, mInfo.Guid, mInfo.PartID, mInfo.CodeFileNameRoot, mInfo.FileNameBase, pass, E.NL);
			Add(mInfo.PartTimestamp, mInfo.PartTimestamp, mInfo.CodeTimestamp, E.NL);
			var material = mTech?.Material??mPart.Info.MatlName;
			// The machine's material map renames the material and keeps the original name when
			// there is no entry.
			if (mMC!=null)
				material=mMC.MaterialMap.SafeGet(material, material);
			
			Add(mInfo.Author, mInfo.Dict.SafeGet("Customer", ""), mInfo.Comments, material, mInfo.Thickness);
			Add(mInfo.Weight, mInfo.FlatSize.X, mInfo.FlatSize.Y, 2, mTech?.BendCount??0, E.NL);
			Add(mInfo.CodeFileNameNoPath, "", 0.0, mInfo.ModelSize.X, mInfo.ModelSize.Y, mInfo.ModelSize.Z);

			if (mCell!=null)
			{
				var (size,name,marg)=mCell.SeparatorInfo;

				// A second part row describes the separator sheet when its X size is non-zero; the
				// E.ROW in front flushes the first part row. Under testing the part's Guid is
				// reused so the output repeats; otherwise a fresh Guid is made on each run.
				if (!size.X.IsZero())
				{
					Add(E.ROW, E.F2, BA.Testing? mInfo.Guid: Guid.NewGuid(), "", "", "", "", E.NL);
					Add(mInfo.PartTimestamp, mInfo.PartTimestamp, mInfo.CodeTimestamp, E.NL);
					Add("", "", name, "Zwischenlage", size.Z, 0, size.X, size.Y, 2, 0, E.NL);
					Add("", "", 0.0, 0.0, 0.0, 0.0);
				}

			}

			EndTable();
		}

		void OutProductionPlan()
		{
			StartTable("EINRICHTEPLAN_INFO", "");
			var mach = CleanMCName(mMC.NCName);
			Add(mach, "BendMaster", "KemroK2", 1, "", mInfo.CodeFileNameRoot);
			EndTable();
		}
		
		void OutCoordSystems()
		{
			var cs=mBNCSource!.CoordSystems;

			StartTable("KOORDINATENSTAMM", "Coord");

			// Rows are 1-based, so i is the row number that later tables use as a reference. A row
			// with NKind 150 and Seq 1 becomes the pickup stack, and a row whose EKind equals 150
			// becomes the separator stack; if several rows match, the last one wins. An NKind of
			// 200 writes 4 in the last column, and any other value writes 0.
			for (var i=1;i<=cs.Length; i++)
			{
				var coord=cs[i-1];

				Add(i, coord.NKind, coord.Seq, coord.EKind, coord.Basis, coord.Pos.X, coord.Pos.Y, coord.Pos.Z);
				Add(coord.Rot.X, coord.Rot.Y, coord.Rot.Z, coord.NKind==200? 4: 0, E.ROW);

				if (coord.NKind==150 && coord.Seq==1)
				{
					mCSPickupStack=i;
				}

				if ((int)coord.EKind==150)
				{
					mCSSepStack=i;
				}
			}

			EndTable();
		}

		void OutToolPieces()
		{
			var pieceTotal=mSetup.Mounts.Length;
			var pieces2=mSetup.Mounts.Sum(a => a.Pieces.Count);
			
			StartTable("WERKZEUGSTAMM", "Wzg");
			// One Wzg row is written per piece, mount by mount, and OutMounts relies on this order
			// to number each mount's pieces. Angle and radius come from dies or punches and V
			// width only from dies; other tools write zeros.
			foreach (var mount in mSetup.Mounts)
			{
				var tt=mount.Tool;
				double angle=0, radius=0, vwWidth=0;

				if (tt is BDie die)
				{
					angle=die.Angle;
					radius=die.Radius;
					vwWidth=die.VWidth;
				}

				if (tt is BPunch punch)
				{
					angle=punch.Angle;
					radius=punch.Radius;
				}
				
				// Some adapter and tool names are mapped to other names, and a flipped DV mount
				// gets its front variant; every other name passes through unchanged.
				var wzg=mount.CodeToolName switch
				{
					"Valdano DV"=>				mount.IsFlipped? "Valdano DV (Front)": "Valdano DV", 
					"EV Adapter Valdano"=>		"EV H50",
					"EV Adapter Amada H40"=>	"EV Amada H40",
					"EV Adapter Amada Clamping H40"=> "EV Amada H40 Clamping",
					"EV Adapter EHT H40"=>		"EV EHT H40",
					"Adapter OW/S Amada TypA H80"=>	"OW/S Amada Typ A H80",
					"Adapter OW/S Amada TypB H80"=>	"OW/S Amada Typ B H80",
					"Adapter OW/S RALLERIX H80"=>	"OW/S RALLERIX H80",
					"MF/EHT H40"=>				"OW/S EHT H40",
					_=> mount.CodeToolName,
				};
					
				
				foreach (var piece in mount.Pieces)
				{
					Add(wzg, tt.WZGTyp, piece.WZGArt, angle);
					Add(E.F1, radius, tt.Height, piece.Length, mount.YMin, mount.YMax, E.NL);
					Add(vwWidth, piece.SensorDisk1, piece.SensorDisk2, piece.ACBChannel, piece.OrderNo, E.ROW);
				}
			}
			EndTable();
		}

		void OutMounts()
		{
			// nBase is the Wzg row number of the current mount's first piece, kept as a running
			// total of piece counts in mount order. For example, mounts with 3 and 2 pieces link
			// Wzg001–003 and Wzg004–005.
			int nBase=1;
			StartTable("WERKZEUGGRUPPE", "WzgGrp");
			foreach (var mount in mSetup.Mounts)
			{
				var tool=mount.Tool;
				int kind=0, behindUp=0;

				// Kind codes: 1 for an adapter, 2 for an extender and 5 for a DV holder. A tool in
				// the "Hem" group becomes 3, and a second V mount becomes 4, overriding the
				// earlier choices. behindUp is the hem install value for hem tools and the DV
				// install value for other dies.
				if (tool is BAdapter ad2)
				{
					kind=ad2.IsExtender? 2: 1;
					if (tool.SplFlavor==BTool.ESplFlavor.DVHolder)
						kind=5;
				}

				if (tool.Group=="Hem")
				{
					kind=3;
					behindUp=mount.HemInstall;
				}
				else if (tool.Kind==BTool.EKind.Die)
					behindUp=mount.DVInstall;

				if (mount.IsSecondV)
					kind=4;

				// The fifth value is the mount's left end, its centre X minus half its length; for
				// example, centre 500 and length 200 give 400.
				Add(kind, behindUp, tool.Height, mount.Length, mount.XPosition-mount.Length/2);
				Add(mount.ZStacking, mount.IsFlipped? 1: 0, mount.Pieces.Count, E.ROW);
				
				var nPieces=mount.Pieces.Count;
				AddGEPA("Wzg", nPieces.Generate().Select(a=>a+nBase));

				nBase+=nPieces;
			}
			EndTable();
		}

		void OutStations()
		{
			StartTable("WERKZEUGSTATION", "WzgStat");

			foreach (var stn in mSetup.Stations)
			{
				// For robotic tech the station's CS index is offset by the cell's tool-station
				// coordinate system base; non-robot output writes 0.
				var cs=mRobot? stn.CSIndex+mCell.CSToolStn: 0;

				Add(E.G, stn.IsUpper? 1: 2, stn.Height, stn.Length, stn.XPosition-stn.Length/2f, cs, stn.Mounts.Length, E.ROW);

				// Mount indices are 0-based, so adding 1 gives the WzgGrp row names.
				AddGEPA("WzgGrp", stn.Mounts.Select(a=>a+1));
			}

			EndTable();
		}

		void OutSuctionCups()
		{
			StartTable("SAUGERSTAMM", "Sauger");

			var cups=mBNCSource!.SuctionCups;
			foreach (var cup in cups)
			{
				// Writes the diameter, twice the radius.
				Add(cup.Name, 2*cup.Radius, cup.OpenHeight, cup.Height, E.ROW);
			}

			EndTable();
		}
		
		void OutSuctionMounts()
		{
			StartTable("SAUGERSTATION", "SgStat");

			var mounts=mBNCSource!.SuctionMounts;
			foreach (var mount in mounts)
			{
				// force placeholder into code
				
				if (mount.CupId==-1)
				{
					Add("Sep001", 0);
				}
				else
				{
					// The cup id becomes a SAUGERSTAMM-style name, so CupId 7 gives "Sauger007";
					// the mount kind follows it.
					Add($"Sauger{mount.CupId:000}", mount.Kind);
				}
				Add(mount.Pos.X, mount.Pos.Y, E.ROW);

			}

			EndTable();
		}
		
		void OutSuctionGroups()
		{
			StartTable("SAUGERGRUPPE", "SgGrp");

			var groups=mBNCSource!.SuctionGroups;
			foreach (var group in groups)
			{
				// Place codes are positions in " GM LR": 'G' gives 1, 'M' 2, 'L' 4, 'R' 5, and any
				// other character -1. G and M write 0 in the next column and all others write 1.
				// AddGEPA returns this group's row number, which is stored for OutGripperConfig.
				Add(" GM LR".IndexOf(group.Place), group.Place is 'G' or 'M'? 0: 1, group.GroupNo, group.Cups.Length, E.ROW);
				var sg=AddGEPA("SgStat", group.Cups);

				mGroupToSg[group.GroupNo]=sg;
			}

			EndTable();
		}
		
		void OutGripper()
		{
			int nBase=1;
			StartTable("AUFNEHMERSTAMM", "Grip");

			var frames=mBNCSource!.GripFrames;
			foreach (var frame in frames)
			{
				// Place codes index " GMJLR" (G 1, M 2, J 3, L 4, R 5, and -1 if the character is
				// absent). G, J and M write 0 in the next column, and names of 'G' frames are
				// lower-cased.
				Add(
					frame.Place=='G'? frame.Name.ToLower(): frame.Name, 
					" GMJLR".IndexOf(frame.Place), 
					"GJM".Contains(frame.Place)? 0: 1);
			
				Add(frame.Weight, frame.Size.X, frame.Size.Y, frame.Size.Z, 0, 0, frame.ZCup, 0, 0, 0);
				Add(frame.TPickup, frame.TReleaseVac, frame.TReleaseStop, frame.CoordSys, "", frame.NCups, E.ROW);

				// Each frame's cups continue the SgStat numbering from nBase, which then advances
				// by NCups; for example, frames with 3 and 2 cups take SgStat001–003 and
				// SgStat004–005.
				AddGEPA("SgStat", frame.NCups.Generate().Select(i=>i+nBase));
				nBase+=frame.NCups;
			}

			EndTable();
		}
		
		void OutGripperStations()
		{
			StartTable("AUFNEHMERSTATION", "GripSt");

            if (mCell!=null)
            {
                // With a cell, the first station holds Grip001 and Grip002 and the second holds
                // Grip003; otherwise a single station holds Grip001.
                Add(2, 2, E.ROW);
                AddGEPA("Grip", new int[] {1, 2});
                
                Add(1, 1, E.ROW);
                AddGEPA("Grip", new int[] {3});
            }
            else
            {
                Add(1, 1, E.ROW);
                AddGEPA("Grip", new int[] {1});
            }

            EndTable();
		}

		void OutGripperConfig()
		{
			StartTable("AUFNEHMERABLAUFDATEN", "TOOL");
			
			Flux.BCupGrip? grip=null;
			string tool;
	
			var tech=(BM5000Tech)mTech.Q.Cell;
			tool="Grip003";
			grip=tech.Gripper as Flux.BCupGrip;
				
			if (grip?.HasCupGroups==true)
			{
				// The distinct, sorted groups become SgGrp row references through mGroupToSg, and
				// their CSV is recorded as the first known combination. Without cup groups a
				// single fixed SgGrp row is referenced instead.
				var groups=grip.CupGroup.Distinct().Sorted().ToList();

				Add(tool, groups.Count, E.ROW);
				AddGEPA("SgGrp", groups.Select(a=>mGroupToSg[a]).ToArray());
				mToolNo[groups.ToCSV(",", "'")]=1;
			}
			else
			{
				Add(tool, 1, E.ROW);
				AddGEPA("SgGrp", new int[] {mCell!=null? 3: 1}); // none
			}

			if (mCell!=null)
			{
				Add("Grip001", 1, E.ROW);
				AddGEPA("SgGrp", new int[] {1});
				Add("Grip002", 1, E.ROW);
				AddGEPA("SgGrp", new int[] {2});
			}
			
			// Each grip source whose active group set differs from every earlier set adds another
			// Grip003 row. The stored number is Count+3: after the first combination Count is 1,
			// so the first new set gets 4, the row number it takes after Grip003, Grip001 and
			// Grip002.
			if (grip?.HasCupGroups==true && mCell!=null)
			{
				foreach (var gripSource in mTech.Q.GripSources)
				{
					var act=grip.GetActiveGroups(gripSource.GripConfig as BCupGripConfig);
					var actS=act.ToCSV(",", "'");
					if (!mToolNo.ContainsKey(actS))
					{
						mToolNo[actS]=mToolNo.Count+3;
						
						Add("Grip003", act.Length, E.ROW);
						AddGEPA("SgGrp", act.Select(a=>mGroupToSg[a]));
					}
				}
			}
			
			EndTable();
		}

		void OutRegripStnPos()
		{
			var positions=mCell.RegripStnPos;

			StartTable("AUFLAGENPOSITION", "CoPos");

			// The first two positions get an empty name. From the third on, names alternate as 3
			// minus the low bit of i: i=3 gives "TOOL002", i=4 "TOOL003" and i=5 "TOOL002".
			for (var i=1;i<=positions.Length;i++)
				Add(i>2? $"TOOL{3-(i&1):000}": "", 6, positions[i-1], 0, 0, E.ROW);
			EndTable();
		}

		void OutSeparations()
		{
			StartTable("VEREINZELUNGSTAMM", "Sep");

			Add(0, mBNCSource!.TSeparation);

			EndTable();

			StartTable("METHODENABLAUFDATEN", "Meth");
			
			// This row stays pending: the E.ROW in front of the second row flushes it, and
			// EndTable flushes whichever row comes last. The table therefore has one row, or two
			// when the cell uses a separator.
			Add("Vereinzeln", 1);
			if (mCell!=null && mCell.UsesSeparator)
				Add(E.ROW, "keine Vereinzelung", 0);

			EndTable();
		}

		void OutExtraAxes()
		{
			bool jawGrip=mCell.DXJawGripper>0;
			StartTable("ZUSATZACHSE", "Axis");

			// The first axis row is always written; a second row is added only for a jaw gripper
			// whose neck jaw is not fixed.
			Add(0, 0, "Grip003", E.ROW);
			if (jawGrip && !mCell.FixedNeckJaw)
				Add(1, 1, "Grip003", E.ROW);

			EndTable();

			StartTable("ZUSATZACHSPOSITION", "AxisPos");
			
			// Each axis gets two position rows. A jaw gripper uses plus and minus its X offset
			// and, with a movable neck jaw, Axis002 at 0 and 180. The S gripper uses 180 and 0,
			// and any other case uses plus and minus the profile gripper's Y offset. One Add call
			// writes both rows because each E.ROW flushes.
			if (jawGrip)
			{
				Add("Axis001", mCell.DXJawGripper, E.ROW, "Axis001", -mCell.DXJawGripper, E.ROW);
				if (!mCell.FixedNeckJaw)
					Add("Axis002", 0, E.ROW, "Axis002", 180, E.ROW);
			}
			else if (mCell.UsingGripperS)
			{
				Add("Axis001", 180, E.ROW, "Axis001", 0, E.ROW);
			}
			else
			{
				var d = mCell.DYProfileGripper;
				Add("Axis001", d, E.ROW, "Axis001", -d, E.ROW);
			}
			
			EndTable();
		}
		
 		void OutAreas()
		{
			var areas=mBNCSource!.Areas;

			StartTable("BEREICHSTAMM", "Area");
			foreach (var area in areas)
			{
				Add(area.AreaType, area.Size.X, area.Size.Y, area.Size.Z, area.StackHeight, area.Payload, 0, E.ROW);
			}
			EndTable();

			StartTable("BEREICHSTATION", "AreaSt");
			// Station i names Area{i}, so each area station points to the area row with the same
			// index.
			for (var i=1;i<=areas.Length; i++)
			{
				var area=areas[i-1];

				Add(area.StnType, area.CoordSys, 0, 0, 0, 0, 0, 0, $"Area{i:000}", E.ROW);
			}
			EndTable();
		}

		void OutStacks()
		{
			var stacks=mBNCSource!.Stacks;

			StartTable("STAPELSTAMM", "Stack");
			foreach (var stack in stacks)
			{
				// The part name pads with a literal "00", so PartId 1 gives "Part001" and PartId
				// 12 gives "Part0012".
				Add(stack.StackType, E.F2, stack.Size.X, stack.Size.Y, stack.Size.Z, $"Part00{stack.PartId}", 0, 10, stack.Layers, E.ROW);
			}
			EndTable();

			StartTable("STAPELSTATION", "StackSt");
			for (var i=1;i<=stacks.Length; i++)
			{
				var stack=stacks[i-1];

				// Stack station i refers to area station i and stack i, pairing stacks and area
				// stations by position.
				Add(stack.CoordSys, $"AreaSt{i:000}", $"Stack{i:000}", 1, E.ROW);
			}
			EndTable();
		}

		void OutLayers()
		{
			StartTable("STAPELLAGENSTAMM", "StPlane");
			foreach (var layer in mBNCSource!.Layers)
			{
				// Layers link to their stack station and list their piles as StPart rows. Piles
				// point back to their layer as StPlane and list their drive actions as Drive rows,
				// so the three tables cross-reference each other by 1-based row numbers.
				Add(layer.Priority, layer.Rows, layer.Columns, E.F2, layer.Offset.X, layer.Offset.Y, layer.Offset.Z, 0, 0, 0);
				Add($"StackSt{layer.StackStation:000}", layer.Piles.Length, E.ROW);
				AddGEPA("StPart", layer.Piles);
			}
			EndTable();

			var piles=mBNCSource!.Piles;
			StartTable("STAPELTEILSTAMM", "StPart");
			for (var i=1;i<=piles.Length; i++)
			{
				var pile=piles[i-1];

				Add(pile.Priority, pile.Row, pile.Column, $"StPlane{pile.Layer:000}");
				Add(E.F2, pile.Offset.X, pile.Offset.Y, pile.Offset.Z, 0, 0, 0, pile.Actions.Length, E.ROW);
				AddGEPA("Drive", pile.Actions);
			}
			EndTable();

			StartTable("FAHRAKTIONSTAMM", "Drive");
			foreach (var action in mBNCSource!.Actions)
			{
				Add(action.Program, 0, 0, 0, 0, 0, 0, action.Type, E.ROW);
			}
			EndTable();
		}

		void OutRecognitions()
		{
			StartTable("ERKENNUNGSSTAMM", "Pict");
			var lastPattern=0;
			var lastType=Recog.EType.Pickup;

			for (var i=1;i<=mBNCSource!.Recogs.Length; i++)
			{
				var recog=mBNCSource!.Recogs[i-1];
				var kind=recog.Type is Recog.EType.Pickup or Recog.EType.Separator? 2: 1; // see RCONF bit 1
				// The stack reference is a coordinate-system row recorded by OutCoordSystems, so
				// that writer must run first.
				var stack=recog.Type==Recog.EType.Separator? mCSSepStack: mCSPickupStack;

				var x=recog.Pos.X;
				var y=recog.Pos.Y;

				if (recog.Type == Recog.EType.Separator)
				{
					// BNC stacks are X-up cuz of something...  must fix up our coords to geta proper XY

					var deposit=mTech.CellTech.Q.Deposits.Select(d=>d.SeparatorInfo).NonNull().FirstOrDefault();
					if (deposit!=null)
					{
						var sz=new Size2(x,y).Rotate(deposit.PickAngle);
						x=sz.X.Round(2);
						y=sz.Y.Round(2);
					}
				}
				
				Add(kind,$"PatFor{i}.dxf", stack, x, y);

				// The pattern number starts at 0 and rises each time the type differs from the
				// previous recognition, with the first one compared against Pickup. For example,
				// types Pickup, Pickup, Separator, Pickup give 0, 0, 1, 2.
				if (lastType!=recog.Type)
					lastPattern++;

				Add(0, 0, 0, 0, lastPattern, recog.Origin.X, recog.Origin.Y, recog.Angle, E.ROW);
				
				lastType=recog.Type;
			}

			EndTable();
		}

		void OutSupportPoints()
		{
			StartTable("STUETZPUNKTSTAMM", "P");
			// Each waypoint is one DA row spread over six text lines by E.NL. X values from the
			// robot frame and auxiliary axes are shifted by mXCenter, and a negative third axis
			// value selects 0 instead of 34. Inertia terms are scaled by 1e6 and printed with no
			// decimals, so 0.000012 prints as 12.
			foreach (var way in mBNCSource!.Waypoints)
			{
				var cg=way.PartCG;
				var bottom1=way.TopsPt;
				var bottom1rot=way.TopsRot;
				var bottom2=way.IWBPt;
				var bottom2rot=way.IWBRot;
				
				Add(way.NBasis, E.F2, E.SP, bottom1.X+mXCenter, bottom1.Y, bottom1.Z,
					bottom1rot.X, bottom1rot.Y, bottom1rot.Z, E.NL);

				var aux=way.Axes;
				Add(aux[2]<0? 0: 34, 1, 5, E.SP, aux[0]+mXCenter, aux[1], aux[2], aux[3], aux[4], E.NL);

				Add(bottom2.X+mXCenter, bottom2.Y, bottom2.Z, 
					bottom2rot.X, bottom2rot.Y, bottom2rot.Z, E.NL);

				Add(5, E.SP, aux[0]+mXCenter, aux[1], aux[2], aux[3], aux[4], E.SP, 2, E.G, way.Tolerance, way.Speed, 3, 
					way.Interpolation, way.NTCP, E.NL);

				Add(E.F1, cg.CM.X, cg.CM.Y, cg.CM.Z, E.SP, E.F2, way.Weight, way.GripCtrl, way.Id==1? 4: 0, 2, 
					E.F1, way.AuxAxes[0]+mXCenter, way.AuxAxes[1]+mXCenter, 4, E.NL);
				
				Add(E.F1, cg.CM.X, cg.CM.Y, cg.CM.Z, E.SP, E.F0, cg.XX*1e6, cg.YY*1e6, cg.ZZ*1e6, cg.XY*1e6, cg.XZ*1e6, cg.YZ*1e6, E.NL);
				
				cg=way.GripperCG;

				Add(E.F1, cg.CM.X, cg.CM.Y, cg.CM.Z, E.SP, E.F0, cg.XX*1e6, cg.YY*1e6, cg.ZZ*1e6, cg.XY*1e6, cg.XZ*1e6, cg.YZ*1e6, E.ROW);
			}
			EndTable();
		}
		
		void OutModels()
		{
			StartTable("MODELLSTAMM", "Model");

			// Seven fixed machine model rows, named Model001–Model007 like the machine geometry
			// blocks from OutMachineSAT, are followed by BendCount+1 part rows.
			Add(5, 1, 1, "", E.ROW);
			Add(6, 1, 1, "", E.ROW);
			Add(4, 1, 1, "", E.ROW);
			Add(3, 0, 1, "", E.ROW);
			Add(3, 1, 1, "", E.ROW);
			Add(1, 1, 1, "", E.ROW);
			Add(2, 1, 1, "", E.ROW);

			for (var i=0;i<=mTech.BendCount;i++)
			{
				Add(0, i, 1, "", E.ROW);
			}

			EndTable();
		}

		void OutModelPoses()
		{
			StartTable("MODELLSTATION", "ModPos"); 

			// Each call begins with E.ROW, which flushes the previous pose row. It then writes an
			// identity rotation in F9 format, and the following Add completes the row with a
			// translation and a model name.
			void Mat3x3()
			{
				Add(E.ROW, E.F9, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1);
			}
			
			// The first pose puts Model001 at the origin with identity rotation; the first Mat3x3
			// flushes it.
			Add(0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, "Model001");
			
			var modnr=7;

			// Each bend writes twelve pose rows in this order: i-axis, pinch up, pinch down, left
			// and right backgauge, their simulated positions, flat part, folded part, collision
			// box up and down, and Model007. OutModelScene relies on this count and order.
			for (var i=0;i<mTech.BendCount;i++)
			{
				var op=mTech.Ops[i];
				// Pinch and bend heights add the punch and die heights to the ram points with a
				// fixed -100 offset; the pinch rows then sit a further 120 lower.
				var clk=op.PinchPoint+op.PunchHeight+op.DieHeight-100;
				var bnd=op.BendPoint+op.PunchHeight+op.DieHeight-100;
				
				// small correction for bottom adjustment in box for springback hems

				clk-=op.SpringHemDZ;
				bnd-=op.SpringHemDZ;
				
				Mat3x3(); Add(0, op.IAxisPosition, 0, "Model002");				// i-axis
				Mat3x3(); Add(0, 0, clk-120, "Model003");			// pinch up
				Mat3x3(); Add(0, 0, bnd-120, "Model003");			// pinch down

				var pos=op.BGData[0].Position;
				Mat3x3(); Add(pos.X, pos.Y, pos.Z+-100, "Model004");	// L-gripper
				pos=op.BGData[1].Position;
				Mat3x3(); Add(pos.X, pos.Y, pos.Z+-100, "Model005");	// R-gripper

				pos=op.BGData[0].Position1Sim;
				Mat3x3(); Add(pos.X, pos.Y, pos.Z+-100, "Model004");	// L-gripper
				pos=op.BGData[1].Position1Sim;
				Mat3x3(); Add(pos.X, pos.Y, pos.Z+-100, "Model005");	// R-gripper

				
				var fm=op.FlatModelCS;

				Add(E.ROW, E.F9, 0, fm.VecX.X, fm.VecX.Y, fm.VecX.Z, fm.VecY.X, fm.VecY.Y, fm.VecY.Z);
				Add(fm.VecZ.X, fm.VecZ.Y, fm.VecZ.Z, fm.Org.X+mXCenter, fm.Org.Y, fm.Org.Z+-100);
				// modnr starts at 7, so part models begin at Model008. A continuation bend has no
				// flat model of its own, so its flat pose reuses the previous folded model. For
				// example, a new bend followed by a continuation gives flat 008 and folded 009,
				// then flat 009 and folded 010, matching OutModelSAT's numbering.
				if (!op.Continuation)
					modnr++;
				Add($"Model{modnr:000}", E.ROW);

				var fol=op.FoldedModelCS;
				Add(E.F9, 0, fol.VecX.X, fol.VecX.Y, fol.VecX.Z, fol.VecY.X, fol.VecY.Y, fol.VecY.Z);
				Add(fol.VecZ.X, fol.VecZ.Y, fol.VecZ.Z, fol.Org.X+mXCenter, fol.Org.Y, fol.Org.Z+-100);
				modnr++;
				Add($"Model{modnr:000}");
				
				Mat3x3(); Add(mXCenter, 0, clk, "Model006");		// collision box up
				Mat3x3(); Add(mXCenter, 0, bnd, "Model006");		// collision box down
				Mat3x3(); Add(mXCenter, op.IAxisPosition, -100, "Model007", E.ROW);
			}

			EndTable();
		}

		void OutModelScene()
		{
			StartTable("MODELLABLAUFDATEN", "ModPict");

			for (var i=0;i<mTech.BendCount;i++)
			{
				Add(i+1, 0, 8, E.ROW);	// clamped position
				// After the base row 1, the pose rows for bend i are 12*i+2 to 12*i+13. The
				// clamped scene picks the i-axis, pinch up, backgauges, flat part, box up and
				// Model007. The folded scene swaps in pinch down, the simulated backgauges, the
				// folded part and box down. For i=0 the clamped scene uses rows 1, 2, 3, 5, 6, 9,
				// 11 and 13.
				var k=12*i;
				AddGEPA("ModPos", new[] {1, k+2, k+3, k+5, k+6, k+9, k+11, k+13});

				Add(i+1, 1, 8, E.ROW);	// folded position
				AddGEPA("ModPos", new[] {1, k+2, k+4, k+7, k+8, k+10, k+12, k+13});
			}

			EndTable();
		}

		void OutBGPosition()
		{
			StartTable("ANSCHLAG_SETZEN", "Backgauge");

			// Two rows are written per bend, so bend i uses the Backgauge rows 2i-1 and 2i that
			// OutBendSteps names: first the engaged positions, then the same positions moved by
			// the retraction vector. For T5Axis systems the Y2 speed is clamped to 10–200 and the
			// Y2 increment is written as 0.
			var isT5Axis=mMC.BGSystem=="T5Axis";
			foreach (var op in mTech.Ops)
			{
				var s=op.Settings!;
				var y2Speed=s.BGY2Speed;

				if (isT5Axis)
					y2Speed=y2Speed.Clamp(10, 200);

				Vector3 voff;
				var g0=op.BGData[0];
				var g1=op.BGData[1];
				
				// The retraction uses the left gauge's X and Z and the larger Y of the two gauges.
				voff=g0.Retraction;
				voff=new Vector3(Flux.Geo.V3(voff.X, Math.Max(voff.Y, g1.Retraction.Y), voff.Z));
						
					
				for (var j=1;j<=2;j++)
				{
					// Bit 1 of flags marks the left gauge engaged and bit 2 the right, so both
					// together give 3. Surfaces are taken only from engaged gauges and stay 0
					// otherwise.
					var flags=0;
					int surfL=0, surfR=0;

					var l=g0.Position;
					var r=g1.Position;
						
						
					if (j==1)
					{
						if (g0.Engaged)
						{
							flags++;
							surfL=g0.NCSurface;
						}

						if (g1.Engaged)
						{
							flags+=2;
							surfR=g1.NCSurface;
						}

						// force the surface stops to be the same if the transfer is together

						if (mMC.BGZTogether)
						{
							// When only one gauge is engaged, the other copies its surface.
							if (g0.Engaged && !g1.Engaged)
								surfR=surfL;
							if (!g0.Engaged && g1.Engaged)
								surfL=surfR;

							// When both surfaces differ, their Z positions are compared only if
							// both indices fall within the first surface list; when those Z values
							// differ, the right surface takes the left one.
							if (surfL!=surfR)
							{
								var surfs=mTech.Q.BGSurfaces[0];
								if (surfL.Between(0, surfs.Length) && surfR.Between(0, surfs.Length))
								{
									var zL=BendExtensions.GetZPosition(surfs[surfL]);
									var zR=BendExtensions.GetZPosition(surfs[surfR]);

									// if the real Z are the same, don't bother going around

									if (!zL.EQ(zR))
										surfR=surfL;
								}
							}
						}
					}
					else
					{
						l+=voff;
						r+=voff;
					}


					var retractAxis=0;

					if (!voff.X.IsZero(0.01))
						retractAxis=1;

					// Z retraction takes priority over X: when both are non-zero, retractAxis ends up 2.
					if (!voff.Z.IsZero(0.01))
						retractAxis=2;

					// it's pretty important that all these are right or you get a bizarre alarm in SPS
					//	E7524: "Faste Anschlaghöhe überfahren BG2X = 3171.0"
					// these are needed to initialise the datum position so we only have to move the delta
					// this is because there is no G27 for axis2 so we can't do an instant reset
					
					var y1inc=op.BGYIncrement.Round(3);
					var y2inc=isT5Axis? 0: y1inc;

					// Z is written relative to the die height and corrected by the hem springback
					// offset; the move path is written only on the engaged row.
					Add(E.F2, l.X, l.Y, l.Z-op.DieHeight+op.SpringHemDZ, r.X, r.Y, r.Z-op.DieHeight+op.SpringHemDZ);
					Add(0, 0, E.G, s.BGXSpeed, s.BGY1Speed, s.BGY1Speed, E.NL);
					Add(s.BGZ1Speed, y2Speed, y2Speed, s.BGZ2Speed, s.BGTransitionDelay, E.F1, voff.Q.Length, flags);
					Add(surfL, surfR, j==1? (int)op.Settings.BGMovePath: 0, 0, E.G, y1inc, 0, 0, y2inc, 0);
					Add(op.Settings.BGParallelRetract? 1: 0, retractAxis, E.ROW);
				}
			}

			EndTable();
		}

 		void OutClamping()
		{
			StartTable("TEIL_KLEMMEN", "Clamp");

			foreach (var op in mTech.Ops)
			{
				var s=op.Settings!;
				var dt=op.IsDoubleSheet? mInfo.Thickness: 0;
				// The open height minus the thickness and both tool heights; for example, 500 - 2
				// - 120 - 100 = 278.
				var op1=mMC.OpenHeight-mInfo.Thickness-op.PunchHeight-op.DieHeight;
				var pinchZ=0.0;

				// Flat bends reduce the pinch correction by the pinch point above the sheet
				// thickness; dt adds the thickness only for double-sheet bends.
				if (op.IsFlatBend)
					pinchZ=op.PinchPoint-mInfo.Thickness;

				// note that for curvature correction we subtract from applied
				// go with the idea we don't fold the bend more at full tonnage
				// for tapered dies this will work up-and-down but generally 
				// its better to do all the work by bending harder and less correction
				
				Add(E.F2, op.MutePosition+op.SpringHemDZ, op.HemMutePoint, E.F3, op1, op.IAxisPosition, s.RamPinchDelay);
				Add(E.F1, s.RamVClosing, E.F3, dt, s.RamPinchCorrect-pinchZ, E.F2, s.RamVPinch, 0);
				Add(E.NL, 0, op.BoxHeight, 0, 0, 0, 3, E.ROW);
			}

			EndTable();
		}
 
 		void OutBending()
		{
			StartTable("TEIL_BIEGEN", "Press");

			foreach (var op in mTech.Ops)
			{
				var s=op.Settings!;
				
				var op1=mMC.OpenHeight-mInfo.Thickness-op.PunchHeight-op.DieHeight;
				// The stroke end lies the bend-to-pinch distance below op1, while flat bends stay
				// at op1. For example, op1 278 with pinch 10 and bend 25 gives 263.
				var op2=op1-(op.BendPoint-op.PinchPoint);
				
				if (op.IsFlatBend)
					op2=op1;
				
				// Up to three channels are written, and -1 fills any missing ones.
				var chans=op.ACBChannels;
				var ch1=chans.Length>0? chans[0]: -1;
				var ch2=chans.Length>1? chans[1]: -1;
				var ch3=chans.Length>2? chans[2]: -1;
				var mode=op.Method.EndsWith("Identify")? 1: 2;

				// Hems write -2*Radius. Methods ending in "Corrected" replace the angle correction
				// with the negated springback, and form bends where the part does not move lose
				// 0.1 from the angle. The force is capped at the machine tonnage.
				var add=op.IsHem? -2*op.Radius: 0;
				
				var ang=s.AngleCorrection;
				if (op.Method.EndsWith("Corrected"))
					ang=(float)-(op.ACBSpringback);
				
				Add(E.F3, op.IntAngle-(op.IsFormBend && !op.PartMovesDuringForming? 0.1: 0), ang, op.ACBRefBend, mode, ch1, ch2, ch3);
				Add(op2, add, 0, E.F2, s.RamBendDelay, (op.BendingForce<mMC.Tonnage? op.BendingForce: mMC.Tonnage).RoundN());
				Add(E.NL, op.BendSpeed, 0, 0, 0, 0, 0, 1, mXCenter, 0, 0, mXCenter, 0, 0, E.ROW);
			}

			EndTable();
		}
		
 		void OutRelease()
		{
			StartTable("TEIL_FREIGEBEN", "Release");

			foreach (var op in mTech.Ops)
			{
				var s=op.Settings!;
				
				// Writes 0 when auto decompression is on and 1 otherwise.
				var ad=s.RamAutoDecompress? 0: 1;
				Add(ad, E.F3, s.RamZDecompress, E.F2, s.RamVDecompress);
				Add(op.OpenStrokeTr- op.SpringHemDZ, 0, E.F3, s.RamVOpen, 0, 0, 1, E.ROW);
			}

			EndTable();
		}

		void OutBendSteps()
		{
			StartTable("BIEGESCHRITTDATEN", "Work");

			var mounts=mSetup.Mounts;

			for (var i=1;i<=mTech.BendCount;i++)
			{
				var op=mTech.Ops[i-1];
				var opSet=op.Settings;
				var bendType=0;
				var punchMounts=op.PunchMounts;
				var dieMounts=op.DieMounts;
			
				// Bend type by method: coining gives 4. Hems give 4 when the springback offset is
				// above 0.1, otherwise 2 for open and 3 for closed. Form bends give 6 if the part
				// moves, otherwise 4. Other methods starting with "ACB" or "LCB" and not
				// containing "Learned" give 1 or 10, and anything else gives 0.
				switch (op.Method)
				{
					case "Coining":
					case "ZBendCoining":
						bendType=4;
						break;

					case "OpenHem":
						if (op.SpringHemDZ>0.1)
							bendType=4;
						else
							bendType=2;
						break;
							
					case "ClosedHem":
						if (op.SpringHemDZ>0.1)
							bendType=4;
						else
							bendType=3;
						break;

					case "FormBend":
						if (op.PartMovesDuringForming)
							bendType=6;
						else
							bendType=4;
						break;
							
					default:

						if (op.Method.StartsWith("ACB") && !op.Method.Contains("Learned"))
							bendType=1;
						
						if (op.Method.StartsWith("LCB") && !op.Method.Contains("Learned"))
							bendType=10;
						break;
				}

				var safety=SafetyMap.SafeGet(opSet!.BendSafetyMethod, 1);
				var posChange=StepChangeMap.SafeGet(opSet.BGTransition, 2);

				if (mRobot)
				{
					safety=5;
					posChange=5;
				}
				
				Add(i, i, 0, op.BumpSteps, bendType, posChange, E.F2, op.XSpan.Q.Length, op.XSpan.Min);

				// The first and last punch and die mounts give the station range, with 1 added to
				// GetStationNumber's result; both mount lists must be non-empty.
				var s0=mSetup.GetStationNumber(punchMounts[0]);
				var s1=mSetup.GetStationNumber(punchMounts.Final());
				
				Add($"WzgStat{s0+1:000}", $"WzgStat{s1+1:000}");
				
				s0=mSetup.GetStationNumber(dieMounts[0]);
				s1=mSetup.GetStationNumber(dieMounts.Final());

				Add(E.NL, $"WzgStat{s0+1:000}", $"WzgStat{s1+1:000}");
				
				// These names refer to the per-bend rows of the backgauge, clamp, press and
				// release tables, which rely on those writers emitting one row per op (two for the
				// backgauge) in Ops order.
				Add($"Backgauge{i*2-1:000}", $"Clamp{i:000}", $"Backgauge{i*2:000}");
				Add(E.NL, $"Press{i:000}", $"Release{i:000}", safety, (int)op.Settings.FootSwitch, op.Comments);

				// The die group is the first die mount's 1-based number, moved to the next mount
				// when VNumber is 2. A prebend writes its SeqNo+1, and no prebend writes -1.
				var w=dieMounts[0]+1;
				if (op.Q.VNumber==2)
					w++;
				
				var prev=-1;
				if (op.Q.Prebend!=null)
					prev=op.Q.Prebend.SeqNo+1;
				
				Add(E.F3, -op.Deduction, $"WzgGrp{w:000}", 0, 0, 0, prev, E.ROW);
			}

			EndTable();
		}

		void OutRobotProgram()
		{
			Out("START_PROGRAM_ROBOTER_001");
			// Trailing line breaks are trimmed so the block fits cleanly between its start and
			// stop markers.
			Out(mBNCSource.RobotCode.TrimEnd('\r','\n'));
			Out("STOP_PROGRAM_ROBOTER_001");
			Out("C");
			Out("C");
		}
		void OutCameraImages()
		{
			// Block i holds recognition i's DXF text under the name Pict{i}, matching the Pict
			// rows of ERKENNUNGSSTAMM.
			for (var i=1; i<=mBNCSource.Recogs.Length; i++)
			{
				Out($"START_ERKENNUNGSDATEI_Pict{i:000}");
				Out(mBNCSource.Recogs[i-1].DXFData.TrimEnd('\n', '\r'));
				Out($"STOP_ERKENNUNGSDATEI_Pict{i:000}");
				Out("C");
				Out("C");
			}
		}
		
		void OutMachineSAT()
		{
			var s="";

			// Blocks 1–3 are machine parts, 4–5 are the backgauges from the tech, and 6–7 are the
			// punch and die mounts of the first op.
			for (var i=1;i<=7;i++)
			{
				mText.Add($"START_MODELLDATEI_Model{i:000}");
				switch (i)
				{
					case 1: s=mMC.BaseSAT; break;
					case 2: s=mMC.IAxisSAT; break;
					case 3: s=mMC.BeamSAT; break;
					case 4: s=mTech.Q.BG1SAT; break;
					case 5: s=mTech.Q.BG2SAT; break;
					case 6: s=mTech.Ops[0].PunchMountsSAT; break;
					case 7: s=mTech.Ops[0].DieMountsSAT; break;
				}
				
				Out(s.TrimEnd('\n','\r'));
				mText.AddM($"STOP_MODELLDATEI_Model{i:000}", "C", "C");
			}
		}

		void OutModelSAT()
		{
			// Part models continue at 8 after the seven machine models. idx rises once per block
			// written, so the numbering follows OutModelPoses.
			var idx=8;

			void OutModel(string text)
			{
				Out($"START_MODELLDATEI_Model{idx:000}");
				Out(text.TrimEnd('\n','\r'));
				Out($"STOP_MODELLDATEI_Model{idx:000}");
				Out("C");
				Out("C");
				idx++;
			}

			foreach (var op in mTech.Ops)
			{
				// a 90-degree bend doesn't produce a flat side

				if (!op.Continuation)
					OutModel(op.FlatModelSAT);

				OutModel(op.FoldedModelSAT);
			}
		}

		void OutPreviewBMP()
		{
			Out("START_VORSCHAUDATEI_Preview001");
			Out(mInfo.HexEncodeThumbnail);
			mText.AddM("STOP_VORSCHAUDATEI_Preview001", "C", "C");
		}

		/// <summary>
		/// Writes a GE,PA line that links the row just flushed, named from mItemName and mRows, to
		/// rows named subname. It must follow that row's E.ROW, because it writes straight to mText
		/// and uses the current mRows. Returns that row number.
		/// </summary>
		int AddGEPA(string subname, IEnumerable<int> args)
		{
			mLine.Append($"GE,PA,'{mItemName}{mRows:000}'");
			var ct=0;
			foreach (var arg in args)
			{
				mLine.Append(',');
				// The first line holds nine references and each continuation line ten; every
				// continuation starts with "*  " after the previous line's trailing comma.
				if (++ct>=10)
				{
					mText.Add(mLine.ToString());
					mLine.Clear();
					mLine.Append("*  ");
					ct=0;
				}
				mLine.Append($"'{subname}{arg:000}'");
			}
			mText.Add(mLine.ToString());
			mLine.Clear();
			return mRows;
		}
		
		/// <summary>
		/// Values collect in mRowValues until an E.ROW marker flushes them as one DA row; other E markers
		/// are kept in order and interpreted by FlushRow.
		/// </summary>
		void Add(params object[] objs)
		{
			// A call may span rows: each E.ROW flushes immediately, so one call can write several
			// rows and one row can be built from several calls.
			foreach (var obj in objs)
			{
				if (obj is E ed)
				{
					if (ed==E.ROW)
					{
						FlushRow();
						continue;
					}
				}

				mRowValues.Add(obj);
			}
			
			
		}

		/// <summary>
		/// Flushes any pending row, overwrites the placeholder with the final count (such as
		/// "ZA,DA,12"), and resets mRows so the next table numbers from 001.
		/// </summary>
		void EndTable()
		{
			FlushRow();
			mText[mZADAText]=$"ZA,DA,{mRows}";
			Out($"ENDE_{mTableName}");
			Out("C");
			Out("C");

			mRows=0;
		}

		/// <summary>
		/// An empty row writes nothing and does not advance mRows. Otherwise the line starts with
		/// "DA", then the item name and new row number when the table has one. For example,
		/// Add(E.F2, 1.234, "x", E.ROW) in Clamp gives "DA,'Clamp001',1.23,'x'". The format starts
		/// as G for each row.
		/// </summary>
		void FlushRow()
		{
			var type=E.G;
			var prefix=",";
			
			if (mRowValues.Count>0)
			{
				mLine.Append("DA");
				mRows++;
				if (!mItemName.IsBlank())
					mLine.Append($",'{mItemName}{mRows:000}'");

				foreach (var o in mRowValues)
				{
					if (o is E e)
					{
						switch (e)
						{
							case E.SP:
								prefix=", ";
								break;

							case E.G:
							case E.F1:
							case E.F2:
							case E.F3:
							case E.F9:
							case E.F0:
								type=e;
								break;
							
							// NL ends the text line with a comma and continues on a "*  " line,
							// and the next value gets no leading comma.
							case E.NL:
								mLine.Append(',');
								mText.Add(mLine.ToString());
								mLine.Clear();
								mLine.Append("*  ");						
								prefix="";
								break;
						}

						continue;
					}

					mLine.Append(prefix);
					prefix=",";

					// Null becomes an empty quoted string, an enum becomes its quoted name, and
					// floats are widened so they follow the double formats.
					object? a=o ?? "";

					switch (a)
					{
						case Enum:
							a=a.ToString()!;
							break;
						
						case float f:
							a=(double)f;
							break;
					}
					
					// if strings are quoted, they must be single quotes not double

					switch (a)
					{
						case Guid or string:
							mLine.Append($"'{a}'");
							break;
						
						case DateTime dt:
							mLine.Append($"'{dt:dd.MM.yyyy HH:mm:ss}'");
							break;

						// Doubles follow the row's current format marker, and G uses ToS with 4.
						case double d:
							switch (type)
							{
								case E.F1:
									mLine.Append(d.ToString("F1").Unminus());
									break;
								
								case E.F2:
									mLine.Append(d.ToString("F2").Unminus());
									break;

								case E.F3:
									mLine.Append(d.ToString("F3").Unminus());
									break;

								case E.F9:
									mLine.Append(d.ToS(6));
									break;

								case E.F0:
									mLine.Append(d.ToString("F0").Unminus());
									break;
								
								default:
									mLine.Append(d.ToS(4));
									break;
							}
							break;
					
						default:
							mLine.Append(a);
							break;
					}
				}
		
				mText.Add(mLine.ToString());
			}

			mRowValues.Clear();
			mLine.Clear();
		}

		/// <summary>
		/// Writes the header and the column lines from the cached definition, which must exist for
		/// name. It then writes a "ZA,DA,0" placeholder whose index EndTable later patches with the
		/// row count.
		/// </summary>
		void StartTable(string name, string itemname)
		{
			Out("BEGIN_"+name);
			var data=sTable![name];
			Out($"ZA,MM,{data.Length}");
			data.ForEach(Out);
			mTableName=name;
			mItemName=itemname;
			mZADAText=mText.Count;
			Out("ZA,DA,0");
		}

		void Out(string s)
		{
			mText.Add(s);
		}
	}
}
