/*
 * Builds a sequence-control program for a bending cell by filling a per-machine text template. The
 * template's placeholders are replaced by a timestamp, the program name, a homing block and one
 * block per bending stage. Blocks are written as nested brace sections into the shared line buffer
 * mText, with mIndent tracking depth. Each of the two block writers joins the buffer and then
 * clears it, so they can run one after the other. When the tech is robotic, Generate first
 * rebuilds the cell's coordinate systems into CoordSystems, which the robot writers index by
 * 1-based basis and tool numbers.
 */
using System.Collections.Immutable;
using Flux.API.Bend;
using Flux.BNC;
using static Flux.API.BMachin;

namespace Flux.API;

internal class PlatformBendWriter
{
	/// <summary>
	/// Added to mIndent for each open section and removed when it closes, so nesting depth is
	/// mIndent.Length / 2.
	/// </summary>
	private const string mIndentString = "  ";

	private readonly Part mPart;
	private readonly BendTech mTech;
	private readonly Flux.BCellTech mBCellTech;
	private readonly double mXCenter;

	/// <summary>
	/// Maps a level 0–5 to 0–100 in steps of 20 for dyn and ovl; any key outside 0–5 raises
	/// KeyNotFoundException.
	/// </summary>
	private readonly Dictionary<int, int> ParameterMapping = new()
    {
        { 0, 0 },
        { 1, 20 },
        { 2, 40 },
        { 3, 60 },
        { 4, 80 },
        { 5, 100 }
    };

    /// <summary>
    /// Lines of the block being written; shared by the homing and stage writers and cleared after
    /// each is joined.
    /// </summary>
    private readonly List<string> mText = [];
	private string mIndent = string.Empty;

	/// <summary>
	/// The integer value is written as the operation code: MoveCartPTP is 1 through DropPart 7,
	/// matching the comment line emitted with each robot block.
	/// </summary>
	private enum RobotOperation
    {
        None,
        MoveCartPTP,
        MoveCartLIN,
        PickPart,
        AdjustSheet,
        TrackingStart,
        TrackingStop,
        DropPart
    }

    private enum WaitCondition
    {
        WaitIsFinished,
        WaitJustInTime,
        AsSoonAsPossible
    }

    public PlatformBendWriter(Part part)
	{
		mPart = part;
		mTech = mPart.BendTech;
		mXCenter = mTech.Machine.NCXCenter;

		// Only GenerateRobotProgram and AdaptCoordSystems use mBCellTech, and they run only when
		// Robotic is true.
		if (mTech.Robotic)
            mBCellTech = mTech.Q.Cell;

    }

    public string Generate()
	{
        // Must run before WriteBendingData, because the robot move writers read CoordSystems,
        // which this sets.
        if (mTech.Robotic)
            GenerateRobotProgram();
		
		return WriteBendingData();
	}

	private void GenerateRobotProgram()
	{
		_ = mBCellTech.RobotCode;
        CoordSystems = AdaptCoordSystems();
	}

