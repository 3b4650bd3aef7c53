/*
 * Builds 2D outlines as Pline objects from a shape id and an array of sizes, always laying the
 * shape out about the origin first. Make returns one closed outline through a large switch, MakeM
 * returns several polylines per shape, and MakePattern calls Make once and repeats the result
 * along a line, on a grid or round a circle. Bad or oversized arguments usually give null rather
 * than an exception. After a shape is built, the descriptor's Angle and Cen are applied as one
 * matrix. Private helpers build keyed circles, a chamfered square, ellipse arcs, arc-sided
 * polygons and corner fillets that are spliced in with Detoured.
 */
namespace Flux
{
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using static System.Math;
    #pragma warning disable CS1591

    /// <summary>
    /// Most cases follow one size convention: args[0] is a full width whose half is W (R2 in
    /// MakeM), and args[1], when present, is a full height whose half is D2. Values below
    /// Config.FEPS count as missing. Circle, Ellipse and Form35 read args[0] or args[1] directly
    /// instead of halving them.
    /// </summary>
    public static class ShapeMaker
    {
        /// <summary>
        /// Wraps Id and Args in a new StdShapeDesc and defers to Make(StdShapeDesc). Cen and Angle
        /// are not set here, so any placement comes from StdShapeDesc's own initial values.
        /// </summary>
        public static Pline Make(ShapeId shape, params double[] args)
        {
            StdShapeDesc shapeDesc = new StdShapeDesc() { Id = shape, Args = args };

            return Make(shapeDesc);
        }

        /// <summary>
        /// Uses the same wrapping as Make, but for the multi-polyline shapes in MakeM, and returns
        /// null whenever that builder does.
        /// </summary>
        public static List<Pline> MakeM(ShapeId shape, params double[] args)
        {
            StdShapeDesc shapeDesc = new StdShapeDesc() { Id = shape, Args = args };

            return MakeM(shapeDesc);
        }

        /// <summary>
        /// Turns a flat list x0, y0, x1, y1, ... into an open polyline with one vertex per pair,
        /// kept in the given order.
        /// </summary>
        static Pline MakePline(params double[] coords)
        {
            Pline p = new Pline();

            // The low-bit test rejects odd counts: six numbers give three points, while five throw
            // ArgumentException before any vertex is added.
            if ((coords.Length & 1) != 0)
                throw new ArgumentException("even number of coords required");

            for (int i = 0; i < coords.Length; i += 2)
                p.Add(new Point2(coords[i + 0], coords[i + 1]));

            return p;
        }

        /// <summary>
        /// Most cases build a circle of radius R2 plus inner strokes; Lance and Louver build two
        /// profile paths instead. Each case validates its input and returns null when it fails. An
        /// Id outside these cases leaves LR empty, which also returns null. args needs at least one
        /// value, or the first read throws. Lance and Louver index args[2] and args[3] before any
        /// check.
        /// </summary>
        static List<Pline> MakeM(StdShapeDesc s)
        {
            double[] args = s.Args;
            double R = args[0];
            double R2 = R / 2;
            Pline p;
            double D = 0, D2 = 0, r;
            List<Pline> LR = new List<Pline>();

            // D and D2 stay 0 when only one size is given, so the Emboss and CounterSink checks
            // fail and return null.
            if (args.Length > 1)
            {
                D = args[1];
                D2 = D / 2;
            }

            switch (s.Id)
            {
                case ShapeId.CenterUp:
                case ShapeId.CenterDown:
                    if (R2 < Config.FEPS)
                        return null;

                    LR.Add(Pline.MakeCircle(Point2.Zero, R2));
                    // r = R2/√2 puts the stroke's ends on the circle: args[0] = 10 gives R2 = 5
                    // and r ≈ 3.536, and (r, r) lies 5 from the origin. The four points make one
                    // open path up one diagonal, across y = r and down the other diagonal.
                    r = R2 / Sqrt(2);
                    LR.Add(MakePline(-r, -r, r, r, -r, r, r, -r));

                    // Only the last polyline, the stroke, is mirrored and the symmetric circle is
                    // left alone. The other Up/Down pairs below follow the same pattern.
                    if (s.Id == ShapeId.CenterUp)
                        LR.Last().Xform(Matrix2.VMirror);
                    break;

                case ShapeId.EmbossUp:
                case ShapeId.EmbossDown:
                    // The inner circle of diameter args[1] must be strictly smaller than the outer
                    // one, otherwise the result is null.
                    if (R2 < Config.FEPS || D2 < Config.FEPS || D2 >= R2)
                        return null;

                    LR.Add(Pline.MakeCircle(Point2.Zero, R2));
                    LR.Add(Pline.MakeCircle(Point2.Zero, D2));
                    LR.Add(Pline.MakeLine(new Point2(0, D2), new Point2(0, -D2)));

                    r = R2 / Sqrt(2);
                    // V-shaped stroke from the outer circle at (r, r) to the inner circle's
                    // diameter and out to (-r, r). With args 20 and 10, r ≈ 7.071 and the inner
                    // points are (±5, 0).
                    LR.Add(MakePline(r, r, D2, 0, -D2, 0, -r, r));

                    if (s.Id == ShapeId.EmbossUp)
                        LR.Last().Xform(Matrix2.VMirror);

                    break;

                case ShapeId.HalfShearUp:
                case ShapeId.HalfShearDown:
                    if (R2 < Config.FEPS)
                        return null;

                    LR.Add(Pline.MakeCircle(Point2.Zero, R2));
                    // Rectangle across the full width between y = 0 and y = -R2/2, i.e. a quarter
                    // of args[0] deep on one side of the centre line.
                    LR.Add(Pline.MakeRectangle(-R2, 0, R2, -R2 / 2));

                    if (s.Id == ShapeId.HalfShearUp)
                        LR.Last().Xform(Matrix2.VMirror);
                    break;

                case ShapeId.Lance:
                    // Lance reads four sizes and halves all of them: args[0] and args[1] are two
                    // widths, args[2] and args[3] two heights. The checks below reject any size
                    // under Config.FEPS, a second width above the first, or a second height above
                    // the first.
                    double D3 = args[2] / 2;
                    double lanceD = args[3] / 2;

                    if (args[0] < Config.FEPS || args[1] < Config.FEPS || args[2] < Config.FEPS || args[3] < Config.FEPS)
                        return null;
                    if (D2 > R2 || lanceD > D3)
                        return null;

                    // Closed trapezoid with a base of half width R2 at y = -D3 and a top of half
                    // width D2 at y = D3.
                    LR.Add(MakePline(R2, -D3, D2, D3, -D2, D3, -R2, -D3));
                    LR.Last().IsClosed = true;

                    // Open path that shares the base corners, with its top lowered by args[2] -
                    // args[3]. With args 20, 10, 8, 4 that top runs at y = 4 - 4 = 0 between x =
                    // ±5.
                    LR.Add(MakePline(-R2, -D3, -D2, D3 - (args[2] - args[3]), D2, D3 - (args[2] - args[3]), R2, -D3));
                    break;

                // Louver needs four values. args[3] is a vertical offset applied to both paths and
                // is not range checked.
                case ShapeId.Louver:
                    double d2 = args[2];

                    if (args[0] < Config.FEPS || args[1] < Config.FEPS || args[2] < Config.FEPS)
                        return null;
                    // args[1] may be at most half of args[0], and args[2] at most args[1].
                    if (args[1] > args[0] / 2 || args[2] > args[1])
                        return null;

                    // D1 = R2 - 2·D2 is where the rounded ends start. Args 40, 10, 6, 0 give R2 =
                    // 20, D2 = 5 and D1 = 10.
                    var D1 = R2 - 2 * D2;

                    LR.Add(p = new Pline() { IsClosed = true });
                    // In the five-value Add, the second pair is the centre of the arc to the next
                    // vertex. From (R2, -D2) around (D1, -D2) to (D1, D2), both ends lie 2·D2 (10
                    // in the example) from that centre. The left end mirrors this, and the outline
                    // closes back along y = -D2.
                    p.Add(-R2, -D2).Add(R2, -D2).Add(R2, -D2, D1, -D2, true).Add(D1, D2).
                      Add(-D1, D2).Add(-D1, D2, -D1, -D2, true).Add(-R2, -D2);

                    p.Move(0, args[3]);

                    // Inner open path with arc radius d2 instead. With the example values D1 = 14
                    // and the flat top sits at y = d2 - D2 = 1, again d2 from the centre (14, -5).
                    D1 = R2 - d2;
                    LR.Add(p = new Pline());
                    p.Add(R2, -D2, D1, -D2, true).Add(D1, D2 - (2 * D2 - d2)).
                      Add(-D1, D2 - (2 * D2 - d2)).Add(-D1, D2 - (2 * D2 - d2), -D1, -D2, true).Add(-R2, -D2);

                    p.Move(0, args[3]);
                    break;

                case ShapeId.TappingUp:
                case ShapeId.TappingDown:
                    if (R2 < Config.FEPS)
                        return null;

                    LR.Add(Pline.MakeCircle(Point2.Zero, R2));
                    // Strokes stop at 80% of the radius. R2 = 5 gives D = 4: a vertical line from
                    // (0, -4) to (0, 4) and a chevron through (-4, 0), (0, -4) and (4, 0).
                    D = R2 - R2 * 0.2;
                    LR.Add(MakePline(0, -D, 0, D));
                    LR.Add(MakePline(-D, 0, 0, -D, D, 0));

                    if (s.Id == ShapeId.TappingUp)
                        LR.Last().Xform(Matrix2.VMirror);
                    break;

                case ShapeId.CounterSink:
                    if (R2 < Config.FEPS || D2 < Config.FEPS || D2 >= R2)
                        return null;

                    LR.Add(Pline.MakeCircle(Point2.Zero, R2));
                    LR.Add(Pline.MakeCircle(Point2.Zero, D2));
                    // Four short strokes along the axes, each joining the outer circle to the
                    // inner one.
                    LR.Add(MakePline(-D2, 0, -R2, 0));
                    LR.Add(MakePline(0, R2, 0, D2));
                    LR.Add(MakePline(R2, 0, D2, 0));
                    LR.Add(MakePline(0, -R2, 0, -D2));
                    break;
            }

            // Reached only for an Id that none of the cases handle, because every handled case
            // either adds polylines or returns early.
            if (LR.Count == 0)
                return null;

            // The placement is built as one matrix from Rotation(s.Angle) and Translation(s.Cen)
            // and applied to every polyline. It is skipped when both are zero.
            if (!s.Cen.EQ(Point2.Zero) || !s.Angle.IsZero())
            {
                var m = Matrix2.Rotation(s.Angle) * Matrix2.Translation(s.Cen.X, s.Cen.Y);
                LR.ForEach(pl => pl.Xform(m));
            }
            return LR;
        }

