/*
 * A readonly value type that wraps a kernel margin with left, bottom, right and top values.
 * Construction, queries and scaling all forward to the inner Flux.Margin2.
 */
namespace Flux.API
{
    public readonly struct Margin2
    {
        internal readonly Flux.Margin2  Q;
        internal Margin2(Flux.Margin2 fmargin) => Q = fmargin;
        public override string ToString() => Q.ToString();

        //--------------------------------------------------
        public Margin2(double l, double b, double r, double t) => Q = new Flux.Margin2(l, b, r, t);
        public Margin2(string value) => Q = new Flux.Margin2(value);

        public float Bottom => Q.Bottom;
        public float Left => Q.Left;
        public float Right => Q.Right;
        public float Top => Q.Top;
        public static Margin2 Zero => new Margin2(Flux.Margin2.Zero);

        public bool IsZero => Q.IsZero;

        /// <summary>
        /// Scales through the kernel operator and returns a new margin, leaving this one unchanged.
        /// </summary>
        public static Margin2   operator *(Margin2 margin, double f) => new Margin2(margin.Q*f);
    }
}
