/*
 * Splits a bend mount's punch into standard pieces plus one, two or three gauging pieces, using
 * inventory that the tool's other mounts do not hold. The constructor chooses the gauging piece
 * and builds the free inventory. Compute keeps any end ears, subtracts them and the gauging pieces
 * from the mount's total length, and passes the remainder to the routine for the sensor count.
 * Those routines choose piece combinations with BTool.GenerateLengths, PickBest and Expand, taking
 * lengths from the shared mLengths pool. For hem punches, SegmentDie rebuilds each overlapping die
 * mount so its grooved piece lines up with the gauging pieces, and records the result in
 * DieAdjust.
 */
using static Flux.BTool;

namespace Flux;

internal class BendMountSegmenter
{
    readonly BendMount mMount;
    readonly List<BTool.Piece> mInven;
    /// <summary>
    /// Set in the constructor. A zero Length means no gauging piece was found, and Compute then
    /// returns null.
    /// </summary>
    BTool.Piece mGauging;
    readonly int mSensors;
    readonly bool mAllowOnEdge;
    /// <summary>
    /// Refilled on each Compute call. The sensor routines remove lengths as they place pieces, and
    /// Compute1Sensor adds them back when a trial fails.
    /// </summary>
    List<short> mLengths = [];

    /// <summary>
    /// Maps each die mount to its new piece list. It is created on the first successful SegmentDie
    /// call.
    /// </summary>
    public Dictionary<BendMount, List<BTool.Piece>> DieAdjust;

    public BendMountSegmenter(BendMount bm, int nSensors, BSensorPair pair, bool allowOnEdge)
    {
        mAllowOnEdge = allowOnEdge;
        mMount = bm;
        mSensors = nSensors;
        var punch = (BPunch)bm.Tool;
        var bt = bm.Setup.Owner;
        var inv = bt.Inventory[punch];
        var arts = punch.RecommendGaugingArt(bt, inv);
        mInven = [.. inv];
        pair ??= mMount.SensorPair;
        pair ??= bm.GetPossibleSensorPairs(true, nSensors).FirstOrDefault();
        // With no pair the name is empty, so the length-35 restriction below does not apply.
        var isTopSensor = (pair?.Name ?? "").Contains("DB");
        // Moves the pair's own art to the front so it is tried first.
        if (pair is not null && arts.Remove(pair.WzgArt))
        {
            arts.Insert(0, pair.WzgArt);
        }

        foreach (var wz in arts)
        {
            var found = mInven.FirstOrDefault(a =>
            a.WZGArt == wz && (!isTopSensor || a.Length.EQ(35f)));
            // A cast length of 0 means FirstOrDefault matched nothing for this art.
            if ((int)found.Length == 0) continue;
            mGauging = found;
            // A match with art 16 does not end the search, so a later art that also matches
            // replaces it.
            if (mGauging.WZGArt != 16) break;
        }

        //exclude pieces from other mounts rather than the mount being computed
        IEnumerable<BendMount> punchMounts =
            from a in bm.Setup.Mounts
            where a.Tool == punch && a != mMount
            select a;

        foreach (var a in punchMounts)
        {
            foreach (var p in a.Pieces) mInven.Remove(p);
        }
    }

    public List<BTool.Piece> Compute()
    {
        var compose = new List<BTool.Piece>();
        var pieces = mMount.Pieces;
        var remLen = pieces.Sum(a => (int)a.Length);
        var left = pieces[0];
        var right = pieces.Final();
        if (left.Kind == EPiece.LeftEar) {
            compose.Add(left);
            remLen -= (int)left.Length;
        }
        if (right.Kind == EPiece.RightEar) remLen -= (int)right.Length;
        int gLen = (int) mGauging.Length;
        if(gLen == 0) return null;
        // Example: a 1000-long mount with 2 sensors and 50-long gauging pieces leaves 900 for
        // standard pieces.
        remLen -= gLen * mSensors;
        if (remLen < 0) return null;
        mLengths = mInven.Where(a => a.Kind == EPiece.Std)
            .Select(a => (short)a.Length).ToList();
        // Sensor counts other than 1 to 3 throw.
        bool ok = mSensors switch
        {
            1 => Compute1Sensor(remLen, compose),
            2 => Compute2Sensor(remLen, compose),
            3 => Compute3Sensor(remLen, compose),
            _ => throw new NotImplementedException(),
        };
        if (!ok) return null;
        if (right.Kind == EPiece.RightEar) compose.Add(right);
        var bt = mMount.Setup.Owner;
        // Die segmenting happens only when a hem operation uses this punch mount.
        if (mMount.Tool.SplFlavor == BTool.ESplFlavor.HemPunch 
            && bt.Ops.Any(a => a.IsHem && a.PunchMounts.Contains(mMount)))
        {
            var xs = mMount.XSpan;
            var dieMounts =
                (from a in mMount.Setup.Mounts
                 where a.Tool.Kind == BTool.EKind.Die && 
                    a.XSpan.Overlaps(xs)
                 select a).ToList();
            foreach(var dm in dieMounts)
            {
                // Each overlapping die must share the punch's left or right end, within 0.1.
                if (!(dm.XSpan.Min.EQ(xs.Min, 0.1) || dm.XSpan.Max.EQ(xs.Max, 0.1)))
                    return null;
                if (!SegmentDie(dm, compose)) return null;
            }
        }
        compose.Normalize();
        return compose;
    }

