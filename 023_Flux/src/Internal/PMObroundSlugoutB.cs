/*
 * Pattern maker for hole slugouts whose DoProcess adds no punches.
 */
namespace Flux.Internal;

internal class PMObroundSlugoutB : PatternMaker
{
    protected override EFlags Flags => EFlags.HoleSlugout;

    protected override void DoProcess(PATData data) { }
}
