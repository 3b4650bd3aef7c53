using System.Collections.Immutable;
using System.Text;

namespace Flux;

/// <summary>
/// Each motion query takes the parameter lie along the step, so positions are sampled over time
/// rather than stored.
/// </summary>
public interface IBSimStep : DorlaNiaStep
{
	double[] ACBLaserPos(double lie);             // positions of the ACB laser spots
	/// <summary>
	/// Entries come in pairs, one pair per bend aid.
	/// </summary>
	Point3[] BendAidPos(double lie);             // positions, in pairs
	double BendLie(double lie);                   // bend angle (air bending)
	/// <summary>
	/// These are also paired, and given in simulated machine coordinates.
	/// </summary>
	Point3[] GaugePos(double lie);               // positions, paired, in sim machine

	double IAxisPos(double lie);                 // I axis position
	double HAxisPos(double lie);                 // H axis position
	BendOp Op { get; }                       // the bend operating step this came from
	EBPhase Phase { get; }                     // from enum EBPhase
	double RamPos(double lie);                   // ram
	double TurnAngle(double lie);                // table rotation angle
	Matrix3 PartXfm(double lie);                 // the part's COORD SYSTEM
	/// <summary>
	/// This value is identical across all steps of one bend, so it is read once per bend rather
	/// than per step.
	/// </summary>
	ImmutableArray<float> RegripStnPos { get; }             // this is the same for all steps in a bend
	double DispenserLift(double lie);            // where's the Z on the dispenser servo?
	BRobotPose RobotPose(double lie = 1);            // joint angles & gripper pos
	Point3 SSTablePos(double lie);
	ImmutableArray<bool> LeakyCups { get; }
	/// <summary>
	/// Clears the link to the previous step's state.
	/// </summary>
	void ResetPrev();
	BCPoint BCPoint { get; set; }
	void AppendCode(StringBuilder sb);
	BGripConfig GripConfig { get; }
}