    bool Compute1Sensor(int remLen, List<BTool.Piece> compose)
    {
        var segment = new List<short>();
        // The 10 of headroom lets PickBest see combinations slightly above the target.
        var gens = BTool.GenerateLengths(mLengths, remLen + 10);
        if (gens.Length < 1)  return false;
        // Half the length, rounded to a multiple of 5. For example, 500 gives 250 and 507 gives
        // 255.
        int target = ((remLen / 2) + 3) / 5 * 5;
        // Tries ever shorter left blocks until the rest can be filled exactly.
        for (var len = target; len >= 0; --len)
        {
            var idx = PickBest(gens, len);
            var used = gens[idx].Length;
            Expand(gens, idx, segment);
            foreach (var a in segment) mLengths.Remove(a);
            var remrs = remLen - used;
            var rests = BTool.GenerateLengths(mLengths, remrs + 10);
            var bstIdx = PickBest(rests, remrs);
            var rest = rests.Length is 0 ? 0 : rests[bstIdx].Length;
            if (used + rest == remLen)
            {
                compose.AddRange(from a in segment select new BTool.Piece(a));
                Expand(rests, bstIdx, segment);
                compose.Add(mGauging);
                compose.AddRange(from a in segment select new BTool.Piece(a));
                return true;
            }
            // Returns the trial's lengths to the pool before the next, shorter try.
            this.mLengths.AddRange(segment);
        }
        // As a last resort, places the gauging piece at the right edge.
        return (mAllowOnEdge && Compute1SensorEdge(remLen, compose));
    }

    bool Compute1SensorEdge(int remLen, List<BTool.Piece> compose)
    {
        // An edge gauge may leave at most 126 of filler. Below 10, no filler pieces are added at
        // all.
        if (remLen > 126) return false;
        if(remLen >= 10)
        {
            // The exact remLen must be reachable, or this fails.
            var gens = BTool.GenerateLengths(mLengths, remLen * 2);
            var idx = PickBest(gens, remLen);
            var used = gens[idx].Length;
            if (used != remLen) return false;
            var segment = new List<short>();
            Expand(gens, idx, segment);
            compose.AddRange(from a in segment select new BTool.Piece(a));
        }
        compose.Add(mGauging);
        return true;
    }

    bool Compute2Sensor(int remLen, List<BTool.Piece> compose)
    {
        var segment = new List<short>();
        var gens = BTool.GenerateLengths(this.mLengths, 200);
        if (gens.Length < 1) return false;
        // The left block aims for about 100 and goes into compose at once. The right block below
        // stays in segment until the end.
        var idx0 = PickBest(gens, 100);
        Expand(gens, idx0, segment);
        var used1 = gens[idx0].Length;
        foreach (var a in segment)
        {
            mLengths.Remove(a);
            compose.Add(new BTool.Piece(a));
        }
        gens = BTool.GenerateLengths(this.mLengths, 200);
        if (gens.Length < 1) return false;
        var idx1 = PickBest(gens, 100);
        Expand(gens, idx1, segment);
        var used2 = gens[idx1].Length;
        foreach (var a in segment) mLengths.Remove(a);
        var remrs = remLen - used1 - used2;
        // The middle run between the two gauges must be at least 300 and filled exactly.
        if (remrs < 300) return false;
        var rests = BTool.GenerateLengths(mLengths, remrs + 10);
        if (rests.Length == 0) return false;
        var idx2 = PickBest(rests, remrs);
        var rest = rests[idx2].Length;
        if (rest == remrs)
        {
            // Order: left block, gauge, middle run, gauge, right block.
            compose.Add(mGauging);
            var restSegment = new List<short>();
            Expand(rests, idx2, restSegment);
            foreach (var a in restSegment)  compose.Add(new BTool.Piece(a));
            compose.Add(mGauging);
            foreach (var a in segment) compose.Add(new BTool.Piece(a));
            return true;
        }
        return false;
    }