        /// <summary>
        /// Builds one closed outline for s.Id, centred on the origin before placement, and returns
        /// null when validation fails. Several cases change s.Id, and sometimes s.Args, to a
        /// simpler shape and call Make again with s. An Id with no case falls through to an empty
        /// Pline, which is still closed and returned.
        /// </summary>
        public static Pline Make(StdShapeDesc s)
        {
            Pline p = new Pline();
            double[] args = s.Args;
            double R = args[0];
            double W = R / 2;
            double D = 0, H1, H2;
            double D2 = 0;

            if (args.Length > 1)
            {
                D = args[1];
                D2 = D / 2;
            }

            switch (s.Id)
            {
                case ShapeId.Circle:
                    if (R < Config.FEPS)
                        return null;

                    // Here args[0] is the radius itself, not a diameter. The outline is one vertex
                    // at (R, 0) with its arc centred on the origin, closed onto itself after the
                    // switch.
                    p.Add(R, 0, 0, 0, true);
                    break;

                case ShapeId.Square:
                    if (W < Config.FEPS)
                        return null;

                    // Square of side args[0] with corners at (±W, ±W).
                    p.Add(-W, -W).Add(W, -W).Add(W, W).Add(-W, W);
                    break;

                case ShapeId.Rectangle:
                    if (W < Config.FEPS || D2 < Config.FEPS)
                        return null;

                    p.Add(-W, -D2).Add(W, -D2).Add(W, D2).Add(-W, D2);
                    break;

                case ShapeId.RoundRectangle:
                    double RRad = args[2];

                    // H1 and H2 are the half lengths of straight edge left after a corner radius
                    // args[2] is taken off each end.
                    H1 = W - RRad;
                    H2 = D2 - RRad;
                    // A zero radius becomes a plain rectangle built from the same args.
                    if (RRad.IsZero())
                    {
                        s.Id = ShapeId.Rectangle;
                        return Make(s);
                    }

                    // The radius may exceed the smaller half side by at most Config.FEPS.
                    if (W < Config.FEPS || D2 < Config.FEPS || RRad > Min(W, D2) + Config.FEPS)
                        return null;

                    // Each five-value Add starts a quarter arc centred at (±H1, ±H2). With args
                    // 20, 10, 2 the bottom-right arc runs from (8, -5) around (8, -3) to (10, -3),
                    // both ends 2 from the centre.
                    p.Add(-H1, -D2).Add(H1, -D2, H1, -H2, true).Add(W, -H2).Add(W, H2, H1, H2, true);
                    p.Add(H1, D2).Add(-H1, D2, -H1, H2, true).Add(-W, H2).Add(-W, -H2, -H1, -H2, true);
                    break;

                case ShapeId.ChamferedRectangle:
                    double chamferLen = args[2];
                    H1 = W - chamferLen;
                    H2 = D2 - chamferLen;
                    if (chamferLen.IsZero())
                    {
                        s.Id = ShapeId.Rectangle;
                        return Make(s);
                    }

                    if (W < Config.FEPS || D2 < Config.FEPS || chamferLen > Min(W, D2) + Config.FEPS)
                        return null;

                    // Eight vertices: each corner is cut by a straight chamfer that reaches
                    // chamferLen along both edges.
                    p.Add(-H1, -D2).Add(H1, -D2).Add(W, -H2).Add(W, H2);
                    p.Add(H1, D2).Add(-H1, D2).Add(-W, H2).Add(-W, -H2);
                    break;

                case ShapeId.Obround:
                    if (W < Config.FEPS || D2 < Config.FEPS)
                        return null;

                    // H1 = W - D2 is the distance from the centre to each end cap's centre. Args
                    // 20, 10 give caps of radius 5 centred at (±5, 0). A height larger than the
                    // width makes H1 negative and is rejected.
                    H1 = W - D2;

                    if (H1 < 0)
                        return null;

                    p.Add(-H1, -D2).Add(H1, -D2, H1, 0, true).Add(H1, D2).Add(-H1, D2, -H1, 0, true);
                    break;

                case ShapeId.SingleD:
                    // A flat placed exactly at the full diameter leaves a whole circle. W is
                    // passed as that circle's radius because Circle reads args[0] as a radius.
                    if (R.EQ(D))
                    {
                        s.Id = ShapeId.Circle;
                        s.Args = new[] { W };
                        return Make(s);
                    }
                    if (R < Config.FEPS || D < Config.FEPS)
                        return null;

                    // d is the flat's offset from the centre. Args 10, 8 give W = 5, d = 3 and a
                    // half chord H1 = √(25 - 9) = 4, so the flat runs from (4, 3) to (-4, 3) and
                    // an arc about the origin closes the rest. When d ≥ W there is no chord left.
                    double d = D - W;
                    if (d >= W)
                        return null;

                    H1 = Sqrt(W * W - d * d);

                    p.Add(H1, d).Add(-H1, d, 0, 0, true);
                    break;

                case ShapeId.DoubleD:
                    // Both flats sit at ±D2, so args[1] is the distance across the flats.
                    d = D2;
                    if (d <= -W)
                        return null;
                    if (R < Config.FEPS || D < Config.FEPS)
                        return null;

                    if (R.EQ(D))
                    {
                        s.Id = ShapeId.Circle;
                        s.Args = new[] { W };
                        return Make(s);
                    }

                    // Flats at plus and minus D2. Equal R and D is caught earlier as a circle, and
                    // D larger than R is rejected so the Sqrt never sees a negative number.
                    if (D > R)
                        return null;

                    // Args 10, 6 give W = 5, d = 3 and H1 = 4: flats from x = -4 to 4 at y = ±3,
                    // joined by arcs about the origin.
                    H1 = Sqrt(W * W - d * d);
                    p.Add(-H1, -d).Add(H1, -d, 0, 0, true).Add(H1, d).Add(-H1, d, 0, 0, true);
                    break;

                case ShapeId.CornerRadius:
                    double CRad = args[2];
                    double TopRad = args[3];

                    // Each corner gets a notch. H1 and V1 are inset TopRad from the edges, H2 and
                    // V2 a further CRad, and all four must stay at least Config.FEPS.
                    H1 = W - TopRad;
                    H2 = W - TopRad - CRad;

                    double V1 = D2 - TopRad;
                    double V2 = D2 - TopRad - CRad;

                    if (W < Config.FEPS || D2 < Config.FEPS || H1 < Config.FEPS || H2 < Config.FEPS ||
                        V1 < Config.FEPS || V2 < Config.FEPS)
                    {
                        return null;
                    }

                    // Each notch arc is centred at (±H1, ±V1) and runs from (±H1, ±V2) to (±H2,
                    // ±V1), both CRad from the centre.
                    p.Add(-W, -V2).Add(-H1, -V2, -H1, -V1, false).Add(-H2, -V1).Add(-H2, -D2);
                    p.Add(H2, -D2).Add(H2, -V1, H1, -V1, false).Add(H1, -V2).Add(W, -V2);
                    p.Add(W, V2).Add(H1, V2, H1, V1, false).Add(H2, V1).Add(H2, D2);
                    p.Add(-H2, D2).Add(-H2, V1, -H1, V1, false).Add(-H1, V2).Add(-W, V2);
                    break;

                case ShapeId.HShape:
                    // args[2] is the width of the legs and the crossbar. CRad is half of it and is
                    // also the radius of the rounded leg ends.
                    CRad = args[2] / 2;

                    if (W < Config.FEPS || D2 < Config.FEPS)
                        return null;

                    // H1 is the inner edge of each leg, and H2 is where a leg's straight side ends
                    // and its round end begins. Args 20, 10, 2 give CRad = 1, H1 = 8 and H2 = 4.
                    H1 = W - 2 * CRad;
                    H2 = D2 - CRad;

                    if (H1 < Config.FEPS || H2 < Config.FEPS)
                        return null;

                    // The straight part of each leg, from -H2 to H2, must be at least as long as
                    // the leg is wide.
                    if (H2 < CRad - Config.FEPS)
                        return null;

                    // The arc from (-W, -H2) around (-H1 - CRad, -H2) to (-H1, -H2) caps the
                    // bottom of the left leg. The other three leg ends follow the same pattern
                    // going round.
                    p.Add(-W, H2).Add(-W, -H2, -H1 - CRad, -H2, true).Add(-H1, -H2);
                    p.Add(-H1, -CRad).Add(H1, -CRad).Add(H1, -H2, W - CRad, -H2, true).Add(W, -H2);
                    p.Add(W, H2, H1 + CRad, H2, true).Add(H1, H2);
                    p.Add(H1, CRad).Add(-H1, CRad).Add(-H1, H2, -H1 - CRad, H2, true).Add(-W, H2);
                    break;

                case ShapeId.Diajoint:
                    double chamferDim = args[2];

                    H1 = W - chamferDim;
                    if (W < Config.FEPS || D2 < Config.FEPS || H1 < Config.FEPS)
                        return null;
                    // Rectangle whose left and right sides are pushed in to a point at (±H1, 0),
                    // making a V notch chamferDim deep on each side.
                    p.Add(-H1, 0).Add(-W, -D2).Add(W, -D2);
                    p.Add(H1, 0).Add(W, D2).Add(-W, D2);
                    break;

                case ShapeId.FourRadius:
                    // R1 to R4 are the radii of quarter-circle cuts centred on the rectangle's
                    // corners, taken in the order (-W, -D2), (W, -D2), (W, D2), (-W, D2) by the
                    // Adds below.
                    double R1 = args[2];
                    double R2 = args[3];
                    double R3 = args[4];
                    double R4 = args[5];

                    H1 = W - R1;
                    H2 = W - R2;
                    V1 = D2 - R1;
                    V2 = D2 - R2;

                    double H3 = W - R3;
                    double H4 = W - R4;

                    double V3 = D2 - R3;
                    double V4 = D2 - R4;

                    if (W < Config.FEPS || D2 < Config.FEPS)
                        return null;

                    // dia is the rectangle's diagonal. Radii on opposite corners must together
                    // stay shorter than it.
                    var dia = Sqrt(R * R + D * D);

                    // Radii on adjacent corners must together stay shorter than the edge between
                    // them, so neighbouring cuts never meet.
                    if (R1 + R2 >= R - Config.FEPS || R2 + R3 >= D - Config.FEPS || R3 + R4 >= R - Config.FEPS ||
                        R4 + R1 >= D - Config.FEPS || R1 + R3 >= dia - Config.FEPS || R2 + R4 >= dia - Config.FEPS)
                    {
                        return null;
                    }

                    // Each false-flag Add starts an arc centred on the corner itself, e.g. from
                    // (-W, -V1) around (-W, -D2) to (-H1, -D2), both R1 from that corner.
                    p.Add(-W, -V1, -W, -D2, false).Add(-H1, -D2).Add(H2, -D2, W, -D2, false).Add(W, -V2);
                    p.Add(W, V3, W, D2, false).Add(H3, D2).Add(-H4, D2, -W, D2, false).Add(-W, V4);
                    break;

                case ShapeId.Parallelogram:
                    double angle = args[2].D2R();
                    if (W < Config.FEPS || D2 < Config.FEPS)
                        return null;

                    // D1 is the horizontal shift of the top and bottom edges for a slant of
                    // args[2] degrees. At 45° with D2 = 5, D1 = 5, so the bottom starts at -W - 5
                    // and the top at -W + 5.
                    double D1 = (Tan(angle)) * D2;
                    p.Add(-W - D1, -D2).Add(W - D1, -D2).Add(W + D1, D2).Add(-W + D1, D2);
                    break;

                case ShapeId.QuadRadius:
                    // args[0] is the square's side. With this array order the side from the 45°
                    // corner to the 135° corner takes args[2], and the sides after it going round
                    // take args[1], args[4] and args[3].
                    p = MakePolyRadius(4, R, new double[] { args[2], args[1], args[4], args[3] }, PI / 4);
                    if (p == null)
                        return null;
                    break;

                case ShapeId.SingleRadius:
                    // Square of side args[0] with the corner (W, -W) cut by a quarter circle of
                    // radius args[1] centred on that corner, then shifted by args[2], args[3].
                    // Four values are needed, and the radius must stay below the side.
                    H1 = args[1];
                    H2 = W - H1;
                    double x = args[2];
                    double y = args[3];

                    if (R < Config.FEPS || H1 > R - Config.FEPS)
                        return null;
                    p.Add(-W, -W).Add(H2, -W, W, -W, false).Add(W, -H2).Add(W, W).Add(-W, W);
                    p.Move(x, y);
                    break;

                case ShapeId.TriRadius:
                    // Triangle of side args[0] with corners at 30°, 150° and 270°. The sides that
                    // start at those corners take args[1], args[2] and args[3].
                    p = MakePolyRadius(3, R, new double[] { args[1], args[2], args[3] }, PI / 6);
                    if (p == null)
                        return null;
                    break;

                case ShapeId.Ellipse:
                    if (R < Config.FEPS || D < Config.FEPS)
                        return null;
                    // MakeEllipse treats its values as semi-axes, so args[0] and args[1] are not
                    // halved here.
                    p = MakeEllipse(args[0], args[1]);
                    break;

                case ShapeId.ArcSlot:
                case ShapeId.SquareArcSlot:
                    // Slot bent along a circle about the origin: args[0] is the centreline radius,
                    // args[1] the sweep in degrees and args[2] the slot width. With 50, 60, 10 the
                    // walls have radii 45 and 55 and run from -30° to +30°. None of these
                    // arguments is range checked.
                    var rr = args[2] / 2;
                    // rad is Tan(PI/4), which is 1, for ArcSlot and 0 for SquareArcSlot. AddB uses
                    // it for the two end segments, p1 to p2 and p3 to p4.
                    var rad = (s.Id == ShapeId.ArcSlot) ? Tan(PI / 4) : 0;
                    var angle1 = args[1].D2R();
                    var p0 = Point2.Zero;
                    var p1 = p0.RadialMove(args[0] - rr, -angle1 / 2);
                    var p2 = p0.RadialMove(args[0] + rr, -angle1 / 2);
                    var p3 = p0.RadialMove(args[0] + rr, angle1 / 2);
                    var p4 = p0.RadialMove(args[0] - rr, angle1 / 2);

                    // The long walls are arcs about the origin: p2 to p3 with flag true, and p4
                    // back to p1 with false.
                    p.AddB(p1, p2, rad).Add(p2, p0, true).AddB(p3, p4, rad).Add(p4, p0, false);
                    break;

                case ShapeId.Octagon:
                    if (W < Config.FEPS)
                        return null;

                    // D1 = W/(1+√2) makes all eight sides equal, so args[0] is the width across
                    // flats. args[0] = 20 gives D1 ≈ 4.142 and a straight side of 8.284; the
                    // slanted side from (-10, -4.142) to (-4.142, -10) has the same length.
                    D1 = W / (1 + Sqrt(2));
                    p.Add(-W, -D1).Add(-D1, -W).Add(D1, -W).Add(W, -D1);
                    p.Add(W, D1).Add(D1, W).Add(-D1, W).Add(-W, D1);
                    break;

                case ShapeId.Hexagon:
                    if (W < Config.FEPS)
                        return null;

                    // Regular hexagon with width args[0] across flats: flats at y = ±W and corners
                    // at (±R/√3, 0). args[0] = 10 gives H1 ≈ 5.774 and H2 ≈ 2.887.
                    H1 = R / Sqrt(3);
                    H2 = H1 / 2;
                    p.Add(-H1, 0).Add(-H2, -W).Add(H2, -W).Add(H1, 0).Add(H2, W).Add(-H2, W);
                    break;

                case ShapeId.QuadD:
                    // The rounded end needs D2 ≤ W, within Config.FEPS.
                    if (W < Config.FEPS || D2 < Config.FEPS || D2 - W > Config.FEPS)
                        return null;

                    H1 = W - D2;
                    // The right end is straight at x = W, and the left end is a semicircle of
                    // radius D2 centred at (-H1, 0).
                    p.Add(-H1, -D2).Add(W, -D2).Add(W, D2).Add(-H1, D2, -H1, 0, true);
                    break;

                case ShapeId.Form1:
                case ShapeId.Form2:
                case ShapeId.Form3:
                    // args[2] is the circle's diameter. It must be at least args[1], the width of
                    // the bar through the circle, because D - args[2] above Config.FEPS is
                    // rejected.
                    if (W < Config.FEPS || D2 < Config.FEPS || args[2] < Config.FEPS || D - args[2] > Config.FEPS)
                        return null;

                    // Form1 and Form2 need the overall length args[0] to exceed that diameter, and
                    // Form3 needs the opposite.
                    if (s.Id == ShapeId.Form1 || s.Id == ShapeId.Form2)
                    {
                        if (R - args[2] < Config.FEPS)
                            return null;
                    }

                    if (s.Id == ShapeId.Form3)
                    {
                        if (args[2] - R < Config.FEPS)
                            return null;
                    }

                    R = args[2] / 2;

                    // R is now the circle's radius. Form2 gets a bar on both sides of the circle,
                    // while Form1 and Form3 get a single bar to the left.
                    p = MakeKey(s.Id == ShapeId.Form2 ? 2 : 1, args[0], D, R);
                    break;

                case ShapeId.Form4:
                case ShapeId.Form5:
                case ShapeId.Form8:
                    if (W < Config.FEPS || D2 < Config.FEPS || args[2] < Config.FEPS ||
                        D - args[2] > Config.FEPS || R - args[2] < Config.FEPS)
                    {
                        return null;
                    }

                    R = args[2] / 2;

                    // xPos is the centre of the tab's round end. Form8 puts it D2 inside ±W; Form4
                    // and Form5 share the other branch, which makes the outline span args[0]. With
                    // args 20, 6, 10: R = 5, D2 = 3 and xPos = -12, so the tab reaches -15 and the
                    // circle +5.
                    var xPos = (s.Id == ShapeId.Form8) ? -(W - D2) : -(args[0] - R - D2);

                    // The tab's lower edge y = -D2 must cut the circle. The leftmost crossing, ef,
                    // is where the circle arc starts.
                    if (!Geo.CircleXLine(Point2.Zero, R, Geo.P2(xPos, -D2), Geo.P2(0, -D2), out var xsPts))
                        return null;
                    xsPts = xsPts.OrderBy(xsPt => xsPt.X).ToArray();

                    var ef = xsPts[0];
                    if (s.Id == ShapeId.Form8)
                    {
                        // Form8 has a tab on each side, each with a semicircular end of radius D2
                        // about (±xPos, 0), joined by circle arcs below and above.
                        p.Add(xPos, -D2).Add(ef, Point2.Zero, true).Add(-ef.X, -D2).Add(-xPos, -D2, -xPos, 0, true).Add(-xPos, D2);
                        p.Add(-ef.X, D2, 0, 0, true).Add(ef.X, D2).Add(xPos, D2, xPos, 0, true);
                    }
                    else
                    {
                        // From the tab's lower edge, an arc about the origin runs round to (ef.X,
                        // D2), the upper edge returns left, and an arc about (xPos, 0) caps the
                        // tab.
                        p.Add(xPos, -D2).Add(ef, Point2.Zero, true).Add(ef.X, D2).Add(xPos, D2, xPos, 0, true);
                    }
                    break;

                case ShapeId.FilletedSquare:
                    H1 = args[1];
                    // H1 is the corner fillet radius. Zero falls back to a plain square built from
                    // the same args.
                    H2 = W - H1;

                    if (H1.IsZero())
                    {
                        s.Id = ShapeId.Square;
                        return Make(s);
                    }
                    if (W < Config.FEPS || H1 > W + Config.FEPS)
                        return null;

                    // Corner arcs are centred at (±H2, ±H2), which lie H1 in from each corner.
                    p.Add(-H2, -W).Add(H2, -W, H2, -H2, true).Add(W, -H2).Add(W, H2, H2, H2, true);
                    p.Add(H2, W).Add(-H2, W, -H2, H2, true).Add(-W, H2).Add(-W, -H2, -H2, -H2, true);
                    break;

                case ShapeId.Form11:
                    if (R.EQ(D))
                    {
                        s.Id = ShapeId.Circle;
                        s.Args = new[] { W };
                        return Make(s);
                    }

                    if (W < Config.FEPS || D2 < Config.FEPS || R - D > Config.FEPS)
                        return null;

                    // Circle of diameter args[1] with four flats at ±W, args[0] apart. Args 8, 10
                    // give W = 4, D2 = 5 and H1 = √(25 - 16) = 3, so each flat spans ±3 and arcs
                    // about the origin join the flats.
                    H1 = Sqrt(D2 * D2 - W * W);
                    p.Add(-W, -H1, 0, 0, true).Add(-H1, -W).Add(H1, -W, 0, 0, true).Add(W, -H1).
                      Add(W, H1, 0, 0, true).Add(H1, W).Add(-H1, W, 0, 0, true).Add(-W, H1);
                    break;

                case ShapeId.ChamferedSquare:
                    if (W < Config.FEPS || D2 < Config.FEPS || D2 * Sqrt(2) - W < Config.FEPS)
                        return null;
                    // The check keeps D2·√2 above W, so the chamfer edges MakeForm12 places keep a
                    // positive length.
                    p = MakeForm12(W, D2);
                    break;

                case ShapeId.Form14:
                    if (W < Config.FEPS || D2 < Config.FEPS)
                        return null;

                    double filletLen = args[2];
                    H1 = W - filletLen;
                    // The sides are args[1] tall and the middle is 2·eY tall. Each corner is a
                    // concave quarter arc of radius filletLen centred at (±W, ±eY), just beyond
                    // the end of a side.
                    double eY = D2 + filletLen;
                    if (filletLen.IsZero())
                    {
                        s.Id = ShapeId.Rectangle;
                        return Make(s);
                    }

                    // The fillet must stay shorter than half the width.
                    if (filletLen > W - Config.FEPS)
                        return null;

                    p.Add(-W, -D2, -W, -eY, false).Add(-H1, -eY).Add(H1, -eY, W, -eY, false).Add(W, -D2);
                    p.Add(W, D2, W, eY, false).Add(H1, eY).Add(-H1, eY, -W, eY, false).Add(-W, D2);
                    break;

                case ShapeId.Form15:
                    if (W < Config.FEPS || D2 < Config.FEPS || args[2] < Config.FEPS)
                        return null;

                    double filletRad = args[2];
                    // ey is the half height of a rectangle D + filletRad tall. A concave arc of
                    // radius filletRad, centred on that rectangle's corner c = (W, -ey), is cut
                    // from it.
                    double ey = (D + filletRad) / 2;

                    // W² + ey² is the squared distance from c to the origin, so this rejects any
                    // radius that would reach the rectangle's centre.
                    if (W * W + ey * ey - filletRad * filletRad <= Config.FEPS)
                        return null;

                    var c = Geo.P2(W, -ey);
                    p.Add(-W, -ey);
                    // When the radius exceeds half the width, the arc is clipped at x = 0. The
                    // path steps to (0, -ey), rises to the circle's upper crossing with that line,
                    // and the arc begins there.
                    if (filletRad > W)
                    {
                        var wPt = Geo.P2(0, -ey);
                        p.Add(wPt);

                        if (!Geo.CircleXLine(c, filletRad, wPt, Point2.Zero, out xsPts))
                            return null;

                        wPt = xsPts.OrderByDescending(xsPt => xsPt.Y).First();
                        p.Add(wPt, c, false);
                    }
                    else
                    {
                        // Otherwise the arc starts on the bottom edge, filletRad left of the
                        // corner.
                        p.Add(W - filletRad, -ey, W, -ey, false);
                    }

                    // Likewise, when the radius exceeds ey the arc ends at its leftmost crossing
                    // with the x axis and a straight step runs out to (W, 0). Otherwise it ends on
                    // the right edge, filletRad above the corner.
                    if (filletRad > ey)
                    {
                        if (!Geo.CircleXLine(c, filletRad, Point2.Zero, Geo.P2(W, 0), out xsPts))
                            return null;

                        var xSt = xsPts.OrderBy(xsPt => xsPt.X).First();
                        p.Add(xSt);
                        p.Add(W, 0);
                    }
                    else
                    {
                        p.Add(W, -ey + filletRad);
                    }

                    p.Add(W, ey).Add(-W, ey);
                    break;

                case ShapeId.Diamond:
                case ShapeId.Form17:
                    // D2, half of args[1], is used as an angle in degrees, so args[1] below 30 is
                    // rejected.
                    if (D2 < 15 || W < Config.FEPS)
                        return null;

                    // H1 = W·tan(D2°). Args 20, 90 give W = 10, D2 = 45 and H1 = 10: a square
                    // diamond with corners at (±10, 0) and (0, ±10).
                    H1 = W * Tan(D2.D2R());
                    p.Add(-W, 0).Add(0, -H1).Add(W, 0).Add(0, H1);

                    // args[2] is the fillet radius. At or below Config.FEPS the corners stay
                    // sharp.
                    if (s.Id == ShapeId.Form17 && args[2] > Config.FEPS)
                    {
                        p.IsClosed = true;
                        // Only the two side corners get fillets. A null result from
                        // GetFilletBetween means the fillet does not fit, so no shape is returned.
                        var fillet0 = GetFilletBetween(p[1], p[2], args[2]);
                        var fillet2 = GetFilletBetween(p[3], p[0], args[2]);
                        if (fillet0 == null || fillet2 == null)
                            return null;
                        var (arc0, cen0) = fillet0;
                        var (arc2, cen2) = fillet2;
                        p = p.Detoured(arc0, cen0);
                        p = p.Detoured(arc2, cen2);
                    }
                    break;

                case ShapeId.Trapezoid:
                case ShapeId.FilletedTrapezoid:
                    if (W < Config.FEPS || D2 < Config.FEPS || args[2] < Config.FEPS || args[2] > 90)
                        return null;

                    // The bottom edge spans args[0], and the top is narrowed at each end by
                    // args[1]·tan(args[2]°). Args 20, 5, 45 give W = 10 and H1 = 5.
                    H1 = W - D * Tan(args[2].D2R());
                    p.Add(-W, -D2).Add(W, -D2).Add(H1, D2).Add(-H1, D2);

                    if (s.Id == ShapeId.FilletedTrapezoid && args[3] > Config.FEPS)
                    {
                        p.IsClosed = true;
                        // Every corner, including the closing one, gets a fillet of radius
                        // args[3], and each is spliced in with Detoured.
                        var arcs = p.Segs.SelectPairCircular((s1, s2) => GetFilletBetween(s1, s2, args[3]));
                        foreach (var (arc, cen) in arcs)
                            p = p.Detoured(arc, cen);
                    }
                    break;

                case ShapeId.Form20:
                case ShapeId.Form22:
                case ShapeId.Form23:
                    // && binds tighter than ||, so Form23 skips the angle and size checks, and
                    // only args[1] ≥ 180 applies to it.
                    if (s.Id != ShapeId.Form23 && (D2 < 15 || R < Config.FEPS) || args[1] >= 180)
                        return null;
                    H1 = R * Tan(D2.D2R());
                    // Isosceles triangle with its apex at (-2R/3, 0) and its base at x = R/3, of
                    // length H1 = R·tan(D2°). The x values sum to zero, so the centroid is at the
                    // origin.
                    p.Add(-2 * R / 3, 0).Add(R / 3, -H1 / 2).Add(R / 3, H1 / 2);
                    if (s.Id != ShapeId.Form20 && args[2] > Config.FEPS)
                    {
                        p.IsClosed = true;
                        // Form22 fillets all three corners with radius args[2]. Form23 fillets
                        // only the apex, between the segment that ends there and the one that
                        // leaves it.
                        if (s.Id == ShapeId.Form22)
                        {
                            var form22Arcs = p.Segs.SelectPairCircular((s1, s2) => GetFilletBetween(s1, s2, args[2]));
                            foreach (var (arc, cen) in form22Arcs)
                                p = p.Detoured(arc, cen);
                        }
                        else
                        {
                            var (arc, cen) = GetFilletBetween(p[2], p[0], args[2]);
                            p = p.Detoured(arc, cen);
                        }
                    }
                    break;

                case ShapeId.RightTriangle:
                case ShapeId.Form24:
                    // Same half-angle convention: D2 must be at least 15 and below 90 degrees.
                    if (D2 < 15 || W < Config.FEPS || D2 >= 90)
                        return null;
                    H1 = R * Tan(D2.D2R());
                    // Right angle at (-R/3, -H1/3), legs of R and H1 = R·tan(D2°), centroid at the
                    // origin. Form24 fillets the corner between the first two segments, at (2R/3,
                    // -H1/3).
                    p.Add(-R / 3, -H1 / 3).Add(2 * R / 3, -H1 / 3).Add(-R / 3, 2 * H1 / 3);

                    if (s.Id == ShapeId.Form24 && args[2] > Config.FEPS)
                    {
                        p.IsClosed = true;
                        var (arc, cen) = GetFilletBetween(p[0], p[1], args[2]);
                        p = p.Detoured(arc, cen);
                    }
                    break;

                case ShapeId.Form27:
                    if (W < Config.FEPS || D2 < Config.FEPS || args[2] < Config.FEPS ||
                        args[0].EQ(args[2]) || R - args[2] < Config.FEPS)
                    {
                        return null;
                    }
                    // Like Form1, but MakeKey(4) puts bars on all four sides of a circle of
                    // diameter args[2]. args[0] must exceed args[2].
                    R = args[2] / 2;
                    p = MakeKey(4, args[0], D, R);
                    break;

                case ShapeId.Form28:
                    if (W < Config.FEPS || D2 < Config.FEPS || args[2] < Config.FEPS ||
                        args[3] < Config.FEPS || args[4] < Config.FEPS)
                    {
                        return null;
                    }

                    // args[2] is the width of the lower part, args[3] how far that part drops
                    // below the top edge y = D, and args[4] the radius of the two shoulder arcs.
                    var r1 = args[4];
                    var b1 = args[2] / 2;
                    var pt1 = Geo.P2(-W, 0);
                    // pt2, the left end of the lower edge, is at y = D - args[3], so the outline
                    // is not centred vertically.
                    var pt2 = Geo.P2(-b1, -(args[3] - D));

                    // An arc of radius r1 through pt1 and pt2 exists only while half the chord is
                    // shorter than r1, i.e. while r1² minus a quarter of the squared chord stays
                    // positive.
                    if (r1 * r1 - pt1.DistToSq(pt2) / 4 < Config.FEPS)
                        return null;

                    var cn = Geo.Get2PCircleCenter(pt1, pt2, r1, true);
                    // The outline is the left shoulder arc from (-W, 0) to pt2, the straight lower
                    // edge, and the mirrored shoulder arc about (-cn.X, cn.Y). It then goes up the
                    // right side, across the top at y = D and down the left.
                    p.Add(pt1, cn, false).Add(pt2).Add(-pt2.X, pt2.Y, -cn.X, cn.Y, false).Add(W, 0).Add(W, D).Add(-W, D);
                    break;

                case ShapeId.Form29:
                case ShapeId.Form37:
                    if (W < Config.FEPS || D2 < Config.FEPS || args[2] < Config.FEPS || args[3] < Config.FEPS)
                        return null;

                    // A null from MakeForm29OrForm37 means an end circle does not cross the side
                    // lines.
                    p = MakeForm29OrForm37(W, D2, args[2], args[3], args[4], s.Id == ShapeId.Form29);
                    if (p == null)
                        return null;
                    break;

                case ShapeId.Form31:
                    if (W < Config.FEPS || D2 < Config.FEPS || args[2] < Config.FEPS || args[3] < Config.FEPS)
                        return null;
                    // b is half the gap between two circular side notches of radius args[3]. Their
                    // centres sit at (±(b + R), 0), so the notch edges reach x = ±b.
                    var b = args[2] / 2;
                    R = args[3];

                    if (W - b < Config.FEPS)
                        return null;

                    var cent0 = Geo.P2(-(b + R), 0);
                    Point2 sPt = Geo.P2(-W, -D2), sEPt = Geo.P2(-W, D2);

                    // The left notch circle must cross the left side twice, and f is the lower
                    // crossing.
                    if (!Geo.CircleXLine(cent0, R, sPt, sEPt, out xsPts) || xsPts.Length != 2)
                        return null;
                    xsPts = xsPts.OrderBy(xsPt => xsPt.Y).ToArray();

                    var f = xsPts[0];
                    // The outline runs down the left side, along the bottom and up the right side
                    // to the notch. It rounds the right notch about (b + R, 0), then returns
                    // across the top and round the left notch.
                    p.Add(-W, f.Y).Add(-W, -D2).Add(W, -D2).Add(W, f.Y, b + R, 0, false).Add(W, -f.Y);
                    p.Add(W, D2).Add(-W, D2).Add(-W, -f.Y, cent0.X, 0, false);
                    break;

                case ShapeId.Form35:
                    if (R < Config.FEPS)
                        return null;

                    // The 5 offsets are fixed and do not scale with args. One corner is a quarter
                    // arc of radius R centred at (R, -R).
                    p.Add(-5, -R).Add(0, -R, R, -R, false).Add(R, 0).Add(R, 5).Add(-5, 5);
                    break;

                case ShapeId.Form38:
                    if (W < Config.FEPS || D2 < Config.FEPS || args[2] < Config.FEPS ||
                        R - D > Config.FEPS || R - D2 < Config.FEPS)
                    {
                        return null;
                    }

                    R = args[2];
                    // A circle of radius args[2], centred on the x axis to the left, cuts into a
                    // circle of diameter args[1]. Its nearest point is at x = D2 - args[0], so
                    // args[0] spans from the cut to the far side. The checks above keep args[0]
                    // above D2 and at most D.
                    cent0 = Geo.P2(-(args[0] - D2 + R), 0);

                    if (!Geo.CircleXCircle(Point2.Zero, D2, cent0, R, out xsPts) || xsPts.Length != 2)
                        return null;

                    xsPts = xsPts.OrderBy(xsPt => xsPt.Y).ToArray();
                    // The outline is an arc of the main circle from the lower crossing to the
                    // upper one, then back along the cutting circle.
                    p.Add(xsPts[0], Point2.Zero, true).Add(xsPts[1], cent0, false);
                    break;

                case ShapeId.Form39:
                    if (W < Config.FEPS || D2 < Config.FEPS || W - D2 < Config.FEPS)
                        return null;

                    H1 = W - D2;
                    // Teardrop: a point at (-W, 0) and a semicircle of radius D2 about (H1, 0). A
                    // positive args[2] rounds the point.
                    p.Add(-W, 0).Add(H1, -D2, H1, 0, true).Add(H1, D2);

                    if (args[2] > Config.FEPS)
                    {
                        p.IsClosed = true;
                        var (arc, cen) = GetFilletBetween(p[2], p[0], args[2]);
                        p = p.Detoured(arc, cen);
                    }
                    break;

                case ShapeId.Form40:
                    if (W < Config.FEPS || D2 < Config.FEPS || args[2] < Config.FEPS || args[3] < Config.FEPS ||
                        args[4] < Config.FEPS || args[5] < Config.FEPS)
                    {
                        return null;
                    }

                    // Plus-shaped outline whose arms are D2 half wide and reach ±W. t1 is each
                    // arm's length beyond the central square, and each inner-corner radius must
                    // stay below it.
                    var t1 = W - D2;
                    double rA = args[2], rB = args[3], rC = args[4], rD = args[5];

                    if (t1 - rA < Config.FEPS || t1 - rB < Config.FEPS || t1 - rC < Config.FEPS || t1 - rD < Config.FEPS)
                    {
                        return null;
                    }

                    // Inner corners are concave arcs centred at (±(D2 + r), ±(D2 + r)): rD at
                    // lower left, rC at lower right, rB at upper right and rA at upper left.
                    p.Add(-W, -D2).Add(-(D2 + rD), -D2, -(D2 + rD), -(D2 + rD), false).Add(-D2, -(D2 + rD)).Add(-D2, -W).
                      Add(D2, -W).Add(D2, -(D2 + rC), D2 + rC, -(D2 + rC), false).Add(D2 + rC, -D2).Add(W, -D2).
                      Add(W, D2).Add(D2 + rB, D2, D2 + rB, D2 + rB, false).Add(D2, D2 + rB).Add(D2, W).Add(-D2, W).
                      Add(-D2, D2 + rA, -(D2 + rA), D2 + rA, false).Add(-(D2 + rA), D2).Add(-W, D2);
                    break;
            }

            // Closing here supplies the final edge for the cases that only list vertices.
            p.IsClosed = true;

            if (!s.Cen.EQ(Point2.Zero) || !s.Angle.IsZero())
            {
                var m = Matrix2.Rotation(s.Angle) * Matrix2.Translation(s.Cen.X, s.Cen.Y);
                p.Xform(m);
            }
            return p;
        }

