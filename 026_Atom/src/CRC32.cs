/*
 * Computes the standard reflected CRC-32 of a byte array: the static constructor builds a
 * 256-entry table once, and Compute folds each byte through it between two all-ones XORs.
 */
namespace Atom
{
	public static class CRC32
	{
		private static readonly uint CRC_MASK = 0xFFFFFFFF;
		private static readonly uint CRC32_POLYNOMIAL = 0xEDB88320;

		private static readonly uint[] lookup = new uint[256];

		static CRC32()
		{
			for (uint i = 0; i < 256; i++) {
				uint c = i;
				for (int k = 0; k < 8; ++k) {
					if ((c & 1) == 1) {
						c >>= 1;
						c ^= CRC32_POLYNOMIAL;
					}
					else
						c >>= 1;
				}

				lookup[i] = c;
			}
		}

		public static uint Compute(byte[] bytes)
		{
			uint crc = CRC_MASK;

			foreach (byte b in bytes)
				crc = (crc >> 8) & 0x00FFFFFF ^ lookup[(crc ^ b) & 0xFF];

			return crc ^ CRC_MASK;
		}
	}
}