	/// <summary>
	/// Copies the cell's coordinate systems and replaces index 1 with Robot1 on basis 1, index 2
	/// with Robot2, and index 4 with the gripper on basis 4, offset (100, 0, -675) and turned 180
	/// about Z. Every system of a kind after Robot2 is then rebased onto basis 2. Carrier1 is
	/// rebuilt from its source position raised by 100 in Z.
	/// </summary>
	private ImmutableArray<CoordSys> AdaptCoordSystems()
    {
		var coordSystems = ((BM5000Tech) mBCellTech).CoordSystems.ToList();
		var cell = mTech.Q.Settings.Cell;
		// Example: TrackMinX 500, RobotPosY 200, RobotPosZ 900 and AxisAPosZ 400 give (-500, -200,
		// -500).
		var leftRobotTF = -Flux.Geo.V3(cell.TrackMinX, cell.RobotPosY, cell.RobotPosZ - cell.AxisAPosZ);
		var gripperCenter = Flux.Geo.V3(100, 0, -675);
        // Removing and inserting at the same index replaces the entry in place, so every later
        // index is unchanged.
        coordSystems.RemoveAt(1);
        coordSystems.Insert(1, new CoordSys(ECoordSys.Robot1, 1, leftRobotTF, 1));
		var rightRobotTF = Flux.Geo.V3(0, 0, cell.AxisAPosZ);
		coordSystems.RemoveAt(2);
        coordSystems.Insert(2, new CoordSys(ECoordSys.Robot2, 1, rightRobotTF, 1));
        coordSystems.RemoveAt(4);
		coordSystems.Insert(4, new CoordSys(ECoordSys.Gripper, 4, gripperCenter, 1, Flux.Geo.V3(0, 0, 180)));
		((BM5000Tech) mBCellTech).CoordSystems.Where(c => c.EKind > ECoordSys.Robot2).ForEach(c =>
		{
			int idx = coordSystems.IndexOf(c);
            // The offset makes the position relative to system 2. Example: a system at (10, 0, 0)
            // whose basis chain adds (0, 0, 50) ends at (10, 0, 50) with basis 2.
            Flux.Vector3 newPos = c.Pos + GetBasisVec(coordSystems, c.Basis);
            coordSystems.RemoveAt(idx);
			coordSystems.Insert(idx, new CoordSys(c.EKind, 2, newPos, c.Seq));
		});
		((BM5000Tech) mBCellTech).CoordSystems.Where(c => c.EKind == ECoordSys.Carrier1).ForEach(c =>
		{
			int idx = coordSystems.IndexOf(c);
			// Built from the source entry's position, not from anything the previous pass wrote.
			Flux.Vector3 newPos = Flux.Geo.V3(c.Pos.X, c.Pos.Y, c.Pos.Z + 100);
            coordSystems.RemoveAt(idx);
			coordSystems.Insert(idx, new CoordSys(ECoordSys.Carrier1, c.Basis, newPos, c.Seq));
		});
        return coordSystems.ToIArray();
    }

	/// <summary>
	/// Follows the 1-based basis chain, summing positions until it reaches a system whose own Basis
	/// is 2, and includes that system's position. Example: nBasis 5, where entry 5 is at A with
	/// Basis 3 and entry 3 is at B with Basis 2, gives A + B. The chain must reach a system with
	/// Basis 2.
	/// </summary>
	private Flux.Vector3 GetBasisVec(IList<CoordSys> coordSystems, int nBasis)
	{
		var cs = coordSystems[nBasis - 1];
		if (cs.Basis == 2) return cs.Pos;
		return cs.Pos + GetBasisVec(coordSystems, cs.Basis);
	}

	/// <summary>
	/// The timestamp uses the round-trip ISO 8601 format. The homing replacement is evaluated
	/// before the stages one, and each returns and clears mText, so their lines never mix.
	/// </summary>
	private string WriteBendingData()
	{
        string data = File.ReadAllText(ScDataTemplateFilepath.LocalPath);
        return data
            .Replace("$generateDateTime", DateTime.Now.ToString("O"))
            .Replace("$programName", Path.GetFileName(mPart.Q.Info.FileName))
            .Replace("$homingData", WriteHomingData())
            .Replace("$bendingData", WriteStagesData());
    }

	/// <summary>
	/// Writes homing = { { setup, steps = { { homing } } } } with the first cell waypoint when
	/// robotic, backgauge data of the first stage's first step, and ram data of the first
	/// operation's first step. The last two write only for certain phases, so either may be absent.
	/// </summary>
	private string WriteHomingData()
	{
		BeginSection("homing");
		BeginSection("");
		AddLine($"id = -1");
		AddLine($"name = \"setup\"");
		BeginSection("steps");
		BeginSection("");
		AddLine($"id = {100}");
		AddLine($"name = \"homing\"");
		if (mTech.Robotic)
			WriteRobotData(EBPhase.PickHome, mTech.CellTech.Q.Waypoints.First());
		WriteBackgaugeData(mTech.Stages[0].Steps[0]);
		WritePressbeamData(mTech.Ops[0].Steps[0]);
        EndSection();
        EndSection();
		EndSection();
        EndSection();
        TryRemoveCommaOfLastSection();
		// The finally block empties the buffer after the join, so WriteStagesData starts from an
		// empty buffer.
		try
		{
            return string.Join("\r\n", mText);
        }
		finally { mText.Clear(); }
    }

