using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Flux.Internal;

namespace Flux
{
internal class BendToolerHint
{
public BendToolerHint(BendOp op)
{
	Op = op;
}

#region favor points
//favoured component
private const uint SZDieAngle = 0x10000000;   //special tooling available
private const uint SOffCenterZDie = 0x8000000;   //off center Z die
private const uint SAdapterMatch = 0x4000000;   //adapter match: host requires adapter-punch matching

private const uint SNoAdapters = 0x2000000;   //punch/die has no adapters, uses radius and blade holders directly
private const uint SNameMatch = 0x1000000;   //name match for explicitly specified tools

//based on tonnage
private const uint STonnage = 0x800000;  //favor non overloaded tools

//internal safety factor
public const uint  SPriority = 0x100000;  //favor less penalized components

//component properties- by tool
private const uint SI0HemDie = 0x20000;   //favor i0 die for best priority i0 punch
private const uint SHemPunch = 0x20000;   //favor hem punches during hem
private const uint SHemBlockPos = 0x10000;   //favor hem blocks with a non-zero hold-down height 
private const uint SACBAvailable = 0x10000;   //favor ACB ready punches during imprinting

//component properties- by op
private const uint SFrontHem = 0x9000;    //hem on the front leg
private const uint SRearHem  = 0x8000;    //hem on the rear leg

private const uint SVWidth = 0x1000;  //closeness of die vwidth to op (level 7)
private const uint SPunchRadius = 0x1000 ;  //closeness of punch radius to op  (level 7)

private const uint SZBendGap = 0x1000;  //closeness of Z bend peak gap to die height

private const uint SDieAngle = 0x100;   //closeness of specified die angle to die 
private const uint SSamePunchH = 0x100;   //mark punches of the same height as preferred (coarse categorization that needs to stay coarser than the punch angle or radius categories)

private const uint SPunchAngle = 0x10;        //closeness of punch angle to op 

private const uint SDieRadius = 0x10;   //closeness of die radius to op 
private const uint SHeight = 0x01;  //fine tune punch or die height
#endregion

Nullable<bool> mHasFlatDie, mHasHemDie;
public  bool HasAnyFlatDie => mHasFlatDie ??= Dies.Any(a => a.Tool.IsFlatDie);
public  bool HasAnyHemDie => mHasHemDie ??= Dies.Any(a => a.Tool.SplFlavor is BTool.ESplFlavor.I0HemDie or BTool.ESplFlavor.SelfHemDie or BTool.ESplFlavor.SpringHem);

private HashSet<BToolTuple> mToolHash = new HashSet<BToolTuple>();
private HashSet<int> mToolHeightCodes = new HashSet<int>();    //we score height code matches even higher than actual tool exact matches
public readonly BendOp Op;
List<BToolTuple> mDies;
//collision computation may set this flag to prevent undercuts during op retry due to collision with the current set of dies
public bool CollisionOKDuringRetry;
public bool BumpSequence;
public bool MultiPieceDie;
public bool MultiPiecePunch;
/// <summary>classifies punch/ die options for Op</summary>
/// <remarks>First in the Op lifecycle. Attempt to short-list only the most feasible</remarks>
/// <exception cref="FluxException">Inventory has no die</exception>
public List<BToolTuple> Dies { get {

	if (mDies != null)
		return mDies;

	var tech = Op.Owner;
	var machine = tech.BMachine;
	var tools = tech.Inventory.Tools.ToArray();

	var think = !tech.Settings.IgnoreBToolHints;
	var penalize = tech.Settings.CheckBToolOverload;
	mDies = new List<BToolTuple>();

	var adapters = tools.OfType<BAdapter>().Where(a => !a.IsUpperAdapter && machine.CanUse(a)).OrderBy(a => a.Height).ToList();
	foreach (var die in Op.SuggestDies(tech.Inventory, false))
	{
		//The only tool valid as die for HemBlock is Hem Block
		if (Op.IsHem && die.IsHemBlock)
			mDies.Add(new BToolTuple(die));
		else if (machine.CanUse(die))
			mDies.Add(new BToolTuple(die));

		foreach (var adapter in adapters.Where(a => a.CanHold(die)))
		{
			// Pneumatic hem holders skip hem, hem block and flat dies.
			if (adapter.IsPneumaticHemHolder && (die.IsSpringHemDie || die.IsSelfHemDie || die.IsI0HemDie || die.IsHemBlock || die.IsFlatDie))
				continue;   //tsoplugin does not handle it yet

			mDies.Add(new BToolTuple(die) { Adapters = [adapter] });    //create one entry per holder
		}
	}

	double hdieRadius = 0, hdieAngle = 0, hdieVwidth = 0;
	double radius = 100;
	Match m;
	if (Op.SuggestedDie != null && !Op.IsZBend && think)
	{
		m = sDiePattern.Match(Op.SuggestedDie);
		if (m.Success)
		{
			hdieVwidth = m.Groups[1].Value.ToDouble();
			hdieRadius = m.Groups[5].Value.ToDouble();
			hdieAngle = m.Groups[3].Value.ToDouble();
		}
		else
		{
			m = sDiePattern2.Match(Op.SuggestedDie);
			if (m.Success)
			{
				hdieVwidth = m.Groups[1].Value.ToDouble();
				hdieAngle = m.Groups[3].Value.ToDouble();
			}
		}
		//verify dimensions are compliant with the bending routines
		if (hdieVwidth > 0)
		{
			tech.BendCalc.GetDieVRange(tech.Thickness, out var vmin, out var vmax);
			// A width parsed from the suggested name is discarded unless it lies within the
			// calculator's V range, with a 0.1 tolerance. The suggested width then falls back to
			// the computed one.
			if (hdieVwidth < vmin - 0.1 || hdieVwidth > vmax + 0.1)
				hdieVwidth = 0;
		}
	}

	if (hdieVwidth.IsZero())
		hdieVwidth = tech.BendCalc.SuggestDieWidth(tech.Thickness, Op.Radius, Op.IntAngle);

	double[] zbendThreshold = { 0.1, 0.3, 1, 2, 4, 6 };
	// The last two thresholds scale with the target width. A target of 16 gives {0.1, 1, 4, 8}, so
	// wider dies tolerate larger absolute misses.
	double[] vWidthThreshold = { 0.1, 1, hdieVwidth * 0.25, hdieVwidth * 0.5 };
	double[] axisRadiusThreshold = { 0.1, 1 };
	double[] heightThreshold = { 10, 25, 50 };

	//over generosity allows the engine to place hems penalty wise best
	uint frontFavor = SFrontHem, rearFavor = SRearHem;
	// With rear hem preference, the front and rear favours are swapped so that the preferred leg
	// gets 0x9000.
	if (tech.Settings.HemPosition == Sheaf.EHemPosition.Rear)
		(frontFavor, rearFavor) = (rearFavor, frontFavor);  //switch
	bool hasWingDies = false, hasAnyOtherDies = false;
	bool hasSpringDies = false, hasAnyOtherHems = false;
	bool hasHems = tech.Ops.Any(a => !a.IsSkipped && a.IsHem);
	var hemPos = tech.Settings.HemPosition;

	foreach(BToolTuple tup in mDies)
	{
		uint score = 0;
		// Score layout, high to low: favoured component flags, name match, tonnage, priority (bits
		// 0x100000 to 0x700000), tool and op properties, then height in the low bits. A flag in a
		// higher bit outranks any sum of the lower ones, as long as each lower field stays within
		// its own width.
		BDie die = (BDie)tup.Tool;
		if (die.IsWingDie)
			hasWingDies = true;
		else
			hasAnyOtherDies = true;

		if (die.IsSpringHemDie)
			hasSpringDies = true;
		else
			hasAnyOtherHems = true;

		if (Op.SuggestedDie != null && think && die.NameMatch(Op.SuggestedDie))
			score |= SNameMatch;

		var npenalty = tup.Tool.NPenalty.Clamp(0, 7);
		if (tup.Adapters.IsBlank() || tup.Adapters.Last().IsRadiusHolder || tup.Adapters.Last().IsBladeHolder)
			score |= SNoAdapters;
		else if (tup.Adapters[0].IsDVHolder)
			npenalty = 7;

		// NPenalty is clamped to 0..7, so the priority field spans 0..0x700000 and stays below
		// STonnage. For example, NPenalty 2 gives 5 * 0x100000 = 0x500000. A DV holder forces the
		// penalty to 7, which makes its field zero.
		score |= (uint)(7 - npenalty) * SPriority;

		//component favors- at op level
		if (hasHems)
		{
			if (hemPos == Sheaf.EHemPosition.Center && die.SplFlavor == BTool.ESplFlavor.I0HemDie)
				score |= SI0HemDie;
			
			if (die.HemBlockMountPos > 0.1)
				score |= SHemBlockPos;
		}

		if (Op.IsZBend)
		{
			//pick special tools for z bend die
			score &= ~SNoAdapters;	//remove any sub optimal settings here
			var delta = Op.ZBendPeakGap;
			double zref = 0;
			if (die.IsZBendDie)
				zref = die.SplParams[0];
			score |= DieCloseness(delta, zref, zbendThreshold) * SZBendGap;

			if (Op.IntAngle.R2D().EQ(die.Angle, 10))
				score |= SZDieAngle;

			if (delta <= 15) //safe but not perfect formula for horizontally distant Z bends
			{
				if (adapters.Any(a => !a.YShift.IsZero()))	//die shifting available
				{
					if (tup.Adapters != null && !tup.Adapters[0].YShift.IsZero())
						score |= SOffCenterZDie;
				}
			}
		}
		else if (Op.IsHem)
		{
			if (die.IsHemBlock && die.SplParams[0] <= 0)
				score |= frontFavor;
			else
				score |= rearFavor;
		}
		else
		{
			if (!die.IsWingDie)
				score |= DieCloseness(hdieVwidth, die.VWidth, vWidthThreshold) * SVWidth;
			if (!hdieAngle.IsZero() && hdieAngle.EQ(die.Angle, 1))
				score |= SDieAngle | SDieAngle << 3;	//fairly high weight on this one
			else if (die.Angle < 40)
				score |= SDieAngle << 3;

			if (!hdieRadius.IsZero())
				score |= DieCloseness(hdieRadius, die.Radius, axisRadiusThreshold) * SDieRadius;
		}

		//heavy sacrifice to prevent tonnage overload
		if (Op.Kind == EBendKind.AirBend && penalize)
		{
			// Load is evaluated over a 1000 length with this die's geometry and compared with its
			// MaxLoad, using a 0.1 tolerance.
			var load = tech.BendCalc.GetBendStaples(tech.Owner, tech.Thickness, 1000, Math.PI - Op.EndTurnAngle, 1, 30, die.VWidth, die.Radius, die.Angle, EBendKind.AirBend).Force;
			if (load <= die.MaxLoad + 0.1)
				score |= STonnage;
		}

		//component favors- at BTool level
		score |= DieCloseness(radius, die.Height, heightThreshold);

		// At a non-center hem position, an I0 hem die is zeroed unless it was explicitly named, so
		// it sorts last.
		if(die.SplFlavor == BTool.ESplFlavor.I0HemDie && hemPos != Sheaf.EHemPosition.Center && (score & SNameMatch) == 0)
			score = 0;	//we don't want i0 die to mess up closed loop with free length

		tup.Score = score;
	}

	//legacy requirement to resolve mix matches of spring and wing dies before also using them as punch in a hem op
	if (hasAnyOtherDies && hasWingDies)
		mDies.RemoveIf(a => a.Tool.IsWingDie && (a.Score & SNameMatch) == 0);

	//hide spring hem dies from standard bend ops (which are not hem ops)
	if (hasAnyOtherHems && hasSpringDies)
		mDies.RemoveIf(a => a.Tool.IsSpringHemDie && (a.Score & SNameMatch) == 0);

	if(Op.DieHolderHint != null)
		mDies = mDies.Where(a => a.Adapters != null && a.Adapters.Any(b => b.Name.StartsWithIC(Op.DieHolderHint))).ToList();

	if (!BA.BoostCmd.IsBlank() && Op.IsZBend)
	{
		// SNameMatch is set only when SuggestedDie is non-null, so StartsWith here never sees
		// null.
		if (mDies.Any(a => (a.Score & SNameMatch) != 0) && !Op.SuggestedDie.StartsWith("ZBR")) //editor has specified a die 
		{
			//lets block one-sided bend ops from using explicit settings for z bends to avoid single hit on zdie
			mDies.ForEach(a => a.Score &= ~SOffCenterZDie);
		}
	}
	BoostFilter(mDies, Op.SuggestedDie);

	mToolHash.AddRange(mDies);
	mToolHeightCodes.AddRange(mDies.Select(a => a.HeightCode));
	mDies.Sort();

	return mDies; } set {

	// Replacing the die list invalidates the cached flat and hem die answers.
	mDies = value;
	mHasHemDie = mHasFlatDie = null;
} }

float mMaxEarNotch = Single.NaN;
public float NeedsEarNotch = Single.NaN;
public float MaxEarNotch
{
	get
	{
		// NaN marks the value as not computed. It stays NaN while there are no punches.
		if (mMaxEarNotch.IsNaN() && Punches.Any())
			mMaxEarNotch = Punches.Max(a => ((BPunch)a.Tool).EarNotchWidth);
		return mMaxEarNotch;
	}
}

public bool DieCollided;
public double DieHeight;
public bool ExtendedDie;
public bool ExtendedPunch;

List<BToolTuple> mPunches;
public bool PunchCollided;
//it's used during collision detection
public BToolTuple PunchSetUsed;
public int TmpPenalty;
public bool CantPlaceBGByFlipping;
public bool FlipOpAndPunchTogether;

/// <summary>classifies punch/ die options for Op</summary>
/// <remarks>Second in the Op lifecycle. Attempt to short-list only the most feasible</remarks>
/// <exception cref="FluxException">Inventory has no die</exception>
public List<BToolTuple> Punches { get {
	if (mPunches != null)
		return mPunches;

	var tech = Op.Owner;
	var machine = tech.BMachine;
	var tools = tech.Inventory.Tools.ToArray();

	var deep = machine.OpenHeight;
	// Punch stacks must fit strictly below the open height less the shortest die stack. This reads
	// Dies, so the die list is always built before the punch list.
	if(Dies.Count > 0)
		deep -= Dies.Min(a => a.TotalHeight);

	mPunches = new List<BToolTuple>();

	var think = !tech.Settings.IgnoreBToolHints;
	var penalize = tech.Settings.CheckBToolOverload;
	var tryDisks = tech.PreferDiskACB;

	var adapters = tools.OfType<BAdapter>().Where(a => a.IsUpperAdapter && machine.CanUse(a)).OrderBy(a => a.Height).ToList();

	foreach (var punch in Op.SuggestPunches(tech.Inventory, false))
	{
		if(machine.CanUse(punch) && punch.Height < deep)
			mPunches.Add(new BToolTuple(punch));

		// Pass 2 relaxes CanHold and runs only when pass 1 produced no holder that fits.
		for (int pass = 1; pass <= 2; pass++)
		{
			bool added = false;
			foreach(var adapter in adapters.Where(a => a.CanHold(punch, pass == 2)))
			{
				var holder = adapter;
				// When H308 holders differ in penalty, the lowest-penalty one replaces this
				// adapter if it can hold the punch. This can add the same holder more than once.
				if(adapter.BottomValency.IsH308())
				{
					//don't filter H345 adapters, they are checked in D01 sheets only, while available H308 adapters are checked in both
					var superior = adapters.Where(a => a.BottomValency.IsH308()).ToList();
					if(!superior.Select(a => a.NPenalty).AllSame())
					{
						holder = superior.MinBy(a => a.NPenalty);
						if(!holder.CanHold(punch, true))
							holder = adapter;
					}
				}

				var tup = new BToolTuple(punch) {Adapters = [holder]};    //create one entry per holder
				if(tup.TotalHeight < deep)
				{
					mPunches.Add(tup);
					added = true;
				}
			}
			if(added) //no need of pass 1-upperprofileoffset punches
				break;
		}
	}


	//minimum safe angle and highest safe vwidth
	double punchRadius = Math.Max(Op.Radius, tech.Thickness);
	double hpunchRadius = 0, hpunchAngle = 0, hpunchHeight = machine.OpenHeight > 400 ? 180 : 120;
	Match m;
	if (Op.SuggestedPunch != null && !Op.IsZBend && think)
	{
		m = sPunchPattern.Match(Op.SuggestedPunch);
		if (m.Success)
		{
			hpunchRadius = m.Groups[1].Value.ToDouble();
			hpunchAngle = m.Groups[3].Value.ToDouble();
			hpunchHeight = m.Groups[5].Value.ToDouble();
		}
	}

	if (hpunchRadius.IsZero())
	{
		if (Op.IsLargeR && !Op.IsBumping)
		{
			hpunchRadius = punchRadius;
			// The extra 0.2 lets punches slightly larger than the bend radius still count as
			// undersized.
			punchRadius += 0.2; //allow spring back at 90 deg
		}
		else
			hpunchRadius = tech.BendCalc.SuggestPunchRadius(tech.Thickness);
	}

	double[] zbendThreshold = { 0.1, 0.3, 1, 2, 4, 6 };
	double[] punchThreshold = { 0.1, 0.6, 1.1, 2.2 };
	double[] punchAngleTresh = { 1, 5 };
	double[] heightThreshold = { 10, 25, 50 };

	//over generosity allows the engine to place hems penalty wise best
	bool hasHems = tech.Ops.Any(a => a.IsHem);
	var hemPos = tech.Settings.HemPosition;
	List<BToolTuple> pi0hpun = new List<BToolTuple>();	//priority i0 hem punches

	//scalar punches for thin sheet with rather acute angle bending will struggle to find V offset due to Punch angle aberrations
	if(tech.Thickness <= 3.6 && hpunchAngle.IsZero() && !Op.IsZBend && !Op.IsHem && Dies.Count > 0 &&  Dies[0].Tool.GetAngle() < 40)
		hpunchAngle = 30;

	foreach (var tup in mPunches)
	{
		uint score = 0;
		BPunch punch = (BPunch)tup.Tool;

		//legacy behavior
		if (Op.SuggestedPunch != null && think)
		{
			if (punch.NameMatch(Op.SuggestedPunch))
				score += SNameMatch;
			if (machine.NeedsHolder(Op.SuggestedPunch) && tup.Adapters != null && tup.Adapters[0].TopValency != tup.Adapters[0].BottomValency)
				score |= SAdapterMatch;
		}

		if (tup.Adapters == null)
			score |= SNoAdapters;
		else
		{
			var lastAdapter = tup.Adapters.Final();
			if (lastAdapter.IsRadiusHolder)
				score |= SNoAdapters;
			else if (lastAdapter.IsBladeHolder && (lastAdapter.NPenalty < 2 || tup.Tool.NPenalty < 2))  //premium blades
				score |= SNoAdapters;
		}

		score |= (uint)(7 - tup.Tool.NPenalty.Clamp(0, 7)) * SPriority;

		//component favors- at op level
		if (hasHems)
		{
			if (hemPos == Sheaf.EHemPosition.Center && punch.SplFlavor == BTool.ESplFlavor.I0HemPunch)
				score |= SHemPunch;
			else if (punch.IsHemPunch)
				score |= SHemPunch;
		}

		if (tryDisks && punch.SensorPairs.Length != 0)
			score += SACBAvailable;

		if (Op.IsZBend)
		{
			var delta = Op.ZBendPeakGap;
			double zref = 0;
			if (punch.IsZBendPunch)
				zref = punch.SplParams[0];
			score |= PunchCloseness(delta, zref, zbendThreshold) * SZBendGap;
		}
		else if (!hpunchRadius.IsZero() && punch.Radius < punchRadius - 0.1)
		{
			if (Op.IsLargeR)
			{
				//1..2 if punch.Radius is 0..Thickness/2 or
				//2..3 if punch.R is 0.2..(Thickness+0.2)/2
				//leverage is projected to 1..15
				uint leverage = (uint)(punch.Radius / punchRadius * 15.5).Clamp(1, 15);
				score |= leverage * SPunchRadius;
			}
			else
				score |= PunchCloseness(hpunchRadius, punch.Radius, punchThreshold) * SPunchRadius;
		}

		//component favors- at BTool level

		//both tall and short punches are allowed; just favor the top few choices; this allows better filtering of pi0 punches
		//technically pi0 should come out top priority but we are anyway only filtering out the tiny outliers and not show the
		//whole set
		var sameHeightCount = (uint)mPunches.Count(a => a.TotalHeight.EQ(tup.TotalHeight, 1)).Clamp(1, 15);
		score += SSamePunchH * sameHeightCount;

		if (!hpunchAngle.IsZero())
			score |= PunchCloseness(hpunchAngle, punch.Angle, punchAngleTresh) * SPunchAngle;
		score |= PunchCloseness(hpunchHeight, punch.Height, heightThreshold);

		//heavy sacrifice to prevent tonnage overload
		if (Op.Kind == EBendKind.AirBend && penalize && Dies.Count > 0)
		{
			// Punch tonnage is checked against the best-ranked die, because Dies is already
			// sorted.
			BDie die = (BDie)Dies[0].Tool;
			var load = tech.BendCalc.GetBendStaples(tech.Owner, tech.Thickness, 1000, Math.PI - Op.EndTurnAngle, 1, 30, die.VWidth, die.Radius, die.Angle, EBendKind.AirBend).Force;
			if (load <= punch.MaxLoad + 0.1)
				score |= STonnage;
		}

		if (punch.SplFlavor == BTool.ESplFlavor.I0HemPunch && hemPos != Sheaf.EHemPosition.Center)
			pi0hpun.Add(tup);

		tup.Score = score;
	}

	if(Op.PunchHolderHint != null)
		mPunches = mPunches.Where(a => a.Adapters != null && a.Adapters.Any(b => b.Name.StartsWithIC(Op.PunchHolderHint))).ToList();

	BoostFilter(mPunches, Op.SuggestedPunch);

	mToolHash.AddRange(mPunches);
	mToolHeightCodes.AddRange(mPunches.Select(a => a.HeightCode));

	//at this stage, make sure highest priority punch i0 punches are not getting filtered out, but lower priority ones are
	if(hemPos != Sheaf.EHemPosition.Center && !pi0hpun.IsBlank())
	{
		var bestPriority = pi0hpun.Min(a => a.Priority);
		if(mPunches.Any(a => a.Tool.SplFlavor != BTool.ESplFlavor.I0HemPunch && a.Priority <= bestPriority))
			pi0hpun.ForEach(a => a.Score = 0);
	}

	mPunches.Sort();

	return mPunches; } set {
	mPunches = value;
} }

public bool TryFlippingOp = true;


Nullable<bool> mTryExtendedTooling;
public  bool TryExtendedTooling
{
	get
	{
		if(!mTryExtendedTooling.HasValue)
		{
			// This getter also settles mTryShrinkingPunch, which TryShrinkingPunch relies on.
			mTryShrinkingPunch = false;
			// The similar-radius ops considered are only those sequenced before this op.
			var prev = Op.Owner.Ops.Take(Op.SeqNo).Where(a => a.SimilarRadius(Op)).ToList();
			if(prev.Count == 0)
			{
				mTryExtendedTooling = false;	//no reference
				return false;
			}

			//find longest match with super set qualities
			double longest = prev.Max(a => a.XFullSpan.Length);
			if(longest < Op.XFullSpan.Length + 1)
			{
				mTryExtendedTooling = false;	//no superset yet
				return false;
			}
			// Half the longest earlier span, less the shortening allowance. For example, 400 long
			// with an allowance of 5 gives 195 on each side of the mid.
			longest = longest / 2 - Op.Settings.BendToolShorterBy;
			int prohibitFL = 0;
			DRange span = Op.XFullSpan;
			var shaveoff = Op.Settings.BendToolShorterBy;
			foreach(Bound2 bb in Op.Y0Shadow)
			{
				if(bb.XMax < span.Mid - longest || bb.XMin > span.Mid + longest || bb.YMin > 15) //irrelevant box
					continue;

				if(bb.XMin >= span.Min + shaveoff && bb.XMax <= span.Max - shaveoff)
					continue;	//no point boxing towards edge, delegated to shrinking decision

				// Bit 1 marks a blocking box left of the mid and bit 2 one on the right. Extended
				// tooling is allowed unless both sides are blocked.
				if((bb.XMin + bb.XMax)/2 < span.Mid)
					prohibitFL |= 1;
				else
					prohibitFL |= 2;
				if(prohibitFL == 3)
					break;
			}
			mTryExtendedTooling = prohibitFL != 3;
		}
		return mTryExtendedTooling.Value;
	}
}

Nullable<bool> mTryShrinkingPunch;
public  bool TryShrinkingPunch { get
{
	//force evaluate this other property first
	_ = TryExtendedTooling;
	return mTryShrinkingPunch!.Value;
}}


Bound2[] mY0Shadow;
Bound2 mY0ShadowUnion;
public  Bound2 Y0ShadowUnion
{
	get
	{
		var shadow = Op.Y0Shadow;
		// Compares by reference, so the union is rebuilt only when Op returns a different array.
		if(shadow != mY0Shadow)
		{
			mY0Shadow = shadow;
			mY0ShadowUnion = new Bound2(shadow);
		}
		return mY0ShadowUnion;
	}
}


private void BoostFilter(List<BToolTuple> tools, string spec)
{
	if(spec.IsBlank())
		return;

	// Outside debug mode, filtering applies only for the listed boost commands.
	if(!Debug.GetBool(EDbg.FluxDBG))
	{
		//this feature should not affect anything in heads or normal mode
		if(BA.BoostCmd.IsBlank())
			return;

		switch(BA.BoostCmd.ToUpper())
		{
			case "AUTOCOMPUTE":
			case "INTERACTIVE":
			case "CHANGEMACHINE":
			case "TSOBATCH":
				break;
			default: return;
		}
	}

	// Names are compared with spaces removed and in upper case, so the spec is normalised the same
	// way here.
	spec = spec.Replace(" ", "").ToUpper();

	var hits = new List<BToolTuple>();
	double vwidth = 0, angle = 0, radius = 0;
	bool? coining = null;
	setFromRegex();
	bool matchedGroup = false;
	// An exact full-name match keeps that entry plus every tool of another kind, then stops.
	// Short-name or group matches replace any parameter hits collected so far. After the first
	// group match, only further group matches are added.
	foreach (var tup in tools)
	{
		var tool = tup.Tool;
		if (tool.Name.Replace(" ","").ToUpper() == spec)
		{
			hits.Clear();
			hits.Add(tup);
			hits.AddRange(tools.Where(a => a.Tool.Kind != tool.Kind));
			break;
		}


		if(tool.ShortName.Replace(" ","").ToUpper() == spec || (tool.AltToolGroup ?? "").Replace(" ","").ToUpper() == spec || (tool.ToolGroup ?? "").Replace(" ","").ToUpper() == spec )
		{
			if(!matchedGroup)
			{
				hits.Clear();
				matchedGroup = true;
			}
			hits.Add(tup);
			continue;
		}
		else if(matchedGroup)
			continue;
		if(tool is BDie die)
		{
			if(coining != null && die.IsCoining != coining)
				continue;
			if(vwidth > 0 && !vwidth.EQ(die.VWidth, 0.1) || angle > 0 && !angle.EQ(die.Angle, 1))
				continue;
			if(radius > 0 && !radius.EQ(die.Radius, 0.1))
				continue;
		}
		else if(tool is BPunch punch)
		{
			if(coining != null && punch.IsCoining != coining)
				continue;
			if(radius > 0 && !radius.EQ(punch.Radius, 0.1))
				continue;
		}
		else
			continue;

		hits.Add(tup);
	}
	// When the boost filter is active and nothing matches, the list ends up empty.
	tools.Clear();
	tools.AddRange(hits);


	// Patterns are tried from most to least specific, and the first match wins. With W90 and no
	// radius, the tool is treated as a coining request instead of an angle.
	void setFromRegex()
	{
		Regex r = new Regex("EVG(\\d+(\\.\\d+)?)W(\\d+(\\.\\d+)?)R(\\d+(\\.\\d+)?)");
		var m = r.Match(spec);
		if(m.Success)
		{
			vwidth = m.Groups[1].Value.ToDouble();
			angle = m.Groups[3].Value.ToDouble();
			radius = m.Groups[5].Value.ToDouble();
			return;
		}
		r = new Regex("EVG(\\d+(\\.\\d+)?)W(\\d+(\\.\\d+)?)");
		m = r.Match(spec);
		if(m.Success)
		{
			vwidth = m.Groups[1].Value.ToDouble();
			if(m.Groups[3].Value == "90")
				coining = true;
			else
				angle = m.Groups[3].Value.ToDouble();
			return;
		}

		r = new Regex("EVG(\\d+(\\.\\d+)?)");
		m = r.Match(spec);
		if(m.Success)
		{
			vwidth = m.Groups[1].Value.ToDouble();
			return;
		}
		r = new Regex("OWR(\\d+(\\.\\d+)?)P");
		m = r.Match(spec);
		if(m.Success)
		{
			radius = m.Groups[1].Value.ToDouble();
			coining = true;
			return;
		}
		r = new Regex("OWR(\\d+(\\.\\d+)?)$");
		m = r.Match(spec);
		if(m.Success)
		{
			radius = m.Groups[1].Value.ToDouble();
			coining = false;
			return;
		}
	}
}
static Regex sDiePattern = new Regex(@"W(\d+(\.\d+)?)/(\d+(\.\d+)?)\s*R(\d+(\.\d+)?)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
static Regex sDiePattern2 = new Regex(@"EVG(\d+(\.\d+)?)W(\d+(\.\d+)?)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
static Regex sPunchPattern = new Regex(@"R(\d+(\.\d+)?)/(\d+(\.\d+)?)\s*H(\d+(\.\d+)?)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
/// <summary>
/// Returns 9 - i for the first threshold the difference falls under, and 0 when it exceeds all of
/// them. The 0.001 bias makes an exact boundary count as inside. For example, vref 12 and vactual
/// 12.5 with thresholds {0.1, 1, ...} give a difference of 0.499, so the result is 8.
/// </summary>
internal static uint DieCloseness(double vref, double vactual, double[] threshold)
{
	var diff = Math.Abs(vref - vactual) - 0.001;
	for (int i = 0; i < threshold.Length; i++)
	{
		if (diff < threshold[i])
			return (uint)(9 - i);
	}
	return 0;
}

internal static uint PunchCloseness(double vref, double vactual, double[] threshold)
{
	var diff = Math.Abs(vref - vactual) - 0.001;
	for (int i = 0; i < threshold.Length; i++)
	{
		if (diff < threshold[i])
			return (uint)(9 - i);
	}
	return 0;
}

public void PreferPunchHeight(BToolTuple punch, double heightLimit)
{
	List<BToolTuple> ordered;
	if(punch != null)
	{
		// The MatchCode ordering comes first, then stack height within the limit. The order is
		// stable, so earlier scores break ties. Reading Punches first guarantees that mPunches is
		// populated.
		ordered = Punches.OrderByDescending(pun => pun.MatchCode(punch)).ThenBy(pun => pun.TotalHeight <= heightLimit ? 0 : 1).ToList();
	}
	else
	{
		ordered = Punches.OrderBy(pun => pun.TotalHeight <= heightLimit ? 0 : 1).ToList();
	}
	mPunches.Clear();
	mPunches.AddRange(ordered);
}

/// <summary>
/// Returns 2 for an exact tuple seen in either list, 1 for a shared height code, and 0 otherwise.
/// </summary>
public int ToolMatchCode(BToolTuple other)
{
	if(mToolHash.Contains(other))
		return 2;
	return mToolHeightCodes!.Contains(other.HeightCode) ? 1 : 0;
}

/// <summary>
/// Only the veto flags are cleared. The scored lists stay cached, while the derived flags and
/// ear-notch values are reset.
/// </summary>
public void Reset()
{
	if(mPunches != null)
		mPunches.ForEach(a => a.Veto = false);
	if(mDies != null)
		mDies.ForEach(a => a.Veto = false);
	PunchCollided = DieCollided = CantPlaceBGByFlipping = false;
	ExtendedDie = ExtendedPunch = FlipOpAndPunchTogether = default;
	TryFlippingOp = true;
	mHasHemDie = mHasFlatDie = mTryExtendedTooling = default;
	mMaxEarNotch = NeedsEarNotch = Single.NaN;
}
}
}
