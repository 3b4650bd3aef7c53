/*
 * Collects segments into plines. Add joins each segment onto an open pline with zero gap, moving
 * it to the closed list once it closes, or else starts a new open pline. Reading Output then joins
 * the remaining open plines within Tolerance, repeating until a pass joins nothing, and caches the
 * result until Reset. NoReverse restricts every join to the append-without-reverse methods.
 */
using System.Collections.Generic;

namespace Flux
{
    /// <summary>
    /// Stitch Segments into Plines
    ///
    /// Use Output property to finish outstanding Plines and retrieve the result.
    /// Use Reset to clear the data so the instance can be used again.
    /// </summary>
    public class SegStitcher
    {
        public bool NoReverse;
        private List<Pline> mOutput;

        /// <summary>
        /// This gap is used only by the joining pass in Output; Add joins with a gap of 0.
        /// </summary>
        public double Tolerance = 0.001;

        public void Add(Segment seg)
        {
            // The mOpen rarely has many entries so a linear scan works well.
            for (int i = mOpen.Count - 1; i >= 0; --i)
            {
                var p = mOpen[i];
                var pappend = seg.ToPline();
                if (NoReverse)
                {
                    if (p.TryAppendNoReverse(pappend, 0))
                    {
                        // A join can close the pline; closed plines leave mOpen, so later segments
                        // and the Output pass only scan the open ones.
                        if (p.IsClosed)
                        {
                            mClosed.Add(p);
                            mOpen.RemoveAt(i);
                        }
                        return;
                    }
                    // If the segment can't follow p, p is tried after the segment; on success the
                    // combined pline takes p's slot in the open list.
                    if (pappend.TryAppendNoReverse(p, 0))
                    {
                        if (pappend.IsClosed)
                        {
                            mClosed.Add(pappend);
                            mOpen.RemoveAt(i);
                        }
                        else
                        {
                            mOpen[i] = pappend;
                        }
                        return;
                    }
                }
                else if (p.TryAppend(pappend, 0, 0.001))
                {
                    if (p.IsClosed)
                    {
                        mClosed.Add(p);
                        mOpen.RemoveAt(i);
                    }
                    return;
                }
            }
            // No open pline accepted the segment, so it starts a new open pline.
            mOpen.Add(seg.ToPline());
        }

        public void AddRange(IEnumerable<Segment> segs) => segs.ForEach(Add);

        public void Reset()
        {
            mOpen.Clear();
            mClosed.Clear();
            // Clearing the cache makes the next Output read rebuild from the new data.
            mOutput = null;
        }

        public bool IsEmpty => mOpen.Count + mClosed.Count == 0;

        public IEnumerable<Pline> Output
        {
            get
            {
                // The joining pass runs only on the first read; later reads return the cached
                // list.
                if (mOutput == null)
                {
                    // Having a list of open and closed Plines is intended to speed up this loop
                    // For many intersected plines.
                    mOutput = new List<Pline>();
                    if (NoReverse)
                    {
                        bool stitched;
                        do
                        {
                            stitched = false;
                            // Joined plines are set to null rather than removed, so indices stay
                            // valid during the scan. The do loop repeats while any join happened,
                            // since one join can give a new end that matches.
                            for (int i = mOpen.Count - 1; i >= 0; --i)
                            {
                                Pline p = mOpen[i];
                                if (p == null) continue;
                                for (int j = mOpen.Count - 1; j >= 0; --j)
                                {
                                    Pline pj = mOpen[j];
                                    if (pj == null) continue;
                                    if (p.TryAppendNoReverse(pj, Tolerance))
                                    {
                                        mOpen[j] = null;
                                        stitched = true;
                                        break;
                                    }
                                }
                            }
                        } while (stitched);

                    }
                    else
                    {
                        bool stitched;
                        do
                        {
                            stitched = false;
                            // Only pairs with j above i are tried, so each pair is visited once
                            // per pass.
                            for (int i = mOpen.Count - 2; i >= 0; --i)
                            {
                                Pline p = mOpen[i];
                                if (p == null) continue;
                                for (int j = mOpen.Count - 1; j > i; --j)
                                {
                                    Pline pj = mOpen[j];
                                    if (pj == null) continue;
                                    if (p.TryAppend(pj, Tolerance, 0.001))
                                    {
                                        mOpen[j] = null;
                                        stitched = true;
                                        break;
                                    }
                                }
                            }
                        } while (stitched);
                    }
                    // Closed plines come first in the result, then the surviving open ones;
                    // NonNull drops the slots emptied by joins.
                    mOutput.AddRange(mClosed.NonNull());
                    mOutput.AddRange(mOpen.NonNull());
                }
                return mOutput;
            }
        }

        List<Pline> mOpen = new List<Pline>();
        List<Pline> mClosed = new List<Pline>();
    }
}