	private void WriteRobotData(EBPhase phase, BCPoint pt)
    {
        BeginSection("robotData");
        WriteRobotDataParams(phase, pt);
        EndSection();
    }

    /// <summary>
    /// For None, only the code comment line is written, so the robotData section holds no values.
    /// Pick and drop add a fixed 1000 ms evacuation or blow-off time.
    /// </summary>
    private void WriteRobotDataParams(EBPhase phase, BCPoint pt)
    {
        RobotOperation operation = GetRobotOperation(phase, pt);

        AddLineComment("1:moveCartPTP, 2:moveCartLIN, 3:pick, 4:adjustSheet, 5:trackingStart, 6:trackingStop, 7:drop");
		switch (operation)
		{
			case RobotOperation.None:
				return;
			case RobotOperation.MoveCartPTP:
			case RobotOperation.MoveCartLIN:
				WriteRobotMoveCart(phase, pt);
				break;
			case RobotOperation.PickPart:
                AddLine($"operation = {(int) operation}");
                AddLine("evacuationTime = 1000, -- ms");
				break;
			case RobotOperation.AdjustSheet:
            case RobotOperation.TrackingStart:
            case RobotOperation.TrackingStop:
                AddLine($"operation = {(int)operation}");
				break;
			case RobotOperation.DropPart:
                AddLine($"operation = {(int)operation}");
                AddLine("blowOffTime = 1000, -- ms");
				break;
		}
    }

	/// <summary>
	/// Phases with a fixed robot action are mapped here; every other phase is a move whose type
	/// comes from the waypoint's interpolation.
	/// </summary>
	private RobotOperation GetRobotOperation(EBPhase phase, BCPoint pt)
	{
		switch (phase)
		{
            case EBPhase.PickContact:
                return RobotOperation.PickPart;
			case EBPhase.DropRelease:
				return RobotOperation.DropPart;
			case EBPhase.DownPinch:
                return RobotOperation.AdjustSheet;
			case EBPhase.GaugeRetract:
                return RobotOperation.TrackingStart;
			case EBPhase.Bending:
            case EBPhase.OverBending:
                return RobotOperation.None;
            case EBPhase.Decompress:
                return RobotOperation.TrackingStop;
		}

        return GetOperationNrUsingInterpolation(pt.Interpolation);
    }

	/// <summary>
	/// Interpolation 1 gives MoveCartLIN (code 2) and 2 gives MoveCartPTP (code 1); any other value
	/// throws.
	/// </summary>
	private RobotOperation GetOperationNrUsingInterpolation(int interpolation)
	{
        switch (interpolation)
        {
            case 1:
                return RobotOperation.MoveCartLIN;
            case 2:
                return RobotOperation.MoveCartPTP;
            default:
                throw new ArgumentException($"unable to find the according operation for interpolation number {interpolation}");
        }
    }

	private string WriteStagesData()
	{
		BeginSection("stages");
		foreach (var stage in mTech.Stages)
		{
			BeginSection("");
            AddLine($"id = {stage.Index}");
            AddLine($"name = \"" + stage.Name + "\"");
			WriteBendData(stage);
			WriteStepsData(stage);
            EndSection();
		}
        EndSection();
        TryRemoveCommaOfLastSection();
        try
		{
            return string.Join("\r\n", mText);
        }
		finally { mText.Clear(); }
	}

