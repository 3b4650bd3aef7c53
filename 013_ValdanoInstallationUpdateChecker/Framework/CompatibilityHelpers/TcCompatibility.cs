using System;

namespace CompatibilityHelpers
{
	/// <summary>Enum helpers kept from the days of older frameworks.</summary>
	public static class TcEnum
	{
		public static bool HasFlag<T>(T value, T flag) where T : struct
		{
			var v = Convert.ToInt64(value);
			var f = Convert.ToInt64(flag);
			return (v & f) == f;
		}
	}

	/// <summary>Environment access as the framework uses it.</summary>
	public static class TcEnvironment
	{
		public enum SpecialFolder
		{
			ProgramFiles = Environment.SpecialFolder.ProgramFiles,
			CommonApplicationData = Environment.SpecialFolder.CommonApplicationData,
			ApplicationData = Environment.SpecialFolder.ApplicationData,
			System = Environment.SpecialFolder.System,
			Windows = Environment.SpecialFolder.Windows,
		}

		public static string GetFolderPath(SpecialFolder folder)
		{
			return Environment.GetFolderPath((Environment.SpecialFolder)folder);
		}

		public static bool Is64BitOperatingSystem => Environment.Is64BitOperatingSystem;

		public static string GetEnvironmentVariable(string variable, EnvironmentVariableTarget target)
		{
			return Environment.GetEnvironmentVariable(variable, target);
		}

		public static void SetEnvironmentVariable(string variable, string value, EnvironmentVariableTarget target)
		{
			Environment.SetEnvironmentVariable(variable, value, target);
		}
	}

	public static class TcStringExtensions
	{
		public static bool EqualsIgnoreCase(this string value, string other)
		{
			return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
		}
	}

	public static class TcOperatingSystem
	{
		public static bool IsWindowsVistaOrGreater() =>
			Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6;
	}

	public static class Tuple
	{
		public static System.Tuple<T1, T2> Create<T1, T2>(T1 item1, T2 item2) => System.Tuple.Create(item1, item2);
	}

	/// <summary>A value made on first use.</summary>
	public class Lazy<T> : System.Lazy<T>
	{
		public Lazy(Func<T> valueFactory) : base(valueFactory) { }
	}
}
