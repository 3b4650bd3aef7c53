/*
 * Pierce types; Normal is zero, so it is the default.
 */
namespace Flux
{
    public enum EValdanoPierceTypes
    {
        Normal = 0,
        Soft
    }
}