	/// <summary>
	/// angleLoaded adds the springback, converted from radians to degrees, to the unloaded angle.
	/// Example: ExtAngle 90 with Springback 0.0349 gives about 92.0.
	/// </summary>
	private void WriteBendData(BSimStage stage)
    {
        if (stage is BendOp bendOp)
        {
			BeginSection("bendData");
            AddLine($"dieWidth = {bendOp.Q.UsedDie.VWidth}");
            AddLine($"lowerToolHeight = {bendOp.Q.UsedDie.Height}");
            AddLine($"upperToolRadius = {bendOp.Q.UsedPunch.Radius}");
            AddLine($"lowerToolRadius = {bendOp.Q.UsedDie.Radius}");
            AddLine($"sheetThickness = {mPart.Info.Thickness}");
            AddLine($"toolShift = 0");
            AddLine($"toolPinchpoint = {bendOp.GetValdanoUncorrectedClampPoint()}");
            AddLine($"dieAngle = {bendOp.Q.UsedDie.Angle}");
			AddLine($"gripperZCenterPosition = 0");
			AddLine($"angleLoaded = {bendOp.ExtAngle + bendOp.Springback * 180 / Math.PI}");
			AddLine($"angleUnloaded = {bendOp.ExtAngle}");
            EndSection();
        }
    }

    /// <summary>
    /// Each step may be preceded by a Pre block with the same id, so one step can yield two
    /// entries.
    /// </summary>
    private void WriteStepsData(BSimStage stage)
    {
        BeginSection("steps");

        foreach (var step in stage.Steps)
        {
            WritePreStepData(step);
            WriteStepData(step);
        }

        EndSection();
    }

    /// <summary>
    /// UpOpen's ram data goes into its Pre block, which is why WriteStepData leaves ram data out
    /// for UpOpen.
    /// </summary>
    private void WritePreStepData(BSimStep step)
	{
		if (step.Phase == EBPhase.Decompress || step.Phase == EBPhase.PickContact || step.Phase == EBPhase.DropRelease)
		{
			BeginSection("");
            AddLine($"id = {(int) step.Phase}");
            AddLine($"name = \"Pre{step.Phase}\"");
			WritePreStepRobotData(step);
			EndSection();
		}
		if (step.Phase == EBPhase.UpOpen)
		{
            BeginSection("");
            AddLine($"id = {(int) step.Phase}");
            AddLine($"name = \"Pre{step.Phase}\"");
			WritePressbeamData(step);
			EndSection();
		}
	}

	/// <summary>
	/// PickContact and DropRelease get a cartesian move here without a Robotic check; when robotic,
	/// their main step then writes the pick or drop operation. Decompress writes its tracking stop
	/// here, and its main step writes no robot data.
	/// </summary>
	private void WritePreStepRobotData(BSimStep step)
	{
		if (step.Phase == EBPhase.PickContact || step.Phase == EBPhase.DropRelease)
		{
			BeginSection("robotData");
			WriteRobotMoveCart(step.Phase, step.Q.BCPoint);
			EndSection();
		}
		else if (step.Phase == EBPhase.Decompress && mTech.Robotic)
		{
            BeginSection("robotData");
            WriteRobotDataParams(step.Phase, step.Q.BCPoint);
            EndSection();
		}
	}

	/// <summary>
	/// Speed 3 gives dyn 60. Tolerance 22 gives key 2 and ovl 40, and any Tolerance up to 20 gives
	/// 0. A Speed above 5 or a Tolerance of 26 or more has no mapping.
	/// </summary>
	private void WriteRobotMoveCart(EBPhase phase, BCPoint pt)
    {
        AddLine($"operation = {(int) GetOperationNrUsingInterpolation(pt.Interpolation)}");
		WriteWaitCondition(phase);
        AddLine($"dyn = {ParameterMapping[pt.Speed]}");
        AddLine($"ovl = {ParameterMapping[Math.Max(0, (int) pt.Tolerance - 20)]}");
		WriteCartPos(pt);
		WriteRefCoordSys(pt);
		WriteToolCoordSys(pt);
    }

