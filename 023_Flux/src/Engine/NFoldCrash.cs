using Flux.Internal;

namespace Flux;

/// <summary>
/// Crash detection of a panel-bender (fold) simulation.
/// </summary>
/// <remarks>
/// A fold op tests its own tool crashes (FoldOp.CrashTest); this detector checks the part against
/// the rotor and the rotor frame at any simulation frame, which covers the load, rotate and unload
/// stages as well, and hands the result to a stage or to the shown crash state.
/// </remarks>
public class NFoldCrash
{
	/// <summary>The crash kinds this detector finds.</summary>
	public const EFStatus Gamut = EFStatus.RotorCrash | EFStatus.RFrameCrash;

	readonly FoldTech mTech;

	public NFoldCrash(FoldTech tech)
	{
		mTech = tech;
	}

	/// <summary>The part posed as at the frame, in machine coordinates, and its plane colliders.</summary>
	PoseSheet PartAt(FoldStep step, double lie)
	{
		var partSheet = new PoseSheet(mTech.Model, PoseSheet.ETech.Fold, false);
		var hubSheet = step.Op.GetPoseSheet(step.FoldLie(lie));
		for (int i = 0; i < partSheet.Entries.Count; i++) {
			partSheet.Entries[i].Xfm = hubSheet.Entries[i].Xfm;
			partSheet.Entries[i].Mesh = hubSheet.Entries[i].Mesh;
		}
		partSheet.XfmToMC = Matrix3.Between(mTech.HubAtPose(partSheet), step.HubPosition(lie));
		return partSheet;
	}

	/// <summary>
	/// Tests the part at one frame for the crash kinds in <paramref name="tests"/> and records the
	/// hits in <paramref name="state"/>; with <paramref name="paint"/> the hits are also shown.
	/// </summary>
	public EFStatus TestFrame(FSimFrame frame, FCrashState state, EFStatus tests, bool paint = false)
	{
		var found = EFStatus.OK;
		var step = frame.Step;
		var fm = mTech.FMachine;
		if (step != null && fm.Rotary && (tests & Gamut) != 0) {
			var part = PartAt(step, frame.Lie);
			var xfm = part.XfmToMC;
			var ents = part.Entries.Where(a => a.Ent is E3Plane).ToList();
			if ((tests & EFStatus.RotorCrash) != 0) {
				var rp = step.Rotor(frame.Lie);
				rp.X = 0;
				rp.Z = Math.Max(rp.Z, mTech.Thickness + 0.1);
				var rotor = fm.RotorCollider.Xformed(rp);
				foreach (var e in part.Entries.Where(a => a.Ent is E3Plane || a.Ent is E3Flex)) {
					if (Collider.Crash(e.GetCollider(xfm, true), rotor)) {
						state.Hit(e.Ent);
						found |= EFStatus.RotorCrash;
					}
				}
			}
			if ((tests & EFStatus.RFrameCrash) != 0) {
				var rframe = fm.RFrameCollider;
				if (fm.HasCTypeRotor)
					rframe = rframe.Xformed(step.Rotor(frame.Lie).WithX(0));
				foreach (var e in ents) {
					if (Collider.Crash(e.GetCollider(xfm), rframe)) {
						state.Hit(e.Ent);
						found |= EFStatus.RFrameCrash;
					}
				}
			}
		}
		state.Add(found);
		if (paint)
			state.PaintRed();
		return found;
	}

	/// <summary>
	/// Samples every step of the stage at its start, middle and end. Returns what crashed, the
	/// crash state and the lie of the first crash (or of the last frame tested); with
	/// <paramref name="firstOnly"/> it stops at the first crash.
	/// </summary>
	public (EFStatus Status, FCrashState State, double Lie) TestStageImp(FSimStage stage, EFStatus tests, bool firstOnly)
	{
		var state = new FCrashState(mTech);
		var status = EFStatus.OK;
		var lie = 0.0;
		foreach (var step in stage.Steps) {
			foreach (var l in new[] { 0, 0.5, 1 }) {
				var hit = TestFrame(new FSimFrame(step, l), state, tests);
				if (hit != EFStatus.OK && status == EFStatus.OK)
					lie = l;
				status |= hit;
				if (firstOnly && hit != EFStatus.OK)
					return (status, state, l);
				if (status == EFStatus.OK)
					lie = l;
			}
		}
		return (status, state, lie);
	}

	/// <summary>Tests the whole stage and stores the result in its status.</summary>
	public void TestStage(FSimStage stage, EFStatus tests = Gamut)
	{
		var (status, _, _) = TestStageImp(stage, tests & Gamut, false);
		stage.UpdateCrashes(status, tests & Gamut);
	}

	/// <summary>The part model, its crashing entities marked, for the debug view.</summary>
	public Model3 RenderDebugModel() => mTech.Model;
}