        /// <summary>
        /// Builds the base shape once with Make and returns copies placed by pattern: SINGLE
        /// returns the base alone, LAA places copies along a line, GRD on a grid, BHC evenly round
        /// a circle and ARC at a given angle step. A null base shape or a wrong pArgs count gives
        /// null, and an unknown pattern gives an empty list. Counts are doubles, so a fractional
        /// count rounds up: n = 2.5 gives three copies.
        /// </summary>
        public static IEnumerable<Pline> MakePattern(StdShapeDesc s, EPattern pattern, params double[] pArgs)
        {
            Pline p = Make(s);
            if (p == null)
                return null;

            List<Pline> lr = new List<Pline>();
            double n, slen, angle;

            switch (pattern)
            {
                case EPattern.SINGLE:
                    lr.Add(p);
                    break;

                case EPattern.LAA:
                    if (pArgs.Length != 3)
                        return null;

                    slen = pArgs[0];
                    n = pArgs[1];
                    // pArgs are spacing, count and direction in degrees. Copy i moves i·slen along
                    // that direction, so the first copy stays where Make put it.
                    angle = pArgs[2].D2R();

                    for (int i = 0; i < n; i++)
                    {
                        var p2 = BA.Clone(p);
                        var p0 = Point2.Zero.RadialMove(i * slen, angle);
                        p2.Xform(Matrix2.Translation(p0.X, p0.Y));
                        lr.Add(p2);
                    }
                    break;

                case EPattern.GRD:
                    if (pArgs.Length != 5)
                        return null;

                    var nX = pArgs[0];
                    var nY = pArgs[1];
                    var lX = pArgs[2];
                    var lY = pArgs[3];
                    angle = pArgs[4].D2R();

                    for (int i0 = 0; i0 < nX; i0++)
                    {
                        for (int j0 = 0; j0 < nY; j0++)
                        {
                            var p2 = BA.Clone(p);
                            // Columns step lX along the given angle, and rows step lY at 90° to
                            // it.
                            var PN = Point2.Zero.RadialMove(i0 * lX, angle).RadialMove(j0 * lY, angle + PI / 2);
                            p2.Xform(Matrix2.Translation(PN.X, PN.Y));
                            lr.Add(p2);
                        }
                    }
                    break;

                case EPattern.BHC:
                case EPattern.ARC:
                    if ((pattern == EPattern.BHC && pArgs.Length != 3) || (pattern == EPattern.ARC && pArgs.Length != 4))
                        return null;

                    var pitchCirRad = pArgs[0];
                    // BHC reads radius, count and start angle; ARC reads radius, count, step and
                    // start angle. BHC's step is 360°/n, so n = 6 gives 60°.
                    var startAngle = (pattern == EPattern.BHC) ? pArgs[2].D2R() : pArgs[3].D2R();
                    n = pArgs[1];
                    var angleIncr = (pattern == EPattern.BHC) ? (2 * PI) / n : pArgs[2].D2R();

                    for (int i = 0; i < n; i++)
                    {
                        var p2 = BA.Clone(p);
                        // Each copy is pushed out by the pitch radius along x and turned about
                        // s.Cen by its own angle, both in one matrix.
                        p2.Xform(Matrix2.Translation(pitchCirRad, 0) * Matrix2.Rotation(s.Cen, startAngle + i * angleIncr));
                        lr.Add(p2);
                    }
                    break;
            }
            return lr;
        }