    /// <summary>
    /// Listed approach, lift, swing and retreat phases get AsSoonAsPossible (2), FrontOfStation and
    /// PostBendSafe get WaitJustInTime (1), and every other phase gets WaitIsFinished (0).
    /// </summary>
    private void WriteWaitCondition(EBPhase phase)
    {
		AddLineComment("0:WaitIsFinished, 1:WaitJustInTime, 2:AsSoonAsPossible");
    	if (
    		phase == EBPhase.PreBendSafe
    		|| phase == EBPhase.PickFlipCamera
    		|| phase == EBPhase.PickApproach
    		|| phase == EBPhase.PickLiftClear
    		|| phase == EBPhase.PickStartSwing
    		|| phase == EBPhase.DropAloftFore
    		|| phase == EBPhase.DropAloftAft
    		|| phase == EBPhase.DropSafe
    		|| phase == EBPhase.DropRetreat
		)
		{
    		AddLine($"waitCondition = {(int) WaitCondition.AsSoonAsPossible}");
		}
		else if (phase == EBPhase.FrontOfStation || phase == EBPhase.PostBendSafe)
		{
    		AddLine($"waitCondition = {(int) WaitCondition.WaitJustInTime}");
    	}
		else
		{
    		AddLine($"waitCondition = {(int) WaitCondition.WaitIsFinished}");
    	}
   }

	/// <summary>
	/// Output X takes Tops Y, Y takes Tops Z, and Z takes Tops X plus the NC X centre; each
	/// rotation gets 90 added. Example: Tops (10, 20, 30) with centre 1500 gives 20.00, 30.00,
	/// 1510.00. mode is 0 when the third axis is negative, otherwise 34.
	/// </summary>
	private void WriteCartPos(BCPoint waypoint)
	{
        Flux.Point3 pos = waypoint.TopsPt;
        Flux.Point3 rot = waypoint.TopsRot + new Flux.Point3(90, 90, 90);
        BeginSection("cartpos");
		AddLineComment($"IWB:{waypoint.IWBPt}; Tops:{waypoint.TopsPt}");
        AddLine($"X = {pos.Y:F2}");
        AddLine($"Y = {pos.Z:F2}");
        AddLine($"Z = {pos.X + mXCenter:F2}");
        AddLine($"A = {rot.X:F2}");
        AddLine($"B = {rot.Y:F2}");
        AddLine($"C = {rot.Z:F2}");
		AddLine($"mode = {(waypoint.Axes[2] < 0 ? 0 : 34)}");
        EndSection();
    }

	/// <summary>
	/// NBasis is 1-based into CoordSystems; position and rotation are both written in Y, Z, X
	/// order.
	/// </summary>
	private void WriteRefCoordSys(BCPoint pt)
	{
		CoordSys csys = CoordSystems[pt.NBasis - 1];
        Flux.Vector3 pos = csys.Pos;
        Flux.Vector3 rot = csys.Rot;
		BeginSection("refsys");
		AddLineComment($"CS {csys.EKind} ({pt.NBasis})");
        AddLine($"X = {pos.Y:F2}");
        AddLine($"Y = {pos.Z:F2}");
        AddLine($"Z = {pos.X:F2}");
        AddLine($"A = {rot.Y:F2}");
        AddLine($"B = {rot.Z:F2}");
        AddLine($"C = {rot.X:F2}");
        EndSection();
    }

