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

        /// <summary>A packer that takes the first free area a rectangle fits in, not the tightest.</summary>
        public static NRectPacker CreateFastPacker(int width, int height) => new NRectPacker(width, height) { mFirstFit = true };

        bool mFirstFit;

        /// <summary>Places a w by h rectangle; false when no free area holds it.</summary>
        public bool TryPack(int w, int h) => TryPack(w, h, out _, out _);

        /// <summary>Places a w by h rectangle and gives its corner; false when no free area holds it.</summary>
        public bool TryPack(int w, int h, ref System.Windows.Point at)
        {
            if (!TryPack(w, h, out int x, out int y))
                return false;
            at = new System.Windows.Point(x, y);
            return true;
        }

        /// <summary>The outlines of the free areas, each closed, one after the other.</summary>
        public List<(int X, int Y)> GetPts() => mFree.SelectMany(f => new[] { (f.X, f.Y), (f.X + f.W, f.Y), (f.X + f.W, f.Y + f.H), (f.X, f.Y + f.H), (f.X, f.Y) }).ToList();

        bool TryPack(int w, int h, out int x, out int y)
        {
            x = y = 0;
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
                    if (mFirstFit)
                        break;
                }
            }
            if (best < 0)
                return false;
            var r = mFree[best];
            (x, y) = (r.X, r.Y);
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
