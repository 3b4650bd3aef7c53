using System;

namespace Flux;

public enum EBGVariant
{
	Default,
}
