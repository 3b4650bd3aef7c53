/*
 * Models a press brake for the CAM layer: options, flags and gauge data are loaded into one
 * instance, and its 3-D mechanism, colliders, tool libraries and sheaf-editor answers are derived
 * from them. LoadOptions and PostLoad fill mFlags, Extra and Gauges, and most Has/Is properties
 * are then read straight from those bits. GetMech builds the mechanism once per IdN into a static
 * cache and returns clones on later calls; LoadMechanism layers selection proxies and variant
 * choices on top of that. Tool libraries, inventory, catalog and the holder cache are computed
 * lazily, and BendToolsChanged clears them on every loaded bend machine at once.
 */
#pragma warning disable CS0162 // Unreachable code detected

using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Xml.Linq;

namespace Flux
{
	/// <summary>
	/// Besides holding machine data, the class answers sheaf edit requests (visibility, ranges,
	/// value lists, labels) and reacts to sheaf changes, all from its current flags and mechanism.
	/// </summary>
	public class BendMachine : Machine, ISheafEditFilter, ISheafEditListener
	{
		/// <summary>
		/// Cache for the Default property, filled on its first read and replaced through its
		/// setter.
		/// </summary>
		private static BendMachine sDefault;
		/// <summary>
		/// Template Toolmaster mechanism shared by all machines; GetMech clones it for each machine
		/// that can carry one.
		/// </summary>
		private static Mechanism sToolmaster;
		/// <summary>
		/// Mechanisms built by GetMech, keyed by IdN and shared across all BendMachine instances of
		/// that id.
		/// </summary>
		internal static readonly Dictionary<int, Mechanism> sMechanisms = [];
		/// <summary>
		/// LoadOptions treats an options file whose Version is above 3 as current, and only then
		/// lets the machine's present flag states act as defaults for the ini keys.
		/// </summary>
		public const int OptionVersion = 4;
		public float DieRefHeight = 100;
		[AuDefault(0.04f)]
		public float MinTonnageFactor = 0.04f;

		BendMachine() { }

		public BendMachine(string ncname)
		{
			NCName = ncname;
		}

		public new static BendMachine Get(int id) => Get(id.ToString());

		public new static BendMachine Get(string sid) => Machine.Get(sid, false, false, false, false) as BendMachine;

		/// <summary>
		/// Machine used when none is picked explicitly; the choice is saved so a later session
		/// resolves it again.
		/// </summary>
		public static BendMachine Default
		{
			get
			{
				BendMachine bm = sDefault;
				if (bm == null)
				{
					// Resolved only while the cache is null: under BA.Testing a fixed id is used,
					// otherwise the id saved under "RecentBendMC". A null result is stored too, so
					// the lookup repeats on the next read.
					bm = BA.Testing ? Get("99") : SafeGet<BendMachine>(FX.Notes.GetS("RecentBendMC"));
					sDefault = bm;
				}
				return bm;
			}
			set
			{
				// The id is saved only when BA.Set reports a change, outside testing, and for a
				// non-null machine, so clearing Default keeps the previous note.
				if (BA.Set(ref sDefault, value) && !BA.Testing && value != null)
				{
					FX.Notes.Set("RecentBendMC", value.Id);
				}
			}
		}

		DRange[] mACBShadow;

		public DRange[] ACBShadow
		{
			// Never returns null: an unset shadow becomes an empty array on first read, and that
			// array is kept.
			get { return mACBShadow ??= []; }
			set => BA.Set(ref mACBShadow, value);
		}

		double _wristMaxY;

		public double WristMaxY
		{
			get => _wristMaxY;
			set => _wristMaxY = value;
		}

		/// <summary>
		/// The numeric values are not in declaration order; the tandem kinds take 7 to 10 while the
		/// plain kinds use their axis count.
		/// </summary>
		public enum EBGSystem
		{
			T6Axis = 6,
			T2Axis = 2,
			T4Axis = 4,
			T5Axis = 5,
			T5AxisTandem = 7,
			T2AxisTandem = 8,
			T4AxisTandem = 9,
			T6AxisTandem = 10,
		}

		/// <summary>
		/// Stored as ulong because several members sit above bit 31; mFlags holds any combination,
		/// and Get, Set and AndFlags read and change it.
		/// </summary>
		[Flags]
		public enum EFlags : ulong
		{
			BGYTogether = 1,
			BGZTogether = 2,
			FingerGauges = 4,
			ACBClassic = 8,
			ACBWireless = 16,
			ACBLaser = 32,
			BGXManual = 64,
			PunchClamps = 128,
			Valdano = 256,
			BGY1NearY2 = 0x200,
			BendGuard = 0x800,
			IAxisDiscrete = 0x4000,
			IAxisContinuous = 0x8000,
			OneNCForAllSetups = 0x10000,
			UseProgramNo = 0x20000,
			SATFiles = 0x40000,
			CanBump = 0x80000,
			FastPressSpeed = 0x1000000,
			NoCode = 0x2000000,
			TableVariants = 0x4000000,
			PilzSafety = 0x8000000,
			IAxisVariants = 0x20000000,
			DontAutoFlipTool = 0x80000000,
			BlueLCB = 0x100000000,
			SSTable = 0x200000000,
			BGDiagonalMove = 0x400000000,
			SwivelHem = 0x800000000,
			Toolmaster = 0x1000000000,
			SwivelUnit = 0x2000000000,
			ConfigLocked = 0x4000000000,
			RegripRLocked = 0x8000000000,
			TandemR = 0x10000000000,
			IsROF = 0x20000000000,
		}

		/// <summary>
		/// Only Automatic looks at the machine: it picks the TBS calculator when the Valdano flag
		/// is set and the standard one otherwise; every other setting falls back to the standard
		/// calculator.
		/// </summary>
		public IBendCalc BendCalc => Settings.BendCalc switch
		{
			Sheaf.EBendCalc.Automatic => IsValdano ? TBSBendCalc.It : StdBendCalc.It,
			Sheaf.EBendCalc.Standard => StdBendCalc.It,
			_ => StdBendCalc.It,
		};

		/// <summary>
		/// Diagonal gauge moves need all four: the "dld" NC extension, the Valdano flag, an
		/// automatic X axis and the BGDiagonalMove flag.
		/// </summary>
		public bool CanBGMoveDiagonal => (NCExtension == "dld") && IsValdano && !BGXManual && Get(EFlags.BGDiagonalMove);

		IReadOnlyList<float> _defaultClampPos;
		public IReadOnlyList<float> DefaultClampPos
		{
			get
			{
				// Clamp positions start at Clamp0XPos and step by Clamp.Pitch. With Count 5, Pitch
				// 100 and MinPitch 50, Clamp0XPos is -225 and the list is -225, -125, -25, 75,
				// 175. Without punch clamps it is empty; either way it is computed once.
				_defaultClampPos ??= !HasPunchClamps ? [] :
					Enumerable.Range(0, Clamp.Count).Select(n => (float)(n * Clamp.Pitch + Clamp0XPos)).ToArray();
				return _defaultClampPos;
			}
		}

		CMesh _clampMesh, _clampColliderMesh;
		public CMesh ClampMesh
		{
			get
			{
				if (_clampMesh == null)
				{
					// Both meshes start empty so a machine without punch clamps caches empty
					// meshes and does not retry on each read.
					_clampMesh = _clampColliderMesh = CMesh.Empty;
					if (HasPunchClamps)
					{
						string meshFolder = $"mc:{IdN}/";
						// Clamp geometry is modelled at zero height and lifted to the open beam
						// height.
						Matrix3 xfm = Matrix3.Translation(0, 0, OpenHeight);
						_clampMesh = Clamp.Geometry.GetMeshes(meshFolder, false).Select(a => a * xfm).Aggregate(CMesh.Empty, (a, b) => a + b);
						// The collider mesh comes from the dedicated crash geometry when one
						// exists, and from the display geometry otherwise.
						GeometrySource g = Clamp.Geometry.MakeCrashGeometry(meshFolder) ?? Clamp.Geometry;
						_clampColliderMesh = g.GetMeshes(meshFolder, true).Select(a => a * xfm).Aggregate(CMesh.Empty, (a, b) => a + b);
					}
				}
				return _clampMesh;
			}
		}
		/// <summary>
		/// Reading ClampMesh first guarantees both cached meshes have been built before the
		/// collider one is returned.
		/// </summary>
		public CMesh ClampColliderMesh { get { _ = ClampMesh; return _clampColliderMesh; } }

		/// <summary>
		/// Clamps span the table symmetrically about X = 0; the upper bound leaves room for one
		/// MinPitch past the last clamp start.
		/// </summary>
		public double ClampMinPos => -TableLength / 2;
		public double ClampMaxPos => TableLength / 2 - Clamp.MinPitch;

		public class ClampDef
		{
			public int Count;
			public double MinPitch, Pitch;
			public GeometrySource Geometry;
			public static Color32 Color => BA.Clr(0xFF575757);
		}
		public class ACBLaserConfig
		{
			public readonly Bound3 Bound;   // over the ACB base point (midpoint)
			public readonly Point3 CameraPos;
			public readonly DRange AltitudeSpan;
			public readonly DRange BendAngleRange;
			public readonly float MinLength, IdealLength, ParkPosition;
			public readonly int MaxMeasures;    // exact number or 0 if no limit
			public readonly bool AlwaysBoth;
			public readonly bool AllowSkew;
			private readonly float XSimShift;           // only for sim

