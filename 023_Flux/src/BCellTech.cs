/*
 * Abstract base for a robot bending cell: it owns the cell's components, deposits, regrips and
 * generated waypoints, and derived classes supply the robot's kinematics, limits and program text.
 * Most derived values are lazy caches: gripper hull points, jaw close angle, wrist limits,
 * dispenser cup size and deposit crash flags. They are rebuilt once their sentinel (zero, null,
 * empty or -1) is restored. PostLoad wires the list events that restore those sentinels and dirty
 * the stages, so it must run once after components are in place; the protected constructor does
 * this with an empty dictionary. Waypoints are numbered by arrival order, and MangleRobotCode
 * relies on that numbering to look up each program point.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.RegularExpressions;

namespace Flux
{
	public abstract partial class BCellTech
	{
		public partial class ItemData
		{
			/// <summary>
			/// Serialized record of one cell component for the per-machine config file; LoadConfig
			/// resolves Id first and falls back to Name.
			/// </summary>
			public readonly int Id;
			public readonly string Name;
			public readonly CoordSystem Xfm;
			public readonly double[] Args;
			public readonly string[] CupTypes;
			public readonly bool Pickup, Deposit;

			/// <summary>
			/// Private parameterless constructor kept for the deserializer, which fills the
			/// readonly fields.
			/// </summary>
			[Used] private ItemData() { }
		}

		/// <summary>
		/// Root object written and read by SaveConfig and LoadConfig.
		/// </summary>
		public class ConfigData
		{
			public ItemData[] Items;
		}

		//------------------------------------------------------------------------------

		public const double KgToNewton = 10;
		public const double BGSpringDY = 5;
		public static Func<Part, string> EINWriter;
		/// <summary>
		/// Shared by every instance and keyed by machine id; CrashMech clones its entry instead of
		/// using it directly.
		/// </summary>
		protected static readonly Dictionary<string, Mechanism> _protoMech = new Dictionary<string, Mechanism>();

		/// <summary>
		/// Waypoint Id equals its 1-based index here, which AddWaypoint and MangleRobotCode both
		/// depend on.
		/// </summary>
		protected readonly List<BCPoint> _waypoints = new List<BCPoint>();
		/// <summary>
		/// Last emitted gripper axis states: index 0 is the slide or sled position, index 1 the
		/// neck rotation. -1 never matches a real target, so the first change is always emitted.
		/// </summary>
		protected readonly int[] _prevGripArgs = { -1, -1 };
		/// <summary>
		/// Maps a comma-joined list of active cup groups to the tool number handed out by
		/// GetToolNumber.
		/// </summary>
		protected readonly Dictionary<string, int> _toolNumbers = new Dictionary<string, int>();
		/// <summary>
		/// Linear cache for GetPartCG, matched by pose reference and transform equality.
		/// </summary>
		protected readonly List<(PoseSheet, Matrix3, MassProps)> _partCGs = new List<(PoseSheet, Matrix3, MassProps)>();

		private readonly List<Point3f> _gripperPts = new List<Point3f>();
		private int _depositSimIndex = -1;

		private readonly AList<BCComponent> mComponents;
		private readonly AList<BCDeposit> mDeposits;
		private readonly AList<BCRegrip> mRegrips;
		private BendTech mTech;
		private BCPickup mPickup;
		private HashSet<string> _missingComponents;
		private Mechanism _crashMech;
		private CoordSystem _csInterp;
		private EFlags mFlags;
		private int mNextUID;
		private int _regripStnId;
		private double _wristDownMaxY;
		private double _jawCloseAngle;

		//==============================================================================
		//														Abstract

		public abstract void Apply(IReadOnlyList<double> axes);
		public abstract string AxisNames { get; }
		public abstract Bound3 Bound { get; }
		public abstract Point3 CameraPos { get; }
		public abstract double FlangeZ { get; }
		public abstract int GetTCSCoordSys(Point3 tcp);
		public abstract BRobotPose GetOverarmPose(BRobotPose refP, bool towardsBrake, bool unloading = false);
		public abstract void InverseK(Matrix3 wrist, double xSeed, double[] axes, bool[] overtravel);
		public abstract void CheckOvertravel(double[] axes, bool[] overtravel);
		public abstract ImmutableArray<double> Home { get; }
		public abstract ImmutableArray<double> HomeN { get; }
		protected abstract bool HasRegripStns { get; }
		public abstract EJawGripUsage IsJawGripPart(Size2 partsize);
		public abstract int NAxes { get; }
		public abstract ImmutableArray<DRange> AxisLimits { get; }
		public abstract double Payload { get; }
		public abstract string RobotCode { get; set; }
		public abstract ref CoordSystem ForwardK(IReadOnlyList<double> axes);
		public abstract Mechanism SimMech { get; }
		public abstract ImmutableArray<BCPoint> Waypoints { get; }
		public abstract DRange RailDY { get; }
		public abstract float ZFloor { get; }
		public abstract float ZImage { get; }
		public abstract float ZAxisA { get; }
		public abstract Bound2 XYImage { get; }

		//==============================================================================
		//														Construction

		protected BCellTech(BendTech tech)
		{
			// PostLoad below subscribes to these lists, so they must exist before it runs.
			mTech = tech;
			mComponents = new AList<BCComponent>();
			mRegrips = new AList<BCRegrip>();
			mDeposits = new AList<BCDeposit>();
			PostLoad(new());
		}

		protected BCellTech() { }

		//==============================================================================
		//														Misc

		public void Dump(System.IO.TextWriter tw)
		{
			// Writes a text report: tech, each component, one lattice summary line, optional
			// per-part lines, then the annotated robot code. dp.Parts[0] must exist.
			mTech.Dump(tw);
			tw.WriteLine("--------------------");
			foreach(BCComponent bc in mComponents)
				bc.Dump(tw, this);
			tw.WriteLine("LATTICE");
			BDepositPlan dp = DPlan;
			BDepositPlan.Part p0 = dp.Parts[0];
			tw.Write($"   {dp.Pattern.ToString().ToUpper()}  Qty={dp.Qty.X}x{dp.Qty.Y}x{dp.Qty.Z}  Pitch={dp.Pitch.ToS(1)}");
			if(!dp.StackShift.IsZero)
				tw.Write($"  Offset={dp.StackShift.X.ToS(0)},{dp.StackShift.Y.ToS(0)}");
			tw.Write($"  Drop={p0.Height}");
			if(!dp.IsBasket) tw.Write("  Gap=" + (dp.XYGap.X.EQ(dp.XYGap.Y) ? dp.XYGap.X.ToS(1) : dp.XYGap.ToS(1)));
			else tw.Write("  DPitch=" + p0.DPitch.ToS(1));
			if(p0.StartCorner!= ECorner.LL) tw.Write($"  Start={p0.StartCorner}");
			if(p0.YFirst) tw.Write("  YFirst");
			if(dp.IsWeave) tw.Write($"  Weave={dp.WeaveN}x{dp.WeaveGap}");
			tw.WriteLine();
			// Part-1 line is written only when there are two parts or the first part has a yaw or
			// stagger; defaults are omitted to keep the report short.
			if(dp.TwoParts || !p0.DYaw.IsZero() || !p0.Stagger.EQ(Vector2.Zero))
			{
				tw.Write($"   Part1  Rot={p0.DYaw.Round(1)}");
				if(!p0.Stagger.EQ(Vector2.Zero))
					tw.Write("  Delta=" + p0.Stagger.ToS(1));
				tw.WriteLine();
			}
			if(dp.TwoParts)
			{
				BDepositPlan.Part p1 = dp.Parts[1];
				tw.Write($"   Part2  Rot={p1.DYaw.Round(1)}");
				if(!p1.Stagger.EQ(Vector2.Zero))
					tw.Write("  Shift=" + p1.Stagger.ToS(1));
				if(dp.Parts[1].StartCorner != ECorner.LL) tw.Write($"  Start={dp.Parts[1].StartCorner}");
				if(dp.Parts[1].YFirst)
					tw.Write("  YFirst");
				tw.WriteLine();
			}

			tw.WriteLine("--------------------");
			// Code is trimmed first so leading and trailing blank lines do not become padded
			// lines.
			tw.WriteLine(MangleRobotCode(RobotCode.Trim()));
		}

		private string MangleRobotCode(string code)
		{
			// Each line is trimmed, so any existing indentation is dropped before the comment
			// column is rebuilt.
			var lines = code.Split('\n').Select(a => a.Trim()).ToList();
			// Matches a point reference such as "(P012)" or "(P012,"; the three digits are the
			// waypoint Id.
			var regexPoint = new Regex(@"\(P\d\d\d[\),]", RegexOptions.Compiled);
			// Copy of the regrip station home axes, updated as points change so RG is written only
			// when the auxiliary axes move.
			var rgStn = RegripStnHome.ToArray();
			// Start at the origin, so the first point is written as a delta when only one
			// coordinate is non-zero. Example: (0,0,500) becomes " DZ500", not a full triple.
			int prevX = 0, prevY = 0, prevZ = 0;
			// -1 forces A and B onto the first point unless its rounded angle is itself -1.
			int prevA = -1, prevB = -1;
			for(int i = 0; i < lines.Count; i++)
			{
				var line = lines[i];
				// Pads the code part to column 42 so the '|' comment section lines up across
				// lines.
				int cmt = line.IndexOf('|');
				if(cmt != -1)
					line = line.Substring(0, cmt).PadRight(42) + line.Substring(cmt, line.Length - cmt);

				var m = regexPoint.Match(line);
				if(m.Success)
				{
					// Point lines with no comment get an empty '|' column, so the annotations
					// below always sit after it.
					if(!line.Contains('|')) line = line.PadRight(42) + "|";
					// Characters 2..4 of the match are the digits after "(P".
					int ptId = m.Value[2..5].ToInt();
					// Waypoints are 1-based and stored in order, so Id n sits at index n-1; a
					// mismatch means the list and the code disagree.
					var pt = Waypoints[ptId - 1];
					if(pt.Id != ptId) throw new InvalidOperationException($"Waypoint {ptId} is out of sequence.");

					// Only non-default motion settings are appended: G0 for interpolation 2, S
					// when speed is not 5, R when tolerance is not 25.
					if(pt.Interpolation == 2)
						line += " G0";
					if(pt.Speed != 5)
						line += $" S{pt.Speed}";
					if(!pt.Tolerance.EQ(25.0))
						line += $" R{pt.Tolerance}";
					if(!pt.AuxAxes[0].EQ(rgStn[0]) || !pt.AuxAxes[1].EQ(rgStn[1]))
					{
						rgStn[0] = pt.AuxAxes[0]; rgStn[1] = pt.AuxAxes[1];
						line += $" RG{rgStn[0]},{rgStn[1]}";
					}

					// Position and angles are rounded to integers and compared with the previous
					// point, so unchanged values are left out.
					var k = pt.IWBPt;
					var rot = pt.IWBRot;
					var ix = k.X.RoundN();
					var iy = k.Y.RoundN();
					var iz = k.Z.RoundN();
					var a = rot.X.RoundN();
					var b = rot.Z.RoundN();
					if(prevX != ix || prevY != iy || prevZ != iz)
					{
						// A move along exactly one axis is written as a delta. Example: previous
						// (100,200,300) to (100,200,350) gives " DZ50". Any move along two or
						// three axes writes the full rounded triple.
						if((prevX == ix) && (prevY == iy)) line += $" DZ{iz - prevZ}";
						else if((prevX == ix) && (prevZ == iz)) line += $" DY{iy - prevY}";
						else if((prevY == iy) && (prevZ == iz)) line += $" DX{ix - prevX}";
						else line += $" ({ix},{iy},{iz})";
						prevX = ix; prevY = iy; prevZ = iz;
					}
					// The assignment inside the interpolation both prints the new angle and
					// records it for the next point.
					if(prevA != a) line += $" A{prevA = a}";
					if(prevB != b) line += $" B{prevB = b}";
				}

				lines[i] = line;
			}
			// Lines are rejoined with CRLF whatever line ending the input used.
			return String.Join("\r\n", lines);
		}

		//==============================================================================
		//														AddRegrip

		public BCRegrip AddRegrip(BendOp op, BCRegrip.EFlavor flavor = BCRegrip.EFlavor.Any, bool refine = false)
		{
			// With no explicit flavor, the choice comes from the cell: jaw gripper gives JawGrip,
			// a base plane over 500 gives RegripStn, anything else gives Auto. Sequence 0 always
			// becomes Clamp.
			if(flavor == BCRegrip.EFlavor.Any)
			{
				// We don't know what the regrip situation is at this point,
				// because the code hasn't scanned the part for regrip faces yet.
				// Here, we use the state of Gripper / RegripStn.
				flavor = UsingJawGripper? BCRegrip.EFlavor.JawGrip: 
					NeedsRegripStation? BCRegrip.EFlavor.RegripStn: BCRegrip.EFlavor.Auto;
				if(op.SeqNo == 0)
					flavor = BCRegrip.EFlavor.Clamp;
			}
			// The new regrip starts from the bend op's current gripper hold and records the
			// pickup's gripper plane as its station plane.
			var rg = new BCRegrip(op, flavor, op.GripperHoldXfm.ToCS(), op.GripperPlane)
			{ RegripStnPlane = Pickup.GripperPlane };
			// The list is rebuilt in sorted order, not appended to, so regrips stay ordered after
			// every insert.
			var rgs = Regrips.ToList().Append(rg).Sorted();
			Regrips.Clear();
			Regrips.AddRange(rgs);

			// For non-jaw grippers at a post-bend regrip, the hold is replaced when the op's
			// gripper check reports an adjustment.
			if(!UsingJawGripper && rg.AtPostBend && op.CheckOrAdjustGripper(false))
				rg.GripperHoldXfm = op.GripperHoldXfm;

			var bcell = rg.Cell;
			// When cups leak, the code tries NFP placement with argument 7, then 2; the hold
			// changes only if either call returns a transform.
			if(rg.ErrCupLeaking && bcell.Gripper is BCupGrip glip)
			{
				var xHold = 
					glip.PlaceUsingNFP(bcell, rg, 7,false) ?? 
					glip.PlaceUsingNFP(bcell, rg, 2,false);
				if(xHold != null)
					rg.GripperHoldXfm = xHold;
			}

			// Refining re-runs regrip refinement across the whole cell; without it the regrip is
			// simply marked refined as placed.
			if(refine)
				new BCellRefiner(this, new List<BendOp>()).DoRefineRegrips(true);
			else
				rg.Refined = true;

			return rg;
		}

		//==============================================================================
		//														AddWaypoint

		public void AddWaypoint(BCPoint bp, BRobotPose pose)
		{
			// Id is assigned before Compute so the point knows its 1-based position.
			// _waypoints[bp.Id - 2] below is therefore the previous point.
			bp.Id = _waypoints.Count + 1;
			_waypoints.Add(bp);
			// The cast requires the concrete cell to be a BM5000Tech; any other subclass throws
			// InvalidCastException here.
			bp.Compute((BM5000Tech)this, pose);
			// -1 differs from any real GripCtrl, so the first waypoint always goes through the
			// gripper switch.
			int gripLast = -1;
			if(bp.Id > 1)
				gripLast = _waypoints[bp.Id - 2].GripCtrl;

			// Gripper commands go into the point's Prefix only when its control bits differ from
			// the previous point. Within that, each axis is emitted only if its target differs
			// from the last emitted value in _prevGripArgs.
			if(bp.GripCtrl != gripLast)
			{
				switch(this.Gripper)
				{
					case BJawGrip:
					{
						var cl = _prevGripArgs[0];
						var curr = cl;
						// Bit 0x80 selects the sled minimum and 0x40 the maximum; when both are
						// set, the maximum wins because it is checked second.
						if((bp.GripCtrl & 0b10000000) != 0) curr = (int)((BJawGrip)Gripper).SledRange.Min;
						if((bp.GripCtrl & 0b01000000) != 0) curr = (int)((BJawGrip)Gripper).SledRange.Max;
						if(cl != curr)
						{
							bp.Prefix += $"// Gripper : Move ({curr})\r\n";
							// Positive targets use AxisPos001 and zero or negative ones
							// AxisPos002.
							bp.Prefix += $"MOVE_TOOL (AxisPos00{(curr > 0 ? 1 : 2)});\r\n";
							_prevGripArgs[0] = curr;
						}
						// Bits 0x10 and 0x08 select neck rotation 0 or 180. The state is still
						// recorded for a fixed neck, but no command is written.
						var at = _prevGripArgs[1];
						curr = at;
						if((bp.GripCtrl & 0b00010000) != 0) curr = 0;
						if((bp.GripCtrl & 0b00001000) != 0) curr = 180;
						if(at != curr)
						{
							if(!((BJawGrip)Gripper).IsNeckFixed)
							{
								bp.Prefix += $"// Gripper : Rotate ({curr})\r\n";
								bp.Prefix += $"MOVE_TOOL (AxisPos00{(curr > 0 ? 4 : 3)});\r\n";
							}
							_prevGripArgs[1] = curr;
						}
						break;
					}
					case BProfileGrip:
					{
						// Same bit scheme as the sled, applied to the profile gripper's Y slide
						// range.
						var cl = _prevGripArgs[0];
						var curr = cl;
						if((bp.GripCtrl & 0b10000000) != 0) curr = (int)((BProfileGrip)Gripper).YSlide.Min;
						if((bp.GripCtrl & 0b01000000) != 0) curr = (int)((BProfileGrip)Gripper).YSlide.Max;
						if(cl != curr)
						{
							bp.Prefix += $"// Gripper : Move ({curr})\r\n";
							bp.Prefix += $"MOVE_TOOL (AxisPos00{(curr > 0 ? 1 : 2)});\r\n";
							_prevGripArgs[0] = curr;
						}
						break;
					}
					case BGripperS:
					{
						// This gripper has only one tracked axis: bits 0x80 and 0x40 map to 0 and
						// 180 in slot 0.
						var at = _prevGripArgs[0];
						var curr = at;
						if((bp.GripCtrl & 0b10000000) != 0) curr = 0;
						if((bp.GripCtrl & 0b01000000) != 0) curr = 180;
						if(at != curr)
						{
							bp.Prefix += $"// Gripper : Move ({curr})\r\n";
							bp.Prefix += $"MOVE_TOOL (AxisPos00{(curr > 0 ? 1 : 2)});\r\n";
							_prevGripArgs[0] = curr;
						}

						break;
					}
				}
			}

			// A mass-properties note is added, for developer builds only, when the bend whose CG
			// applies changes between points; the first point compares against bend 0.
			int cgLast = 0;
			if(bp.Id > 1)
				cgLast = _waypoints[bp.Id - 2].CGBend;
			if(cgLast != bp.CGBend)
			{
				if(BA.DeveloperMC)
					bp.Prefix += $"// MassProps : Bend {bp.CGBend + 1}\r\n";
			}
		}

		//==============================================================================

		public static void FixOvertravel(ref BRobotPose p0, BRobotPose p1)
		{
			// Only a wrist-up to wrist-down move that overtravels is adjusted. p0 is raised in 50
			// steps until the move clears, then lifted a further 25.
			if(p0.WristUp && p1.WristDown && p0.OvertravelTo(p1))
			{
				double z1 = p0.WristCS.Org.Z, z2 = p1.WristCS.Org.Z;
				// The search stops 50 short of the target height. Example: z1=100, z2=400 gives
				// maxDZ 250, so 50, 100, 150 and 200 are tried. If 100 is the first to clear, p0
				// is raised by 125. If none clears, p0 is left unchanged.
				double maxDZ = z2 - z1 - 50.0;
				for(double dz = 50.0; dz < maxDZ; dz+=50.0)
					if(!p0.Moved(0, 0, dz).OvertravelTo(p1))
					{
						p0 = p0.Moved(0, 0, dz+25);
						break;
					}
			}
		}

		//==============================================================================

		public static Bound3 GetPartBound(BRobotPose p0, BRobotPose p1, PoseSheet sheet)
		{
			var b = Bound3.Empty;
			BRobotPose prev = p0.Clone();
			// Samples the move at 21 points, t = 0, 0.05 … 1.0; the 1.0001 limit keeps t=1 despite
			// floating-point accumulation in the step.
			for(double t = 0.0; t <= 1.0001; t+=0.05)
			{
				// prev carries the previous interpolated pose between samples, as Interpolate
				// requires.
				var p = p0.Interpolate(p1, t, ref prev);
				b.Union(p.GetPartBound(sheet));
			}
			return b;
		}

		//==============================================================================

		public static bool AdjustSquat(ref BRobotPose p0, BRobotPose p1)
		{
			// Only applies when the wrist directions are more than 60° apart (cosine at most 0.5)
			// and the straight move overtravels.
			if(p0.WristVec.CosineTo(p1.WristVec) > 0.5)
				return false;
			if(!p0.OvertravelSquat(p1))
				return false;

			// Tries lifts of 20 to 480 in steps of 20 and applies the first clear lift plus 10.
			// Example: if 60 clears, p0 is moved up 70. It returns false when no lift clears.
			for(int z = 20; z < 500; z+=20)
				if(!p0.ZMoved(z).OvertravelSquat(p1))
				{
					p0 = p0.ZMoved(z+10);
					return true;
				}
			return false;
		}

		//==============================================================================

		public int GetToolNumber(BGripConfig gconfig)
		{
			// Anything other than a cup config on a cup gripper with cup groups uses tool 1.
			if(gconfig is not BCupGripConfig cw) 
				return 1;
			if(Gripper is not BCupGrip ggrip || !ggrip.HasCupGroups) 
				return 1;

			// The first call seeds the table with the default active-group set (null config) as
			// tool 1.
			if(_toolNumbers.Count == 0)
				_toolNumbers[ggrip.GetActiveGroups(null).ToCSV(",", "'")] = 1;
			var csv = ggrip.GetActiveGroups(cw).ToCSV(",", "'");
			// New group combinations get Count+3. The first new combination gets 1+3=4 and the
			// next 5, so 2 and 3 are never handed out here.
			if(!_toolNumbers.TryGetValue(csv, out var tnum))
				_toolNumbers[csv] = tnum = _toolNumbers.Count + 3;

			return tnum;
		}

		//==============================================================================

		public MassProps GetPartCG(PoseSheet pose, Matrix3 xfmPost)
		{
			// The pose matches by reference and the transform by EQ; a different PoseSheet object
			// with equal content is a cache miss.
			foreach(var (p, x, cor) in _partCGs)
				if(ReferenceEquals(pose, p) && xfmPost.EQ(x))
					return cor;

			var mp = pose.GetMassProps(xfmPost, Tech.Owner.Info.Weight);
			// Shifts the mass properties so the centre of mass sits at the origin; the stored
			// result is CG-relative.
			mp = mp.Shifted(Geo.V3(-mp.CM.X, -mp.CM.Y, -mp.CM.Z));
			_partCGs.Add((pose, xfmPost, mp));
			return mp;
		}

		//==============================================================================

		public void CodeDirty()
		{
			// Marks the generated program stale; the Unload* helpers below all route here.
			mTech.CodeDirty = true;
			Redraw();
		}

		/// <summary>A mount left the setup: the robot program built with its tool is stale.</summary>
		public void UnloadRobotTool(BendMount bm) => CodeDirty();
		/// <summary>The back gauge lost its gauging die: the robot program is stale.</summary>
		public void UnloadBG() => CodeDirty();
		/// <summary>A gauge (by index) left the setup: the robot program is stale.</summary>
		public void UnloadGauge(int n = 0) => CodeDirty();

		/// <summary>
		/// Hook for subclasses to run before code generation; the base does nothing.
		/// </summary>
		public virtual void PrepareForCode()
		{			
		}

		//==============================================================================

		public IEnumerable<PartAtDepositVM> GetPartAtDepositVMs()
		{
			List<PartAtDepositVM> lBemps = new List<PartAtDepositVM>();
			// Builds one mesh view per deposit and shares it across every lattice slot using that
			// deposit. Deposits after the first are coloured Rose.
			var dpMeshes = Deposits.Select(a => 
				new CMeshVM(Tech.Model.FoldedMesh) {Proxy = a, Color = a.NDeposit > 0 ? Color32.Rose : Color32.White}).ToList();
			// One view model per lattice slot, indexed into Deposits and the mesh list by the
			// slot's NDeposit.
			foreach(var it in DPlan.Enum())
				lBemps.Add(new PartAtDepositVM(Deposits[it.NDeposit], dpMeshes[it.NDeposit], it.Shift, false));
			return lBemps;
		}

		//==============================================================================

		public IEnumerable<SepSheetVM> GetSepSheetVMs(BSeparatorInfo.EKind sepFlags = BSeparatorInfo.EKind.All)
		{
			var set = new List<SepSheetVM>();
			// Empty when no component carries a separator sheet, whatever sepFlags asks for.
			var scomp = Components.FirstOrDefault(a => a.HasSeparatorSheet);
			if(scomp == null) return set;

			var deposit = Deposits.Final();

			void AddSheet(BSeparatorInfo.EKind kind, int index)
				=> set.Add(new(deposit.SeparatorInfo, kind, index));

			// Sheets are listed only when the final deposit's separator info exists and is marked
			// used; a null SeparatorInfo counts as unused.
			if(deposit.SeparatorInfo?.Used ?? false)
			{
				// Three static sheets, one between each pair of stacked layers (Qty.Z-1), and one
				// active sheet, each filtered by sepFlags. Example: Qty.Z=4 with All gives 3+3+1 =
				// 7.
				if((sepFlags & BSeparatorInfo.EKind.Static) != 0)
					for(int i = 0; i < 3; i++)
						AddSheet(BSeparatorInfo.EKind.Static, i);
				if((sepFlags & BSeparatorInfo.EKind.Deposit) != 0)
					for(int i = 0; i < DPlan.Qty.Z - 1; i++)
						AddSheet(BSeparatorInfo.EKind.Deposit, i);
				if((sepFlags & BSeparatorInfo.EKind.Active) != 0)
					AddSheet(BSeparatorInfo.EKind.Active, 0);
			}
			return set;
		}

		//==============================================================================

		public bool SanityCheckDeposits(bool onlyWarn = false)
		{
			bool anyFlipped = false;
			foreach(var dp in mDeposits)
			{
				var v = dp.PoseAtDrop.TipCS.VecZ;
				// A drop pose whose tip Z axis has an X component beyond 0.0001 counts as flipped.
				// For non-jaw grippers, a Y or Z component above 0.9 also counts.
				if(!v.X.IsZero(0.0001)) anyFlipped = true;
				if(!UsingJawGripper)
				{
					if(v.Y > 0.9 || v.Z > 0.9) anyFlipped = true;
				}
			}

			if(anyFlipped)
			{
				DepositExpert.Initialize(false);
				// When no deposit is actually marked flipped, pre-deposit regrips are removed
				// after the expert is re-initialised.
				if(Deposits.None(a => a.PartFlipped))
					Regrips.RemoveIf(a => a.PreDeposit);

				// The message is posted 100 later through BA.After instead of immediately;
				// onlyWarn only lowers its severity.
				BA.After(100, 
					delegate {
						FX.Out(onlyWarn? EOut.Warning: EOut.Error, 4759.XL());
					});
			}

			var hasWarning = anyFlipped;
			return hasWarning;
		}

		//==============================================================================

		public BRegripStn AddRegripStations()
		{
			// Cells without regrip stations return null without adding anything.
			if(!HasRegripStns) return null;

			// Adds the two stations, RegripStnId and RegripStnId+1, only when none exist yet.
			// Otherwise the first existing one is returned.
			if(!RegripStns.Any())
				for(int i = 0; i < 2; i++)
				{
					var stn = BRegripStn.Get(RegripStnId + i);
					var bc = new BCComponent(this, stn, CoordSystem.World)
					{ Args = stn.DefaultArgs.ToArray() };
					Components.Add(bc);
					// Clears the station cache so RegripStns rescans Components after the add.
					_regripStns = null;
				}
			return (BRegripStn)RegripStns[0].Item;
		}

		//==============================================================================

		public bool NeedsRegripStation
		{ get {
			// A regrip station is needed when the first base-plane shape exceeds 500 in width or
			// height.
			var b = mTech.Model.Baseplane.TrueShape[0].Bound;
			return b.Width > 500.0f || b.Height > 500.0f;
		} }
		
		//==============================================================================

		public int RegripStnId
		{ get {
			// 0 is the not-yet-resolved sentinel. The machine's "RegripStnL" entry is used when it
			// resolves, otherwise the first station that is not Right.
			if(_regripStnId == 0)
			{
				var bm = mTech.BMachine;

				var blRegrip = BRegripStn.Get(bm.Extra.SafeGet("RegripStnL")) ?? 
							   BRegripStn.All.First(a => !a.Right);
				_regripStnId = blRegrip.Id;
			}

			return _regripStnId;
		} }

		//==============================================================================

		public ImmutableArray<Single> RegripStnHome
		{ get { return mTech.BMachine.RegripStnHome; } }

		//==============================================================================

		public ImmutableArray<DRange> RegripLimits
		{ get { return mTech.BMachine.RegripLimits; } }

		//==============================================================================

		public double WristDownMaxY
		{ get {
			// 0 marks the value as not yet computed. The result is a bisection over y in
			// [-300,-50] at wrist height 208 plus sheet thickness.
			if(_wristDownMaxY == 0)
			{
				var zt = 208.0 + mTech.Thickness;
				// Each step tests a wrist-down pose at mid-y. Overtravel moves the upper bound
				// down, otherwise the lower bound moves up. The 250 range drops below 0.1 after 12
				// halvings.
				for(double eps = 0.1, ly = -300, uy = -50, y = (uy+ly)/2; 
				    uy >= ly + eps; y = (uy+ly)/2)
				{
					var cs = new CoordSystem(new Point3(0, y, zt), Vector3.XAxis, -Vector3.YAxis);
					var p0 = new BRobotPose(Tech.Ops[0], EGripStage.Insert, 0) { WristCS = cs,  };
					var anyO = p0.AnyOvertravel;
					if(anyO) uy = y; else ly = y;

					// On the last pass, the result is the highest y found clear, minus KgToNewton
					// (10), rounded.
					if(!(uy >= ly + eps))
						//Sometimes we need a little more backlash because it's hard
						//to send the relayes exact rounded values...
						_wristDownMaxY = (ly - KgToNewton).RoundN();
				}
			}
			
			return _wristDownMaxY;
		} }

		//==============================================================================

		public double WristMaxY
		{ get {
			var res = Tech.BMachine.WristMaxY;
			// The result is cached on the machine as WristMaxY, with 0 meaning not computed.
			if(res == 0)
			{
				var eps = 0.1;
				var ly = -300.0;
				var uy = -100.0;
				var crasher = Tech.Crasher;
				// Bisection of y over [-300,-100]. A y counts as crashing if the wrist hits the
				// table at any of z = -110, -10, 90, 190, 290. The range narrows to under 0.1
				// after 11 passes.
				for(var y = (uy+ly)/2; uy >= ly + eps; y = (uy+ly)/2)
				{
					var nstab = false;
					for(var z = -110.0; z <= 300.0; z += 100.0)
					{
						var cs = new CoordSystem(Geo.P3(0, y, z));
						var p0 = new BRobotPose(Tech.Ops[0], EGripStage.Insert, 0) { WristCS = cs };
						if(crasher.TestWristTable(p0))
						{
							nstab = true;
							break;
						}
					}

					if(nstab) uy = y; else ly = y;
				}

				// Backs off 2.5 from the last clear y and rounds to 0.1; BM150 cells take a
				// further 3.5 off.
				res = (ly - 2.5).Round(0.1);
				if(Settings.EBCell == Sheaf.EBendCell.BM150)
					res -= 3.5;
				Tech.BMachine.WristMaxY = res;
			}
			
			return res;
		} }

		//==============================================================================

		public Mechanism CrashMech
		{ get {
			// SimMech is read before the prototype lookup. The clone is cached, and the indexer
			// throws if no prototype is registered for this machine id.
			var _ = SimMech;
			return _crashMech 
				??= _protoMech[mTech.BMachine.Id].Clone(null);
		} }

		//==============================================================================
		//														Properties

		public AList<BCComponent> Components
		{ get { return mComponents; } }

        //==============================================================================

		public bool[] CellDepositCrash
		{ get {
			// Computed once and kept until any assignment to this property clears it.
			if(_cellDepositCrash == null)
			{
				var collsShelves = new List<Collider>();
				// Crash flags on floor components are reset first, then set again from the tests
				// below. Only each component's first collider is tested.
				var cComps = Components.Where(a => a.IsOnFloor).ToList();
				cComps.ForEach(a => a.IsDepositCrash = false);
				var collsCellComps = cComps.Select(a => a.GetCollider()[0]).ToList();

				// One shrunken part collider per lattice slot, placed at its shelf. Slots whose
				// deposit index is out of range are skipped, so array positions follow only the
				// slots kept.
				foreach(var it in DPlan.Enum())
				{
					var dp = Deposits.SafeGet(it.NDeposit);
					if(dp == null)
						continue;
					var pShift = (it.Shift * dp.Shelf.FloorCenterXfm);
					var xfm = dp.PartRestXfm * dp.Shelf.FloorCenterXfm *
						Matrix3.Translation(pShift);
					collsShelves.Add(new Collider(mTech.Model.ShrunkenCollider, xfm));
				}

				var ccellComps = new bool[collsCellComps.Count];
				var cshelves = new bool[collsShelves.Count];
				// A pair is tested only while at least one side is still unflagged, which skips
				// pairs whose result could not change any flag.
				for(int i = 0; i < collsCellComps.Count; i++)
					for(int j = 0; j < collsShelves.Count; j++)
						if(!ccellComps[i] || !cshelves[j])
							if(Collider.Crash(collsCellComps[i], collsShelves[j]))
							{
								ccellComps[i] = cshelves[j] = true;
							}

				for(int i = 0; i < cComps.Count; i++)
					cComps[i].IsDepositCrash = ccellComps[i];
				
				// The returned array holds one flag per placed part collider; component results go
				// onto the components themselves.
				_cellDepositCrash = cshelves;
			}
			return _cellDepositCrash;
		}
		set
		{
			// The assigned value is ignored; any assignment just drops the cache, which
			// DepositsChanged uses.
			_cellDepositCrash = null;
		} }

		bool[] _cellDepositCrash;

        //==============================================================================

		public (double, double) DispenserCup
		{ get
		{
			// _dcHeight of 0 means not computed; OnCupTypeChanged resets it. Defaults of height 18
			// and radius 8 apply when no in-use dispenser exists or its first cup type is unknown.
			if(_dcHeight == 0)
			{
				_dcHeight = 18; _dcRadius = 8;
				var cup = 
					Components.FirstOrDefault(a => a.Item is BDispenser && a.IsInUse)?.CupTypes[0];
				var suc = BSuctionCup.Get(cup);
				if(suc != null)
				{
					_dcHeight = suc.Height;
					_dcRadius = suc.Radius;
				}
			}
			return (_dcHeight, _dcRadius);
		} }

		double _dcHeight, _dcRadius;

        //==============================================================================

		internal BCComputer Computer
		{ get { return _computer ??= new BCComputer(this); } }

		/// <summary>
		/// Computer and the experts below are created on first use and then kept for the life of
		/// this cell.
		/// </summary>
		BCComputer _computer;

        //==============================================================================

		internal BDispenserExpert DispenserExpert
		{ get { return _dexpert ??= new BDispenserExpert(this); } }

		BDispenserExpert _dexpert;

        //==============================================================================

		internal BDepositExpert DepositExpert
		{ get { return _depExpert ??= new BDepositExpert(this); } }

		BDepositExpert _depExpert;

        //==============================================================================

		public BDepositPlan DPlan
		{ get { return mDepositPlan ??= new BDepositPlan(this); } }

		BDepositPlan mDepositPlan;

        //==============================================================================

		public AList<BCDeposit> Deposits
		{ get { return mDeposits; } }

        //==============================================================================

		public bool EditingWaypoint
		{ get { return Get(EFlags.EditingWaypoint); }
			set { Set(EFlags.EditingWaypoint, value); }
		}

        //==============================================================================

		public bool ForceJawGrip
		{ get { return Get(EFlags.ForceJawGrip); }
			set { Set(EFlags.ForceJawGrip, value); }
		}

        //==============================================================================

		public bool ForceVacuumGrip
		{ get { return Get(EFlags.ForceVacuumGrip); }
			set { Set(EFlags.ForceVacuumGrip, value); }
		}

        //==============================================================================

		public BCellItem.EFlags CIFlags
		{ get {
			// Maps the machine's cell type to the item flag for it; other cell types give no
			// flags.
			return Tech.BMachine.ECell switch
			{
				Sheaf.EBendCell.BM150 => BCellItem.EFlags.BM150,
				Sheaf.EBendCell.BM60 => BCellItem.EFlags.BM60,
				Sheaf.EBendCell.CELL7000 => BCellItem.EFlags.Cell7000,
				_ => 0
			};
		} }

        //==============================================================================

		public int FXBuildNo
		{ get { return Tech?.FXBuildNo ?? FX.BuildNo; } }

        //==============================================================================

		public int FXBuildRev
		{ get { return Tech?.FXBuildRev ?? FX.BuildRev; } }

        //==============================================================================

		public BCComponent GripperBC =>
			_gripper ??= Components.FirstOrDefault(a => a.Item is BGripper);

        //==============================================================================

		public List<Point3f> GripperPts
		{ get {
			// An empty list marks the cache as stale; the Gripper and GripperRadius setters clear
			// it.
			if(_gripperPts.Count == 0)
			{
				switch(this.Gripper)
				{
					case BProfileGrip pg:
					{
						// Profile gripper: a box around the cup centres inflated by cup radius,
						// stretched in Y over the full slide travel, and running from z=0 to
						// DZCup+ZCup. Its hull corners are added.
						var b = new Bound2(pg.CupPos).InflatedL(pg.Radius);
						var h = pg.DZCup + pg.ZCup;
						var b3 = new Bound3(b.XMin, b.YMin + pg.YSlide.Min, 0,
							b.XMax, b.YMax+pg.YSlide.Max, h);
						_gripperPts.AddRange(b3.Hull);
						break;
					}
					case BJawGrip pg:
					{
						// Jaw gripper: raw vertices of the prototype mechanism's collider, without
						// any joint transforms.
						_gripperPts.AddRange(pg.ProtoMech.Collider.Verts);
						break;
					}
					default:
					{
						// Other grippers: flexible grippers first get their arguments applied. The
						// origin is then added, followed by every collider vertex of the mechanism
						// tree in its own transform.
						if(Gripper is BFlexiGripper flexi)
							flexi.ApplyArgs(GripperBC.Mech, GripperBC.Args);
						_gripperPts.Add(new Point3f(0, 0, 0));
						foreach(var mech in GripperBC.Mech.EnumTree)
							_gripperPts.AddRange(mech.Collider.Verts.Select(a => a * mech.Xfm));
						break;
					}
				}
				// Reduces the points to their convex hull. If hull building throws, the unreduced
				// points are kept.
				try
				{
					var ch = new ConvexHullMaker(_gripperPts).Process();
					_gripperPts.Clear();
					_gripperPts.AddRange(ch.Pts.Select(a => (Point3f)a));
				} catch { }
			}

			return _gripperPts;
		} }

        //==============================================================================

		public float GripperRadius
		{ get {
			// Radius is the farthest point's distance from the origin plus 1. It is recomputed
			// when zero or when the point cache is empty. Because the setter empties that cache,
			// an assigned value stands only until the next read.
			if(_gripperRadius == 0 || _gripperPts.Count == 0)
				_gripperRadius = (float)Math.Sqrt(GripperPts.Max(a => Point3.Zero.DistToSq(a)))+1;
			return _gripperRadius;
		}
		set
		{
			_gripperRadius = value;
			_gripperPts.Clear();
		} }

        //==============================================================================

		public BGripper Gripper
		{ get { return (BGripper)GripperBC?.Item; }
			set
			{
				// Changing the gripper resets every cache derived from it: close angle, radius and
				// hull points.
				GripperBC.Item = value;
				_jawCloseAngle = 0;
				_gripperRadius = 0;
				_gripperPts.Clear();
			}
		}

        //==============================================================================

		public bool GripperLocked
		{ get { return Get(EFlags.GripperLocked); }
			set { Set(EFlags.GripperLocked, value); }
		}

        //==============================================================================

		public bool Obsolete
		{ get { return Get(EFlags.Obsolete); } }

        //==============================================================================

		float _gripperRadius;
		public Action GripperConfigChanged;

        //==============================================================================

		public bool HasPickupImages
		{ get { return Settings.EBCell.IsBM5000(); } }

		public bool HasSeparatorSheet
		{ get { return Deposits.Any(a => a.UsingSeparator); } }

        //==============================================================================

		public bool IsCell7000
		{ get { return Tech.BMachine.IsCell7000; } }

        //==============================================================================

		public double JawCloseAngle
		{ get {
			// 0 marks the value as not computed; non-jaw grippers end up at 1.
			if(_jawCloseAngle == 0)
			{
				_jawCloseAngle = 1;
				// Works on a clone of the prototype with the moving, slide and neck joints at 0,
				// so shared mechanisms are not changed.
				if(Gripper is IBJawGrip jgrip)
				{
					var mech = jgrip.ProtoMech.Clone(null);
					var moving = mech["Moving"];
					moving.JValue = 0;
					if(jgrip is BJawGrip bjg)
					{
						mech["Slide"].JValue = 0;
						mech["Neck"].JValue = 0;
					}
					var part = jgrip.GripPt;
					// With the jaw at 180, the grip point is mirrored about the neck height, less
					// one sheet thickness.
					if(jgrip.IsJawAt180)
						part.Z = 2*((BJawGrip)jgrip).NeckZ - jgrip.GripPt.Z - mTech.Thickness;
					// The test block is one sheet thick: along X for finger grippers, and along Z
					// otherwise.
					var pb = Gripper is BFingerGrip
							 ? new Bound3(0, -10, -10,
							 	mTech.Thickness, 10, 10)
							 : new Bound3(-10, -20, 0,
							 	10, 20, mTech.Thickness);
					var pCollider = new Collider(
						new CuboidGeometry(pb + (Vector3)part).GetMeshes(null, true)[0], null);
					var moveCollider = new Collider(moving.Meshes, null);

					// Nine bisection passes over 0..12. A crash at mid-angle means the jaw still
					// reaches the sheet there, so the lower bound rises. The final bracket width
					// is 12/512 ≈ 0.023.
					double low = 0, high = 12;
					for(int i = 0; i < 9; i++)
					{
						var angle = moving.JValue = (high + low) / 2;
						if(Collider.Crash(pCollider, new Collider(moveCollider, moving.Xfm)))
							low = angle;
						else
							high = angle;
					}
					// Takes the bracket midpoint plus a 0.1 margin.
					_jawCloseAngle = (high + low) / 2 + 0.1;
				}
			}
			return _jawCloseAngle;
		} }

        //==============================================================================

		public static double JawOpenAngle
		{ get { return 41; } }

        //==============================================================================

		public BCComponent Dispenser
		{ get {
			// A separate checked flag is needed because null is a valid cached answer when no
			// in-use dispenser exists.
			if(!_dispenserChecked)
            {
                _dispenserChecked = true;
                _dispenser = Components.FirstOrDefault(a => 
                	a.Item is BDispenser && a.IsInUse);
			}
			return _dispenser;
		} }
		bool _dispenserChecked;
		BCComponent _gripper, _dispenser;

        //==============================================================================

		public Vector3 CellOrigin
		{ get {
			// X is centred on the table length, and Z sits 100 below the configured robot height.
			var cs = Tech.Settings.Cell;
			return Geo.V3(-Tech.BMachine.TableLength / 2.0, cs.RobotPosY,
				cs.RobotPosZ - 100);
		} }

        //==============================================================================

		public BCComponent[] RegripStns
		{ get { return _regripStns ??= Components.Where(a => a.Item is BRegripStn).ToArray(); } }
		/// <summary>
		/// Cleared by AddRegripStations and by any Components change.
		/// </summary>
		BCComponent[] _regripStns;

        //==============================================================================

		public BCPickup Pickup
		{ get { return mPickup; }
			// A new pickup resets all stages and raises the Pickup property event.
			set
			{
				mPickup = value;
				mTech?.ResetStages();
				mTech?.PFire(EProp.Pickup);
			}
		}

        //==============================================================================

		public HashSet<String> MissingComponents
		{ get { return _missingComponents ??= new(); } }

        //==============================================================================

		public int NCSPickupArea 
		{ get {
			// Pickup area index depends on the gripper: 12 for a jaw gripper with a movable neck,
			// 10 for fixed-neck jaw, profile or S grippers, and 9 otherwise.
			return Gripper switch {
				BJawGrip g => g.IsNeckFixed ? 10 : 12,
				BProfileGrip or BGripperS => 10,
				_ => 9
			};
		} }

        //==============================================================================

		public static int NCSGripper
		{ get { return 8; } }

        //==============================================================================

		public static int NCSCamera
		{ get { return 5; } }

        //==============================================================================

		public static int NCSRegripStn
		{ get { return 6; } }

        //==============================================================================

		public int NCSDepositArea
		{ get {
			// Each later index is built from the one before. Deposit area adds 5 for a conveyor
			// pallet and 4 otherwise, light table adds 8 with separators and 4 without, and bend
			// tool adds 1 with a light table. Example: movable-neck jaw (12), plain pallet (16),
			// separators (24), light table (25).
			if(Deposits.Any())
				if(Deposits[0].Shelf.Item is BPallet pal && pal.IsConveyor)
					return NCSPickupArea + 5;
			return NCSPickupArea + 4;
		} }

        //==============================================================================

		public int NCSLightTable
		{ get { return NCSDepositArea + (DPlan.UsesSeparator ? 8 : 4); } }

        //==============================================================================

		public int NCSBendTool
		{ get { return NCSLightTable + (Pickup.UseLightTable ? 1 : 0); } }

        //==============================================================================
		
		public float PartWeight
		{ get { return mTech.Model.MassProps.Mass; } }

		//==============================================================================

		public int DepositSimIndex
		{
            get
            {
	            // -1 stands for "last part" and resolves to CTotalParts-1 on read.
	            if(_depositSimIndex==-1)
		            _depositSimIndex = DPlan.CTotalParts - 1;
	            return _depositSimIndex;
            }
			set
            {
	            // Assigning -1 also selects the last part. The event and redraw fire only when
	            // BA.Set reports a change.
	            if(value == -1)
		            value = DPlan.CTotalParts - 1;

	            if(!BA.Set(ref _depositSimIndex, value)) return;
	            mTech.PFire(EProp.SimIndex);
	            Redraw();
            }
		}

		//==============================================================================

		public int NVisibleStack
		{ get {
			// During pickup simulation all stacked parts show, during deposit up to the simulated
			// index, and otherwise none.
			var st = mTech.SimStage;
			if(st is BCPickup) return int.MaxValue;
			if(st is BCDeposit) return DepositSimIndex;
			return 0;
		} }

		//==============================================================================

		public int GetNextUID()
		{
			// Pre-increment, so a fresh cell hands out 1 first.
			return ++mNextUID;
		}

		//==============================================================================

		public BendCellSettings Settings
		{ get { return mTech.Settings.Cell; } }

		//==============================================================================

		public AList<BCRegrip> Regrips
		{ get { return mRegrips; } }

		//==============================================================================

		public BRegripExpert RegripExpert
		{ get { return _rgExpert ??= new BRegripExpert(this); } }
		BRegripExpert _rgExpert;

		//==============================================================================

		public RPathPlanner RPathPlanner
		{ get { return _rPathPlanner ??= new RPathPlanner(this); } }
		RPathPlanner _rPathPlanner;

		//==============================================================================

		public ImmutableArray<BNC.Recog> Recogs
		{ get { return _recogs; } set { _recogs = value; } }
		ImmutableArray<BNC.Recog> _recogs;

		//==============================================================================

		public BendTech Tech
		{ get { return mTech; }
			set { mTech = value; }
		}

		//==============================================================================

		public bool UsingJawGripper
		{ get { return Gripper is IBJawGrip; } }

		//==============================================================================

		public bool WaypointWarned
		{ get { return Get(EFlags.WaypointWarned); }
			set { Set(EFlags.WaypointWarned, value); }
		}

		//==============================================================================

		public ref CoordSystem CSInterp(double lie, ref CoordSystem cs1, ref CoordSystem cs2)
        {
			// Returns a reference to one shared field; each call overwrites it, so callers must
			// copy the result before calling again. The origin moves linearly with lie from cs1 to
			// cs2.
			_csInterp.Org = lie.Along(cs1.Org, cs2.Org);
            _csInterp.VecX = cs1.VecX; _csInterp.VecY = cs1.VecY;
            var v1 = cs1.VecZ; var v2 = cs2.VecZ;
            // Orientation starts as cs1 and is rotated only when the Z or X axes differ; at lie=0
            // both rotations are zero.
            if(!v1.EQ(v2) || !cs1.VecX.EQ(cs2.VecX))
            {
	            // a1 and a2 are the Z axes' angles in the YZ plane. Each X axis is rotated about X
	            // to undo that tilt, and g1 and g2 are the resulting headings in XY.
	            var a1 = Math.Atan2(v1.Z,v1.Y);
	            var r1 = cs1.VecX * Matrix3.Rotation(EAxis.X,
		            (Math.PI / 2) - a1);
				var g1 = Geo.NormalizeAngle(Math.Atan2(r1.Y, r1.X));
				var a2 = Math.Atan2(v2.Z,v2.Y);
				var r2 = cs2.VecX * Matrix3.Rotation(EAxis.X,
					(Math.PI / 2) - a2);
				var g2 = Geo.NormalizeAngle(Math.Atan2(r2.Y, r2.X));
                var rY = Geo.NormalizeAngle(a2 - a1);
				var rX = Geo.NormalizeAngle(g2 - g1);
				// First applies the tilt difference scaled by lie about an X-parallel line through
				// the new origin, then the scaled heading difference about the current Z axis.
				var m1 = Matrix3.Rotation(_csInterp.Org,_csInterp.Org + Vector3.XAxis, rY * lie);
				_csInterp *= m1;
				var m2 = Matrix3.Rotation(_csInterp.Org,_csInterp.Org + _csInterp.VecZ, rX * lie);
				_csInterp *= m2;
            }
            return ref _csInterp;
        }

        //==============================================================================

		public void Redraw()
		{
			mTech.Redraw();
		}

        //==============================================================================

		public void SaveConfig()
		{
			// Grippers are left out of the saved layout; every other component is written to the
			// file for this machine id.
			var itemData = new List<ItemData>();
			foreach(var c in Components)
			{
				if(c.Item is BGripper) continue;
				itemData.Add(new(c));
			}
			var data = new ConfigData { Items = itemData.ToArray() };
			AuCurl.Save(data, BA.OpenWrite($"mc:{mTech.BMachine.Id}/cellconfig.curl"));
			FX.Out(EOut.Info, 4258);
			// Listeners on Hub.ConfigChanged are notified after the save and the info message.
			Hub.ConfigChanged.Invoke();
		}

		//==============================================================================

		protected void LoadConfig()
		{
			// Any exception is swallowed. Components added before the failure stay, and a missing
			// or unreadable file loads nothing.
			try
			{
				var oldFile = AuCurl.Load(BA.OpenRead($"mc:{mTech.BMachine.Id}/cellconfig.curl"));
				if(oldFile is ConfigData data) {
					foreach(var item in data.Items)
					{
						// Only regrip stations get their saved Args back, sanitised; every other
						// item gets an empty array.
						var pArgs = Array.Empty<Double>();

						// Lookup order: item id, regrip station id, furniture name, then pallet
						// name; unresolved entries are skipped.
						var imp = BCellItem.GetImp(item.Id);

						imp ??= BRegripStn.Get(item.Id);

						imp ??= BFurniture.Get(item.Name);

						imp ??= BPallet.Get(item.Name);

						if(imp != null)
						{
							if(imp is BRegripStn rs)
								pArgs = rs.SanitizeArgs(item.Args);
							var comp = new BCComponent(this, imp, item.Xfm) 
							{ Args = pArgs, IsFromConfig = true, ForPickup =  item.Pickup, ForDeposit = item.Deposit };
							if(item.CupTypes != null)
								comp.CupTypes = item.CupTypes.ToIArray();
							Components.Add(comp);
						}
					}
				}
			} catch {
			}
		}

		//==============================================================================

		public void RemoveComponents(params int[] ids)
        {
			// Removes every component whose item has a listed id; ToList snapshots the matches so
			// removal does not disturb the enumeration.
			foreach(var id in ids)
				mComponents.Where(c => c.Item.Id == id).ToList().ForEach(entity => mComponents.Remove(entity));
		}

		//--------------------------------------------------------------------------

		private void OnFurnitureMoved(BCComponent comp, EProp prop)
		{
			// Rotating a separator-sheet component clears recognitions; moves through Arg0, Arg1
			// or rotation dirty the components of every stage.
			if(prop == EProp.Rot && comp.HasSeparatorSheet)
			{
				_recogs = default;
			}
			if(prop.In(EProp.Arg0, EProp.Arg1, EProp.Rot))
			{
				foreach(var stage in mTech.Stages)
					stage.Dirty(EBDirty.Components);
			}
		}

		//--------------------------------------------------------------------------

        private void OnCupTypeChanged(BCComponent comp, EProp prop)
		{
			if(prop == EProp.CupType)
			{
				// Resets the dispenser cup cache so DispenserCup is re-read below.
				_dcHeight = 0;
				if(comp.Item is BDispenser disp)
				{
					// Shifts the pickup transfer in Z by the old cup height minus the new one.
					// Example: old 18, new 22 moves it by -4.
					mPickup.PartXferXfm *=
						Matrix3.Translation(0, 0, comp.OldCupHeight - DispenserCup.Item1);
					mPickup?.Dirty(EBDirty.Steps);
				}
				BCellItem.UpdateCups(comp, comp.Mech);
				// Station cup changes dirty the cup height of every regrip.
				if(comp.Item is BRegripStn)
				{
					Regrips.ForEach(a => a.Dirty(EBDirty.RegripCupHeight));
				}
				Redraw();
			}
		}

		//==============================================================================

		protected void PostLoad(Dictionary<string, object> data)
        {
			// A missing "Lattice" entry passes null to InitFrom, which is what the constructor's
			// empty dictionary leads to.
			DPlan.InitFrom(data.SafeGet("Lattice") as BCLattice);

			// Walks backwards so RemoveAt does not skip the next element. Components whose item
			// did not resolve are dropped, and their names are recorded.
			for(int i = mComponents.Count - 1; i >= 0; i--)
			{
				var o = mComponents[i];
				if(o.Item == null)
				{
					if(!o.ItemName.IsBlank())
						MissingComponents.Add(o.ItemName);
					mComponents.RemoveAt(i);
				}
			}

		//binds to mComponents once i.e. this is not something that needs rebinding.
			mComponents.Changed += delegate {
				// Any component list change drops the station, gripper and dispenser caches and
				// clears RobotCode.
				_regripStns = null;
				_gripper = null;
				_dispenserChecked = false;
				RobotCode = null;
			};

			// Floor components report moves to OnFurnitureMoved; dispensers and regrip stations
			// report cup changes to OnCupTypeChanged.
			new AListWatcher<BCComponent>(mComponents,
				OnFurnitureMoved, cb => cb.IsOnFloor);

			new AListWatcher<BCComponent>(mComponents,
				OnCupTypeChanged, a => a.Item is BDispenser or BRegripStn);

			//Deposits saved before Build 522 must be migrated to the new preregrip.
			if(FXBuildNo < 522)
			{
				// Older files get each deposit's RegripId from the first pre-deposit regrip:
				// flipped deposits point to its UID, the rest to -1.
				var rg = Regrips.FirstOrDefault(a => a.PreDeposit);
				if(rg != null)
				{
					Deposits.ForEach(a => 
						a.RegripId = a.PartFlipped ? rg.UID : -1);
				}
			}

			// Subscribed after the migration above, so its deposit edits do not fire
			// DepositsChanged.
			mDeposits.Modified += delegate { DepositsChanged(); };
			mRegrips.Modified += delegate { RegripsChanged(); };

			if(DPlan.IsManual)
			{
				// A manual plan gets one part per surplus deposit, built from that deposit's drop
				// and rest transforms, so plan parts and deposits line up in count.
				while(mDeposits.Count > DPlan.Parts.Count)
				{
					var dep = mDeposits[DPlan.Parts.Count];
					DPlan.Parts.Add(new(DPlan, dep.PartDropXfm.ToCS(),
						dep.PartRestXfm.ToCS(), -1, Vector2.Zero, dep.PartFlipped));
				}
			}

			// Object versions below 4 mark the cell Obsolete.
			Set(EFlags.Obsolete, AuType.ObjVersion < 4);

			//Backport Flavor changes to support "NoSupport" (i.e. From Build 470 to 476)
			Regrips.Where(a => a.Flavor == BCRegrip.EFlavor.Clamp && a.NoSupport)
				.ForEach(a => a.Flavor = BCRegrip.EFlavor.DuringBend);
			// Older Clamp regrips marked NoSupport become DuringBend. The waypoint warning is
			// re-armed on every load.
			WaypointWarned = false;
		}

		//==============================================================================

		void DepositsChanged()
		{
			RegripsChanged();
			// Deposit changes also do all the regrip work, then drop the cached crash flags.
			CellDepositCrash = null;
		}

		void RegripsChanged()
		{
			// Skipped when no tech is attached. Otherwise stages are reset and all stage steps and
			// crashes are dirtied, and the simulation index returns to the last part.
			if(mTech != null)
			{
				mTech.ResetStages();
				foreach(var stage in mTech.Stages)
					stage.Dirty(EBDirty.Steps | EBDirty.Crashes);
				DepositSimIndex = -1;
				Redraw();
			}
		}

		//==============================================================================
		// Flags

		[Flags]
		enum EFlags
		{
			/// <summary>
			/// Bits packed into mFlags, each read and written through Get and Set.
			/// </summary>
			GripperLocked = 0x01,
			Obsolete = 0x02,
			ForceJawGrip = 0x04,
			ForceVacuumGrip = 0x08,
			WaypointWarned = 0x10,
			EditingWaypoint = 0x20,
		}

		bool Get(EFlags f) => (mFlags & f) != 0;
		/// <summary>
		/// Sets or clears only the given bits, leaving the others unchanged.
		/// </summary>
		void Set(EFlags f, bool v)
		{
			if(v) mFlags |= f;
			else mFlags &= ~f;
		}

		//==============================================================================
		// Colors

		public static Color32 ClrGripper = BA.Clr(0xFF7CE29D);
		/// <summary>
		/// Static and writable, so one change affects every cell instance.
		/// </summary>
		public static Color32 ClrGripperDark = BA.Clr(0xFF4D8C61);
		public static Color32 ClrPallet = BA.Clr(0xFFFFFF80);
		public static Color32 ClrDispenser = BA.Clr(0xFFFFFF80);
		public static Color32 ClrRegripStn = BA.Clr(0xFF87CEFA);
		public static Color32 ClrFurniture = BA.Clr(0xFF808080);
		public static Color32 ClrEquipment = BA.Clr(0xFF97DEFA);
	}
}
