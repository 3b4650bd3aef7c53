/*
 * A readonly value type that wraps a kernel 2D size. Every query, rotation and scaling forwards to
 * the inner Flux.Size2, and returns a new Size2 wherever a size comes back.
 */
namespace Flux.API
{
    public readonly struct Size2
    {
        internal readonly Flux.Size2    Q;
        internal Size2(Flux.Size2 fsize) => Q = fsize;
        public override string ToString() => Q.ToString();
        public Size2(double x, double y) => Q = new Flux.Size2(x, y);
        public Size2(string value) => Q = new Flux.Size2(value);

        public float X => Q.X;
        public float Y => Q.Y;
        public static Size2 Zero => new Size2(Flux.Size2.Zero);

        public float   Area        => Q.Area;
        /// <summary>
        /// Diag is returned as a double, while X, Y and Area are floats.
        /// </summary>
        public double   Diag        => Q.Diag;
        public bool     IsZero      => Q.IsZero;

        public Size2   Rotate      (double angle) => new Size2(Q.Rotate(angle));

        public static Size2   operator *(Size2 size, double f) => new Size2(size.Q*f);
    }
}
