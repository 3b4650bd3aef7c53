/*
 * Names orders of mark, pierce and cut steps, numbered 0 to 4.
 */
namespace Flux.API
{
    public enum ELaserProcessSeq
    {
        Standard = 0,
        MarkCut = 1,
        PierceCut = 2,
        MarkPierceCut = 3,
        PierceMarkCut = 4,
    }
}
