using System;

namespace Flux;

public enum EBGVariant
{
	Default,
	Duplex,
	Triplex,
}
