namespace Flux;

/// <summary>Bit tests of the bend status flags.</summary>
public static class StatusExtensions
{
	/// <summary>True only when every bit of mask is set.</summary>
	public static bool Has(this EBStatus flags, EBStatus mask) => (flags & mask) == mask;

	/// <summary>True when any bit of mask is set.</summary>
	public static bool HasAny(this EBStatus flags, EBStatus mask) => (flags & mask) != 0;

	/// <summary>True when any bit of mask is set.</summary>
	public static bool HasAny(this EBCStatus flags, EBCStatus mask) => (flags & mask) != 0;

	/// <summary>True when any bit of the mask is set.</summary>
	public static bool Has(this E2Flags flags, E2Flags bit) => (flags & bit) != 0;
}