	/// <summary>
	/// NTCP is 1-based into CoordSystems. Position here is written in Y, X, Z order, while rotation
	/// stays Y, Z, X.
	/// </summary>
	private void WriteToolCoordSys(BCPoint pt)
	{
		CoordSys csys = CoordSystems[pt.NTCP - 1];
        Flux.Vector3 pos = csys.Pos;
        Flux.Vector3 rot = csys.Rot;
		MassProps gripperCG = pt.GripperCG;
		MassProps partCG = pt.PartCG;
        // The summed mass is only the divisor for the combined centre of gravity; the written mass
        // is the point's Weight. If both masses are zero, the quotients are NaN.
        double mass = gripperCG.Mass + partCG.Mass;
        BeginSection("tool");
        AddLineComment($"CS {csys.EKind} ({pt.NTCP})");
        BeginSection("refsys");
        AddLine($"X = {pos.Y:F2}");
        AddLine($"Y = {pos.X:F2}");
        AddLine($"Z = {pos.Z:F2}");
        AddLine($"A = {rot.Y:F2}");
        AddLine($"B = {rot.Z:F2}");
        AddLine($"C = {rot.X:F2}");
        EndSection();
        AddLine($"mass = {pt.Weight:F2}");
        BeginSection("centerOfGravity");
        // Mass-weighted mean of both centres after mapping to output axes: gripper (-Z, -X, Y),
        // part (-Y, X, Z). Example: gripper mass 10 at output X -5 and part mass 30 at 15 give
        // (-50 + 450) / 40 = 10.00.
        AddLine($"X = {(gripperCG.Mass * -gripperCG.CM.Z + partCG.Mass * -partCG.CM.Y) / mass:F2}");
        AddLine($"Y = {(gripperCG.Mass * -gripperCG.CM.X + partCG.Mass * partCG.CM.X) / mass:F2}");
        AddLine($"Z = {(gripperCG.Mass * gripperCG.CM.Y + partCG.Mass * partCG.CM.Z) / mass:F2}");
        EndSection();
        BeginSection("inertia");
		// Terms are summed under the same axis mapping, scaled by 1,000,000 and written without
		// decimals. Example: ZZ 0.002 plus YY 0.001 gives Jxx 3000.
		AddLine($"Jxx = {(gripperCG.ZZ + partCG.YY) * 1_000_000:F0}");
		AddLine($"Jyy = {(gripperCG.XX + partCG.XX) * 1_000_000:F0}");
		AddLine($"Jzz = {(gripperCG.YY + partCG.ZZ) * 1_000_000:F0}");
		AddLine($"Jxy = {(gripperCG.XZ - partCG.XY) * 1_000_000:F0}");
		AddLine($"Jxz = {(-gripperCG.YZ - partCG.YZ) * 1_000_000:F0}");
		AddLine($"Jyz = {(-gripperCG.XY + partCG.XZ) * 1_000_000:F0}");
		EndSection();
		EndSection();
    }

	/// <summary>
	/// Writes yAxis only for ram-moving phases, choosing each phase's speed setting; pinch, bend
	/// and decompress are pressure moves. step.Stage must be a BendOp here, or the cast throws.
	/// </summary>
	private void WritePressbeamData(BSimStep step)
	{
		void WriteYAxisData(float ramV, bool isPressureMove)
		{
			BeginSection("yAxis");
			AddLine($"position = {{ {step.GetYAxisPositionValdano()}, {step.GetYAxisPositionValdano()} }}");
			AddLine($"force = {((BendOp) step.Stage).BendingForce}");
			AddLine($"speed = {ramV}");
			AddLine($"isPressureMove = {isPressureMove}");
			EndSection();
		}

		switch (step.Phase)
		{
			case EBPhase.UpOpen:
                WriteYAxisData(((BendOp)step.Stage).Settings.RamVOpen, false);
				break;
            case EBPhase.DownMute:
                WriteYAxisData(((BendOp) step.Stage).Settings.RamVClosing, false);
                break;
            case EBPhase.DownPinch:
                WriteYAxisData(((BendOp) step.Stage).Settings.RamVPinch, true);
                break;
            case EBPhase.Bending:
                WriteYAxisData(((BendOp) step.Stage).Settings.RamVBend, true);
                break;
            case EBPhase.Decompress:
                WriteYAxisData(((BendOp) step.Stage).Settings.RamVDecompress, true);
                break;
            case EBPhase.TurnYAroundWait:
            case EBPhase.TurnYAroundStart:
                WriteYAxisData(((BendOp) step.Stage).Settings.RamVOpen, false);
                break;
        }
	}

