// Stand-in for the Taldelor licence key library: a client of a hardware licence key. No key is
// attached to this machine, so opening one always fails and no protection is ever available.
using System;
using System.Collections.Generic;

namespace Taldelor.Key
{
	public class Key
	{
		public string SerialNumber { get; private set; }

		public string ExpirationDate { get; private set; }

		/// <summary>Opens the licence key for a program; throws because no key is attached.</summary>
		public void OpenKey(string server, string user, string program, int year, string version, List<int> products)
		{
			throw new InvalidOperationException("No Taldelor licence key is attached.");
		}

		public void CloseKey(string program)
		{
		}

		/// <summary>One answer per code: whether the key grants it. Without a key nothing is granted.</summary>
		public bool[] AreProtectionsAvailable(int[] productCodes) => new bool[productCodes.Length];
	}
}
