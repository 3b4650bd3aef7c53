using Microsoft.Win32;

namespace CompatibilityHelpers
{
	/// <summary>Opens registry roots in the 32 or 64 bit view.</summary>
	public static class RegistryExtensions
	{
		public enum RegistryView
		{
			Default = 0,
			Registry64 = 256,
			Registry32 = 512,
		}

		public static RegistryKey OpenBaseKey(RegistryHive hive, RegistryView view)
		{
			return RegistryKey.OpenBaseKey(hive, (Microsoft.Win32.RegistryView)(int)view);
		}
	}

}

namespace Valdano.Wrappers.System.Win32
{
	using CompatibilityHelpers;

	/// <summary>Registry root access that tests can replace.</summary>
	public interface IRegistryKey
	{
		RegistryKey OpenBaseKey(RegistryHive hive, RegistryExtensions.RegistryView view);
	}

	public class TcRegistryKey : IRegistryKey
	{
		public RegistryKey OpenBaseKey(RegistryHive hive, RegistryExtensions.RegistryView view)
		{
			return RegistryExtensions.OpenBaseKey(hive, view);
		}
	}
}
