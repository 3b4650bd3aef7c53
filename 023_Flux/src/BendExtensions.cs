using System;
using System.Collections.Immutable;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using System.Runtime.CompilerServices;
using static Flux.BendMachine;
using static Flux.BTool;

namespace Flux {
public static class BendExtensions {

	public static double GetZPosition (this BGSurfDef def) =>
		def is FlatBGSurfDef ff ? ff.Cen.Z :
		def is FingerBGSurfDef ft ? ft.Cen1.Z :
		0;

/// <summary> Valency (V+ or V-) needed for successful insertion of the blade. </summary>
public static bool IsBlade (this EBValency val) => val == EBValency.BladeN || val == EBValency.BladeP;
public static bool IsH308 (this EBValency val) => val == EBValency.H308N || val == EBValency.H308P;
	/// <summary> Returns true if the laser is on (either in teach or run mode). </summary>
public static bool IsLaserOn (this EACBMode mode) => mode == EACBMode.LaserOnRun || mode == EACBMode.LaserOnTeach;
/// <summary>
/// Every value from T5AxisTandem onward counts as tandem, so this depends on the enum order.
/// </summary>
public static bool IsTandem (this BendMachine.EBGSystem ebg) => ebg == BendMachine.EBGSystem.T2AxisTandem || ebg >= BendMachine.EBGSystem.T5AxisTandem;

/// <summary>
/// Check rule:
/// If a bend NB is known to interfere with bend NA, then NA can not be done after NB.
/// (In other words, it's OK to have interference as long as NA is done before NB.)
/// </summary>
public static bool IsValidOrder (this IList<BendOp> ops, int start = 0, int end = -1) {
	// inefficient but correct
	if (end == -1) end = ops.Count-1;
	for (int i=start; i < end; i++) {
		var a = ops[i];
		for (int j=i+1; j <= end; j++)
			if (ops[j].CannotBeDoneAfter(a, true))
				return false;
	}
	//now check that sidewaves are aligned and fuchses are mated
	var pose = new PoseSheet(ops[0].Tech.Model, PoseSheet.ETech.Bend, flat:true);
	bool Aligned (E3Flex f1, E3Flex f2) {
		var cs1 = f1.Socket * pose[f1].Xfm;
		// The second flex may align by its socket or by its tail frame. The origins must lie
		// within 0.1 of each other's X axis, both ways.
		for (int i=0; i < 2; i++) {
			var cs2 = (i == 0 ? f2.Socket : f2.GetTailCS(1)) * pose[f2].Xfm;
			if (cs2.Org.DistToLine(cs1.Org, cs1.Org+cs1.VecX) > 0.1) continue;
			if (cs1.Org.DistToLine(cs2.Org, cs2.Org+cs2.VecX) > 0.1) continue;
			return true;
		}
		return false;
	}
	var Lies = new double[pose.Flexes.Length];
	// Lies are set for every op, including those before start, so the pose in range reflects all
	// earlier bends.
	for (int i=0; i < ops.Count; i++) {
		var op = ops[i];
		for (int j=0; j < op.Flexes.Length; j++) {
			var flex = op.Flexes[j];
			var ph = op.Phases[j];
			var index = pose.Flexes.IndexOf(flex);
			Lies[index] = flex.GetOverallLie(ph, 1);
		}
		pose.Lies = Lies;
		// Z-bends, double-sheet ops and single-flex ops need no alignment.
		if (i >= start && i <= end && op.Flexes.Length != 1 && !op.IsZBend && !op.IsDoubleSheet) {
			for (int j=1; j < op.Flexes.Length; j++)
					if (!Aligned(op.Flexes[0], op.Flexes[j]))
						return false;
		}
	}
	return true;
}
public static string GetBGRetractStr (this BendOp op, int nbg, int nvec) {
	var unit = op.Owner.Owner.Info.Unit;
	var v = op.Gauges[nbg].Retract[nvec]*(1/(unit == EUnit.Inch ? 25.4 : 1.0));
	// The displayed vector is (Y, Z, X) of the stored one, or (Y, Z) on a T2Axis system, where X
	// is not shown. Inch shows 2 decimals, other units 3.
	if (op.Owner.BMachine.BGSystem == BendMachine.EBGSystem.T2Axis) {
		var v2 = new Vector2(v.Y, v.Z);
		return v2.ToS(unit == EUnit.Inch ? 2 : 3);
	} else {
		var v3 = new Vector3(v.Y, v.Z, v.X);
		return v3.ToS(unit == EUnit.Inch ? 2 : 3);
	}
}
public static bool SetBGRetractStr (this BendOp op, int nbg, int nvec, string s) {
	try {
		var unit = op.Owner.Owner.Info.Unit;
		Vector3 v;
		if (op.Owner.BMachine.BGSystem == BendMachine.EBGSystem.T2Axis) {
			var v2 = new Vector2(s)*(unit == EUnit.Inch ? 25.4 : 1.0);
			v = (Vector3)v2;
		} else {
			v = new Vector3(s)*(unit == EUnit.Inch ? 25.4 : 1.0);
		}
		// This undoes the display order: a typed (a, b, c) is stored as X=c, Y=a, Z=b. For T2Axis
		// the Vector2 supplies Y and Z only.
		var v3f = new Vector3f(v.Z, v.X, v.Y);
		// The retraction list is copied, one entry is replaced and the whole array is written back
		// through SetRetraction.
		var retract = op.Gauges[nbg].Retract.ToArray();
		retract[nvec] = v3f;
		op.Gauges[nbg].SetRetraction(retract, false);
		return true;
	} catch {
		return false;
	}
}
public static float GetStnHeight (this List<BendMount> stn) {
	var range = DRange.Zero;
	foreach (var mt in stn)
		range += (mt.MountPt.Z + mt.Tool.Height * (mt.IsUpper ? -1 : 1));
	return range.Length;
}

