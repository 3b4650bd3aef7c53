// Stands in for the SystemWrapper library: wrappers over Microsoft.Win32.Registry. Each member
// calls the framework member of the same name.
using Microsoft.Win32;

namespace SystemWrapper.Microsoft.Win32
{
	public interface IRegistryWrap
	{
		IRegistryKeyWrap LocalMachine { get; }
	}

	public interface IRegistryKeyWrap
	{
		IRegistryKeyWrap OpenSubKey(string name);
		object GetValue(string name);
		void Close();
	}

	public class RegistryWrap : IRegistryWrap
	{
		public IRegistryKeyWrap LocalMachine => new RegistryKeyWrap(Registry.LocalMachine);
	}

	public class RegistryKeyWrap : IRegistryKeyWrap
	{
		private readonly RegistryKey key;
		public RegistryKeyWrap(RegistryKey key) { this.key = key; }

		public IRegistryKeyWrap OpenSubKey(string name)
		{
			var subKey = key.OpenSubKey(name);
			return subKey == null ? null : new RegistryKeyWrap(subKey);
		}

		public object GetValue(string name) => key.GetValue(name);
		public void Close() => key.Close();
	}
}
