namespace CompatibilityHelpers
{
	/// <summary>
	/// String helpers kept from the days of older frameworks.
	/// </summary>
	public static class TcString
	{
		public static bool IsNullOrWhiteSpace(string value)
		{
			return string.IsNullOrWhiteSpace(value);
		}
	}
}