			/// <summary>
			/// Defaults suit a classic laser sensor; machines with LCB variants overwrite the
			/// camera, altitude span, simulation shift, measure count and skew setting at the end.
			/// </summary>
			public ACBLaserConfig(BendMachine bmc)
			{
				Bound = new Bound3(-100, -300, -100, 100, 300, 0);
				Mechanism mech = bmc.GetMech();
				var fl = mech.FindChild("ACBLaserF");
				var rl = mech.FindChild("ACBLaserR");
				// When both front and rear laser children exist, the bound is their combined
				// bound; if either is missing the fixed box above stays.
				if (fl != null && rl != null)
				{
					Bound = fl.Bound + rl.Bound;
				}
				bool fixedL = bmc.HasFixedLaser;
				// A fixed laser has its camera above the base point (Z 63.5) rather than below it.
				CameraPos = Geo.P3(0, -146.578, fixedL ? 63.5 : -60.308);
				// The altitude limits are given in degrees and stored in radians.
				AltitudeSpan = new DRange(IntExtensions.D2R(48), IntExtensions.D2R(78));
				BendAngleRange = bmc.ECell.IsBM5000() ? new DRange(45, 150) : new DRange(30, 150);
				// Park position is the settings value measured from the table's left end, moved to
				// table-centred X. A setting of 235 on a 3000 table gives -1265, and 1265 when the
				// machine is mirrored with TandemR.
				ParkPosition = (float)(bmc.Settings.ACBLParkPosition - bmc.TableLength / 2);
				if (bmc.IsTandemR) ParkPosition = -ParkPosition;
				MinLength = 10f;
				IdealLength = 20f;
				XSimShift = 0;
				// A fixed laser takes exactly one measure and may not skew; a moving one uses the
				// ACB config limit.
				MaxMeasures = fixedL ? 1 : bmc.ACB.MaxLaserMeasures;
				AllowSkew = !fixedL;
				AlwaysBoth = true;
				
				if (bmc.HasLCBVariants)
				{
					if (bmc.HasBlueLCB)
					{
						CameraPos = Geo.P3(0, -179.07, -65);
						AltitudeSpan = new DRange(DoubleExtensions.D2R(43.32), DoubleExtensions.D2R(84.68));
					}
					else
					{
						CameraPos = Geo.P3(0, -162.9, 8.6);
						AltitudeSpan = new DRange(IntExtensions.D2R(31), IntExtensions.D2R(59));
					}
					XSimShift = -126.8f;
					MaxMeasures = 1;
					AllowSkew = false;
				}
			}

			public double GetXSimShift(ELCBWhich which)
			{
				// The second sensor pair sits 95 further along X in simulation, so for LCB
				// variants Front2, Rear2 and Both2 get -126.8 + 95 = -31.8.
				return which is ELCBWhich.Front2 or ELCBWhich.Rear2 or ELCBWhich.Both2 ? XSimShift + 95 : XSimShift;
			}
		}
		public class HemTableConfig
		{
			public float Opening;
			public Point3 HemPoint, TipPoint;
		}
		public class SSTableConfig
		{
			public readonly DRange YStroke, ZStroke;
			public readonly Bound2 TBound;
			public readonly int LiftNCCount;
			public SSTableConfig(DRange dy, DRange dz, Bound2 b, int liftNCCount)
			{
				YStroke = dy;
				ZStroke = dz;
				TBound = b;
				LiftNCCount = liftNCCount;
			}
		}
		public class ACBConfig
		{
			public float MinDistBetween, MinDistToCrowning, MaxDistCrowningToCenter;
			/// <summary>
			/// Both measure limits default to three when the config does not set them.
			/// </summary>
			public short MaxDiskMeasures = 3, MaxLaserMeasures = 3;
		}

		CMesh[] _blueACB;
		public double BendGuardBeamWidth, NCXCenter, Tonnage;
		private ACBLaserConfig _acbLaser;
		public HemTableConfig HemTable;
		public ACBConfig ACB;
		public ClampDef Clamp;
		BendAidDef.EKind[] _baKinds;
		BendAidDef[] _bendAids;
		public BackGaugeDef[] Gauges;
		ImmutableArray<DRange> _regripLimits;
		ImmutableArray<float> _regripHome;
		private SSTableConfig _ssConfig;
		public DRange BGMaxYDiff;
		static Dictionary<EBGVariant, BGSurfDef[]> sVariants;
		static Dictionary<string, Dictionary<string, string>> sStdToolMapMap;
		Dictionary<ESATModel, string> _satModels;
		EFlags mFlags;
		/// <summary>
		/// Caches NeedsHolder answers keyed by upper-case punch name; BendToolsChanged empties it
		/// when tool libraries change.
		/// </summary>
		private readonly Dictionary<string, bool> _needHolder = new Dictionary<string, bool>();

		#region - Derived Properties -------------------------------------------

		Collider _floorCollider, _frameCollider, _tableAndACBRailCollider;
		public Collider FloorCollider
		{
			get
			{
				if (_floorCollider == null)
				{
					// The floor is a square 8000 wide centred on the origin, placed at the lowest
					// Z of the die bed.
					double z = LoadMechanism(null, false).FindChild("DieBed").Bound.ZMin;
					double r = 4000;
					_floorCollider = new Collider(new Polygon3(Geo.P3(-r, -r, z, r, -r, z, r, r, z, -r, r, z), Vector3.ZAxis).Mesh3);
				}
				return _floorCollider;
			}
		}

		public Collider FrameCollider
		{
			get
			{
				if (_frameCollider == null)
				{
					_frameCollider = Collider.Empty;
					var mech = LoadMechanism(null, false);
					var m = mech.FindChild("Frame");
					if (m != null) _frameCollider = m.Collider;

					// When the Toolmaster is enabled and present in the mechanism, its collider is
					// merged with the frame's so both count as frame in collision checks.
					if (HasToolmaster)
					{
						m = mech.FindChild("Toolmaster");
						if (m != null)
						{
							var cb = new ColliderBuilder();
							cb.Add(_frameCollider);
							cb.Add(m.Collider);
							_frameCollider = cb.Build();
						}
					}
				}
				return _frameCollider;
			}
		}

		public static BGSurfDef[] GetBGVariantSurfaces(EBGVariant variant)
		{
			// Surface sets are loaded once per variant and kept in a static dictionary shared by
			// all machines.
			sVariants ??= [];
			if (!sVariants.TryGetValue(variant, out var surfs))
			{
				surfs = (BGSurfDef[])AuCurl.Load($"wad:core/bend/bgvariants/{variant}.curl");
				sVariants[variant] = surfs;
			}
			return surfs;
		}

		public static Dictionary<string, string> GetStdToolmap(string name)
		{
			sStdToolMapMap ??= [];
			// Maps are cached by name for the whole process; ToolMap clones the cached dictionary
			// before handing it out so machine edits do not change the shared copy.
			if (!sStdToolMapMap.TryGetValue(name, out var dic))
			{
				sStdToolMapMap[name] = dic = (Dictionary<string, string>)AuCurl.Load(BA.OpenRead("wad:core/bend/toolmap/" + name + ".curl"));
			}
			return dic;
		}

		public Collider TableAndACBRailCollider
		{
			get
			{
				// Null is returned when there is no laser sensor, no rail child, or no crash
				// geometry on the die bed or rail; only a successful build is cached, so the
				// failing cases are re-checked on each read.
				if (!HasACBLaser)
					return null;
				var mech=LoadMechanism(null, false);
				if (_tableAndACBRailCollider == null)
				{
					var mrail = mech.FindChild("ACBLaserRail");
					if (mrail == null)
						return null;
					var geoA = mech.FindChild("DieBed").CrashGeometry;
					var geoB = mrail.CrashGeometry;
					if (geoA == null || geoB == null)
						return null;
					// The collider combines die bed and rail crash meshes, both resolved relative
					// to the mechanism's root folder.
					_tableAndACBRailCollider = new Collider(geoA.GetMeshes(mech.RootDir, true).Concat(geoB.GetMeshes(mech.RootDir, true)), null);
				}
				return _tableAndACBRailCollider;
			}
		}

		/// Safe to modify and re-callwithout side effects.
		public Mechanism LoadMechanism(BendTech tech, bool iForSimulation)
		{
			// Starts from GetMech, then sets selection proxies for simulation and picks node
			// variants (bend guard, die rail, laser sensors) from the current flags, so the same
			// machine id can show different hardware.
			Mechanism mech = GetMech();

			// Missing children are skipped silently, so machines without a given part need no
			// special case.
			void Attach(string name, object proxy)
			{
				var m = mech.FindChild(name);
				if (m != null) m.SelectionProxy = proxy;
			}

			if (iForSimulation)
			{
				// Hierarchical selection region: everything under BendM selects as parent
				object proxy = new object();
				// Every node first gets one shared proxy object, so clicking any part selects the
				// machine as a whole; the loop below then gives clickable parts their own proxies.
				var meshes = mech.EnumTree.ToList();
				foreach (var m in meshes) m.SelectionProxy = proxy;

				// Individual proxies for things a user can click:
				for (int i = 0; i < 4; i++) Attach("BG" + (i + 1), new BGSelectProxy(tech, i));
				Attach("ACBLaserF", new ACBSelectProxy(tech, ELCBWhich.Front));
				Attach("ACBLaserR", new ACBSelectProxy(tech, ELCBWhich.Rear));
				Attach("ACBLaserF2", new ACBSelectProxy(tech, ELCBWhich.Front2));
				Attach("ACBLaserR2", new ACBSelectProxy(tech, ELCBWhich.Rear2));
			}

			// For the two post kinds matched here, the bend guard shows variant 1 with Pilz safety
			// and variant 0 without.
			switch (EPost)
			{
				case EPost.TRUBEND_8400_B36:
				case EPost.TRUBEND_8400_TANDEM_B36:
					var bg = mech.FindChild("BendGuard");
					if (bg != null) bg.NVariant = HasPilzSafety ? 1 : 0;
					break;
			}
			if (HasIAxisVariants)
			{
				var dr = mech.FindChild("DieRail");
				if (dr != null)
				{
					// Machines whose name starts with "8" use die rail variant 1 only without an
					// I-axis; the rest use it only with a continuous I-axis.
					if (Name.StartsWith("8")) // 8000 family
						dr.NVariant = IAxisType == 0 ? 1 : 0;
					else
						dr.NVariant = IAxisType == 2 ? 1 : 0;
				}
			}
			if (HasLCBVariants)
			{
				var fl = mech.FindChild("ACBLaserF");
				var rl = mech.FindChild("ACBLaserR");
				if (fl != null)
				{
					// Front and rear lasers, and the second pair when present, all show variant 1
					// for the blue LCB and 0 otherwise.
					fl.NVariant = rl.NVariant = HasBlueLCB ? 1 : 0;
				}
				var fl2 = mech.FindChild("ACBLaserF2");
				var rl2 = mech.FindChild("ACBLaserR2");
				if (fl2 != null)
				{
					fl2.NVariant = rl2.NVariant = HasBlueLCB ? 1 : 0;
				}
			}
			// The wagon, rail and table of the SS unit each get their own proxy object, all bound
			// to the same tech.
			if (HasSSTable)
			{
				Attach("SSRail", new SSTableProxy(tech));
				Attach("SSWagon", new SSTableProxy(tech));
				Attach("SSTable", new SSTableProxy(tech));
			}
			return mech;
		}