    bool Compute3Sensor(int remLen, List<BTool.Piece> compose)
    {
        var composed = new List<BTool.Piece>();
        if (!Compute2Sensor(remLen, composed)) return false;
        var f1 = composed.IndexOf((a) => a.Kind == EPiece.Gauging);
        var f2 = composed.LastIndexOf((a) => a.Kind == EPiece.Gauging);
        if (f1 == f2 || f1 == -1) return false;
        // Re-splits the run between the two gauges with a third gauge in its middle, keeping both
        // outer blocks.
        remLen = composed.Skip(f1+1).Take(f2 - f1 - 1).Sum(a => (int)a.Length);
        var recomp = new List<BTool.Piece>();
        if(!Compute1Sensor(remLen, recomp)) return false;
        compose.AddRange(composed.Take(f1 + 1));
        compose.AddRange(recomp);
        compose.AddRange(composed.Skip(f2));
        return true;
    }

    /// <summary>
    /// Walks the Basis chain back to -1. Each step contributes its length minus its basis length.
    /// Example: entry 1 (150, basis 0) and entry 0 (100, basis -1) expand to 50 and then 100.
    /// </summary>
    static void Expand(BTool.GenLength[] gens, int idx, List<short> expanded)
    {
        expanded.Clear();
        while(idx >= 0)
        {
            var len = gens[idx].Length;
            idx = gens[idx].Basis;
            if (idx != -1) len -= gens[idx].Length;
            expanded.Add(len);
        }
    }

    /// <summary>
    /// Index of the generated total closest to len.
    /// </summary>
    static int PickBest(BTool.GenLength[] gens, int len)
        => gens.Select(a => (double)a.Length).ClosestIndex(len);

    bool SegmentDie(BendMount bm, List<BTool.Piece> pieces)
    {
        var die = (BDie)bm.Tool;
        // Die inventory, without the pieces other mounts of the same die hold.
        var inven = bm.Setup.Owner.Inventory[die].ToList();
        foreach (var a in bm.Setup.Mounts.Where(a => a.Tool == die && a != bm))
        {
            foreach (var p in a.Pieces) inven.Remove(p);
        }
        int gLen = (int)pieces.FirstOrDefault(
            a => a.Kind == EPiece.Gauging).Length;
        var grooved = inven.FirstOrDefault(a => a.Kind == EPiece.Grooved);
        var garter = (int)grooved.Length;
        if (garter == 0) return false;
        // Offset that centres the grooved piece under a gauging piece. For example, a gauge of 50
        // and a groove of 30 give 10.
        var sub = (gLen - garter) / 2;
        var flat = inven.Where(a => a.Kind != EPiece.Grooved)
            .Select(a => (short)a.Length).ToList();
        //  caclulate gaging piece locations, there are at most 3
        var locs = new List<(int index, int loc, BTool.Piece[] segment)>();
        int loc = 0, index = 0;
        // Example with sub 10: the pieces 100, gauge 50 and 200 give flat runs of 110 and 210
        // around a 30 groove, totalling 350 like the punch.
        foreach (var p in pieces)
        {
            if (p.Kind == EPiece.Gauging)
            {
                locs.Add((index++, loc + sub, null));
                loc = sub;
            }
            else loc += (int)p.Length;
        }
        // A trailing run is kept only if pieces follow the last gauge.
        if (loc > sub) locs.Add((index++, loc, null));
        //compute each locations segments
        var segment = new List<short>();
        // Fills the shortest runs first from the shared flat pool, and each run must match
        // exactly.
        locs.Sort((a, b) => a.loc - b.loc);
        var  gens = BTool.GenerateLengths(flat, (int)bm.Length);
        for(int i = 0; i < locs.Count; i++)
        {
            var gl = locs[i];
            if (gens.Length < 1) return false;
            var idx = PickBest(gens, gl.loc);
            if (gens[idx].Length != gl.loc) return false;
            Expand(gens, idx, segment);
            foreach (var a in segment) flat.Remove(a);
            gens = BTool.GenerateLengths(flat, (int)bm.Length);
            locs[i] = (gl.index, gl.loc, [.. segment.Select(a => new BTool.Piece(a))]);
        }
        // Restores left-to-right order.
        locs.Sort((a,b) => a.index - b.index);
        //put gaging pieces in location order
        var dieos = new List<BTool.Piece>();
        foreach (var (_,_, seg) in locs)
        {
            // The same grooved piece is placed between consecutive runs.
            if(dieos.Count > 0) dieos.Add(grooved);
            dieos.AddRange(seg ?? []);
        }
        dieos.Normalize();
        (DieAdjust ??= []).Add(bm, dieos);
        return true;
    }
}