        /// <summary>
        /// Builds a circle of radius r with a bar of width f1 entering it. nSlots 1 gives one bar
        /// to the left, 2 a bar across the full length f0, and 4 a cross of two such bars. Any
        /// other count returns an empty Pline. The result is null when the bar's edge misses the
        /// circle.
        /// </summary>
        static Pline MakeKey(int nSlots, double f0, double f1, double r)
        {
            var p = new Pline();
            var f = f0 / 2;
            var F = f1 / 2;
            // For one slot the bar starts at x = -(f0 - r), so the span to the circle's far side
            // is f0: f0 = 12 and r = 5 give -7 to 5.
            var d = (nSlots == 1) ? -(f0 - r) : -f;
            var sPt = Geo.P2(d, -F);

            if (!Geo.CircleXLine(Point2.Zero, r, sPt, Geo.P2(0, -F), out var xsPts))
                return null;

            // ePt is the crossing at or left of x = 0. When there is none, it is default(Point2).
            var ePt = xsPts.FirstOrDefault(xPt => xPt.X < Config.FEPS);

            if (nSlots == 1)
            {
                // Path: the bar's bottom edge to the circle, an arc about the origin round to the
                // mirrored crossing, then the bar's top edge back to its end.
                p.Add(sPt).Add(ePt, Point2.Zero, true).Add(ePt.X, -ePt.Y).Add(d, F);
            }
            else if (nSlots == 2)
            {
                // For two sides: the lower arc between the crossings, the bar out to x = f and
                // back, the upper arc, then left to the start.
                p.Add(sPt).Add(ePt, Point2.Zero, true).Add(-ePt.X, -F).Add(f, -F).Add(f, F);
                p.Add(-ePt.X, F, 0, 0, true).Add(ePt.X, F).Add(d, F);
            }
            else if (nSlots == 4)
            {
                // For four bars the same crossings are reused with x and y swapped to build the
                // vertical bar, and the path visits the four arcs between the bars in turn.
                p.Add(sPt).Add(ePt, Point2.Zero, true).Add(-F, ePt.X).Add(-F, -f).Add(F, -f).Add(F, ePt.X, 0, 0, true);
                p.Add(-ePt.X, -F).Add(f, -F).Add(f, F).Add(-ePt.X, F, 0, 0, true).Add(F, -ePt.X).Add(F, f);
                p.Add(-F, f).Add(-F, -ePt.X, 0, 0, true).Add(ePt.X, F).Add(d, F);
            }
            return p;
        }

