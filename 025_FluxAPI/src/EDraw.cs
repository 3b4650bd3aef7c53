/*
 * Names how a list of points is drawn, numbered 0 to 6.
 */
namespace Flux.API
{
    public enum EDraw
    {
        Points = 0,
        LineStrip = 1,
        LineLoop = 2,
        Triangle = 3,
        Quad = 4,
        Lines = 5,
        Beziers = 6
    }
}
