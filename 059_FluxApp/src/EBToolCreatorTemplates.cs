/*
 * Public enum of tool templates in three groups: plain die and punch, then special dies and
 * punches, then adapters and holders.
 */
namespace Flux.App
{
    public enum EBToolCreatorTemplates
    {
        Die,
        Punch,

        HemPunch,
        HemBlockDie,
        ZDie,
        ZPunch,
        RadiusPunch,
        EVFHemDie,
        EVFHemPunch,
        RollbendDie,
        SelfHemDie,
        DoubleVDie,
        SpringHemmingDie,

        PunchAdapter,
        DieAdapter,
        BladeHolder,
        RadiusHolder,
        DoubleVHolder,
    }
}
