/*
 * Wraps an engine fold technology and exposes report values, its fold operations and a playback
 * simulator. SimTransport turns the current sim frame into a clock position within its stage and
 * registers NextFrame with Lux continuous rendering. Each NextFrame advances the clock and moves
 * to the next stage when the current one ends, unless the mode is PlayOne. It then sets Q.SimFrame
 * to the step and fraction that match the clock. SimFinished unregisters the callback, calls the
 * stop callback once and sets the transport back to Stop.
 */
using Flux;
using Flux.Internal;
using mf;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Flux.API;

public class FoldTech
{
	public enum ESimTransport
	{
		Stop,
		Play,
		PlayOne
	}

	internal readonly Flux.FoldTech Q;

	private ZBWInfo[] mZBWInfo;

	private ESimTransport mTransport;

	private Action mStopNotify;

	private double mSimClock;

	private double mSimClockMax;

	private double mSpeedFactor;

	/// <summary>
	/// The getter returns the simulated op's SeqNo. The setter uses its value as a position in Ops
	/// and jumps to that op's first step at fraction 0; an out-of-range index throws.
	/// </summary>
	public int CurrentFold
	{
		get
		{
			return Q.SimFrame.Stage.Op.SeqNo;
		}
		set
		{
			Q.SimFrame = new FSimFrame(Q.Ops[value].Steps.First(), 0.0);
		}
	}

	[Rep(4532)]
	public double CycleTime => FTimeComputer.GetTotal(Q).Round(1);

	[Rep(4534)]
	public int Errors => Q.ErrorCount;

	[Rep(4537)]
	public string ENWName => Q.ENWToolName;

	[Rep(4538)]
	public double ENWLength => Q.ENWLength.RoundN();

	/// <summary>
	/// Gripper kinds of all unskipped sections, translated by XL, with duplicates removed, joined
	/// with commas. For example, three sections sharing two kinds give two entries.
	/// </summary>
	[Rep(4533)]
	public string Grippers => Q.UnskippedSections.Select(delegate(FoldSection a)
	{
		return a.Gripper.Kind.XL();
	}).Distinct().ToCSV<string>(",", "'");

	[Rep(649)]
	public FoldMachine Machine => new FoldMachine(Q.FMachine);

	[Rep(651)]
	public string Material => Q.TechMatl;

	public FoldOp[] Ops => Q.Ops.Select(delegate(Flux.FoldOp a)
	{
		return new FoldOp(a);
	}).ToArray();

	public EFStatus[] OpState => Q.Ops.Select((Flux.FoldOp a) => (EFStatus)a.State).ToArray();

	[Rep(4536)]
	public int SkippedBends => Q.Ops.Count((Flux.FoldOp a) => a.IsSkipped);

	[Rep(4535)]
	public int Warnings => Q.WarningCount;

	/// <summary>
	/// Holds exactly four entries, one for each kind value 0 to 3. A kind with no mount gets an
	/// empty tool, length 0 and position 0; otherwise position is 2 when its carrier is Forward and
	/// 1 when it is not.
	/// </summary>
	[Rep(4541)]
	public ZBWInfo[] ZBWInfos
	{
		get
		{
			// Built on the first read and cached, so later changes to the engine mounts do not
			// show up here.
			if (mZBWInfo == null)
			{
				mZBWInfo = new ZBWInfo[4];
				for (int i = 0; i < 4; i++)
				{
					ZBWMount.EKind kind = (ZBWMount.EKind)i;
					string tool = "";
					double length = 0.0;
					int position = 0;
					ZBWMount zBWMount = Q.ZBWMounts.FirstOrDefault((ZBWMount a) => a.Kind == kind);
					if (zBWMount != null)
					{
						tool = zBWMount.Blade;
						length = zBWMount.Length;
						// The carrier is looked up by the same index i as the kind.
						position = (Q.ZBWCarriers[i].Forward ? 2 : 1);
					}
					mZBWInfo[i] = new ZBWInfo(kind, tool, length, position);
				}
			}
			return mZBWInfo;
		}
	}

	public FPartCentering Centering => FPartCentering.Wrap(Q.Centering);

	public FLoadStage Loading => FLoadStage.Wrap(Q.Loading);

	public float KFactor => Q.KFactor;

	public void SaveFX(Stream stm)
	{
		stm.SaveFXObject(Q);
	}

