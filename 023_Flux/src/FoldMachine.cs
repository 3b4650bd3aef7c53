/*
 * Describes one folding machine and holds its tooling data: fixed limits, tool profiles and
 * colliders read from fold-tool archives, per-machine option files, a tool inventory, default
 * timings and air-gap tables, and the piece layouts used to build up a jaw of a given length. Most
 * data is cached on first read. Nested tool classes get their owning machine through Owner and
 * load their archive through OpenFoldToolFile the first time a property is read. ResetTools
 * replaces those tool objects and clears three of the caches, so anything read before it may be
 * stale. The default machine and the air-gap table list are static and shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ValueTuple = System.ValueTuple;


#pragma warning disable CS0660 // type defines operator == or operator != but does not override Object.Equals(object o)
#pragma warning disable CS0661 // type defines operator == or operator != but does not override Object.GetHashCode()


namespace Flux
{
	/// <summary>
	/// Also acts as the sheaf edit filter and listener: GetState and GetValues shape the editor's
	/// choices, and OnSheafModified passes edits on to the ZBW configuration.
	/// </summary>
	public class FoldMachine:Machine, ISheafEditFilter, ISheafEditListener
	{
		/// <summary>
		/// Cached result of the Default getter; it stays null, and the lookup runs again, for as
		/// long as no machine is found.
		/// </summary>
		static FoldMachine       sDefault;

		/// <summary>
		/// Piece lengths used by GetJawComposition and JawStdMeshes. IDEAL_MAGNET (20) and
		/// MIN_MAGNET (15) also act as jaw piece lengths, and MIN_VACUUM_FRONT (25) marks the
		/// remainder that is filled with 15 + 10.
		/// </summary>
		public const int          BGASSEMBLY_HEIGHT = 32,
		                          IDEAL_VACUUM_TOP_BOT = 35, IDEAL_VACUUM_FRONT = 30, IDEAL_MAGNET = 20,
		                          MIN_VACUUM_TOP_BOT = 32, MIN_VACUUM_FRONT = 25, MIN_MAGNET = 15,
		                          MAX_GRIPPER_HEIGHT = 80,
		                          STD_PIECE_LEN = 160, HORN_PIECE_LEN = 199,
		                          MAX_JAW_GAP = 210;
		/// <summary>
		/// Base names of tool files that the constructor deletes rather than copies. The file name
		/// is upper-cased before it is looked up here, and the lookup is case-sensitive, so every
		/// entry must be upper-case.
		/// </summary>
		static readonly string[]  sStdTools = {
                                  "BH-000", "BH-001", "BH-B0201P0011",
	                             "CF-000", "CF-001", "CF-002",
	                             "ENW110-30", "ENW110-40", "ENW110-50", "ENW120", "ENW200", "ENW300",
	                             "GRP-HORIZONTAL", "GRP-LONGTBF", "GRP-MAGNETB", "GRP-MAGNETBF",
	                             "GRP-MAGNETT", "GRP-MAGNETTF", "GRP-VACUUMT", "GRP-VACUUMTBF", "GRP-VACUUMTBF_2573651", "GRP-VACUUMTF_2688528", "GRP-VERTICAL",
	                             "LBH-000", "LSUP-000", "LSUP-001", "LSUP-002",
	                             "OBW-135", "OBW-90-V2", "OBW-90", "UBW-135", "OBW-B33-135", "UBW-B33-135",
	                             "UBW-90-H86", "UBW-90-V2", "UBW-90",
	                             "ZBW100", "ZBW200", "ZBW300", "ZBW400", "ZBW500",
		                          "CF-B33", "OBW-B33", "UBW-B33",
		                          "BH-B37", "CF-B37",
		                          "LBH-B37"
	                           };

		/// <summary>
		/// Each of these is exposed through a read-only property of the same name without the m
		/// prefix; only the ones with initializers here start at a value other than zero.
		/// </summary>
		float                     mBladeYMax = 18,
		                          mOpenHeight,
		                          mMinThickness = 0.4f,
		                          mMaxThickness = 4,
		                          mBladeGapZ,
		                          mJawRadius,
		                          mJawYDepth,                              //  Vertical depth of jaw from upper surface
		                          mBladeRadius,
		                          mHornStroke,
		                          mBGMaxOffsetY,
		                          mBGNotchDepthY,
		                          mBGNotchDepthX,
		                          mBGEdgeGaugeOffsetX,
		                          mBGMaxDepthY,
		                          mBGMinDistX,
		                          mBGBladeDist,
		                          mGaugeZOffset,
		                          mGaugeYOffset,
						mENWPlateHeight,
		                          mTableFrontY,
		                          mMaxForce,
						mMinStepBendRadius,
						mMinWidthForGrip,
						mBGCenteringYShift = 8;
		Point3                    mENWParkPos = new Point3(0, -150, 300);
		DRange                    mBladeXStroke = new DRange(-7.5, 16);
		/// <summary>
		/// MagazineIDs returns this same instance, so callers can change its contents.
		/// </summary>
		Dictionary<string, int>   mMagazineIDs = new Dictionary<string, int>();
		string                    mMCVersion = "1.0";                  // EN MC minor version
        /// <summary>Supported materials</summary>
		string[]                  mMaterials;
		bool                      mTotalPackFirst,
		                          mAssymetricSplit;
		/// <summary>
		/// Used by GetJawComposition both as the per-side limit on 160 pieces and for the maximum
		/// jaw length. ResetTools lowers it from 8 to 7 for reduced jaw sets.
		/// </summary>
		int                       mJawStdPieces = 8;                   //  Number of 160x40 JawCrush BHs on each side of centre

		float                     mTableLength;                        //  Length of table
		float                     mXShiftForCentering;
		/// <summary>
		/// TimingDict merges the defaults into this dictionary only once; the flag below records
		/// that the merge has happened.
		/// </summary>
		Dictionary<EFTime, float> mTimingDict;
		bool                      _mTimingDictReady;
		double                    mTableRailsXShift;
		int                       mTableRailCount;
		ZBWData                   mZBWData;
		float                     mMaxAirGap;
		double[]                  mAirGapTable;
		/// <summary>
		/// Makes AirGapTable look at the machine-provided table only on its first read.
		/// </summary>
		bool                      _airGapLoaded;
		/// <summary>
		/// Air-gap tables read from a JSON file and shared by all machines. They are loaded once by
		/// GetAirGapTable, and their material names are resolved again on every call.
		/// </summary>
		static List<(string machine, string material, double[] table)>
		                          sAirGapTables;
		bool                      mCenteredJaw,
		                          mACBAlongsideZBW;
		bool                      mENWUnpinned;
		protected EFlags          mFlags;
		CFrameData                mCFrame;
		FoldMachine.BladeData     mLowerBlade, mUpperBlade;
		UpperJawData              mUpperJaw;
		LowerJawData              mLowerJaw;
		LSupportData              mLSupport;
		EKind                     mKind;
		/// <summary>
		/// The _enwTools, _grippers and _zbwBlades caches are cleared by ResetTools; the profile
		/// and collider caches here are not.
		/// </summary>
		ENWTool[]                 _enwTools;
		Pline                     _ENWPlateProfile, _ENWPlateCrashProfile, _ENWGuideProfile;
		Collider                  _ENWPlateCollider;
		FoldMachine.FingerBGData  _fingerBG;
		FoldMachine.BGConfig      mBGConfig;
		FGripper[]                _grippers;
		Dictionary<int, CMesh>    _jawMeshes;
        Dictionary<string, string> _toolInventory;
        FMCGripData               _grip;
		ZBWBlade[]                _zbwBlades;
		Collider[]                _zbwFrameColliders;
		/// <summary>
		/// Zero means not yet set; TwoBladeFoldAngle then fills it in from the upper blade's
		/// MaxAngle.
		/// </summary>
		double                    _twoBladeFoldAngle;
		/// <summary>
		/// Only the lower-support data is created here. The blade, jaw and C-frame data are created
		/// by ResetTools, which reads mCFrame.Depth and so needs mCFrame to already exist.
		/// </summary>
		protected FoldMachine()
		{
			mLSupport = new LSupportData { Owner = this };

			//  Copy tools to the new directory, and remove any standard tools...
			if (!Permit.Developer)
			{
				// Without the developer permit, files from Archive\FoldTool are moved into
				// FoldTools. Standard tool files are deleted instead, and then the archive
				// directories are removed.
				string sSrcDir = Path.Combine(FX.DataDir, @"Archive\FoldTool"),
				       sDstDir = Path.Combine(FX.DataDir, "FoldTools");

				if (Directory.Exists(sSrcDir))
				{
					// A failure to create the destination is ignored here; File.Copy below then
					// runs against whatever directory exists.
					try
					{
						Directory.CreateDirectory(sDstDir);
					}
					catch
					{
					}

					foreach (string sPath in Directory.EnumerateFiles(sSrcDir, "*"))
					{
						string sDstPath = Path.Combine(sDstDir, Path.GetFileName(sPath));

						// Compares the upper-cased name without its extension, so "bh-000.tdata"
						// matches "BH-000". Other files overwrite any copy of the same name that
						// already exists.
						if (sStdTools.Contains(Path.GetFileNameWithoutExtension(sDstPath).ToUpper()))
							BA.DeleteFile(sPath);
						else
							File.Copy(sPath, sDstPath, true);
					}

					BA.DeleteDirectory(sSrcDir);
					BA.DeleteDirectory(Path.Combine(FX.DataDir, "Archive"));
				}
			}
		}
		public static FoldMachine Default
		{
			get
			{
				// In testing the default is always machine "96". Otherwise it is the id last
				// stored under "RecentFoldMC" in the notes.
				FoldMachine M = sDefault;

				if (M == null)
				{
					M = BA.Testing ? FoldMachine.Get("96") : 
					               FoldMachine.SafeGet<FoldMachine>(FX.Notes.GetS("RecentFoldMC"));

					sDefault = M;
				}

				return M;
			}
			set
			{
				// The id is written to the notes only when the Set call returns true, outside
				// testing, and for a non-null machine.
				if (BA.Set(ref sDefault, value) && !BA.Testing && value != null)
					FX.Notes.Set("RecentFoldMC", value.Id);
			}
		}
		public static FoldMachine Get(int id           ) { return FoldMachine.Get(id.ToString()); }
		/// <summary>
		/// The "as" cast gives null when the id belongs to a machine of another type.
		/// </summary>
		public static FoldMachine Get(string sid)
		{ return Machine.Get(sid) as FoldMachine; }
		/// <summary>
		/// Accepts a radius in three cases: it is at least twice the thickness and at least
		/// MinStepBendRadius (less 0.01); the angle's magnitude is over D2R(159); or it matches
		/// max(JawRadius, thickness) within the 0.01 tolerance given to EQ. Example with thickness
		/// 1.5, MinStepBendRadius 0 and JawRadius 2: radius 2 fails the first test because it is
		/// under 3. A 90° bend fails the second. The third test compares 2 with max(2, 1.5) = 2, so
		/// the radius is accepted.
		/// </summary>
		public bool IsRadiusOK(double thickness, double radius, double angle)
		{
			if (radius >= Math.Max(thickness * 2, MinStepBendRadius - 0.01))
				return true;

			if (Math.Abs(angle) > IntExtensions.D2R(159))
				return true;

			double check = Math.Max(JawRadius, thickness);
			return radius.EQ(check, 0.01);
		}
		public override void LoadOptions()
		{
			using (IniFile I = new IniFile("mc:" + Id + "/options.ini", "Data"))
			{
				// A blank name, or one of 128 characters or more, leaves the current name
				// unchanged.
				string value = I.GetS("Name").Trim();

				if (!value.IsBlank() && value.Length < 128)
				{
					// The original name is kept in NCName only the first time, so loading the
					// options again cannot overwrite it with an option name.
					if (mNCName == null) NCName = Name;
					Name = value;
				}
			}
		}
		/// <summary>
		/// Rebuilds every tool data object with this machine as owner. Only the C-frame depth is
		/// carried over, and the ENW, ZBW and gripper lists are dropped so they are built again
		/// from the current configuration.
		/// </summary>
		public void ResetTools()
		{
			//  Create a new set of default tools...
			mCFrame      = new CFrameData   { Owner = this, Depth = mCFrame.Depth };
			mLowerBlade  = new BladeData    { Owner = this, IsUpper = false };
			mUpperBlade  = new BladeData    { Owner = this, IsUpper = true };
			mUpperJaw    = new UpperJawData { Owner = this };
			mLowerJaw    = new LowerJawData { Owner = this };
			mLSupport    = new LSupportData { Owner = this };
			_zbwBlades   = null;
			_enwTools    = null;
			_grippers    = null;
			// Reading MaxAngle loads the new upper blade archive at once.
			_twoBladeFoldAngle = mUpperBlade.MaxAngle;

			//  Auto update 8 standard BH to 7 for the reduced jaw gap models
			if (mUpperJaw.IsReducedSet && mJawStdPieces == 8)
				mJawStdPieces = 7;
		}
		/// <summary>
		/// Built once: the upper jaw profile extruded along X to each standard length (10, 15, 20,
		/// 40 and 160), keyed by that length.
		/// </summary>
		public Dictionary<int, CMesh> JawStdMeshes
		{
			get
			{
				if (_jawMeshes == null)
				{
					_jawMeshes = new Dictionary<int, CMesh>();

					int[] lengths = {10,MIN_MAGNET,IDEAL_MAGNET,40,STD_PIECE_LEN};
					foreach (int length in lengths)
						_jawMeshes.Add(length, FoldMechanism.GetXExtrudedMesh(new[] { mUpperJaw.Profile }, length, 0));
				}

				return _jawMeshes;
			}
		}
        public List<Tuple<int, int>> GetToolInventory(string toolName, string toolType)
        {
            // The inventory file is read once per machine. If it is missing or yields nothing, an
            // empty dictionary is used and the defaults below apply.
            if (_toolInventory == null)
            {
                var stream = BA.OpenRead($"mc:{Id}/inventory.curl");
                if (stream != null)
                    _toolInventory = (Dictionary<string, string>)AuCurl.Load(stream);

                if (_toolInventory == null)
                    _toolInventory = new Dictionary<string, string>();
            }

            // Keys are stored upper-case, so tool names match whatever their case.
            toolName = toolName.ToUpper();
            if (!_toolInventory.TryGetValue(toolName, out var inventoryString))
            {
                // A tool with no stored entry falls back to a default for its type. Any other type
                // returns null.
                switch (toolType)
                {
                    case "ENW":
                        inventoryString = "10,15,20,3x40,2x199,16x160";
                        break;
                    case "ZBW":
                        inventoryString = "25,30,35,40,45,50,55,60,5x120";
                        break;
                    case "GRP":
                        inventoryString = "16x85";
                        break;
                }
            }

            if (inventoryString == null)
                return null;

            List<Tuple<int, int>> tuples = new List<Tuple<int, int>>();
            // Each comma-separated item is either "count x number" or a bare number with a count
            // of 1. For example, "3x40,10" gives (40, 3) and (10, 1). Items whose number is not
            // positive are dropped.
            foreach (string item in inventoryString.Split(','))
            {
                int metraNumber, count;
                string[] part = item.Split('x');
                if (part.Length >= 2)
                {
                    count = part[0].ToInt();
                    metraNumber = part[1].ToInt();
                }
                else
                {
                    count = 1;
                    metraNumber = part[0].ToInt();
                }

                if (metraNumber > 0)
                    tuples.Add(Tuple.Create(metraNumber, count));
            }

            return tuples;
        }
        /// <summary>
        /// Changes the inventory in memory only; SaveToolInventory writes it out. (40, 3) is stored
        /// as "3x40" and (10, 1) as "10".
        /// </summary>
        public void SetToolInventory(string toolName, List<Tuple<int, int>> tuples)
        {
            // Called only to make sure the dictionary is loaded. The empty type means no default
            // is built.
            GetToolInventory(toolName, "");
            List<string> values = new List<string>();
            foreach (var tuple in tuples)
                values.Add(tuple.Item2 == 1 ? tuple.Item1.ToString() : $"{tuple.Item2}x{tuple.Item1}");
            _toolInventory[toolName.ToUpper()] = string.Join(",", values);
        }
        /// <summary>
        /// Does nothing if the inventory was never read. In diagnostic mode nothing is written, but
        /// ConfigChanged is still raised.
        /// </summary>
        public void SaveToolInventory()
        {
            if (_toolInventory == null)
                return;

            if (!FX.Diagnostic)
            {
                AuCurl.Save(_toolInventory, BA.OpenWrite($"mc:{Id}/inventory.curl"));
            }

            Hub.ConfigChanged.Invoke();
        }

        //  Utility functions...
        public static FoldMechanism LoadMechanism(FoldTech tech, bool iForSimulation)
		{ return FoldMechanism.Make(tech, !iForSimulation); }

		/// <summary>
		/// A flat array of pairs, with the first value of each pair at an even index;
		/// GetAirGapTable reads "t" then "gap" into the same layout. The built-in pairs below are
		/// used unless the settings provide a table.
		/// </summary>
		public double[] AirGapTable
		{
			get
			{
				if (mAirGapTable == null)
					mAirGapTable = new double[]
					{
						0.71,         2.5,
						1.21,         3.5,
						1.41,         4.5,
						1.61,         5.5,
						1.71,           6,
						1.81,         6.5,
						2.51,           8,
						2.81,           9,
						9.99,        10.5
					};
				
				if (!_airGapLoaded)
				{
					_airGapLoaded = true;
					double[] machineProvided = Settings.AirGapTable;
					// A machine table is taken only if it has an even length above 2, that is, at
					// least two pairs. It is copied, and 0.01 is added to each even-index entry.
					if (machineProvided != null && machineProvided.Length > 2 && (machineProvided.Length % 2) == 0)
					{
						mAirGapTable =  machineProvided.ToArray();
						for (int i = 0; i < mAirGapTable.Length; i += 2)
							mAirGapTable[i] += 0.01;
					}
				}

				return mAirGapTable;
			}
		}

		public bool ACBAlongsideZBW                => mACBAlongsideZBW;
		public bool AssymetricSplit                => mAssymetricSplit;
		public bool B34orNewer                     => Get(EFlags.B34orNewer);
		public bool B33orNewer                     => Get(EFlags.B33orNewer);
		public float BGMaxOffsetY                  => mBGMaxOffsetY;
		public float BGNotchDepthY                 => mBGNotchDepthY;
		public float BGNotchDepthX                 => mBGNotchDepthX;
		public float BGEdgeGaugeOffsetX            => mBGEdgeGaugeOffsetX;
		public float BGMaxDepthY                   => mBGMaxDepthY;
		public float BGMinDistX                    => mBGMinDistX;
		public float BGBladeDist                   => mBGBladeDist;
		public float BladeYMax                     => mBladeYMax;
		public DRange BladeXStroke                 => mBladeXStroke;
		public float BladeGapZ                     => mBladeGapZ;
		public float BladeRadius                   => mBladeRadius;
		public bool CenteredJaw                    => mCenteredJaw;
		public CFrameData CFrame                   => mCFrame;
		/// <summary>
		/// Keeps only the configured ENW tools that have at least one piece with a positive count
		/// in stock and whose profile loads. The result is cached until ResetTools.
		/// </summary>
		public IReadOnlyList<ENWTool> ENWTools     => _enwTools ?? (_enwTools = MCConfig.FENWTools.Where(a => GetToolInventory(a, "ENW").Any(b => b.Item2 > 0)).Select(ENWTool.Get).Where(a => a.Profile != null).ToArray());
		public float ENWPlateHeight                => mENWPlateHeight;
		public bool ENWUnpinned                    => mENWUnpinned;
		public Pline ENWPlateProfile               => _ENWPlateProfile      ?? (_ENWPlateProfile      = LoadPline("ENWPlate"));
		public Pline ENWPlateCrashProfile          => _ENWPlateCrashProfile ?? (_ENWPlateCrashProfile = LoadPline("ENWPlateCrash"));
		public Pline ENWGuideProfile               => _ENWGuideProfile      ?? (_ENWGuideProfile      = LoadPline("ENWGuide"));
		/// <summary>
		/// The ENW plate crash profile extruded along the full table length.
		/// </summary>
		public Collider ENWPlateCollider => _ENWPlateCollider ?? (_ENWPlateCollider = new Collider(Mesh3.MakeXTube(ENWPlateCrashProfile, TableLength, true)) { Frozen = true });
		public Point3 ENWParkPos                   => mENWParkPos;
		/// <summary>
		/// Always null for machine ids 110001 and 10. The kind test lists all five EKind values, so
		/// any other machine gets finger data built for its kind.
		/// </summary>
		public FoldMachine.FingerBGData FingerBG   => ((IdN == 110001) || (IdN == 10)) ? null : _fingerBG ?? (_fingerBG = ((Kind == EKind.T5030) || (Kind == EKind.T5030V2) || (Kind == EKind.T7030) || (Kind == EKind.T7020) || (Kind == EKind.T7030V2)) ? new FoldMachine.FingerBGData(Kind) : null);
		public FoldMachine.BGConfig BGData         => mBGConfig ?? (mBGConfig = new FoldMachine.BGConfig());
		public float GaugeYOffset                  => mGaugeYOffset;
		public float GaugeZOffset                  => mGaugeZOffset;
		/// <summary>
		/// Configured grippers that FGripper.ByKind resolves, with nulls removed.
		/// </summary>
		public FGripper[] Grippers                 => _grippers ?? (_grippers = MCConfig.FGrippers.Select(FGripper.ByKind).NonNull().ToArray());
		/// <summary>
		/// Built once from the id, rotary flag and kind at first read; a later change of kind does
		/// not rebuild it.
		/// </summary>
		public FoldMachine.FMCGripData Grip        => _grip ?? (_grip = new FoldMachine.FMCGripData(IdN, Rotary, Kind));
		public bool HasRobot                       => Settings.HasFoldRobot;
		public bool HasFrontGauge                  => ControlType == "B32" || ControlType == "B34";
		public float HornStroke                    => mHornStroke;
		public float JawRadius                     => mJawRadius;
		public float JawYDepth                     => mJawYDepth;
		public int JawStdPieces                    => mJawStdPieces;
		public FoldMachine.EKind Kind              => mKind;
		public FoldMachine.BladeData LowerBlade    => mLowerBlade;
		public FoldMachine.LowerJawData LowerJaw   => mLowerJaw;
		public FoldMachine.LSupportData LSupport   => mLSupport;
		public string[] Materials                  => mMaterials;
		public Dictionary<string, int> MagazineIDs => mMagazineIDs;
		/// <summary>
		/// MCConfig and Settings create a new wrapper on every read, which is why the lists built
		/// from them are cached.
		/// </summary>
		public FoldMCSettings MCConfig             => new FoldMCSettings(this);
		public string MCVersion                    => mMCVersion;
		public FoldCAMSettings Settings            => new FoldCAMSettings(this);
		public float MaxForce                      => mMaxForce;
		public float MaxAirGap                     => mMaxAirGap;
		public float MinThickness                  => mMinThickness;
		public float MaxThickness                  => mMaxThickness;
		public float MinStepBendRadius             => mMinStepBendRadius;
		public float MinWidthForGrip               => mMinWidthForGrip;
		public bool ModelGeometry                  => Rotary || ControlType == "B33";
		public float OpenHeight                    => mOpenHeight;
		public double TableRailsXShift             => mTableRailsXShift;
		public int TableRailCount                  => mTableRailCount;
		/// <summary>
		/// True only for the two T7030 kinds and T7020; T5030 and T5030V2 are not rotary.
		/// </summary>
		public bool Rotary                         => Kind == EKind.T7020  || Kind == EKind.T7030  || Kind == EKind.T7030V2;
		public bool HasCTypeRotor                  => Kind == EKind.T7020 || Kind == EKind.T7030V2;
		public virtual Collider RotorCollider      => Collider.Empty;
		public virtual Collider RFrameCollider     => Collider.Empty;
		public float TableFrontY                   => mTableFrontY;
		public float TableLength                   => mTableLength;
		public Dictionary<EFTime, float> TimingDict
		{
			get
			{
				if (!_mTimingDictReady)
				{
					// Set before filling, so the defaults are merged once. Entries already in the
					// dictionary keep their values; only missing keys get the default.
					_mTimingDictReady = true;

					if (mTimingDict == null)
						mTimingDict = new Dictionary<EFTime, float>();

					Dictionary<EFTime, float> df = new Dictionary<EFTime, float>
					{
						{ EFTime.BGReference       ,  6.0f },
						{ EFTime.PartRotate        ,  7.0f },
						{ EFTime.UpBend            ,  2.0f },
						{ EFTime.UpBendAcute       ,  4.0f },
						{ EFTime.DownBend          ,  2.5f },
						{ EFTime.DownBendAcute     ,  4.5f },
						{ EFTime.UpHemFirst        ,  4.0f },
						{ EFTime.UpHem             ,  5.0f },
						{ EFTime.DownHem           ,  5.5f },
						{ EFTime.AdjustBend        ,  5.0f },
						{ EFTime.BladeXChange      ,  4.0f },
						{ EFTime.ZBWInsert         ,  4.0f },
						{ EFTime.ZBWMove           ,  2.0f },
						{ EFTime.ManualExtract     , 15.0f },
						{ EFTime.ENW               , 10.0f },
						{ EFTime.PartFlip          ,  6.0f },
						{ EFTime.HiddenBend        ,  3.0f },
						{ EFTime.RegripVacuum      ,  5.0f },
						{ EFTime.RegripPlier       ,  4.0f },
						{ EFTime.HornExpand        ,  2.5f },
						{ EFTime.SplitPack         , 10.0f },
						{ EFTime.ChangeHold        ,  4.0f },
						{ EFTime.Bumping           ,  0.769f },
						{ EFTime.ENWPrebend        ,  4.5f },
						{ EFTime.RotorRotate       ,  7.0f },
						{ EFTime.Rotor2Stage       , 13.0f },
						{ EFTime.Rotor3Stage       , 19.0f },
						{ EFTime.FGReference       ,  6.0f },
						{ EFTime.PartDeposit       ,  5.0f },
						{ EFTime.Recenter          ,  2.0f },
						{ EFTime.AutomaticLoadUnload, 14.0f },
						{ EFTime.NewCore           , 30.0f },
						{ EFTime.ACBMeasure        ,  8.0f },
						{ EFTime.Regrip            ,  5.0f },
						{ EFTime.ErgoCenter        , 6.0f },
						{ EFTime.RotorX3Regrip     , 2.1f },
						{ EFTime.NegativeExtraction ,  3.0f },
					};

					//  Add any that have not been added already...
					foreach (KeyValuePair<EFTime, float> pair in df)
					{
						if (!mTimingDict.ContainsKey(pair.Key))
							mTimingDict.Add(pair.Key, pair.Value);
					}
				}

				return mTimingDict;
			}
		}
		public bool TotalPackFirst => mTotalPackFirst;
		/// <summary>
		/// A stored angle of zero is treated as unset and replaced by the upper blade's MaxAngle on
		/// read.
		/// </summary>
		public double TwoBladeFoldAngle { get { return (_twoBladeFoldAngle == 0.0) ? _twoBladeFoldAngle = this.UpperBlade.MaxAngle : _twoBladeFoldAngle; } }
		public FoldMachine.BladeData UpperBlade    => mUpperBlade;
		public FoldMachine.UpperJawData UpperJaw   => mUpperJaw;
		/// <summary>
		/// Any sign stored in the field is dropped.
		/// </summary>
		public float XShiftForCentering            => Math.Abs(mXShiftForCentering);
		public ZBWBlade[] ZBWBlades                => _zbwBlades ?? (_zbwBlades = MCConfig.FZBWBlades.Select(ZBWBlade.Get).Where(a => a.Profile != null).ToArray());
		public ZBWData ZBW                         => mZBWData;
		public Collider[] ZBWFrameColliders
		{
			get
			{
				if (_zbwFrameColliders == null)
				{
					// Index 0 is the left holder and index 1 the right. Both are loaded once from
					// this machine's model mesh files.
					_zbwFrameColliders = new Collider[2];

					for (int i = 0 ; i < 2 ; i++)
					{
						string file = (i == 0 ? "Left" : "Right") + "BGHolder";

						Mesh3[] meshes = FX.LoadMeshes($"mc:{IdN}/Model/{file}.mesh", true);

						_zbwFrameColliders[i] = new Collider(meshes);
					}
				}

				return _zbwFrameColliders;
			}
		}

		public float BGCenteringYShift => mBGCenteringYShift;

		/// <summary>
		/// The checks run in order and the first match wins. Because the BG-installed test comes
		/// before the rotary test, a non-rotary machine without BG shows the offsets disabled
		/// rather than hidden. Anything not handled here goes to the ZBW configuration, then to the
		/// base class.
		/// </summary>
		public Sheaf.EState GetState(SH sh, string path)
		{
			if (sh == SH.KB40Type || sh == SH.KB40Frame || sh == SH.AdditionalCenterPad || sh == SH.KB40PartAtPalletCenter || sh == SH.KB40ModularCentralHead)
				return Sheaf.EState.Hide;

			if ((sh == SH.UsingKB44X || sh == SH.UsingKB40X) && Kind != EKind.T7020)
				return Sheaf.EState.Hide;

			if ((sh == SH.UsingKB40 || sh == SH.UsingKB44) && Kind != EKind.T7030)
				return Sheaf.EState.Hide;

			if ((sh == SH.BG1Offset ||  sh == SH.BG2Offset) && Settings.ZBWConfig.BGInstalled == false)
				return Sheaf.EState.Disable;

			if ((sh == SH.BG1Offset ||  sh == SH.BG2Offset) && Rotary == false)
				return Sheaf.EState.Hide;

			Sheaf.EState file = Settings.ZBWConfig.GetUIState(sh);
			if (file != Sheaf.EState.Unknown) return file;

			return base.GetState(sh, path);
		}

		public void OnSheafModified(SH sh)
		{
			Settings.ZBWConfig.OnSheafModified(sh);
		}

		public override List<object> GetValues(SH sh)
		{
			switch (sh)
			{
				case SH.ACBPosition:
				case SH.BGPosition:
				{
					// Builds a fresh list of every EZBWPosition value on each call, so removing
					// values never changes a shared list.
					List<object> list() => Enum.GetValues(typeof(Sheaf.EZBWPosition))
						.OfType<object>().ToList();
					List<object> exclude(IEnumerable<Sheaf.EZBWPosition> which)
					{
						List<object> l = list();
						foreach (Sheaf.EZBWPosition e in which)
							l.Remove(e);
						return l;
					}

					if (sh == SH.BGPosition)
						return exclude(new[] { Sheaf.EZBWPosition.Custom });

					// ACB positions always drop Forward, except on a B32 control without BG
					// installed. They drop Custom on controls older than B33 and on T7020.
					List<Sheaf.EZBWPosition> ignore = new List<Sheaf.EZBWPosition>
					{
						Sheaf.EZBWPosition.Forward,
					};

					if (!B33orNewer || Kind == EKind.T7020)
						ignore.Add(Sheaf.EZBWPosition.Custom);

					if (ControlType == "B32" && !Settings.ZBWConfig.BGInstalled)
						ignore.Remove(Sheaf.EZBWPosition.Forward);

					return exclude(ignore.ToArray());
				}

				default:
					return SheafEditFilter.GetValuesImp(sh);
			}
		}

		protected Pline LoadPline(string file)
		{
			// Returns the first polyline in the model DXF, frozen.
			return FX.LoadPlines($"mc:{IdN}/Model/{file}.dxf", false)[0].Freeze();
		}
		/// <summary>
		/// Returns signed piece lengths, negative on the left and positive on the right, that split
		/// length as closely as possible into leftside and the rest. leftside is first clamped to
		/// 0..length.
		/// </summary>
		public List<int> GetENWComposition(int length, int leftside)
		{
			List<int> best = null;
			int bestDiff = int.MaxValue;
			leftside = leftside.Clamp(0, length);

			//  Try with and without left or right horn in turn, and use the best result
			for (int i = 0 ; i < 4 ; i++)
			{
				// Runs i = 0 (no horns), 1 (left horn) and 3 (both horns); a right horn on its own
				// is never tried.
				if (i == 2) continue;

				List<int> composition = GetJawComposition(length, (i & 1) > 0, (i & 2) > 0, true);

				// Signs from GetJawComposition are dropped; the side is decided again below,
				// largest pieces first.
				List<int> sorted = composition.Select(a => Math.Abs(a)).OrderByDescending(a => a).ToList();
				
				int remaining1 = leftside;             //  Fill left-hand side first
				int remaining2 = length - leftside;
				List<int> toSort1 = new List<int>();
				List<int> toSort2 = new List<int>();

				// Set these based on the largest need of offset in either of the directions.

				foreach (int item in sorted)
				{
					// Each piece goes to the side with more length still to fill, with ties going
					// left. Example: pieces 160, 160, 20 with 200 left and 140 right. The first
					// 160 goes left (40 left to fill). The second goes right (140 - 160 = -20).
					// Then 20 goes left, since 40 ≥ -20. That gives diff = 20 + 20 = 40.
					if (remaining1 >= remaining2)
					{
						toSort1.Add(-item);
						remaining1 -= item;
					}
					else
					{
						toSort2.Add(item);
						remaining2 -= item;
					}
				}

				int diff = Math.Abs(remaining1) + Math.Abs(remaining2);
				// Only a strictly smaller error replaces the best, so on a tie the earlier attempt
				// wins.
				if (diff < bestDiff)
				{
					bestDiff = diff;

					// Left pieces (negative) come before right pieces (positive) in the result.
					toSort1.AddRange(toSort2);
					best = toSort1;
				}
			}

			return best;
		}

		/// <summary>
		/// Lists jaw pieces as signed lengths. In the centring step, negatives count as left and
		/// positives as right, and the small filler pieces are added as positives. The result is
		/// sorted ascending, so for example [-160, 20, 160, 160].
		/// </summary>
		public List<int> GetJawComposition(double length, bool leftHorn = false, bool rightHorn = false, bool enw = false)
		{
			List<int> left = new List<int>(), right = new List<int>();

			// With 8 standard pieces per side this is 2 × 8 × 160 + 563 = 3123; with 7 it is 2803.
			int maxLength = (2 * JawStdPieces * STD_PIECE_LEN) + 563;

			// Adding 0.01 before truncating lets a value such as 499.995 count as 500.
			int remainder = Math.Min((int) (length + 0.01), maxLength);

			int leftStdCount = JawStdPieces, rightStdCount = JawStdPieces;
			if (leftHorn)
			{
				left.Add(-HORN_PIECE_LEN);
				remainder -= HORN_PIECE_LEN;
			}
			if (rightHorn)
			{
				right.Add(HORN_PIECE_LEN);
				remainder -= HORN_PIECE_LEN;
			}

			bool centered = CenteredJaw;
			int oldRemainder;
			// Each pass places up to one 160 on each side, left first when centred and right first
			// otherwise. The loop stops after a pass that changes nothing. A remainder of 165 to
			// 169 is filled at once with 40 + 40 + 40 + 20 + 15 + 10 = 165.
			do
			{
				//  First add a 40 and following BHs when total remaining is 165-169
				//  Do it at the start of both loops because it can be a good outcome with ENW as well as GRP
				oldRemainder = remainder;

				if (remainder >= 165 && remainder <= 169)
				{
					left.AddM(40, 40, 40, IDEAL_MAGNET, MIN_MAGNET, 10);
					remainder -= 165;
				}

				if (centered)
				{
					if (remainder >= STD_PIECE_LEN && leftStdCount > 0)
					{
						left.Add(-STD_PIECE_LEN);
						leftStdCount--;
						remainder -= STD_PIECE_LEN;
					}

					if (remainder >= 165 && remainder <= 169)
					{
						left.AddM(40, 40, 40, IDEAL_MAGNET, MIN_MAGNET, 10);
						remainder -= 165;
					}

					if (remainder >= STD_PIECE_LEN && rightStdCount > 0)
					{
						right.Add(STD_PIECE_LEN);
						rightStdCount--;
						remainder -= STD_PIECE_LEN;
					}
				}
				else
				{
					if (remainder >= STD_PIECE_LEN && rightStdCount > 0)
					{
						right.Add(STD_PIECE_LEN);
						rightStdCount--;
						remainder -= STD_PIECE_LEN;
					}

					if (remainder >= 165 && remainder <= 169)
					{
						left.AddM(40, 40, 40, IDEAL_MAGNET, MIN_MAGNET, 10);
						remainder -= 165;
					}

					if (remainder >= STD_PIECE_LEN && leftStdCount > 0)
					{
						left.Add(-STD_PIECE_LEN);
						leftStdCount--;
						remainder -= STD_PIECE_LEN;
					}

				}
				//  Repeat until no change
			} while (remainder != oldRemainder);

			// Horns not already placed are added only when 199 or more is left after the 160
			// pieces.
			if (!leftHorn && remainder >= HORN_PIECE_LEN)
			{
				left.Add(-HORN_PIECE_LEN);
				remainder -= HORN_PIECE_LEN;
			}

			if (!rightHorn && remainder >= HORN_PIECE_LEN)
			{
				right.Add(HORN_PIECE_LEN);
				remainder -= HORN_PIECE_LEN;
			}

			// Rounds down to a multiple of 5, for example 138 to 135. Up to three 40s follow, then
			// 20, 15 and 10 as they fit. 135 gives 40, 40, 40, 15. 85 gives 40, then the exact 45
			// case, which is 20 + 15 + 10. Anything under 10 after that is left unfilled.
			remainder = 5 * (remainder / 5);
			int count40s = 3;
			while (remainder >= 40 && count40s > 0)
			{
				if (remainder == 45)
				{
					left.AddM(IDEAL_MAGNET, MIN_MAGNET, 10);
					remainder = 0;
				}
				else
				{
					left.Add(40);
					remainder -= 40;
					count40s--;
				}
			}

			// 25 cannot be made from a single 20, so it becomes 15 + 10.
			if (remainder == MIN_VACUUM_FRONT)
			{
				left.AddM(MIN_MAGNET, 10);
				remainder = 0;
			}

			if (remainder >= IDEAL_MAGNET)
			{
				left.Add(IDEAL_MAGNET);
				remainder -= IDEAL_MAGNET;
			}
			if (remainder >= MIN_MAGNET)
			{
				left.Add(MIN_MAGNET);
				remainder -= MIN_MAGNET;
			}
			if (remainder >= 10)
			{
				left.Add(10);
				remainder -= 10;
			}

			if (centered && !enw)
			{
				//  Try to modify the positions of the bars to get a centred result
				int leftOffsetTotal = left.Where(a => a < 0).Sum(Math.Abs);
				int rightTotal = left.Where(a => a > 0).Sum() + right.Sum();

				// 82.5 plus half the left-minus-right imbalance. Example: left pieces of -160 and
				// -160 (320) against 160 and 20 on the right (180) give 82.5 + 70 = 152.5, which
				// is within both limits, so nothing moves.
				double centeredLeftShift = 82.5 + (leftOffsetTotal - rightTotal) / 2.0;

				//  Looks like we need to use larger pieces if we can to make it centred
				if (centeredLeftShift > STD_PIECE_LEN)
				{
					if (left.Contains(-STD_PIECE_LEN) && rightStdCount > 0)
					{
						left.Remove(-STD_PIECE_LEN);
						right.Add(STD_PIECE_LEN);
					}
					else if (left.Contains(-HORN_PIECE_LEN) && !right.Contains(HORN_PIECE_LEN))
					{
						right.Add(HORN_PIECE_LEN);
					}
				}

				//  Workaround
				if (centeredLeftShift < 0 && right.Contains(STD_PIECE_LEN) && leftStdCount > 0)
				{
					right.Remove(STD_PIECE_LEN);
					left.Insert(left.IndexOf(-STD_PIECE_LEN) + 1, -STD_PIECE_LEN);
				}
			}

			left.AddRange(right);
			// An empty result becomes a single 10 piece, so callers always get at least one piece.
			if (left.Count == 0)
				left.Add(10);

			left.Sort();
			return left;
		}

		internal double[] GetAirGapTable(Material material)
		{
			if (sAirGapTables == null)
			{
				sAirGapTables = new List<(string machine, string material, double[] table)>();
				// If reading fails part-way, the error is logged, any tables read before it are
				// kept, and the file is not read again.
				try
				{
					using (Stream stream = BA.OpenRead("home:System/air-gap-tables.json"))
					{
						if (stream != null)
						{
							JSObject all = JSONReader.ReadString(stream.ReadAllText());
							JSObject tables = all["airGapTables"];
							for (int i = 0; i < tables.Count; i++)
							{
								JSObject table = tables[i];
								string machine = table["machine"].S;
								string mat = table["material"].S;
								JSObject values = table["values"];
								List<double> pairs = new List<double>();
								for (int j = 0; j < values.Count; j++)
								{
									JSObject value = values[j];
									pairs.Add(value["t"].D);
									pairs.Add(value["gap"].D);
								}

								sAirGapTables.Add((machine, mat, pairs.ToArray()));
							}
						}
					}
				}
				catch (Exception ex)
				{
					FX.Out(EOut.Error, 4526, ex.Message);
				}
			}

			// The first matching entry wins. "*" matches any machine or material. Otherwise the
			// machine text must contain this Id as a substring, so "96,97" matches Id "96". The
			// material must be one of the comma-separated names that Material.Find resolves.
			foreach ((string machine, string mat, double[] table) in sAirGapTables)
			{
				List<Material> materials = mat.SplitCSV().Select(a => Material.Find(a, true)).NonNull().ToList();
				if (machine != "*" && !machine.Contains(Id)) continue;
				if (mat != "*" && !materials.Contains(material)) continue;
				return table;
			}

			// Falls back to the machine's own table when no entry matches or the file is missing.
			return AirGapTable;
		}

        /// <summary>
        /// Opens the named tool archive. If it is missing it logs the problem and tries the
        /// fallback name, and it stops with a fatal error if neither exists or data.ini has the
        /// wrong Class. The caller owns the returned archive and must dispose it.
        /// </summary>
        ZipArchive OpenFoldToolFile(string name, string fallback, string type)
		{
			Stream stream = BA.OpenRead("ftool:" + name + ".tdata");

			if (stream == null && name != fallback)
			{
				FX.Out(EOut.Error, 1037, Id, Name, name, fallback);
				stream = BA.OpenRead("ftool:" + (name = fallback) + ".tdata");
			}

			if (stream == null)
				BA.Fatal("Fold Machine #{0}:{1} : Component {2} missing", Id, Name, name);

			ZipArchive file = new ZipArchive(stream, ZipArchiveMode.Read);
			using (IniFile ini = file.GetIni("data.ini", "Data"))
			{
				if (ini == null || ini.GetS("Class") != type)
					BA.Fatal("Fold Machine #{0}:{1} : Component {2} invalid", Id, Name, name);
			}

			return file;
		}

		[PostLoad]
		void PostLoad()
		{
			// Only B33 sets a flag; B27 keeps the flags as they are, and any other control type
			// throws.
			switch(ControlType)
			{
				case "B33":
					mFlags |= EFlags.B33orNewer;
					break;
				case "B27":
					break;
				default:
					throw new BadCaseException(ControlType);
			}
		}
		/// <summary>
		/// True if any of the given bits is set.
		/// </summary>
		bool Get(EFlags flags)
		{ return (mFlags & flags) != 0; }

		[Flags]
		public enum EFlags : int
		{
			B34orNewer        = 0x0001,
			B33orNewer        = 0x0002,
		}
		public enum EKind : int
		{
			T5030    = 0,
			T5030V2  = 1,
			T7030    = 2,
			T7020    = 3,
			T7030V2  = 4,
		}
		/// <summary>
		/// Upper or lower blade tooling, read from its archive on first access; Owner must be set
		/// first. When the configured blade is missing, the upper blade falls back to "OBW-90" and
		/// the lower to "UBW-90".
		/// </summary>
		public class BladeData
		{
			public bool          IsUpper;
			Pline                 _profile, _crashProfile, _locus;
			float                 _tonnage, _maxAngle;
			readonly Dictionary<int, Collider> _colliders = new Dictionary<int, Collider>();

			FoldMachine mOwner;

			public Pline    Profile       { get { Load(); return _profile; } }
			public Pline    CrashProfile  { get { Load(); return _crashProfile; } }
			public Pline    Locus         { get { Load(); return _locus; } }
			public float    Tonnage       { get { Load(); return _tonnage; } }
			public float    MaxAngle      { get { Load(); return _maxAngle; } }
			public string   Name          => IsUpper ? mOwner.MCConfig.FUpperBlade : mOwner.MCConfig.FLowerBlade;

			/// <summary>
			/// Colliders are cached per length. Each one joins the extruded crash profile to a
			/// zero-length tube so the end is closed.
			/// </summary>
			public Collider GetCollider(int length)
			{
				Collider c;

				if (_colliders.TryGetValue(length, out c) == false)
				{
					c = new Collider(Mesh3.MakeXTube(CrashProfile, length, true));
					Collider.Concat(ref c, new Collider(Mesh3.MakeXTube(CrashProfile, 0, true)));     // include the closing end
					c.Frozen = true;
					_colliders[length] = c;
				}

				return c;
			}

			void Load()
			{
				if (_profile != null)
					return;

				string file = IsUpper ? mOwner.MCConfig.FUpperBlade : mOwner.MCConfig.FLowerBlade;
                using (var zip = mOwner.OpenFoldToolFile(file, IsUpper ? "OBW-90" : "UBW-90", IsUpper ? "Fold-OBW" : "Fold-UBW"))
				{
					_profile      = zip.GetPline("profile.dxf");
					_crashProfile = zip.GetPline("crash.dxf");
					_locus        = zip.GetPline("locus.dxf");
					var ini = zip.GetIni("data.ini", "Data");
					_tonnage = ini.GetF("Tonnage");
					// MaxAngle is read with 100 as the fallback given to GetF. 0.01 is added
					// before D2R, so the stored value is in the converted unit.
					_maxAngle = (ini.GetF("MaxAngle", 100) + 0.01f).D2R();
				}
			}

			internal FoldMachine Owner { set { mOwner = value; } }
		}
		/// <summary>
		/// Lower jaw profile built from every closed polyline in its drawing. Its collider spans
		/// the table length with open ends.
		/// </summary>
		public class LowerJawData
		{
			Pline[]                     _profile;
			float                       _gripperYMax;
			Collider                    _collider;
			Pline _crashProfile;
			FoldMachine mOwner;

			public Pline[] Profile            { get { Load(); return _profile; } }
			public float   GripperYMax        => _gripperYMax;
			public Collider Collider
			{
				get
				{
					if (_collider == null)
					{
						Load();
						_collider = new Collider(Mesh3.MakeXTube(_crashProfile, mOwner.TableLength, false)).Freeze();
					}

					return _collider;
				}
			}

			void Load()
			{
				if (_profile != null)
					return;

                using (var zip = mOwner.OpenFoldToolFile(mOwner.MCConfig.FLowerJaw, "LBH-000", "Fold-LBH"))
				{
					_profile = zip.GetDrawing("profile.dxf").ClosedPlines.Select(a => a.Pline).ToArray();
					// The crash profile is cloned, shifted by -0.2 in Y and frozen, so the shared
					// archive profile is left unchanged.
					_crashProfile = zip.GetPline("crashprofile.dxf").Clone().Move(0, -0.2).Freeze();
				}
			}

			internal FoldMachine Owner { set { mOwner = value; } }
		}
		/// <summary>
		/// Uses the first configured lower support, or "LSUP-000" if there is none.
		/// </summary>
		public class LSupportData
		{
			float                       _gripperYMax, _gripperRestrict;
			Pline _profile;

			FoldMachine mOwner;

			public Pline Profile        { get { Load(); return _profile; } }
			public float GripperYMax    { get { Load(); return _gripperYMax; } }
			public float GripperRestrict{ get { Load(); return _gripperRestrict; } }

			void Load()
			{
				if (_profile == null)
				{
					string file = mOwner.MCConfig.FLowerSupports.FirstOrDefault() ?? "LSUP-000";

                    using (var zip = mOwner.OpenFoldToolFile(file, "LSUP-000", "Fold-LSUP"))
					{
						_profile = zip.GetPline("profile.dxf");
						// Profile width plus 5, rounded to a whole number: a width of 62.3 gives
						// 67.
						_gripperRestrict = (float) (_profile.Bound.Width + 5).Round(0);

						var ini = zip.GetIni("data.ini", "Data");
						_gripperYMax = ini.GetF("GripperYMax");
					}
				}
			}

			internal FoldMachine Owner { set { mOwner = value; } }
		}

		/// <summary>
		/// Carrier profiles and fixed positions for the ZBW. The profiles are loaded from the
		/// owner's model files.
		/// </summary>
		public class ZBWData
		{
			public const float   MaxClearance        = 200;

			float                mCarrierHeight;
			Pline _carrierBProfile, _carrierTProfile, _carrierCrashProfile;
			FoldMachine mOwner;

			public float CarrierHeight        => mCarrierHeight;
			public Pline CarrierBProfile      => _carrierBProfile ?? (_carrierBProfile = mOwner.LoadPline("ZBWCarrier"));
			public Pline CarrierTProfile
			{
				get
				{
					if (_carrierTProfile == null)
					{
						// The top profile is the bottom one mirrored, then raised by the owner's
						// BladeGapZ. It is reversed so its points run the same way as before the
						// mirror flipped them.
						var t = CarrierBProfile.Clone();
						t.Xform(Matrix2.VMirror).Xform(Matrix2.Translation(0, mOwner.BladeGapZ)).Reverse();
						_carrierTProfile = t;
					}

					return _carrierTProfile;
				}
			}
			public Pline CarrierCrashProfile  => _carrierCrashProfile ?? (_carrierCrashProfile = mOwner.LoadPline("ZBWCarrierCrash"));
			public float ZBWLBackwardPos => mZBWLBackwardPos;

			public float ZBWUForwardPos => mZBWUForwardPos;

			private float mZBWLBackwardPos = 113.0f, mZBWUForwardPos = -8.0f;
		}
		/// <summary>
		/// Starts from the defaults below, then changes them: rotary machines first get a long Y
		/// stroke, and the kind checks after that override it. For example, T7030V2 ends with
		/// YStroke (-1750, -240) and ZMax 85, while T7030 keeps the rotary stroke and gets only
		/// ZMax 85.
		/// </summary>
		public class FMCGripData
		{
			/// <summary>Height from table to suction pad bottom</summary>
			public readonly float      Height = 28;                            //  Height from table to suction pad bottom
			public readonly DRange     YStroke        = new DRange(-594, -237);//  Above tabletop - may need adjustment per MC
			public readonly float      YMaxNoLift     = -90;                   //  If YGrip is above this, model Y stroke as reduced
			public readonly float      ZClear         = 30;
			public readonly float      ZMax = 122;
			public readonly float      ZFrontGrip = 31;
			public FMCGripData(int id, bool rotary, FoldMachine.EKind kind)
			{
				if (rotary)
					YStroke = new DRange(-2893, -237);

				if (id == 8 || id == 10 || id == 98)
					YMaxNoLift = -84;

				if (kind == FoldMachine.EKind.T7020)
				{
					YStroke = new DRange(-1305.5, -241.5);
					ZMax = 85;
				}
				else if (kind == FoldMachine.EKind.T7030V2)
				{
					YStroke = new DRange(-1750, -240);
					ZMax = 85;
				}
				else if (kind == FoldMachine.EKind.T7030)
					ZMax = 85;
			}
		}
		/// <summary>
		/// Upper jaw profiles and the left and right clipper meshes and colliders, all read
		/// together on first access. Owner must be set first.
		/// </summary>
		public class UpperJawData
		{
			Pline _crashProfile, _profile;
			float                 _setback;
			bool                  _reducedSet;
			CMesh                 _lFixedMesh, _lMovingMesh, _rFixedMesh, _rMovingMesh;
			Collider              _lFixedCrash, _lMovingCrash, _rFixedCrash, _rMovingCrash;
			readonly Dictionary<int, Collider> _collider = new Dictionary<int, Collider>();

			FoldMachine           mOwner;

			public Pline CrashProfile      { get { Load(); return _crashProfile; } }
			public Pline Profile           { get { Load(); return _profile; } }
			public float Setback           { get { Load(); return _setback; } }
			public bool  IsReducedSet      { get { Load(); return _reducedSet; } }
			public CMesh LFixedMesh        { get { Load(); return _lFixedMesh; } }
			public CMesh LMovingMesh       { get { Load(); return _lMovingMesh; } }
			public CMesh RFixedMesh        { get { Load(); return _rFixedMesh; } }
			public CMesh RMovingMesh       { get { Load(); return _rMovingMesh; } }
			public Collider LFixedCrash    { get { Load(); return _lFixedCrash; } }
			public Collider LMovingCrash   { get { Load(); return _lMovingCrash; } }
			public Collider RFixedCrash    { get { Load(); return _rFixedCrash; } }
			public Collider RMovingCrash   { get { Load(); return _rMovingCrash; } }

			/// <summary>
			/// Colliders are cached per length. Here the extrusion is open-ended, unlike the blade
			/// colliders.
			/// </summary>
			public Collider GetCollider(int len)
			{
				Load();
				Collider c;

				if (!_collider.TryGetValue(len, out c))
				{
					c = new Collider(Mesh3.MakeXTube(CrashProfile, len, true), Matrix3.Identity);
					_collider[len] = c.Freeze();
				}

				return c;
			}

			void Load()
			{
				if (_profile != null)
					return;

				using (var zip = mOwner.OpenFoldToolFile(mOwner.MCConfig.FUpperJaw, "BH-000", "Fold-UBH"))
				{
					//  Load the main component...
					_crashProfile = zip.GetPline("crash.dxf");
					_profile      = zip.GetPline("profile.dxf");

					using (IniFile ini = zip.GetIni("data.ini", "Data"))
					{
						// Setback is read with 64 as the fallback and kept within 64..100.
						// ReducedSet counts only when it is exactly 1.
						_setback = ini.GetF("Setback", 64).Clamp(64, 100);
						_reducedSet = ini.GetN("ReducedSet") == 1;
					}

					//  Load the clippers...
					Matrix3 m = Matrix3.Translation(-199, 0, 0);

					_lFixedMesh  = FoldMechanism.GetCSMesh(zip.GetDrawing("lfixed.dxf")) * m;
					_lMovingMesh = FoldMechanism.GetCSMesh(zip.GetDrawing("lmoving.dxf")) * m;
					_rFixedMesh  = FoldMechanism.GetCSMesh(zip.GetDrawing("rfixed.dxf"));
					_rMovingMesh = FoldMechanism.GetCSMesh(zip.GetDrawing("rmoving.dxf"));

					CMesh lFixed = FoldMechanism.GetCSMesh(zip.GetDrawing("lfixedcrash.dxf")) * m;
					CMesh lMoving = FoldMechanism.GetCSMesh(zip.GetDrawing("lmovingcrash.dxf")) * m;
					CMesh rFixed = FoldMechanism.GetCSMesh(zip.GetDrawing("rfixedcrash.dxf"));
					CMesh rMoving = FoldMechanism.GetCSMesh(zip.GetDrawing("rmovingcrash.dxf"));

					_lFixedCrash  = new Collider(lFixed,  null) { Frozen = true };
					_lMovingCrash = new Collider(lMoving, null) { Frozen = true };
					_rFixedCrash  = new Collider(rFixed,  null) { Frozen = true };
					_rMovingCrash = new Collider(rMoving, null) { Frozen = true };
				}
			}

			internal FoldMachine Owner { set { mOwner = value; } }
		}
		/// <summary>
		/// C-frame profiles read on first access. Depth is public and is the one value ResetTools
		/// carries over.
		/// </summary>
		public class CFrameData
		{
			public float         Depth;
			Pline _profile, _crashProfile, _roughProfile;
			Collider _collider;
			FoldMachine           mOwner;

			public Pline Profile      { get { Load(); return _profile; } }
			public Pline CrashProfile { get { Load(); return _crashProfile; } }
			public Pline RoughProfile { get { Load(); return _roughProfile; } }

			public Collider Collider
			{
				get
				{
					if (_collider == null)
					{
						// A tube over the full table length with open ends, joined to a
						// zero-length closed tube that caps the end.
						_collider = new Collider(Mesh3.MakeXTube(CrashProfile, mOwner.TableLength, false));
						Collider c2 = new Collider(Mesh3.MakeXTube(CrashProfile, 0, true));
						Collider.Concat(ref _collider, c2);
						_collider.Frozen = true;
					}

					return _collider;
				}
			}

			void Load()
			{
				if (_profile != null)
					return;

				using (var zip = mOwner.OpenFoldToolFile(mOwner.MCConfig.FCFrame, "CF-000", "Fold-CF"))
				{
					_profile      = zip.GetPline("profile.dxf");
					_crashProfile = zip.GetPline("crash.dxf");
					_roughProfile = zip.GetPline("roughcrash.dxf");
				}
			}

			internal FoldMachine Owner { set { mOwner = value; } }
		}

		/// <summary>
		/// Fixed back-gauge values shared by every machine; ZCorner and YNotch stay zero.
		/// </summary>
		public class BGConfig
		{
			public readonly float    ZCorner;
			public readonly float    YNotch;
			public readonly float    ZNotch         = 8;
			public readonly float    ZFinger        = -10;

			public readonly DRange   XStrokeL       = new DRange(-1876.0, 1465.0);
			public readonly DRange   XStrokeR       = new DRange(-1436.0, 1837.0);

			public readonly float    Safety         = 100;
		}

		public class FingerBGData
		{
			public Point2 Cen1;
			public Point2 Cen2;
			public double Rad1;
			public double Rad2;

			public Vector3 Shift;
			public double NCYShift;
			public double NCXShift;

			/// <summary>
			/// T7020 gets its own finger centres, radii and shifts; every other kind uses the
			/// second set, whose Cen2 Y works out to 12.
			/// </summary>
			public FingerBGData(EKind kind)
			{
				if (kind == EKind.T7020)
				{
					Cen1 = Geo.P2(-4.6, -4.2);
					Cen2 = Geo.P2( 10,  6);

					Shift = Geo.V3(-15, -12.1, 0);
					NCYShift = -12.1;
					NCXShift = 14.8;
					Rad1 = 4.6;
					Rad2 = 6;
				}
				else
				{
					Cen1 = Geo.P2(4.5, 4);
					Cen2 = Geo.P2(18.5, 16 - 4);

					Shift = Geo.V3(-22.5, -5, 8.5);
					NCYShift = -13;
					NCXShift = 14;
					Rad1 = 4;
					Rad2 = 4;
				}
			}
		}
	}
}