        static Pline MakeForm12(double h0, double h1)
        {
            var p = new Pline();
            // Square of half side h0 whose corners are cut so that each cut edge lies h1 from the
            // centre. h2 = h1·√2 - h0 is where a cut meets the sides: h0 = 10 and h1 = 8 give h2 ≈
            // 1.314.
            var h2 = h1 * Sqrt(2) - h0;

            p.Add(-h0, -h2).Add(-h2, -h0).Add(h2, -h0).Add(h0, -h2);
            p.Add(h0, h2).Add(h2, h0).Add(-h2, h0).Add(-h0, h2);
            return p;
        }

        /// <summary>
        /// Outline between the sides x = ±h0, with arcs at top and bottom. The rad1 circle about c0
        /// touches the top edge from inside. Form29 places the rad2 centre inside, touching the
        /// bottom edge, and Form37 places it below that edge. Where each circle crosses x = -h0
        /// fixes the joints, and cornerRad then fillets every joint.
        /// </summary>
        static Pline MakeForm29OrForm37(double h0, double h1, double rad1, double rad2, double cornerRad, bool iForm29)
        {
            var p = new Pline();
            var c0 = Geo.P2(0, h1 - rad1);
            var c1 = iForm29 ? Geo.P2(0, -h1 + rad2) : Geo.P2(0, -h1 - rad2);

            var sPt = Geo.P2(-h0, h1);
            var ePt = Geo.P2(-h0, -h1);

            if (!Geo.CircleXLine(c1, rad2, sPt, ePt, out var xsPts))
                return null;

            // Form29 uses the lower crossing of the bottom circle with the left side and Form37
            // the upper one. The arc's direction flag follows the same bool.
            Point2 f0 = iForm29 ? xsPts.OrderBy(pt => pt.Y).First() : xsPts.OrderByDescending(pt => pt.Y).First();

            if (!Geo.CircleXLine(c0, rad1, sPt, ePt, out xsPts))
                return null;

            var f1 = xsPts.OrderByDescending(pt => pt.Y).First();
            // The path is the bottom arc from f0 to its mirror, a straight right side up to the
            // top arc, and the top arc back to f1. Close then adds the left side.
            p.Add(f0, c1, iForm29).Add(-f0.X, f0.Y).Add(Geo.P2(-f1.X, f1.Y), c0, true).Add(f1).Close();

            // Fillets are computed for every consecutive pair of segments, including the closing
            // pair.
            if (cornerRad > Config.FEPS)
            {
                var arcs = p.Segs.SelectPairCircular((s1, s2) => GetFilletBetween(s1, s2, cornerRad));
                foreach (var (arc, cen) in arcs)
                    p = p.Detoured(arc, cen);
            }
            return p;
        }

