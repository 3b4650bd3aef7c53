using System;

namespace Flux;

public enum EBGripperType
{
	Profile,
}
