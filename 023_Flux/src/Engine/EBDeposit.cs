using System;

namespace Flux;

public enum EBDeposit
{
	ByPile,
	ByStack,
	InclinedPair,
	Manual,
	Weave,
	Basket,
	Conveyor,
	Inclined,
	Alternating,
	Simple,
	AlternatingBatch,
	TR_L,
	TL_R,
	CL_R,
	CR_L,
}