        /// <summary>
        /// Returns an arc polyline of radius fRad tangent to s1 and s2, paired with s1.B. For the
        /// consecutive segments callers pass, s1.B is the corner being rounded; callers name it cen
        /// and hand it to Detoured. Null means no circle fits, the two tangent points coincide, or
        /// a tangent point falls off its segment.
        /// </summary>
        static Tuple<Pline, Point2> GetFilletBetween(Segment s1, Segment s2, double fRad)
        {
            var cen = Geo.GetTTRCircle(s1, s2, s1.GetPointAt(0.5), s2.GetPointAt(0.5), fRad);

            if (cen.IsNil)
                return null;

            // On a straight segment the tangent point is the foot of the perpendicular from cen.
            // On an arc it is the crossing of the two circles nearest the end away from the
            // corner: s1.A for s1, s2.B for s2.
            var pt1 = GetSegTangent(s1.A, s1);
            var pt2 = GetSegTangent(s2.B, s2);

            if (pt1.IsNil || pt2.IsNil || pt1.EQ(pt2))
                return null;

            // Both tangent points must be at zero distance from their own segments by DistTo(...,
            // false), otherwise there is no fillet.
            if (!s1.DistTo(pt1, false).IsZero() || !s2.DistTo(pt2, false).IsZero())
                return null;

            // The arc's direction flag comes from the LeftOf test of pt1 against cen and pt2.
            return Tuple.Create(new Pline().Add(pt1, cen, !pt1.LeftOf(cen, pt2)).Add(pt2), s1.B);

            // Reads cen from the enclosing method, so it is called only after cen has been found.
            Point2 GetSegTangent(Point2 pin, Segment seg)
            {
                if (!seg.IsCurved)
                    return cen.SnapToLine(seg.A, seg.B);

                Geo.CircleXCircleClosest(pin, cen, fRad, seg.Center, seg.Radius, out var pt);
                return pt;
            }
        }