		public bool HasDSPSafetySystem => IsB41Series || IsB42Series;

		/// <summary>
		/// On the first call for an IdN the mechanism is loaded from "mc:{IdN}/mechanism.curl",
		/// extended with gauges, sensors, chains, bend aids and Toolmaster, stored in sMechanisms
		/// and returned; later calls get a clone of the stored one. The laser rail extrusion at the
		/// end runs on both paths.
		/// </summary>
		Mechanism GetMech()
		{
			if (!sMechanisms.TryGetValue(IdN, out Mechanism mech))
			{
				string meshFolder = "mc:" + IdN + "/";

				using (Stream s = BA.OpenRead($"mc:{IdN}/mechanism.curl"))
				{
					mech = Mechanism.LoadFrom(s, meshFolder);
				}

				// Collision bias on BG1-3
				for (int i = 0; i < BGCount; i++) SetBGCollisionBias(mech, i, true);

				var mLCBFront = mech.FindChild("ACBLaserF");
				var mLCBBack = mech.FindChild("ACBLaserR");
				// The blue LCB model is only wired in when both laser children exist and the
				// machine has LCB variants.
				if (mLCBFront != null && mLCBBack != null && HasLCBVariants)
				{
					// The two blue meshes are loaded once per instance and kept in _blueACB.
					if (_blueACB == null)
					{
						// Aggregate the original ACB with another resting on top of it
						// First, load the two model components
						var mf = FX.LoadCMeshes("wad:core/bend/sensorf-blue.mesh")[0];
						var mb = FX.LoadCMeshes("wad:core/bend/sensorb-blue.mesh")[0];
						// Then move those up
						var tf = mf + Geo.V3(0, 0, 100);
						var tb = mb + Geo.V3(0, 0, 100);
						_blueACB =
						[
							tf,
							tb,
						];
					}

					// Each laser gets a single variant holding the blue mesh as both display and
					// crash mesh, which is what NVariant 1 in LoadMechanism selects.
					mLCBFront.Variants = [new Mechanism { Meshes = [_blueACB[0]], CrashMeshes = [_blueACB[0]] }];
					mLCBBack.Variants = [new Mechanism { Meshes = [_blueACB[1]], CrashMeshes = [_blueACB[1]] }];

					var fl2 = mech.FindChild("ACBLaserF2");
					var rl2 = mech.FindChild("ACBLaserR2");
					if (fl2 != null)
					{
						// The second sensor pair shares the same variant arrays as the first pair.
						fl2.Variants = mLCBFront.Variants;
						rl2.Variants = mLCBBack.Variants;
					}
				}
				// A cable chain is added only when Extra carries "ACBChainPos"; the rear chain is
				// the front point mirrored in Y.
				if (Extra.TryGetValue("ACBChainPos", out string stacp))
				{
					Point3 acbChainP = new Point3(stacp);
					var mtable = mech.FindChild("DieBed");
					mtable.AddChild(new CableChainMechanism(acbChainP, TableLength, "ACBChainF", IsTandemR));
					mtable.AddChild(new CableChainMechanism(acbChainP.WithY(-acbChainP.Y), TableLength, "ACBChainR", IsTandemR));
				}

				// Each non-NIL bend aid slot adds its own mechanism, passing the slot index and
				// the height offset from Extra "BAHeightOffset".
				for (int i = 0; i < BAKind.Length; i++)
				{
					if (BAKind[i] != BendAidDef.EKind.NIL)
						mech.AddChild(BendAidDef.Get(BAKind[i]).LoadMech(i, Extra.SafeGet("BAHeightOffset").ToDouble()));
				}

				if (CanHaveToolmaster)
				{
					// The template is built once per process; each machine attaches its own clone.
					sToolmaster ??= new Mechanism
					{
						Name = "Toolmaster",
						Color = Color32.White,
						Geometry = new FileGeometry("wad:core/bend/toolmaster.mesh2"),
						Joint = Mechanism.EJoint.Translate,
						JVector = Vector3.XAxis,
					};
					var m = sToolmaster.Clone(null);
					// The clone's joint value is half the table length along its X joint.
					m.JValue = TableLength / 2;
					mech.FindChild("Frame").AddChild(m);
				}

				sMechanisms.Add(IdN, mech);
			}
			else
			{
				mech = mech.Clone(null);
			}

			// Machines with the Valdano flag, a laser sensor, an NC name with the prefix tested
			// here, no "B36" in the name and no rail child of their own get a rail extruded from a
			// DXF profile and appended to the die bed meshes and crash meshes.
			if (IsValdano && HasACBLaser)
			{
				if (NCName.StartsWithIC("TRUBEND 8") || NCName.StartsWithIC("TRUBEND_8"))
				{
					if (!Name.Contains("B36") && mech.FindChild("ACBLaserRail") == null)
					{
						var mDieBed = mech.FindChild("DieBed");
						double half = TableLength / 2d, halfGap;
						var spans = new List<DRange>();
						// A tandem table is split around the gap: with TableLength 4000 and
						// TandemGap 40 the spans are -2000..-20 and 20..2000; otherwise one span
						// covers the whole table.
						if (IsTandem)
						{
							halfGap = TandemGap / 2d;
							spans.Add(new DRange(-half, -halfGap));
							spans.Add(new DRange(halfGap, half));
						}
						else
						{
							spans.Add(new DRange(-half, half));
						}
						spans = spans.Select(a => a.InflatedL(-5)).ToList();
						var ox = new XExtrudedGeometry("wad:core/bend/8000-lcb-rail.dxf", spans, Vector3.Zero);
						var moreMeshes = ox.GetMeshes("", true);
						mDieBed.Meshes = mDieBed.Meshes.Concat(moreMeshes).ToArray();
						mDieBed.CrashMeshes = mDieBed.CrashMeshes.Concat(moreMeshes).ToArray();
					}
				}
			}

			return mech;
		}

		public Figure GetThumbnail(int cx, int cy, bool antialias, Color32 bgrd)
		{
			// Every category is set to None here; UpdateVisibility then applies these settings to
			// the simulation mechanism before it is rendered.
			var @set = new BendViewSettings(new SheafHolder())
			{
				ShowBMachineFrame = EShading.None,
				ShowBRam = EShading.None,
				ShowBGMechanism = EShading.None,
				ShowBendBG = EShading.None,
				ShowBendGuard = EShading.None,
				ShowBDieRail = EShading.None,
				ShowBACBLaser = EShading.None,
				ShowBendAid = EShading.None,
				ShowBClamps = EShading.None,
			};

			var simMech = LoadMechanism(null, true);
			UpdateVisibility(@set, simMech, this);

			VModel vm = MechanismVM.Make(simMech);
			var scene = new Scene(vm, simMech.Bound)
			{
				Antialias = antialias,
				BgrdColor = bgrd
			};
			return Lux.RenderToFigure(scene, new NPoint2(cx, cy), true);
		}

		/// <summary>
		/// BG1 is biased toward -X, BG2 toward +X and any further gauge not at all in X; all get
		/// +0.1 Y and -0.1 Z. Passing false resets the bias to zero.
		/// </summary>
		private static void SetBGCollisionBias(Mechanism mech, int nBG, bool iOn)
		{
			switch (nBG)
			{
				case 0: mech.FindChild("BG1").CollideBias = iOn ? Geo.V3(-0.1, 0.1, -0.1) : Vector3.Zero; break;
				case 1: mech.FindChild("BG2").CollideBias = iOn ? Geo.V3(0.1, 0.1, -0.1) : Vector3.Zero; break;
				default: mech.FindChild("BG" + (nBG + 1)).CollideBias = iOn ? Geo.V3(0, 0.1, -0.1) : Vector3.Zero; break;
			}
		}

		/// <summary>
		/// Applies the view settings node by node; nodes for hardware this machine lacks
		/// (Toolmaster, laser sensors, bend guard) are forced Hidden whatever the setting says.
		/// </summary>
		public static void UpdateVisibility(BendViewSettings @set, Mechanism simMech, BendMachine bmc, BCellTech cell = null)
		{
			simMech.UpdateVisibility("Frame", @set.ShowBMachineFrame);
			simMech.UpdateVisibility("Toolmaster", bmc.HasToolmaster ? @set.ShowBMachineFrame : EShading.Hidden);
			simMech.UpdateVisibility("BGSystem", @set.ShowBGMechanism);
			simMech.UpdateVisibility("BG1", @set.ShowBendBG);
			simMech.UpdateVisibility("BG2", @set.ShowBendBG);
			// BG3 and BG4 are updated only when the machine has that many gauges.
			if (bmc.BGCount >= 3) simMech.UpdateVisibility("BG3", @set.ShowBendBG);
			if (bmc.BGCount >= 4) simMech.UpdateVisibility("BG4", @set.ShowBendBG);
			simMech.UpdateVisibility("Beam", @set.ShowBRam);
			simMech.UpdateVisibility("DieBed", @set.ShowBDieRail);
			simMech.UpdateVisibility("DieRail", @set.ShowBDieRail);
			simMech.UpdateVisibility("ACBLaserRail", bmc.HasACBLaser ? @set.ShowBDieRail : EShading.Hidden);
			foreach (string name in new[] { "ACBLaserF", "ACBLaserR", "ACBChainF", "ACBChainR", "ACBLaserF2", "ACBLaserR2" })
				simMech.UpdateVisibility(name, bmc.HasACBLaser ? @set.ShowBACBLaser : EShading.Hidden);
			simMech.UpdateVisibility("Floor", @set.ShowBFloor);
			simMech.UpdateVisibility("BendGuard", bmc.HasBendGuard ? @set.ShowBendGuard : EShading.Hidden);
			simMech.UpdateVisibility("BendGuardCover", bmc.HasBendGuard ? @set.ShowBendGuard : EShading.Hidden);
			// Cell parts live in the cell's own mechanisms, so they are updated only when a cell
			// is passed.
			if (cell != null)
			{
				Mechanism cellMech = cell.SimMech;
				cellMech.UpdateVisibility("Rail", @set.ShowBRobotRail);
				cellMech.UpdateVisibility("Camera", @set.ShowBRobot);
				new[] { "AxisX", "AxisA", "AxisB", "AxisC", "AxisD" }.ForEach(a => cellMech.UpdateVisibility(a, @set.ShowBRobot));
				BCComponent gripper = cell.GripperBC;
				if (gripper != null)
				{
					Mechanism gripperMech = gripper.Mech;
					gripperMech?.EnumTree.ForEach(a => gripperMech.UpdateShading(a.Name, @set.ShowBGripper));
					// A cup gripper also refreshes its cups for the pickup's grip config, with -1
					// as the last argument.
					if (gripper.Item is BCupGrip)
						BCupGrip.UpdateCups(gripper, gripper.Mech, cell.Pickup.GripConfig, -1);
				}
				var regripMechs = cell.Components.Where(a => a.Item is BRegripStn).Select(a => a.Mech).ToList();
				regripMechs.ForEach(mech => mech.EnumTree.ForEach(b => mech.UpdateShading(b.Name, @set.ShowBRegripStn)));
			}
			simMech.UpdateVisibility("LoadMaster", @set.ShowLoadMaster);
			simMech.UpdateVisibility("Conveyor", @set.ShowBConveyor);
			// Bend aid carriages are named BA0, BA1 and so on; empty slots are hidden.
			int baCount = bmc.BACount;
			for (int i = 0; i < baCount; i++)
				simMech.UpdateVisibility($"BA{i}Carriage", bmc.BAKind[i] != BendAidDef.EKind.NIL ? @set.ShowBendAid : EShading.Hidden);
			simMech.UpdateVisibility("SSRail", @set.ShowBendAid);
		}
		#endregion