	/// <summary> Returns true if the bit specified is set. </summary>
public static bool Has (this EBInvalid state, EBInvalid bit) => (state & bit) != 0;
	/// <summary> Maps the input used for validation to one or more EBInvalid bits containing it. </summary>
public static EBInvalid Map (this EBInput input, Dictionary<EBInput,EBInvalid> map) {
	if (map.TryGetValue(input, out EBInvalid ebi))
		return ebi;
	// With no exact entry, each single bit below EBInput.Last is tested and the matches are ORed
	// together. For example, if Last is 0x80, the masks 0x40, 0x20, ... 0x01 are tried. Last
	// itself is never tested here.
	var imask = EBInput.Last;
	while (true) {
		imask = (EBInput)((uint)imask/2);
		if (imask == 0)
			break;
		if (map.TryGetValue(input&imask, out EBInvalid bit))
			ebi |= bit;
	}
	return ebi;
}

/// <summary> Simulataneously, if needed, inverts the direction of the axis and mirrors the operand(s) around it. </summary>
public static EHandlingFlip Mirrored (this EHandlingFlip flip) => flip switch {
	EHandlingFlip.RotateL => EHandlingFlip.RotateR,
	EHandlingFlip.RotateR => EHandlingFlip.RotateL,
	_ => flip
};

// returns possibly reordered sequence, with first ops moved as early as possible
public static IEnumerable<BendOp> ValidOrder (this IEnumerable<BendOp> inputOps) {
	var ops = inputOps.ToList();
	while (ops.Count > 0) {
		int count = ops.Count;
		// find one that can be done first
		for (int i=0; i < ops.Count; i++) {
			var op = ops[i];
			bool okay = true;
			for (int j=0; j < ops.Count; j++)
				if (i != j && ops[j].CannotBeDoneAfter(ops[i], false)) {
					okay = false;
					break;
				}
			if (okay) {
				ops.RemoveAt(i);
				yield return op;
				break;
			}
		}
		// If no remaining op can go first, the rest are yielded in their given order, so every
		// input op is always returned exactly once.
		if (count == ops.Count) {
			foreach (var op1 in ops)
				yield return op1;
			break;			// could not sort
		}
	}
}

public static void PushState (this IEnumerable<BendOp> ops) => ops.ForEach(a => a.PushState());
public static void PopState (this IEnumerable<BendOp> ops) => ops.ForEach(a => a.PopState());
public static void DropPushedState (this IEnumerable<BendOp> ops) => ops.ForEach(a => a.DropPushedState());

// Normalize blade parts order so that gauge is on the left, and ribs descend by their nominal lengths
public static void Normalize (this List<Piece> pcs) {
	if (pcs.Count < 3)
		return;				// do not touch non-ribs
	var last = pcs.Count-1;
	bool hasMaster = false;
	bool hasRight = false;
	for (int i=1; i < last; i++)
		if (pcs[i].Kind != EPiece.Rib)
			hasMaster = true;
	int start = 0;
	for (int i=0; i <= last; i++) {
		var piece = pcs[i];
		if (piece.Kind == EPiece.Rib)
			continue;
		Sort(pcs, start, i-start, hasMaster, hasRight);
		if (i > 0)
			hasRight = true;
		start = i+1;
	}
	Sort(pcs, start, last-start+1, hasMaster, hasRight);
}
static void Sort (List<Piece> pcs, int start, int count, bool gauge, bool right) {
	if (count < 2)
		return;
	pcs.Sort(start, count, BToolPieceDescending.It);
	// Ribs next to a gauge stay descending, and are reversed when the gauge lies to their left.
	if (gauge) {
		if (right)
			pcs.Reverse(start, count);
	} else {
		if (count < 3)
			return;
		var newStart = start+1;
		// The pieces at even offsets of the descending run move to the front. The rest then go
		// ascending, so lengths 5,4,3,2,1 become 5,3,1,2,4.
		for (int i=2; i < count; i += 2)
			pcs.Swap(newStart++, start+i);
		var c2 = start+count-newStart;
		pcs.Sort(newStart, c2, BToolPieceDescending.It);
		pcs.Reverse(newStart, c2);
	}
}

public static void Redraw (this IEnumerable<BendMount> mounts) =>
	mounts.Select(a => Lux.FindVMByObj(a) as BendMountVM).NonNull().ForEach(vm => vm.Redraw());

}}