        /// <summary>
        /// Approximates an ellipse with semi-axes R and r by 24 spans. Each Add gets the start,
        /// middle and end points of a 15° step of x = R·cos t, y = r·sin t. Equal axes return an
        /// exact circle instead.
        /// </summary>
        static Pline MakeEllipse(double R, double r)
        {
            if (R.EQ(r))
                return Pline.MakeCircle(Point2.Zero, R);

            Pline p = new Pline();
            var angle0 = 2 * PI / 24;
            for (int i = 0; i < 24; i++)
            {
                double T0 = i * angle0, T = (i + 0.5) * angle0, T1 = (i + 1) * angle0;
                var p0 = Geo.P2(R * Cos(T0), r * Sin(T0));
                var pMid = Geo.P2(R * Cos(T), r * Sin(T));
                var p1 = Geo.P2(R * Cos(T1), r * Sin(T1));
                p.Add(p0, pMid, p1);
            }
            return p.Close();
        }

        /// <summary>
        /// Replaces each side of a regular polygon with an arc. cPts are the polygon's corners and
        /// nPts the arc centres. Each vertex of the result is where two neighbouring arc circles
        /// meet nearest the corner, and the result is null when two neighbours do not meet.
        /// </summary>
        static Pline MakePolyRadius(int sides, double size, double[] radii, double startAngle)
        {
            Point2[] nPts = new Point2[sides];
            Point2[] cPts = new Point2[sides];
            Pline p;
            for (int i = 0; i < sides; i++)
                cPts[i] = Point2.Zero.RadialMove((size / 2) / Sin(PI / sides), (2 * PI * i) / sides + startAngle);

            for (int i = 0; i < sides; i++)
            {
                var j = (i + 1) % sides;
                // The arc centre for side i is that side's midpoint moved radii[i] at right
                // angles, so the arc of radius radii[i] passes through the midpoint.
                nPts[i] = cPts[i].Midpoint(cPts[j]).RadialMove(radii[i], cPts[i].AngleTo(cPts[j]) + PI / 2);
            }

            p = new Pline() { IsClosed = true };
            for (int i = 0; i < sides; i++)
            {
                // j is the previous side, wrapping so that side 0 pairs with the last one. Corner
                // i lies between sides j and i.
                var j = (i + sides - 1) % sides;

                if (!Geo.CircleXCircleClosest(cPts[i], nPts[i], radii[i], nPts[j], radii[j], out var pt))
                    return null;

                // Vertex i starts side i's arc about nPts[i], which ends at vertex i + 1 on the
                // next pass.
                p.Add(pt, nPts[i], true);
            }
            return p;
        }
    }
}
