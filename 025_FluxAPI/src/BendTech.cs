/*
 * Wraps a Flux.BendTech for API callers, exposing its settings, stages, outputs and view flags,
 * and building its own list of BendOp wrappers in SetNCIndex, which the constructor runs for the
 * tech's current NC index. SimTransport handles simulation playback: it seeds a clock from the
 * current frame's time study and starts continuous rendering with NextFrame. NextFrame advances
 * that clock on each tick and writes the matching frame back to Q until SimFinished stops it.
 * PropertyChanged subscribers are counted so that the wrapper watches Q only while someone
 * listens. Active separately registers the object with Hub for the repaint flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace Flux.API;
public class BendTech : INotifyPropertyChanged, IModifySink
{
	/// <summary>
	/// Static, so one lock guards handler updates for every BendTech instance.
	/// </summary>
	private static readonly object _locker = new object();
	private PropertyChangedEventHandler mPropChanged;
	/// <summary>
	/// Count of subscriptions: the first add starts watching Q, and the removal that brings it back
	/// to zero stops watching.
	/// </summary>
	private int mcListeners;
	private bool mActive;
	private SimBit mRootSimBit;
	private BendOp[] mOps;
	private ESimTransport mTransport;
	private Action mStopNotify;
	private double mSimClock;
	private double mSimClockMax;
	private Flux.BendOp.TimeStep[] mSteps;
	private double mSpeedFactor;
	internal readonly Flux.BendTech Q;
	internal BendTech(Flux.BendTech tech)
	{
		Q = tech;
		SetNCIndex(Q.NCIndex);
	}
	/// <summary>
	/// When NCIndex is -1, the wrapper is cached on q.APIObj, so repeated calls return one shared
	/// instance. For any other index, each call builds a new wrapper with its own op list from
	/// SetNCIndex.
	/// </summary>
	internal static BendTech Wrap(Flux.BendTech q)
	{
		if (q.NCIndex == -1)
		{
			BendTech bendTech = q.APIObj as BendTech;
			if (bendTech != null)
			{
				return bendTech;
			}
			bendTech = new BendTech(q);
			q.APIObj = bendTech;
			return bendTech;
		}
		return new BendTech(q);
	}

	public event PropertyChangedEventHandler PropertyChanged
	{
		add
		{
			lock (_locker)
			{
				mPropChanged += value;
			}
			// The counter changes outside the lock; only the 0-to-1 and 1-to-0 transitions touch
			// Q's watch list.
			if (mcListeners++ == 0)
			{
				Q.PWatch(OnTechPropChanged);
			}
		}
		remove
		{
			lock (_locker)
			{
				mPropChanged -= value;
			}
			if (--mcListeners == 0)
			{
				Q.PUnwatch(OnTechPropChanged);
			}
		}
	}

	/// <summary>
	/// Write-only. Switching to true registers this object with Hub for Q.RepaintFlag, and false
	/// unregisters it. Writing the same value again does nothing, so registration is never doubled.
	/// </summary>
	public bool Active
	{
		set
		{
			if (mActive != value)
			{
				if (mActive = value)
				{
					Hub.Watch(this, Q.RepaintFlag);
				}
				else
				{
					Hub.Unwatch(this, Q.RepaintFlag);
				}
			}
		}
	}
	/// <summary>
	/// Raises a "Repaint" property change to the PropertyChanged subscribers.
	/// </summary>
	public void Modified(object o)
	{
		mPropChanged?.Invoke(this, new PropertyChangedEventArgs("Repaint"));
	}

	[Rep(648)]
	public int BendCount => Ops.Length;
	[Rep(4294)]
	public string BendTechState =>
		Q.QStatus switch
		{
			Flux.EQStatus.OK => Flux.EQStatus.OK.XL(),
			Flux.EQStatus.Error => Flux.EQStatus.Error.XL(),
			_ => 4293.XL(),
		};
	public double BendToolShorterBy => Q.Settings.OpDefault.BendToolShorterBy;
	public BendCalc BendCalc => new BendCalc(Q.BendCalc);
	[Rep(4545)]
	public string BGVariantNames => Q.BG1Variant.XL() + ", " + Q.BG2Variant.XL();
	[Rep(4301)]
	public BCellTech CellTech => BCellTech.Wrap(Q.Cell);
	/// <summary>
	/// Created on first read and kept for the life of the wrapper.
	/// </summary>
	public SimBit RootSimBit => mRootSimBit ?? (mRootSimBit = new SimBit(SimBit.E.BendTech, Q, null));
	/// <summary>
	/// Builds a fresh array on every read, wrapping each stage by its concrete type; stages of any
	/// other type are left out.
	/// </summary>
	public BSimStage[] Stages
	{
		get
		{
			List<BSimStage> list = new List<BSimStage>();
			foreach (IBSimStage stage in Q.Stages)
			{
				switch (stage)
				{
					case Flux.BendOp q2:
						list.Add(BendOp.Wrap(q2));
						break;
					case Flux.BCPickup q3:
						list.Add(BCPickup.Wrap(q3));
						break;
					case Flux.BCRegrip q4:
						list.Add(BCRegrip.Wrap(q4));
						break;
					case Flux.BCDeposit q:
						list.Add(BCDeposit.Wrap(q));
						break;
				}
			}
			return list.ToArray();
		}
	}
	/// <summary>
	/// Reading gives the sequence number of the simulated op; writing jumps the frame to that stage
	/// at step 0 with lie 1.0.
	/// </summary>
	public int CurrentBend
	{
		get => Q.SimOp.SeqNo;
		set => Q.Frame = new SFrame(value, 0, 1.0);
	}
	public int EntCount => Q.Ents.Length;
	public bool Dirty => Q.Dirty;

	public bool IsSequenceValid(string sequence) => Q.SetSequence(sequence, true);
	/// <summary>
	/// Searches Stages for the wrapper around Q.SimOp. First throws if none matches, and the cast
	/// assumes that stage is a BendOp.
	/// </summary>
	public BendOp SimOp => (BendOp)Stages.First((BSimStage a) => a.Q0 == Q.SimOp);
	/// <summary>
	/// Starts from the part's material name. If that material is known and the machine lists
	/// materials, the first machine name that is one of the material's alternative names (ignoring
	/// case) is used; otherwise the part's name is kept. A non-blank "NCMaterialName" entry
	/// overrides both. Example: part name "M", alt names {"M1","m2"}, machine list {"M2"} gives
	/// "M2".
	/// </summary>
	public string Material
	{
		get
		{
			string text = Q.Owner.Info.MatlName;
			Flux.BendMachine bMachine = Q.BMachine;
			Flux.Material material = Flux.Material.Find(text, true);
			if (material != null)
			{
				IEnumerable<string>? arg = bMachine.Materials;
				if (arg != null)
				{
					text = arg.FirstOrDefault((string a) => material.AltNames.Contains(a, StringComparer.OrdinalIgnoreCase));
					if (text == null)
					{
						text = Q.Owner.Info.MatlName;
					}
				}
			}
			string ncMaterialName = Q.Owner.Info.Dict.SafeGet("NCMaterialName");
			if (!ncMaterialName.IsBlank())
			{
				text = ncMaterialName;
			}
			return text;
		}
	}
	/// <summary>
	/// Built by SetNCIndex rather than read from Q, so it reflects the last NC index set on this
	/// wrapper.
	/// </summary>
	[Rep(672)]
	public BendOp[] Ops => mOps;
	[Rep(673)]
	public BendSetup Setup
	{
		get
		{
			BendOp[] ops = mOps;
			for (int i = 0; i < ops.Length; i++)
			{
				BendOp bendOp = ops[i];
				if (bendOp.Q.Setup != null)
				{
					return new BendSetup(bendOp.Q.Setup);
				}
			}
			if (Q.Setups.Count == 0)
			{
				return null;
			}
			return new BendSetup(Q.Setups.First());
		}
	}
	public BendSetup[] Setups => Q.Setups.Select((Flux.BendSetup a) => new BendSetup(a)).ToArray();
	/// <summary>
	/// Item2 is the phase of the current step, not the step index. The setter maps the phase back
	/// to the step in that stage with the same phase. Example: frame (2, 3, 0.5) reads as (2, phase
	/// of step 3, 0.5).
	/// </summary>
	public Tuple<int, int, double> SimFrame
	{
		get
		{
			SFrame frame = Q.Frame;
			IBSimStage stage = Q.Stages[frame.Stage];
			return Tuple.Create((int)frame.Stage, (int)stage.Steps[frame.Step].Phase, (double)frame.Lie);
		}
		set
		{
			BSimStage stage = Stages[value.Item1];
			int step = stage.Steps.IndexOf((BSimStep a) => (int)a.Phase == value.Item2);
			Q.Frame = new SFrame(value.Item1, step, value.Item3);
		}
	}
	public int SimStage => Q.Frame.Stage;
	[Rep(649)]
	public BendMachine Machine => new BendMachine(Q.BMachine);
	public string ManualSeqStage
	{
		get => Q.ManualSeqStage;
		set => Q.ManualSeqStage = value;
	}
	public bool NCPictures => Q.Settings.Outputs.BendNCPictures;
	/// <summary>
	/// In the getter, each "No" flag is set when the matching setting is off, and ShowBPunch alone
	/// drives both NoPunch and NoDie. CellComponents, Pallets and BendAids are written by the
	/// setter but never read here, so a read-then-write clears those settings.
	/// </summary>
	public EView ViewMask
	{
		get
		{
			EView eView = EView.Default;
			BendViewSettings view = Q.Settings.View;
			if (view.ShowBMachineFrame.On())
			{
				eView |= EView.MachineFrame;
			}
			if (view.ShowBGMechanism.On())
			{
				eView |= EView.BGMechanism;
			}
			if (view.ShowBRam.On())
			{
				eView |= EView.PunchRam;
			}
			if (view.ShowBDieRail.On())
			{
				eView |= EView.DieRail;
			}
			if (view.ShowBClamps.On())
			{
				eView |= EView.Clamps;
			}
			if (view.ShowBendGuard != EShading.Off)
			{
				eView |= EView.BendGuard;
			}
			if (view.ShowBFloor)
			{
				eView |= EView.Floor;
			}
			if (!view.ShowBendBG.On())
			{
				eView |= EView.NoBG;
			}
			if (!view.ShowBPunch.On())
			{
				eView |= EView.NoPunch | EView.NoDie;
			}
			if (!view.ShowBWorkpiece.On())
			{
				eView |= EView.NoPart;
			}
			if (view.ShowBRobot.On())
			{
				eView |= EView.Robot;
			}
			if (view.ShowBGripper.On())
			{
				eView |= EView.Grippers;
			}
			if (view.ShowBRegripStn.On())
			{
				eView |= EView.RegripStns;
			}
			return eView;
		}
		set
		{
			ApplyView(Q.Settings.View, value);
		}
	}
	public BendTechVM SimVM => BendTechVM.Wrap(Q.SimVM);
	/// <summary>
	/// Passes the flags cast to Flux.EDoFlags, a null third argument, and the underlying setups of
	/// auxSetups, or null when none are given.
	/// </summary>
	public void DoBendTooling(EDoFlags flags, BendSetup[]? auxSetups = null)
	{
		BendTooler.Process(Q, (Flux.EDoFlags)flags, null, auxSetups?.Select(a => a.Q).ToArray());
	}
	/// <summary>
	/// For the surface list at index nbg, maps each finger definition to Finger and every other
	/// definition to Flat.
	/// </summary>
	public EBGSurface[] GetBGSurfaces(int nbg)
	{
		List<EBGSurface> list = new();
		foreach (Flux.BGSurfDef sd in Q.BGSurfaces[nbg])
		{
			list.Add(sd is Flux.FingerBGSurfDef ? EBGSurface.Finger : EBGSurface.Flat);
		}
		return list.ToArray();
	}
	public string[] GetBGSurfNames(int nbg)
	{
		return Q.GetBGSurfNames(nbg).ToArray();
	}
	/// <summary>
	/// When dir is given, the code and report destinations on Q.Settings become dir or null
	/// according to the flags, and they stay that way for later runs. When dir is null, the
	/// existing destinations are kept. The returned sequence is lazy: it reads Q.Outputs and keeps
	/// status-0 entries only when enumerated.
	/// </summary>
	public IEnumerable<string> GenerateOutputs(string? dir = null, EProgOutput options = EProgOutput.All)
	{
		if (dir != null)
		{
			Q.Settings.Outputs.BendCodeDestination = options.HasFlag(EProgOutput.Code) ? dir : null;
			Q.Settings.Outputs.BendRepDestination = options.HasFlag(EProgOutput.Report) ? dir : null;
		}
		Q.GenAllOutputs(true);
		return Q.Outputs.Where(x => x.Status == 0).Select(x => x.OutputFile);
	}
	[Flags]
	public enum EOptimize
	{
		Default = 0
	}
	public enum ESimTransport
	{
		Stop,
		Play,
		PlayOne
	}
	/// <summary>
	/// Bit flags combined with |; Default adds nothing.
	/// </summary>
	[Flags]
	public enum EView
	{
		Default = 0,
		MachineFrame = 1,
		BGMechanism = 2,
		PunchRam = 4,
		DieRail = 8,
		Clamps = 0x10,
		BendGuard = 0x20,
		Floor = 0x40,
		NoBG = 0x80,
		NoPunch = 0x100,
		NoDie = 0x200,
		NoPart = 0x400,
		Robot = 0x800,
		Grippers = 0x1000,
		RegripStns = 0x2000,
		CellComponents = 0x4000,
		Pallets = 0x8000,
		BendAids = 0x10000
	}
	/// <summary>
	/// Checks run in order. An empty list returns OK without optimizing, and any part without a
	/// BendTech gives NotSheetMetalModel. Every machine Id must equal the first part's, or
	/// NeedSameMachine is returned.
	/// </summary>
	public static EResult Optimize(IEnumerable<Part> parts, EOptimize a)
	{
		List<Flux.Part> list = parts.Select((Part b) => b.Q).ToList();
		if (list.Count == 0)
		{
			return EResult.OK;
		}
		if (list.Any((Flux.Part d) => d.BendTech == null))
		{
			return EResult.NotSheetMetalModel;
		}
		string id = ((Flux.Machine)list[0].BendTech.BMachine).Id;
		if (list.Any((Flux.Part e) => ((Flux.Machine)e.BendTech.BMachine).Id != id))
		{
			return EResult.NeedSameMachine;
		}
		BOptimizer.Optimize(list);
		return EResult.OK;
	}
	internal DLDWriter GetDLDWriter() => new DLDWriter(this);
	/// <summary>
	/// Plane entities export through Q; every other entity is taken as E3Flex and exported at the
	/// given lie. Both use the identity transform, and the surfaces are written into a string as
	/// SAT text.
	/// </summary>
	public string GetEntitySAT(int index, double lie)
	{
		Flux.E3Thick e3Thick = Q.Ents[index];
		List<Surface> list = new List<Surface>();
		if (e3Thick is Flux.E3Plane q)
		{
			q.ExportSurfaces(list, Flux.Matrix3.Identity, Q);
		}
		else
		{
			Flux.E3Flex e3Flex = e3Thick as Flux.E3Flex;
			e3Flex.ExportSurfaces(list, Flux.Matrix3.Identity, lie);
		}
		SATWriter sATWriter = new SATWriter(list);
		using StringWriter stringWriter = new StringWriter();
		sATWriter.Write(stringWriter);
		return stringWriter.ToString();
	}
	public void SaveFX(Stream stm)
	{
		stm.SaveFXObject(Q);
	}
	/// <summary>
	/// n picks a setup group by position, with -1 meaning all groups. Unless allBends is set, ops
	/// that cannot process are skipped and do not count toward groups.
	/// </summary>
	public void SetNCIndex(int n, bool allBends = false)
	{
		bool allSetups = n == -1;
		Flux.BendSetup bendSetup = null;
		List<BendOp> list = new List<BendOp>();
		bool mergeBumps = Q.BMachine.CanBump && Sys.ReportFile.IsBlank();
		foreach (Flux.BendOp op in Q.Ops)
		{
			if (!allBends && !op.CanProcess)
			{
				continue;
			}
			if (bendSetup == null)
			{
				bendSetup = op.Setup;
			}
			// Each change of setup steps n down, so ops pass only while n is 0. Example: setups
			// A,A,B,C with n = 1 keep just the B op, since C drives n to -1.
			if (op.Setup != bendSetup)
			{
				bendSetup = op.Setup;
				n--;
			}
			if (!allSetups && n != 0)
			{
				continue;
			}
			// Bump ops expand into several wrappers unless BA.RightAngle is set. With BumpSteps 4
			// this gives (0,1),(1,1),(2,1),(3,1),(4,1) unmerged, or (0,1),(1,3),(4,1) with
			// mergeBumps, which needs a bump-capable machine and a blank Sys.ReportFile.
			if (op.IsBumping)
			{
				if (BA.RightAngle)
				{
					list.Add(new BendOp(op, this, -1, 1));
					continue;
				}
				list.Add(new BendOp(op, this, 0, 1));
				if (mergeBumps)
				{
					list.Add(new BendOp(op, this, 1, op.BumpSteps - 1));
				}
				else
				{
					for (int i = 1; i < op.BumpSteps; i++)
					{
						list.Add(new BendOp(op, this, i, 1));
					}
				}
				list.Add(new BendOp(op, this, op.BumpSteps, 1));
			}
			else
			{
				list.Add(new BendOp(op, this, -1, 1));
			}
		}
		// SeqNo is the position in the final list. ACBRefBend stores the position, plus one, of
		// the wrapper over the referenced op in Q.Ops.
		for (int j = 0; j < list.Count; j++)
		{
			list[j].SeqNo = j;
			Flux.BendOp q = list[j].Q;
			if (q.ACBMode == Flux.EACBMode.CalcRefBend)
			{
				Flux.BendOp bref = Q.Ops[q.ACB.RefBend];
				list[j].ACBRefBend = list.IndexOf((BendOp a) => a.Q == bref) + 1;
			}
			if (j <= 0)
			{
				continue;
			}
			int no = list[j - 1].No;
			int no2 = list[j].No;
			// A wrapper continues the previous one when its No is equal or one greater.
			if (no == no2 || no + 1 == no2)
			{
				list[j].Continuation = true;
			}
		}
		mOps = list.ToArray();
	}
	/// <summary>
	/// Play or PlayOne starts only when stopped; a play request while running changes nothing. Stop
	/// acts only when running, and it drops stopNotify without calling it, unlike SimFinished.
	/// </summary>
	public void SimTransport(ESimTransport type, double speedFactor, Action stopNotify)
	{
		bool running = mTransport != ESimTransport.Stop;
		if (type == ESimTransport.Play || type == ESimTransport.PlayOne)
		{
			if (!running)
			{
				SFrame frame = Q.Frame;
				// A frame on the last stage past step 4 rewinds to the start, and one at step 9
				// with lie over 0.5 moves to the next stage through Wrap.
				if (frame.Stage == Q.Ops.Count - 1 && frame.Step > 4)
				{
					Q.Frame = frame = new SFrame(0, 0, 0.0);
				}
				if (frame.Step == 9 && frame.Lie > 0.5)
				{
					Q.Frame = frame = new SFrame(((int)frame.Stage).Wrap(Q.Ops.Count, 1), 0, 0.0);
				}
				mStopNotify = stopNotify;
				mSimClock = (mSimClockMax = 0.0);
				// The speed factor is floored at 0.1.
				mSpeedFactor = Math.Max(speedFactor, 0.1);
				mSteps = Q.SimOp.TimeStudy.ToArray();
				// The clock starts at the time of all phases before the current step, plus lie
				// times the current phase's time; the max is the total. Example: times 2, 3, 5
				// with the frame at the second phase and lie 0.4 give clock 3.2 and a max just
				// under 10.
				foreach (Flux.BendOp.TimeStep timeStep in mSteps)
				{
					if (frame.Step > (int)timeStep.Phase)
					{
						mSimClock += timeStep.Time;
					}
					if (frame.Step == (int)timeStep.Phase)
					{
						mSimClock += frame.Lie * timeStep.Time;
					}
					mSimClockMax += timeStep.Time;
				}
				// Kept just below the total so that reaching the end triggers the advance in
				// NextFrame, while any clock under it still falls inside the last phase there.
				mSimClockMax -= 1E-06;
				Lux.StartContinuousRender(NextFrame);
				mTransport = type;
			}
		}
		if (type == ESimTransport.Stop & running)
		{
			mStopNotify = null;
			Lux.StopContinuousRender(NextFrame);
			mTransport = type;
		}
	}
	/// <summary>
	/// Local Get maps a set flag to Solid and a clear one to Off; the Robot flag drives both the
	/// robot and its rail.
	/// </summary>
	internal static void ApplyView(BendViewSettings set, EView view)
	{
		EShading Get(EView mask)
		{
			if ((view & mask) == 0)
			{
				return EShading.Off;
			}
			return EShading.Solid;
		}
		set.ShowBMachineFrame = Get(EView.MachineFrame);
		set.ShowBGMechanism = Get(EView.BGMechanism);
		set.ShowBRam = Get(EView.PunchRam);
		set.ShowBDieRail = Get(EView.DieRail);
		set.ShowBClamps = Get(EView.Clamps);
		set.ShowBendGuard = Get(EView.BendGuard);
		set.ShowBFloor = view.HasFlag(EView.Floor);
		set.ShowBendBG = (view.HasFlag(EView.NoBG) ? EShading.Off : EShading.Solid);
		set.ShowBPunch = (view.HasFlag(EView.NoPunch) ? EShading.Off : EShading.Solid);
		// Assigned from the NoDie flag negated, like the neighbouring settings.
		set.ShowBDie = !view.HasFlag(EView.NoDie);
		set.ShowBWorkpiece = (view.HasFlag(EView.NoPart) ? EShading.Off : EShading.Solid);
		set.ShowBRobot = (set.ShowBRobotRail = Get(EView.Robot));
		set.ShowBRegripStn = Get(EView.RegripStns);
		set.ShowBGripper = Get(EView.Grippers);
		set.ShowBCellComponents = view.HasFlag(EView.CellComponents);
		set.ShowBPallets = view.HasFlag(EView.Pallets);
		set.ShowBendAid = Get(EView.BendAids);
	}
	/// <summary>
	/// Called each render tick. Elapsed seconds times the speed factor times 30 is added to the
	/// clock. Example: 0.02 s at factor 1 adds 0.6.
	/// </summary>
	private void NextFrame(double elapsedSeconds)
	{
		mSimClock += elapsedSeconds * mSpeedFactor * 30.0;
		if (mSimClock >= mSimClockMax)
		{
			if (mTransport == ESimTransport.PlayOne)
			{
				SimFinished();
				return;
			}
			int seqNo = Q.SimOp.SeqNo;
			if (seqNo >= Q.Ops.Count - 1)
			{
				SimFinished();
				return;
			}
			Q.Frame = new SFrame(seqNo + 1);
			mSteps = Q.SimOp.TimeStudy.ToArray();
			mSimClock = 0.0;
			mSimClockMax = mSteps.Sum((Flux.BendOp.TimeStep a) => a.Time) - 1E-06;
		}
		double clock = mSimClock;
		// Subtracts phase times until the clock falls inside one phase, then sets that phase with
		// the remaining fraction as lie. Example: times 2, 3, 5 and clock 3.2 give the second
		// phase, lie 0.4.
		foreach (Flux.BendOp.TimeStep timeStep in mSteps)
		{
			if (clock < timeStep.Time)
			{
				Q.Frame = new SFrame(Q.Frame.Stage, (int)timeStep.Phase, clock / timeStep.Time);
				break;
			}
			clock -= timeStep.Time;
		}
	}
	/// <summary>
	/// Forwards Q's changes with the EProp name as the property name; skipped when nobody has
	/// subscribed.
	/// </summary>
	private void OnTechPropChanged(object sender, EProp prop)
	{
		if (mPropChanged == null)
		{
			return;
		}
		string text = prop.ToString();
		if (prop == EProp.CurrentBend)
		{
			text = "CurrentBend";
		}
		mPropChanged(this, new PropertyChangedEventArgs(text));
	}
	/// <summary>
	/// Calls stopNotify and then clears it, so it fires once per run.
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

	public override string ToString()
	{
		return Q.ToString();
	}

	public override int GetHashCode()
	{
		return Q.GetHashCode();
	}

	/// <summary>
	/// Two wrappers are equal when they wrap equal Flux objects, since Wrap can hand out several
	/// wrappers for one tech.
	/// </summary>
	public override bool Equals(object obj)
	{
		return obj is BendTech bendTech && bendTech.Q.Equals(Q);
	}

	/// <summary>
	/// Built fresh on each read, with one wrapped array per surface list.
	/// </summary>
	public IReadOnlyList<BGSurfDef[]> BGSurfaces => Q.BGSurfaces.Select((Flux.BGSurfDef[] a) => a.Select(BGSurfDef.Wrap).ToArray()).ToList();

	public Bound3 Bound => new Bound3(Q.Bound);

	public bool CodeDirty
	{
		get => Q.CodeDirty;
		set => Q.CodeDirty = value;
	}

	public int ErrorCount => Q.ErrorCount;

	public BToolList Inventory
	{
		get => BToolList.Wrap(Q.Inventory);
		set => Q.Inventory = value?.Q;
	}

	public bool IsHalfTandem => Q.IsHalfTandem;

	public bool IsSequenceLocked
	{
		get => Q.IsSequenceLocked;
		set => Q.IsSequenceLocked = value;
	}

	public int NCCount => Q.NCCount;

	public int NCIndex => Q.NCIndex;

	public bool NoGAPAdjust
	{
		get => Q.NoGAPAdjust;
		set => Q.NoGAPAdjust = value;
	}

	public bool OverbendBNC
	{
		get => Q.OverbendBNC;
		set => Q.OverbendBNC = value;
	}

	public bool Robotic => Q.Robotic;

	public string SequenceSign
	{
		get => Q.SequenceSign;
		set => Q.SequenceSign = value;
	}

	public Mechanism SimMechanism => Mechanism.Wrap(Q.SimMechanism);

	public double Thickness => Q.Thickness;

	public int WarningCount => Q.WarningCount;

	public void Dump(TextWriter w)
	{
		Q.Dump(w);
	}
}