	/// <summary>
	/// id is the phase's integer value, so a step and its Pre block share an id.
	/// </summary>
	private void WriteStepData(BSimStep step)
	{
        BeginSection("");
        AddLine($"id = {(int) step.Phase}");
        AddLine($"name = \"{step.Phase}\"");
		WriteStepRobotData(step);
		WriteBackgaugeData(step);
        if (step.Phase != EBPhase.UpOpen)
            WritePressbeamData(step);
        EndSection();
    }

	private void WriteStepRobotData(BSimStep step)
	{
		switch (step.Phase)
		{
            default:
                // Robot data is written only for a robotic tech, and not in the main step for these
                // phases; decompress gets its robot data in the pre-step.
                if (mTech.Robotic && step.Phase != EBPhase.Bending && step.Phase != EBPhase.OverBending && step.Phase != EBPhase.Decompress)
					WriteRobotData(step.Phase, step.Q.BCPoint);
				break;
		}
	}

	/// <summary>
	/// Only these three phases write gauge data; R takes each position's Y.
	/// </summary>
	private void WriteBackgaugeData(BSimStep step)
	{
		switch (step.Phase)
		{
			case EBPhase.PreBendSafe:
            case EBPhase.GaugeRetract:
            case EBPhase.PickImage1:
                BeginSection("backgaugeData");
				AddLine("X = { " + string.Join(", ", step.GetBackgaugePositionValdano().Select(p => p.X.ToS(2))) + " }");
                AddLine("R = { " + string.Join(", ", step.GetBackgaugePositionValdano().Select(p => p.Y.ToS(2))) + " }");
                AddLine("Z = { " + string.Join(", ", step.GetBackgaugePositionValdano().Select(p => p.Z.ToS(2))) + " }");
                EndSection();
				break;
		}
	}

	/// <summary>
	/// Set by GenerateRobotProgram and left at its default when the tech is not robotic.
	/// </summary>
	private ImmutableArray<CoordSys> CoordSystems { get; set; }

	private Uri ScDataTemplateFilepath => new(Path.Combine(FX.DataDir, "Machine\\" + mTech.Q.BMachine.Id + "\\seqcontrol.template"));
	private void BeginSection(string sectionName)
	{
		if (sectionName != string.Empty)
			mText.Add(mIndent + sectionName + " = {");
		else
			mText.Add(mIndent + "{");

		mIndent += mIndentString;
    }

	/// <summary>
	/// Strips the comma from the last line, outdents, and closes with "},". Example:
	/// BeginSection("a"), AddLine("x = 1"), EndSection() yield "a = {", "  x = 1", "},". The length
	/// check stops an extra close from outdenting past empty.
	/// </summary>
	private void EndSection()
	{
        TryRemoveCommaOfLastSection();
        if (mIndent.Length > 0)
        {
            mIndent = mIndent.Remove(mIndent.Length - mIndentString.Length, mIndentString.Length);
        }
        mText.Add(mIndent + "},");
    }

    /// <summary>
    /// Checks only the very last line, so when a comment line is last, the entry before it keeps
    /// its comma. The buffer must hold at least one line.
    /// </summary>
    private void TryRemoveCommaOfLastSection()
    {
        if (mText[^1].EndsWith(','))
            mText[^1] = mText[^1].Remove(mText[^1].Length - 1);
    }

    /// <summary>
    /// Every entry gets a trailing comma; EndSection and the two block writers remove the final
    /// one.
    /// </summary>
    private void AddLine(string line)
    {
        mText.Add(mIndent + line + ",");
    }

    private void AddLineComment(string lineComment)
    {
        mText.Add(mIndent + "-- " + lineComment);
    }
}
