/*
 * A readonly value type that wraps a kernel 3D size built from numbers, a string or a Bound3. Its
 * axes and scaling forward to the inner Flux.Size3.
 */
namespace Flux.API
{
    public readonly struct Size3
    {
        internal readonly Flux.Size3    Q;
        internal Size3(Flux.Size3 fsize) => Q = fsize;
        public override string ToString() => Q.ToString();
        public Size3(double x, double y, double z) => Q = new Flux.Size3(x, y, z);
        public Size3(string value) => Q = new Flux.Size3(value);
        public Size3(Bound3 b) => Q = new Flux.Size3(b.Q);

        public float X => Q.X;
        public float Y => Q.Y;
        public float Z => Q.Z;
        public static Size3 Zero => new Size3(Flux.Size3.Zero);

        public static Size3  operator *(Size3 s, double f) => new Size3(s.Q*f);
    }
}
