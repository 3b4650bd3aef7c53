namespace Dradetor.Nesting
{
    /// <summary>
    /// Packs rectangles into a bed of fixed size with guillotine cuts: each rectangle takes the
    /// free area it fits most tightly (shortest leftover side), and the rest of that area is split
    /// into the strip beside it and the strip above it.
    /// </summary>
    internal class NRectPacker
    {
        readonly List<(int X, int Y, int W, int H)> mFree = new List<(int X, int Y, int W, int H)>();

        NRectPacker(int width, int height) => mFree.Add((0, 0, width, height));

        public static NRectPacker Create(int width, int height) => new NRectPacker(width, height);

        /// <summary>Places a w by h rectangle; false when no free area holds it.</summary>
        public bool TryPack(int w, int h)
        {
            if (w <= 0 || h <= 0)
                return false;
            int best = -1, bestFit = int.MaxValue;
            for (int i = 0; i < mFree.Count; i++)
            {
                var f = mFree[i];
                if (w <= f.W && h <= f.H && Math.Min(f.W - w, f.H - h) < bestFit)
                {
                    bestFit = Math.Min(f.W - w, f.H - h);
                    best = i;
                }
            }
            if (best < 0)
                return false;
            var r = mFree[best];
            mFree.RemoveAt(best);
            // The cut runs along the shorter leftover, so the larger leftover stays whole.
            if (r.W - w < r.H - h)
            {
                mFree.Add((r.X + w, r.Y, r.W - w, h));
                mFree.Add((r.X, r.Y + h, r.W, r.H - h));
            }
            else
            {
                mFree.Add((r.X + w, r.Y, r.W - w, r.H));
                mFree.Add((r.X, r.Y + h, w, r.H - h));
            }
            mFree.RemoveAll(f => f.W <= 0 || f.H <= 0);
            return true;
        }
    }
}
