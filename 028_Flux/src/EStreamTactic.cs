/*
 * Stream tactic choices numbered in order, with Unset as the zero default.
 */
namespace Flux
{
    public enum EStreamTactic
    {
        Unset, Stream, Skip, Uplink, Rung, ById, ByGuid, Ambient, BySId
    }
}
