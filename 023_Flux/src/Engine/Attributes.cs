using System;

namespace Flux
{
	/// <summary>
	/// Marks a setting (property or enum) that is shown in a wide editor column.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Enum)]
	public sealed class WideAttribute : Attribute
	{
	}

	/// <summary>
	/// Marks a field or property that the Au writer leaves out while it holds its default value.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public sealed class AuIgnoreDefaultAttribute : Attribute
	{
	}

	/// <summary>
	/// Documents the exception type a method throws on bad input.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property, AllowMultiple = true)]
	public sealed class ThrowsAttribute : Attribute
	{
		public readonly Type Exception;

		public ThrowsAttribute(Type exception)
		{
			Exception = exception;
		}
	}
}
