namespace Flux;

/// <summary>
/// String ids of the settings group captions ([GroupNom]). The captions are looked up by id in the message table.
/// </summary>
public static class RU
{
	public const int Approach = 4000;
	public const int BridgeWJ = 4001;
	public const int CLCCont = 4002;
	public const int ConstantCurrent = 4003;
	public const int CornerLooping = 4004;
	public const int CutWithSingleHead = 4005;
	public const int Forming = 4006;
	public const int InterpartPlacement = 4007;
	public const int LaserMacros = 4008;
	public const int Mochords = 4009;
	public const int PartProcessing = 4010;
	public const int PierceHoleBehavior = 4011;
	public const int ScrapGrid = 4012;
	public const int SpecialProcessing = 4013;
	public const int UnitGroup = 4014;
	public const int Vaporization = 4015;
	public const int VaporizedSubpartMarking = 4016;
}