	/// <summary>
	/// Play and PlayOne are ignored while already playing, and Stop is ignored when not playing. A
	/// new play resumes from the current frame rather than from zero.
	/// </summary>
	public void SimTransport(ESimTransport type, double speedFactor, Action stopNotify)
	{
		bool playing = mTransport != ESimTransport.Stop;
		if (type == ESimTransport.Play || type == ESimTransport.PlayOne)
		{
			if (playing)
			{
				return;
			}
			mStopNotify = stopNotify;
			mSimClock = (mSimClockMax = 0.0);
			FSimFrame simFrame = Q.SimFrame;
			System.Collections.Generic.IList<global::Flux.Internal.FoldStep> steps = simFrame.Stage.Steps;
			// The speed factor has a floor of 0.1, so for example 0 becomes 0.1.
			mSpeedFactor = Math.Max(speedFactor, 0.1);
			// Sums the durations of the steps before the current step's phase, then adds the
			// fraction (Lie) of that step. With durations 10, 20 and 30 and a frame halfway
			// through the second step, the clock becomes 10 + 10 = 20.
			foreach (Flux.Internal.FoldStep item in steps)
			{
				if (item.Phase == simFrame.Step.Phase)
				{
					mSimClock += simFrame.Lie * (double)item.Duration;
					break;
				}
				mSimClock += item.Duration;
			}
			// The ceiling sits just below the stage total. Any clock under it falls inside some
			// step in the lookup loop in NextFrame.
			mSimClockMax = steps.Sum((Flux.Internal.FoldStep a) => a.Duration) - 1E-06;
			mTransport = type;
			FSimStage stage = simFrame.Stage;
			// Pressing play on the last stage past 80% of its length rewinds to the first op's
			// first step, so playback starts again from the beginning.
			if (stage == Q.Stages[Q.Stages.Length - 1] && mSimClock > mSimClockMax * 0.8)
			{
				simFrame = (Q.SimFrame = new FSimFrame(Q.Ops[0].Steps.First(), 0.0));
				mSimClock = 0.0;
				mSimClockMax = Q.SimFrame.Stage.Steps.Sum((Flux.Internal.FoldStep a) => a.Duration) - 1E-06;
			}
			// mTransport is already set at this point, so the first NextFrame call sees the chosen
			// mode.
			Lux.StartContinuousRender(NextFrame);
		}
		// Stop drops the callback without calling it; only a run that reaches its end calls
		// stopNotify.
		if (type == ESimTransport.Stop && playing)
		{
			mStopNotify = null;
			Lux.StopContinuousRender(NextFrame);
			mTransport = type;
		}
	}

	private void NextFrame(double elapsedSeconds)
	{
		// The clock gains 20 units per second at speed factor 1. For example, a 0.05 s frame at
		// factor 2 adds 2.0.
		mSimClock += elapsedSeconds * mSpeedFactor * 20.0;
		if (mSimClock >= mSimClockMax)
		{
			// PlayOne ends at the end of the current stage.
			if (mTransport == ESimTransport.PlayOne)
			{
				SimFinished();
				return;
			}
			// Otherwise playback moves to the next stage's first step with a fresh clock and
			// ceiling, and the last stage ends the run.
			int stageIndex = Q.Stages.IndexOf(Q.SimStage);
			if (stageIndex >= Q.Stages.Length - 1)
			{
				SimFinished();
				return;
			}
			FSimStage fSimStage = Q.Stages[stageIndex + 1];
			Q.SimFrame = new FSimFrame(fSimStage.Steps.First(), 0.0);
			mSimClock = 0.0;
			mSimClockMax = fSimStage.Steps.Sum((Flux.Internal.FoldStep a) => a.Duration) - 1E-06;
		}
		// Subtracts step durations until the remaining clock lies inside a step, then sets the
		// frame to that step and its fraction. With durations 10 and 20, a clock of 25 lands 15/20
		// = 0.75 into the second step.
		double clock = mSimClock;
		foreach (Flux.Internal.FoldStep step in Q.SimFrame.Stage.Steps)
		{
			if (clock < step.Duration)
			{
				Q.SimFrame = new FSimFrame(step, clock / (double)step.Duration);
				break;
			}
			clock -= (double)step.Duration;
		}
	}

	/// <summary>
	/// Unregisters first, then calls the stop callback at most once.
	/// </summary>
	private void SimFinished()
	{
		Lux.StopContinuousRender(NextFrame);
		if (mStopNotify != null)
		{
			mStopNotify();
			mStopNotify = null;
		}
		mTransport = ESimTransport.Stop;
	}

	protected internal FoldTech(Flux.FoldTech q)
	{
		Q = q;
	}

	internal static FoldTech Wrap(Flux.FoldTech q)
	{
		if (q != null)
		{
			return new FoldTech(q);
		}
		return null;
	}

	public override string ToString()
	{
		return ((object)Q).ToString();
	}

	public override int GetHashCode()
	{
		return ((object)Q).GetHashCode();
	}

	public override bool Equals(object obj)
	{
		return obj is FoldTech foldTech && ((object)foldTech.Q).Equals((object)Q);
	}
}