		#region - Simple Properties ---------------------------------------------

		/// Length of the BG subsystem(s)
		public int BGCount => Gauges.Length;

		public EBGSystem BGSystem;
		public double OpenHeight;
		public double ClosedHeight;
		/// Length of the inside of the table, in mm (700, 1400, 2400 etc).
		public double TableLength;
		public float CylinderGap;
		public string BGKinematic;

		public ACBLaserConfig ACBLaser => _acbLaser ??= new ACBLaserConfig(this);

		public BendAidDef.EKind[] AllBAKinds
		{
			get
			{
				// NIL always comes first, so index 1 holds the post's primary bend aid kind when
				// there is one; GetBAKind relies on that order.
				var kinds = new List<BendAidDef.EKind> { BendAidDef.EKind.NIL };
				var kind = EPost switch
				{
					EPost.TRUBEND_5085_B23 or EPost.TRUBEND_5130_B23 => BendAidDef.EKind.B23_5085,
					EPost.TRUBEND_5170_B23 => TableLength < 4000 ? BendAidDef.EKind.B23_5170 : BendAidDef.EKind.B23_5170_Long,
					EPost.TRUBEND_5230_B23 => BendAidDef.EKind.B23_5170,
					EPost.TRUBEND_5320_B23 => BendAidDef.EKind.B23_5320,
					EPost.TRUBEND_8230_B36 or EPost.TRUBEND_8320_B36 or EPost.TRUBEND_8400_B36 or EPost.TRUBEND_8600_B36 or EPost.TRUBEND_8400_TANDEM_B36 => BendAidDef.EKind.TB8000_1000_B36,

					EPost.TRUBEND_8400 or EPost.TRUBEND_8230 or EPost.TRUBEND_8320 or
					EPost.TRUBEND_8500 or EPost.TRUBEND_8600 or
					EPost.TRUBEND_8800 or EPost.TRUBEND_81000 or
					EPost.VARIOPRESS_130 or EPost.VARIOPRESS_170 or EPost.VARIOPRESS_300 => BendAidDef.EKind.TB8000_1500,

					EPost.TRUBEND_8230_TANDEM or EPost.TRUBEND_8320_TANDEM or EPost.TRUBEND_8400_TANDEM or EPost.TRUBEND_8500_TANDEM or
					EPost.TRUBEND_81250_TANDEM => BendAidDef.EKind.TB8000_1500,

					_ => BendAidDef.EKind.NIL,
				};
				// One machine id is forced to the B23_5085 kind whatever its post says.
				if (IdN == 27) kind = BendAidDef.EKind.B23_5085;
				if (kind != BendAidDef.EKind.NIL)
				{
					kinds.Add(kind);
					// The primary kind also unlocks its larger siblings: three more for
					// TB8000_1500 and two more for TB8000_1000_B36.
					if (kind == BendAidDef.EKind.TB8000_1500)
					{
						kinds.AddM(BendAidDef.EKind.TB8000_2000NT, BendAidDef.EKind.TB8000_3000, BendAidDef.EKind.TB8000_3000NT);
					}
					if (kind == BendAidDef.EKind.TB8000_1000_B36)
					{
						kinds.AddM(BendAidDef.EKind.TB8000_2000N_B36, BendAidDef.EKind.TB8000_3000N_B36);
					}
				}
				return kinds.ToArray();
			}
		}
		/// <summary>
		/// One slot per BACount, all NIL until LoadOptions fills them; the array is created once
		/// and filled in place.
		/// </summary>
		public BendAidDef.EKind[] BAKind => _baKinds ??= BA.MakeArray(BendAidDef.EKind.NIL, BACount);
		/// <summary>
		/// Built from BAKind on first read and not rebuilt, so it reflects the slot kinds at that
		/// moment.
		/// </summary>
		public BendAidDef[] BendAids => _bendAids ??= BAKind.Select(BendAidDef.Get).ToArray();

		int _baCount = -1;
		public int BACount
		{
			get
			{
				// Tandem machines always have four slots; others read Extra "BACount", defaulting
				// to 2. -1 marks the value as not yet computed.
				if (_baCount == -1) _baCount = IsTandem ? 4 : Extra.SafeGet("BACount", "2").ToInt();
				return _baCount;
			}
		}
		DRange _baXStroke = DRange.Empty;
		public DRange BAXStroke
		{
			get
			{
				// Defaults to the full table, e.g. "-1500:1500" for a 3000 table; an empty range
				// from Extra is computed again on the next read.
				if (_baXStroke.IsEmpty) _baXStroke = new DRange(Extra.SafeGet("BAXStroke", $"{-TableLength / 2}:{TableLength / 2}"));
				return _baXStroke;
			}
		}

		/// Width of the iAxis unit in the table, may be zero if not installed
		public float IAxisWidth
		{
			// The width is the Y extent of the die rail collider; a zero result is not kept, so
			// the mechanism is queried again on each read.
			get { if (_iAxixWidth == 0) { Bound3 b = GetMech().FindChild("DieRail").Collider.GetBound(); _iAxixWidth = b.YMax - b.YMin; } return _iAxixWidth; }
		}

		/// The X pos where the first clamp can be placed. Adjacent pitch is Clamp.Pitch.
		public float Clamp0XPos =>
			(Clamp == null) ? (float)(-TableLength / 2) :
			(float)(-(Clamp.Pitch * (Clamp.Count - 1) + Clamp.MinPitch) / 2);

		/// <summary>
		/// Stored positions are in NC coordinates, shifted here by NCXCenter. With TableLength
		/// 3000, NCXCenter 1500 and no entries, the defaults -300 and 3300 become -1800 and 1800.
		/// </summary>
		public ImmutableArray<float> RegripStnHome { get { var (l, r) = GetRegripPos(); return ImmutableArray.Create((float)(l - NCXCenter), (float)(r - NCXCenter)); } }
		/// <summary>
		/// The regrip station travel limits come from robot axes 6 and 7 in Extra, shifted the same
		/// way.
		/// </summary>
		public ImmutableArray<DRange> RegripLimits => ImmutableArray.Create(GetExtraRange("RobotAxis6").Translated(-NCXCenter), GetExtraRange("RobotAxis7").Translated(-NCXCenter));
		private (float, float) GetRegripPos() => (GetF("RegripStnLPos", -300), GetF("RegripStnRPos", TableLength + 300));

		/// <summary>
		/// Falls back to the number formatted as text when the key is missing from Extra.
		/// </summary>
		private float GetF(string key, double fallback) => Extra.SafeGet(key, fallback.ToString()).ToFloat();

		/// <summary>
		/// A new settings object is constructed on every read.
		/// </summary>
		public BendCAMSettings Settings => new BendCAMSettings(this);

		public SSTableConfig SSConfig
		{
			get
			{
				if (_ssConfig == null)
				{
					// Strokes are the joint limits of the wagon (Y) and table (Z); a missing node
					// leaves its stroke and the table bound at zero. Computed once.
					Mechanism mech = GetMech();
					DRange dy = DRange.Zero, dz = DRange.Zero;
					Bound2 tbound = Bound2.Zero;
					var m = mech.FindChild("SSWagon");
					if (m != null) dy = new DRange(m.JMin, m.JMax);
					m = mech.FindChild("SSTable");
					if (m != null)
					{
						dz = new DRange(m.JMin, m.JMax);
						Bound3 b = m.Bound;
						tbound = new Bound2(b.XMin, b.YMin, b.XMax, b.YMax);
					}
					_ssConfig = new SSTableConfig(dy, dz, tbound, Extra.SafeGet("SSLiftCount", "1").ToInt());
				}
				return _ssConfig;
			}
		}

		public string[] Materials { get => mMaterials; set => mMaterials = value; }

		/// Tool name conversion tables, for external maps (e.g. Toolos)
		public Dictionary<string, string> ToolMap
		{
			get
			{
				// Only machines with the Valdano flag and a "dlc" or "dld" extension start from a
				// standard map, cloned so edits stay per machine; all others start empty.
				// LoadOptions may replace it with the ini section.
				return mToolMap ??= (this.IsValdano ? (
					(NCExtension == "dlc") ? GetStdToolmap("valdano-dlc").Clone() :
					(NCExtension == "dld") ? GetStdToolmap("valdano-dld").Clone() : new Dictionary<string, string>())
					: new Dictionary<string, string>());
			}
			set => mToolMap = value;
		}

		/// Material name conversion tables, for external maps (e.g. Toolos)
		public Dictionary<string, string> MaterialMap { get => mMaterialMap ?? (mMaterialMap = new Dictionary<string, string>()); set => mMaterialMap = value; }

