/*
 * Contour size classes, from Large, which is zero and the default, to Small.
 */
namespace Flux
{
    public enum EValdanoContourSizes
    {
        Large = 0,
        Medium,
        Small
    }
}
