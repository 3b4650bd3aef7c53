using System;

namespace JetBrains.Annotations
{
	/// <summary>Code-inspection hint: the member is used through reflection or binding.</summary>
	[AttributeUsage(AttributeTargets.All)]
	internal sealed class UsedImplicitlyAttribute : Attribute
	{
	}

	/// <summary>Code-inspection hint: the declaration order of these members is meaningful.</summary>
	[AttributeUsage(AttributeTargets.All)]
	internal sealed class NoReorderAttribute : Attribute
	{
	}
}