		public bool BGYTogether => Get(EFlags.BGYTogether);
		public bool BGZTogether => Get(EFlags.BGZTogether);
		public bool BGY1NearY2 => Get(EFlags.BGY1NearY2);
		public bool BGXManual => Get(EFlags.BGXManual);
		/// <summary>
		/// Gauge axes retract together only on TASC6000 controls.
		/// </summary>
		public bool BGRetractTogether => ControlType == "TASC6000";
		public bool CanBump => Get(EFlags.CanBump);
		public bool CanBendFast => Get(EFlags.FastPressSpeed);
		public bool HasToolmaster => Get(EFlags.Toolmaster);

		public bool IsConfigLocked => Get(EFlags.ConfigLocked);
		public bool IsRegripRLocked => Get(EFlags.RegripRLocked);

		public bool OneNCForAllSetups => Get(EFlags.OneNCForAllSetups);
		public bool UseProgramNo => Get(EFlags.UseProgramNo);
		public bool UseSATFiles => Get(EFlags.SATFiles);

		#endregion

		#region - System Properties ---------------------------------------------

		/// <summary>
		/// Read from Extra each time, defaulting to 40; LoadOptions stores the clamped ini value
		/// there.
		/// </summary>
		public double TandemGap => Extra.SafeGet("TandemGap", "40").ToDouble();

		/// Are tandem with its variants
		public bool IsTandem => BGSystem.IsTandem();

		public bool IsTouchPoint => NCName.Contains("B28") || NCName.Contains("B23") || NCName.Contains("B38");

		public bool IsBendMaster => NCName.Contains("BM60") || NCName.Contains("BM150");

		public bool IsTasc6000 => ControlType == "TASC6000";

		/// <summary>
		/// True when EPost lies in the inclusive range between the two members named, which depends
		/// on the enum's declaration order.
		/// </summary>
		public bool Is8000Series => EPost is >= EPost.TRUBEND_8230 and <= EPost.TRUBEND_81250_TANDEM;

		public bool IsVSeries => EPost is >= EPost.VARIOPRESS_130 and <= EPost.VARIOPRESS_300;

		public bool IsB23Series => NCName.Contains("B23");

		public bool IsB41Series => EPost == EPost.TRUBEND_B41;

		public bool IsB42Series => EPost == EPost.TRUBEND_B42;

		public bool IsB36Series => EPost.ToString().Contains("B36");

		/// <summary>
		/// Decided by the first punch valency alone.
		/// </summary>
		public bool IsCell7000 => PunchValency[0] == EBValency.PValdanoC7K;

		public bool IsFanuc => ECell == Sheaf.EBendCell.FanucX;

		public bool IsSyrerel => NCExtension is "dlc" or "dld";

		public bool IsNCBinary => NCExtension is "beldavex" or "gecco" or "fx";

		public override bool IsInstallable
		{
			get
			{
				// A machine without a cell is installable whenever the base allows it; a cell
				// machine also needs the BendCell permit.
				if (!base.IsInstallable) return false;
				if (ECell == Sheaf.EBendCell.None) return true;
				return Permit.BendCell;
			}
		}

		public bool NoCode => Get(EFlags.NoCode);
		public BToolLibrary[] ToolSystems
		{
			get
			{
				if (_toolSystems == null)
				{
					var whatL = new List<BToolLibrary> { };
					foreach (var entry in BTLIndex.Installed)
					{
						// First pass: libraries whose valency meets the punch or die valency, plus
						// library id 0.
						if (entry.Valency.Intersects(PunchValency) || entry.Valency.Intersects(DieValency) || entry.Id == 0)
						{
							whatL.AddNonNull(BToolLibrary.Get(entry.Id, false));
						}
					}
					// Add more in, to handle splitty-valency machines from DLC to DLD
					var punchSet = PunchValency.ToHashSet();
					foreach (var t in whatL.SelectMany(a => a.Tools).Where(a => a.Kind == BTool.EKind.PunchHolder))
						punchSet.Add(t.BottomValency);
					foreach (var entry in BTLIndex.Installed)
					{
						if (!whatL.Any(a => a.Id == entry.Id) && entry.Valency.Intersects(punchSet))
						{
							whatL.AddNonNull(BToolLibrary.Get(entry.Id, false));
						}
					}
					// Final fallback: make sure there IS something
					if (whatL.Count == 0 && BTLIndex.Installed.Count > 0)
					{
						// If nothing matched but libraries are installed, the first installed one
						// is used so the list is never empty in that case. The array is cached
						// until BendToolsChanged.
						whatL.Add(BToolLibrary.Get(BTLIndex.Installed[0].Id, false));
					}
					_toolSystems = whatL.ToArray();
				}
				return _toolSystems;
			}
		}

		/// <summary>
		/// NC formats "dlc" and "dld" allow at most 99 bends.
		/// </summary>
		public int MaxBends => IsSyrerel ? 99 : 999999;

		BToolList _inventory, _catalog;
		public BToolList Inventory
		{
			get { return _inventory ?? (_inventory = new BToolList(ToolSystems.Select(a => a.Inventory)) { IsAllTools = true }); }
			// The assigned value is ignored; setting only drops the cached list so the next read
			// rebuilds it from ToolSystems.
			set { _inventory = null; }
		}
		public BToolList Catalog
		{
			// Built from each tool system's test inventory with 10 as the argument, and cached
			// until BendToolsChanged.
			get { return _catalog ?? (_catalog = new BToolList(ToolSystems.Select(a => a.MakeTestInventory(10)))); }
		}

		BToolLibrary[] _toolSystems;

		public string[] ABGAxisNames
		{
			get
			{
				// Fewer than three names (or none) are replaced by the default Z, X, R order.
				if (mBGAxisNames == null || mBGAxisNames.Length < 3) mBGAxisNames = new string[] { "Z", "X", "R" };
				return mBGAxisNames;
			}
		}

		public bool CanHaveToolmaster =>
			IsValdano && ControlType.Contains("B23") && OpenHeight >= 614.9; // Will fit on 650 tables AND have space before raising to max height.

		/// <summary>string map, to relay information about NC request parameters</summary>
		public Dictionary<string, string> Extra { get { return mExtra ?? (mExtra = new Dictionary<string, string>()); } set { mExtra = value; } }

		/// <summary>
		/// Read through Settings, so each access builds a new settings object.
		/// </summary>
		public Sheaf.EBendCell ECell => Settings.Cell.EBCell;

		/// I-axis capability of the machine
		public int IAxisType
		{
			// Continuous wins over discrete: 2 if the continuous bit is set, else 1 for discrete,
			// else 0.
			get => Get(EFlags.IAxisContinuous) ? 2 : Get(EFlags.IAxisDiscrete) ? 1 : 0;
			private set
			{
				// Exactly one of the two bits ends up set for 1 or 2, and neither for 0.
				Set(EFlags.IAxisContinuous, value == 2);
				Set(EFlags.IAxisDiscrete, value == 1);
			}
		}
		public bool HasIAxis => IAxisType != 0;

		#endregion

		#region - Access functions -----------------------------------------------

		private float _iAxixWidth;
		string[] mMaterials;
		string[] mBGAxisNames;
		Dictionary<string, string> mToolMap;
		Dictionary<string, string> mMaterialMap;
		Dictionary<string, string> mExtra;

		public EBValency[] PunchValency, DieValency;

		/// <summary>
		/// Auto flipping is on unless the DontAutoFlipTool bit is set.
		/// </summary>
		public bool CanAutoFlipTool => (mFlags & EFlags.DontAutoFlipTool) == 0;

		public bool HasSwivelToolUnit => (mFlags & EFlags.SwivelUnit) != 0;

		/// <summary>
		/// True when any bit of the given mask is set, not all of them.
		/// </summary>
		private bool Get(EFlags flags) => ((mFlags & flags) != 0);
		/// <summary>
		/// Sets or clears every bit in the mask.
		/// </summary>
		public void Set(EFlags flags, bool value = true)
		{
			if (value) mFlags |= flags; else mFlags &= ~flags;
		}
		/// <summary>
		/// Can only clear: a true value leaves the bits as they are, so an ini value may turn a
		/// capability off but never on.
		/// </summary>
		public void AndFlags(EFlags flags, bool value)
		{
			if (!value) mFlags &= ~flags;
		}

		public Sheaf.EState GetState(SH sh, string path)
		{
			// Keys not listed stay visible; report keys are then overridden by the report permit
			// regardless of the switch.
			bool show = true;
			switch (sh)
			{
				case SH.BendGAP3D: show = !Permit.Boost; break;
				case SH.ACB3SensorLength: show = HasAnyACB && (ACB.MaxLaserMeasures > 2 || ACB.MaxDiskMeasures > 2); break;
				case SH.BTablePosition: show = HasTableVariants; break;
				case SH.BGZ2Speed: show = BGSystem == EBGSystem.T6Axis; break;
				case SH.BGY2Speed: show = BGSystem is EBGSystem.T5Axis or EBGSystem.T6Axis; break;
				case SH.BGXSpeed: show = !(BGSystem == EBGSystem.T2Axis); break;
				case SH.RamVClosing:
				case SH.RamVOpen:
				case SH.RamPinchCorrect: show = !IsSyrerel; break;
				case SH.BendNCPictures: show = NCExtension != "dlc"; break;
				case SH.PickupGEOSide: show = ECell != Sheaf.EBendCell.None; break;
				case SH.BG1Variant:
				case SH.BG2Variant: show = HasBGVariants; break;
				case SH.ACBLParkPosition: show = HasACBLaser; break;
				case SH.ACBWarnTolerance:
				case SH.ACBErrorTolerance: show = IsTouchPoint && HasAnyACB; break;
				case SH.BendNCLocked: show = IsSyrerel; break;
			}
			if (sh.IsRepoSheafKey())
			{
				show = Permit.Report;
			}
			return show ? Sheaf.EState.Show : Sheaf.EState.Hide;
		}

		public string GetName(SH sh)
		{
			switch (sh)
			{
				// Only when the second-axis speed is hidden do Y1 and Z1 get a replacement label;
				// null keeps the default name.
				case SH.BGY1Speed: return GetState(SH.BGY2Speed, "") == Sheaf.EState.Hide ? MiscExtensions.XL(886) : null;
				case SH.BGZ1Speed: return GetState(SH.BGZ2Speed, "") == Sheaf.EState.Hide ? MiscExtensions.XL(887) : null;
			}
			return null;
		}

		/// <summary>
		/// The die width limits are read from factory defaults up front even when the key does not
		/// need them.
		/// </summary>
		public bool GetRange(SH sh, ref double min, ref double max)
		{
			var d0 = FactoryDefaults;
			switch (sh)
			{
				case SH.BGZ1XStroke:
				case SH.BGZ2XStroke:
					min = 50;
					// X stroke allows 50 up to the table length rounded with Round(1).
					max = TableLength.Round(1);
					return true;
				case SH.BGZ1ZStrokeMin:
				case SH.BGZ1ZStrokeMax:
				case SH.BGZ2ZStrokeMin:
				case SH.BGZ2ZStrokeMax:
				case SH.BGZ2Speed:
					// Z stroke limits and Z2 speed take only their maximum from factory defaults
					// and leave min untouched; without a default false is returned.
					if (d0.TryGetValue(sh, out object q))
					{
						max = BA.Convert<double>(q);
						return true;
					}
					break;
			}
			return false;
		}

		public bool IsSubtreeValid(string path)
		{
			// Cell subtrees are hidden on machines without a cell.
			if (path.EndsWith(".Cell") && (ECell == Sheaf.EBendCell.None)) return false;
			return true;
		}

		public void OnSheafModified(SH name)
		{
			// Switching infinite inventory changes which tools count as available, so all tool
			// caches are rebuilt.
			if (name == SH.InfiniteBInventory)
				BendToolsChanged();
		}

		public override List<object> GetValues(SH sh)
		{
			switch (sh)
			{
				case SH.BGMovePath:
					return new List<object> {
						Sheaf.EBGMovePath.ASV,
						ECell.IsBM5000()? Sheaf.EBGMovePath.Medium : Sheaf.EBGMovePath.Fastest,
					};
				case SH.BG1Variant:
				case SH.BG2Variant:
					var mBG1 = GetMech();
					var vars = new List<object> { EBGVariant.Default };
					// BG1 lists variants whose name ends with "L" and BG2 those that do not, each
					// only if the mechanism has a node of that name (case-insensitive); Default
					// always comes first.
					foreach (EBGVariant v in Enum.GetValues(typeof(EBGVariant)).OfType<EBGVariant>())
					{
						if (v != EBGVariant.Default && v.ToString().EndsWith("L") == (sh == SH.BG1Variant))
						{
							if (mBG1.DeepEnumTree.Any(a => a.Name.EqualsIC(v.ToString()))) vars.Add(v);
						}
					}
					return vars;
			}
			return SheafEditFilter.GetValuesImp(sh);
		}

		#endregion

		#region - Global tool management -----------------------------------------
		/// <summary>
		/// Drops tool libraries, inventory, catalog and holder answers on every loaded bend
		/// machine, then asks each active part's bend tech to redo its inventory check against the
		/// rebuilt data.
		/// </summary>
		public static void BendToolsChanged()
		{
			foreach (BendMachine bmc in Machine.All.Values.OfType<BendMachine>())
			{
				bmc._toolSystems = null;
				bmc._inventory = bmc._catalog = null;
				bmc._needHolder.Clear();
			}
			foreach (var pt in Part.Active)
				pt.BendTech?.RedoInventoryCheck();
		}

		/// <summary>
		/// Whether the tool fits the punch or die valency of this machine.
		/// </summary>
		public bool CanUse(BTool tool)
		{
			// An upper tool fits when its top valency is one of the punch valencies.
			if (tool.IsUpper)
			{
				if (PunchValency.Contains(tool.TopValency)) return true;
			}
			else
			{
				// Without a continuous I-axis, an adapter with a nonzero Y shift is rejected
				// before its valency is checked.
				if (IAxisType != 2)
				{
					if (tool is BAdapter ad && !ad.YShift.IsZero()) return false;
				}
				if (DieValency.Contains(tool.BottomValency)) return true;
			}
			return false;
		}

		public bool NeedsHolder(string punchName)
		{
			// The cache key is upper-case, so punch names that differ only in case share one
			// answer.
			string key = punchName.ToUpper();
			if (!_needHolder.TryGetValue(key, out bool needs))
			{
				foreach (BTool tool in ToolSystems.SelectMany(a => a.Tools))
				{
					if (tool.NameMatch(punchName))
					{
						// Only the first matching tool across all libraries decides; a holder is
						// needed when the machine cannot take that tool directly.
						needs = !CanUse(tool);
						break;
					}
				}
				// A name matching no tool is cached as false.
				_needHolder[key] = needs;
			}
			return needs;
		}

		/// <summary>
		/// Rebuilds both maps with case-insensitive keys; when two keys differ only in case, the
		/// one enumerated later wins.
		/// </summary>
		void CaseNeutralizeMaps()
		{
			Dictionary<string, string> Neutralize(Dictionary<string, string> map)
			{
				if (map == null) return null;
				var une = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				foreach (var kvp in map) une[kvp.Key] = kvp.Value;
				return une;
			}
			mMaterialMap = Neutralize(mMaterialMap);
			mToolMap = Neutralize(mToolMap);
		}

		public void ExportConfig(string filename)
		{
			// Any existing file is removed first, then a new zip is created at the same path.
			BA.DeleteFile(filename);
			using (var fs = new FileStream(filename, FileMode.Create))
			using (var zip = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Create))
			{
				// The manifest lines are joined with '\n', which ImportConfig splits on before
				// looking for the exact "Type=MCConfig" line.
				var s = "[Data]\nType=MCConfig\nVersion=1\nMCId=" + Id;
				zip.AddEntry("manifest.ini", System.Text.Encoding.UTF8.GetBytes(s));
				string folder = FX.DataDir;
				string realDataDir = folder + "/Machine/" + Id;

				// Only top-level files of the machine's data folder are copied, each under
				// "Data/".
				foreach (var file in Directory.EnumerateFiles(realDataDir, "*.*", SearchOption.TopDirectoryOnly))
					zip.AddEntry("Data/" + Path.GetFileName(file), File.ReadAllBytes(file));

				// Do we have a special sheaf for a special cell?
				var ccfg = AuCurl.Load(realDataDir + "/cellconfig.curl") as BCellTech.ConfigData;
				if (ccfg != null && Directory.Exists(folder + "/CellComponents/"))
				{
					foreach (var file in Directory.EnumerateFiles(FX.DataDir + "/CellComponents/", "*.*", SearchOption.TopDirectoryOnly))
					{
						if (ccfg.Items.Any(i => i.Name == Path.GetFileNameWithoutExtension(file)))
							zip.AddEntry("CellComponents/" + Path.GetFileName(file), File.ReadAllBytes(file));
					}
				}
			}
			FX.Out(EOut.Info, MiscExtensions.XL(1097, filename));
		}

		/// <summary>
		/// Returns false for a missing or wrong manifest, an unusable id, or any exception;
		/// otherwise installs the id, writes the files and reloads the machine before returning
		/// true.
		/// </summary>
		public static bool ImportConfig(string filename)
		{
			try
			{
				using (var fs = File.OpenRead(filename))
				using (var zip = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Read))
				{
					var lines = System.Text.Encoding.UTF8.GetString(zip.GetData("manifest.ini")).Split('\n');
					if (!lines.Contains("Type=MCConfig")) return false;
					var sid = lines.FirstOrDefault(a => a.StartsWith("MCId="));
					if (sid == null) return false;
					// The id follows "MCId=" and is trimmed; ids containing invalid file name
					// characters, or equal to "." or "..", stop the import.
					var mcid = sid[5..].Trim();
					if (mcid.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || mcid == "." || mcid == "..") return false;
					Machine.Install(mcid, true);

					// Install files
					foreach (var entry in zip.Entries)
					{
						string folder = null;
						// Only entries under "Data/" and "CellComponents/" are written, each to
						// its file name (entry.Name) inside the target folder; other entries are
						// ignored.
						if (entry.FullName?.StartsWith("Data/") == true)
							folder = $"{FX.DataDir}/Machine/{mcid}/{entry.Name}";
						else if (entry.FullName?.StartsWith("CellComponents/") == true)
						{
							Directory.CreateDirectory(FX.DataDir + "/CellComponents/");
							folder = FX.DataDir + "/CellComponents/" + entry.Name;
						}
						if (folder != null) File.WriteAllBytes(folder, zip.GetData(entry.FullName));
					}

					// Clear all references to things we touched
					Machine.Reload(mcid);
					// Reload must run before Get so the fresh files are read and the reported name
					// is current.
					var bm = BendMachine.Get(mcid);

					FX.Out(EOut.Info, MiscExtensions.XL(4374, mcid, bm.Name));
					return true;
				}
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// Gauging is similar only when gauge counts match and each gauge's surfaces match pairwise
		/// in order.
		/// </summary>
		public bool GaugingSimilarTo(BendMachine bm)
		{
			if (Gauges.Length != bm.Gauges.Length) return false;
			for (int i = 0; i < Gauges.Length; i++)
			{
				var g0 = Gauges[i];
				var g1 = bm.Gauges[i];
				if (g0.Surfaces.Length != g1.Surfaces.Length) return false;
				for (int j = 0; j < g0.Surfaces.Length; j++)
				{
					var s0 = g0.Surfaces[j];
					var s1 = g1.Surfaces[j];
					if (!s0.Same(s1)) return false;
				}
			}
			return true;
		}

		public float GetMaxBendSpeed(double dieWidth)
		{
			// Two brands get fixed speeds of 25 and 30; other machines without fast press speed
			// are capped at 10.
			if (Brand.EqualsIC("JFY")) return 25;
			if (Brand.EqualsIC("Proteck")) return 30;
			if (!CanBendFast) return 10;
			// The width is lowered by 0.1 before choosing a step, so a width up to 0.1 above a
			// step stays in it: 12.05 gives 11.95 and speed 12, while 12.2 gives 16.
			return (dieWidth - 0.1) switch
			{
				<= 10 => 10,
				<= 12 => 12,
				<= 16 => 16,
				<= 20 => 20,
				<= 24 => 24,
				_ => 25
			};
		}

		public string GetMCDataText(string file)
		{
			return BA.OpenRead($"mc:{IdN}/{file}").ReadAllText();
		}

		public string GetSATModel(ESATModel model)
		{
			// Each model's text is read once per machine and cached by model.
			if (!(_satModels ??= []).TryGetValue(model, out string sat))
			{
				string name = $"mc:{IdN}/model/sat/{model}.sat";
				// A single-gauge machine uses one shared "BG.sat" for both BG1 and BG2.
				if (BGCount == 1 && model is ESATModel.BG1 or ESATModel.BG2)
				{
					name = $"mc:{IdN}/model/sat/BG.sat";
				}
				_satModels[model] = sat = BA.OpenRead(name).ReadAllText() ?? SATWriter.Empty;
			}
			return sat;
		}

		public enum ESATModel
		{
			Base = 0,
			IAxis = 1,
			Beam = 2,
			BG1 = 3,
			BG2 = 4,
			BG1_V1 = 5,
			BG2_V1 = 6,
		}

		/// <summary>
		/// The name is read before the experimental check, but with bend aids disabled every slot
		/// is NIL.
		/// </summary>
		BendAidDef.EKind GetBAKind(IniFile ini, string name)
		{
			var ts = ini.GetS(name);
			if (!Experimental.BendAid) return BendAidDef.EKind.NIL;
			// A kind name is taken directly (case-insensitive); numeric text skips this so it is
			// treated like a boolean below.
			if (!int.TryParse(ts, out _) && Enum.TryParse(ts, true, out BendAidDef.EKind kind)) return kind;
			// A true entry in a Version 2 or later file means "the default aid": the first real
			// kind in AllBAKinds. E.g. "BendAid0=1" with Version 3 gives the post's primary kind.
			if (ini.GetB(name) && ini.GetN("Version") >= 2)
			{
				var kinds = AllBAKinds;
				if (kinds.Length >= 2) return kinds[1];
			}
			return BendAidDef.EKind.NIL;
		}
		#endregion

		#region - [I/O] & Persistence -----------------------------------------
		public override void LoadOptions()
		{
			void SetMinMax(Mechanism mech, double min, double max)
			{
				if (mech == null) return;
				mech.JMin = min;
				mech.JMax = max;
			}

			// A tandem machine reads the options of its TandemID plus InstanceSuffix rather than
			// its own id.
			string fn = Id;
			if (Extra.TryGetValue("TandemID", out string tid))
				fn = tid + InstanceSuffix;
			var ini = new IniFile("mc:" + fn + "/options.ini", "Data");
			// BM150 and BM60 cells swap the two standard report templates for the cell template;
			// any custom template is left alone.
			if (ECell is Sheaf.EBendCell.BM150 or Sheaf.EBendCell.BM60)
			{
				// BendCell expects a different report template
				if (Settings.Outputs.BendRepTemplate.EqualsIC("wad:Report/valdano.bend.ftrep") ||
					Settings.Outputs.BendRepTemplate.EqualsIC("wad:Report/bend.ftrep"))
				{
					Settings.Outputs.BendRepTemplate = "wad:Report/valdano.bend-bm.ftrep";
				}
			}
			int v = ini.GetN("Version");
			// A file without a version is not applied: laser support is cleared, the I-axis is set
			// to the maximum this machine allows and the track span is adjusted.
			if (v < 1)
			{
				if (!Experimental.ACBLaser) mFlags &= ~EFlags.ACBLaser; // Legacy files may include it
				if (!BA.Testing) AndFlags(EFlags.ACBLaser, false); // Laser requires too much in NC setup
				IAxisType = MaxIAxisType;
				AdjustTrackDisplaySpan();
				return;
			}
			// With Version 4 or later, the current flag states act as defaults for missing keys;
			// older files default those keys to false.
			var v3 = (v > 3);
			string nn;
			if (!(nn = ini.GetS("Name").Trim()).IsBlank() && nn.Length < 128)
			{   // Forget if too-long, or so it will be like any other machine
				Name = nn;
			}

			// Bend guard needs both the ini value and a positive beam width, since HasBendGuard
			// checks the width too.
			Set(EFlags.BendGuard, ini.GetB("BendGuard", HasBendGuard && v3) && BendGuardBeamWidth > 0);
			if (v <= 2)
			{
				// Version 2 and older files used two named keys, left and right; newer files
				// number every slot.
				BAKind[0] = GetBAKind(ini, "BendAidLeft");
				BAKind[1] = GetBAKind(ini, "BendAidRight");
			}
			else
			{
				for (int i = 0; i < BAKind.Length; i++) BAKind[i] = GetBAKind(ini, $"BendAid{i}");
			}

			// These use AndFlags, so the ini can only remove a sensor the machine definition
			// already has; wireless also needs a touch-point machine or one specific id.
			AndFlags(EFlags.ACBClassic, ini.GetB("ACBClassic", HasACBClassic && v3) && ACB != null);
			bool iWanaBridgeProgram = IsTouchPoint || IdN == 16;
			AndFlags(EFlags.ACBWireless, ini.GetB("ACBWireless", HasACBWireless && v3) && ACB != null && iWanaBridgeProgram);
			// The laser sensor also needs Version 2 or later and the experimental laser feature.
			AndFlags(EFlags.ACBLaser, ini.GetB("ACBLaser") && v > 1 && Experimental.ACBLaser);

			// These three use Set, so the ini can turn them on; the Toolmaster also needs
			// CanHaveToolmaster to be true.
			Set(EFlags.FastPressSpeed, ini.GetB("FastPressSpeed", CanBendFast && v3)); // TASC30
			Set(EFlags.BGDiagonalMove, ini.GetB("BGDiagonalMove", CanBGMoveDiagonal && v3)); // B23+TASC30
			Set(EFlags.Toolmaster, CanHaveToolmaster && ini.GetB("Toolmaster", HasToolmaster && v3));

			// The I-axis value is clamped to 0..MaxIAxisType, so the ini cannot exceed what the
			// machine supports.
			int ia = ini.GetN("IAxis", MaxIAxisType).Clamp(0, MaxIAxisType);
			Set(EFlags.IAxisDiscrete, ia == 1);
			Set(EFlags.IAxisContinuous, ia == 2);

			if (!Experimental.ACBLaser) mFlags &= ~EFlags.ACBLaser; // Legacy files may include it
			Set(EFlags.PilzSafety, ini.GetB("PilzSafety", HasPilzSafety && v3));
			Set(EFlags.BlueLCB, ini.GetB("BlueLCB", HasBlueLCB && v3));

			nn = ini.GetS("NCId").Trim();
			// Machines whose NC name begins with the prefix tested here use their display name
			// when no NC id is given.
			if (NCName.StartsWithIC("VARIOPRESS") && nn.IsBlank()) nn = Name; // Legacy?
			if (!nn.IsBlank() && nn.Length < 128)
			{   // Forget if too-long, or so it will be like any other machine
				Extra["NCId"] = nn;
			}

			nn = ini.GetS("BGName").Trim();
			if (!nn.IsBlank() && nn.Length < 128)
			{   // Forget if too-long, or so it will be like any other machine
				Extra["BGName"] = nn;
			}

			if (IsTandem)
			{
				// Stored as text with one decimal, bounded by Clamp(20, 60); files older than
				// Version 4 default to 40.
				Extra["TandemGap"] = ini.GetD("TandemGap", v3 ? TandemGap : 40).Clamp(20, 60).ToS(1);
			}
			if (!(nn = ini.GetS("GripperSource")).IsBlank())
			{
				Extra["GripperSource"] = nn;
			}

			var cfg = Settings.Cell;
			// Robot axes 1 to 7 are stored as "min:max" text; ini commas become colons, so
			// "100,2500" is stored as "100:2500".
			for (int i = 1; i <= 7; i++)
			{
				var key = $"RobotAxis{i}";
				var s2 = ini.GetS(key).Replace(',', ':');
				if (!s2.IsBlank())
				{
					Extra[key] = s2;
					try
					{
						// Axis 6's minimum becomes the left regrip position, axis 7's maximum the
						// right one, and axis 1 sets the track limits; text missing a second part
						// throws and is ignored, leaving only the Extra entry.
						if (i==6) Extra["RegripStnLPos"] = s2.Split(':')[0];
						if (i==7) Extra["RegripStnRPos"] = s2.Split(':')[1];
						if (i==1)
						{
							cfg.TrackMinX = s2.Split(':')[0].ToFloat();
							cfg.TrackMaxX = s2.Split(':')[1].ToFloat();
						}
					}
					catch { }
				}
			}
			cfg.RobotPosY = ini.GetF("RobotPosY", cfg.RobotPosY);
			cfg.RobotPosZ = ini.GetF("RobotPosZ", cfg.RobotPosZ);
			// AxisAPosZ keeps the current value only when it is positive and the file is Version 4
			// or later; otherwise it defaults to 250 on BM150 cells and 200 elsewhere.
			cfg.AxisAPosZ = ini.GetF("AxisAPosZ", cfg.AxisAPosZ > 0 & v3 ? cfg.AxisAPosZ : cfg.EBCell == Sheaf.EBendCell.BM150 ? 250 : 200);
			cfg.RegripSwivelSide = (Sheaf.ERegripSwivelSide)ini.GetN("RegripSwivelSide", (int)cfg.RegripSwivelSide);

			// The span replaces the cell's track display span only when it is longer than 1; it is
			// shifted into table-centred X by NCXCenter.
			DRange dr1 = ini.GetDRange("TrackSpanX");
			if (dr1.Length > 1) cfg.TrackDisplaySpan = dr1.Translated(-NCXCenter);
			for (int i = 1; i <= 4; i++)
			{
				var key = $"CMFunc{i}";
				var s2 = ini.GetS(key);
				if (!s2.IsBlank())
				{
					Extra[key] = s2;
				}
			}

			// An ini section replaces a map only when it has entries; both maps are then made
			// case-insensitive.
			var ms = ini.GetSection("ToolMap");
			if (ms?.Count > 0) mToolMap = ms;
			ms = ini.GetSection("MaterialMap");
			if (ms?.Count > 0) mMaterialMap = ms;

			CaseNeutralizeMaps();

			// The optional MacDim section overrides open height, beam limits and the strokes of
			// the first two gauges, and writes them into the cached mechanism's joints.
			if (ini.SetSection("MacDim"))
			{
				Mechanism mdl = GetMech();
				double val = ini.GetD("OpenHeight", OpenHeight);
				OpenHeight = val;
				// The beam travels between the closed height and the newly read open height.
				SetMinMax(mdl.FindChild("Beam"), ClosedHeight, OpenHeight);
				for (int i = 0; i < 2; i++)
				{
					// A zero stroke means no override for that gauge; a nonzero one becomes the
					// gauge's stroke and its X, Y and Z joint limits.
					var dw = new Bound3(ini.GetS($"BG{i + 1}Stroke", "0"));
					if (!dw.IsZero)
					{
						var local = Gauges[i];
						local.Stroke = dw;
						// 'MinZSpacing' is not configurable by the user; it holds the wanted (or became) (no-alert) spacing
						local.GapToNext = ini.GetD("MinZSpacing", local.GapToNext);
						SetMinMax(mdl.FindChild($"BG{i + 1}X"), dw.XMin, dw.XMax);
						SetMinMax(mdl.FindChild($"BG{i + 1}Y"), dw.YMin, dw.YMax);
						SetMinMax(mdl.FindChild($"BG{i + 1}Z"), dw.ZMin, dw.ZMax);
					}
				}
			}
			AdjustTrackDisplaySpan();
		}

		/// <summary>
		/// Runs after deserialization: it fixes gauge data, recomputes derived flags and fills
		/// defaults that later properties expect.
		/// </summary>
		[PostLoad]
		public void PostLoad()
		{
			// An id set while a machine is loading overrides the stored id.
			if (!Machine.sLoadingMC.IsBlank()) Id = Machine.sLoadingMC;
			// The finger-gauge flag is rebuilt from the gauges: cleared here, then set if any
			// gauge has a finger surface.
			mFlags &= ~EFlags.FingerGauges;
			if (Gauges != null)
			{
				for (int i = 0; i < Gauges.Length; i++)
				{
					BackGaugeDef gauge = Gauges[i];
					foreach (FingerBGSurfDef fs in gauge.Surfaces.OfType<FingerBGSurfDef>())
					{
						mFlags |= EFlags.FingerGauges;
						// Finger surfaces are normalised so Cen1 has the larger Y; Cen1 keeps its
						// Z, and radii and start and end angles are swapped with their centres.
						if (!(fs.Cen1.Y > fs.Cen2.Y))
						{
							Point3 c1 = fs.Cen1;
							Point2 c2 = fs.Cen2;
							fs.Cen1 = Geo.P3(c2.X, c2.Y, c1.Z);
							fs.Cen2 = new Point2(c1.X, c1.Y);
							BA.Swap(ref fs.Rad1, ref fs.Rad2);
							BA.Swap(ref fs.SAng1, ref fs.SAng2);
							BA.Swap(ref fs.EAng1, ref fs.EAng2);
						}
					}
					// Each gauge's X stroke is narrowed so neighbours keep their gap: if gauge 0
					// starts at 0 with GapToNext 50, gauge 1 cannot start below 50, and gauge 0
					// cannot end later than gauge 1's end minus 50.
					if (i > 0)
						gauge.Stroke.XMin = (float)Math.Max(gauge.Stroke.XMin, Gauges[i - 1].Stroke.XMin + Gauges[i - 1].GapToNext);
					if (i < Gauges.Length - 1)
						gauge.Stroke.XMax = (float)Math.Min(gauge.Stroke.XMax, Gauges[i + 1].Stroke.XMax - Gauges[i].GapToNext);
				}
			}
			// Without the BGY1NearY2 flag, the Y difference between gauges is effectively
			// unbounded.
			if (!BGY1NearY2) BGMaxYDiff = new DRange(-9999, 9999);
			// When the experimental output is off, "beldavex" machines other than one id are
			// switched to "bnc" output with the B23 post.
			if (!Experimental.BeldavexOutput && NCExtension.EqualsIC("beldavex") && IdN != 27)
			{
				NCExtension = "bnc";
				Post = "wad:Post/Bend/ValdanoB23.hx";
			}
			// Post kinds whose name has the prefix tested here and whose name lacks "B36" get a
			// park position of at least 235.
			if (EPost.ToString().StartsWith("TRUBEND_8") && Settings.ACBLParkPosition < 235 && !Name.Contains("B36"))
				Settings.ACBLParkPosition = 235;
			CaseNeutralizeMaps();
			// Touch-point machines that are not BendMasters default to the ACB speed unless the
			// site has already stored that setting.
			if (IsTouchPoint && !IsBendMaster && !Settings.Site.SHDict.ContainsKey(SH.UseACBSpeedAsDefault))
				Settings.UseACBSpeedAsDefault = true;
			// Machines with any ACB get a default config, so ACB properties can be read without a
			// null check.
			if (HasAnyACB && ACB == null) ACB = new ACBConfig();
		}

		void AdjustTrackDisplaySpan()
		{
			if (ECell is Sheaf.EBendCell.BM150 or Sheaf.EBendCell.BM60)
			{
				var v = Settings.Cell.TrackDisplaySpan;
				// For BM150 and BM60 cells a span shorter than 1000 is rebuilt from the track
				// limits, 600 before and 800 after. Limits 0 and 3000 with NCXCenter 1500 give
				// -2100..2300.
				if (v.Length < 1000)
					Settings.Cell.TrackDisplaySpan = new DRange(Settings.Cell.TrackMinX - 600, Settings.Cell.TrackMaxX + 800).Translated(-NCXCenter);
			}
		}

		/// <summary>
		/// A missing key gives the range "0:0".
		/// </summary>
		DRange GetExtraRange(string key) => new DRange(Extra.SafeGet(key, "0:0"));

		public bool HasAnyACB => (mFlags & (EFlags.ACBClassic | EFlags.ACBWireless | EFlags.ACBLaser)) != 0;

		public bool HasACBClassic => ((mFlags & EFlags.ACBClassic) != 0);
		public bool HasACBDisk => HasACBClassic | HasACBWireless;
		public bool HasACBWireless => ((mFlags & EFlags.ACBWireless) != 0);
		public bool HasACBLaser { get => ((mFlags & EFlags.ACBLaser) != 0); set => Set(EFlags.ACBLaser, value); }
		/// <summary>
		/// Only an Extra "FixedLaser" value of 1 counts; missing or other values mean a moving
		/// laser.
		/// </summary>
		public bool HasFixedLaser => Extra.SafeGet("FixedLaser").ToInt() == 1;

		/// <summary>
		/// Loads or clones the mechanism on every read to look at BG1's variants.
		/// </summary>
		public bool HasBGVariants => !GetMech().FindChild("BG1").Variants.IsBlank();
		public bool HasFingerGauges => (mFlags & EFlags.FingerGauges) != 0;
		/// <summary>
		/// The flag alone is not enough: a zero or negative beam width also means no bend guard.
		/// </summary>
		public bool HasBendGuard => BendGuardBeamWidth > 0 && (mFlags & EFlags.BendGuard) != 0;
		public bool HasTableVariants => (mFlags & EFlags.TableVariants) != 0;
		public bool HasPilzSafety => (mFlags & EFlags.PilzSafety) != 0;
		bool HasIAxisVariants => (mFlags & EFlags.IAxisVariants) != 0;
		/// <summary>
		/// Derived from other flags, not stored: it needs the Valdano flag, the EPost range of
		/// Is8000Series and no "B36" in the post name.
		/// </summary>
		public bool HasLCBVariants => IsValdano && Is8000Series && !IsB36Series;

		public bool HasBlueLCB => (mFlags & EFlags.BlueLCB) != 0;

		public bool HasAnyCMFuncs
		{
			get
			{
				for (int i = 1; i <= 4; i++)
				{
					if (Extra.TryGetValue($"CMFunc{i}", out var fun))
					{
						// A CMFunc entry counts only when its text starts with "0" or "1"; other
						// values are ignored.
						if (fun.StartsWith("0") || fun.StartsWith("1"))
						{
							return true;
						}
					}
				}
				return false;
			}
		}

		/// <summary>
		/// All three report false while the experimental bend aid feature is off, whatever the
		/// slots hold.
		/// </summary>
		public bool HasBendAids => Experimental.BendAid && BAKind.Any(a => a != BendAidDef.EKind.NIL);
		public bool HasBendAidLeft => Experimental.BendAid && BAKind[0] != BendAidDef.EKind.NIL;
		public bool HasBendAidRight => Experimental.BendAid && BAKind[1] != BendAidDef.EKind.NIL;

		public bool HasHemTable => HemTable != null;

		/// <summary>
		/// The flag also needs a ClampDef, so the clamp properties can use Clamp without null
		/// checks.
		/// </summary>
		public bool HasPunchClamps => ((mFlags & EFlags.PunchClamps) != 0 && Clamp != null);

		public bool HasSSTable => ((mFlags & EFlags.SSTable) != 0);
		public bool HasSwivelHemUnit => ((mFlags & EFlags.SwivelHem) != 0);

		public bool IsValdano => ((mFlags & EFlags.Valdano) != 0);

		public bool IsTandemR => ((mFlags & EFlags.TandemR) != 0);

		public int MaxIAxisType
		{
			get
			{
				// Two machine ids always allow a continuous I-axis; any other machine without the
				// Valdano flag allows none.
				switch (IdN)
				{
					case 93:
					case 94: return 2;
				}
				// With the Valdano flag, the limit depends on where EPost falls in the listed
				// ranges: 2 for continuous, 1 for discrete and 0 when no range matches.
				if (!IsValdano) return 0;
				return EPost switch
				{
					(>= EPost.TRUBEND_3066_B26 and <= EPost.TRUBEND_3000_B38) or EPost.TRUBEND_7018 or EPost.TRUBEND_7036 => 2,
					>= EPost.VARIOPRESS_130 and <= EPost.VARIOPRESS_300 => 1,
					EPost.TRUBEND_7050_B28 => 2,
					>= EPost.TRUBEND_8230 and < EPost.TRUBEND_81250_TANDEM => 2,
					EPost.TRUBEND_5320_B23 => 2,
					_ => 0
				};
			}
		}
		#endregion
	}
}
