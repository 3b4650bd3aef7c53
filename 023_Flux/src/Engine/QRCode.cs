namespace Flux {
	/// <summary>QR code symbols for report fields (made with the QRCoder library).</summary>
	public static class QRCode {
		/// <summary>Error correction level: about 7, 15, 25 or 30 percent of the symbol may be lost.</summary>
		public enum ECC { L, M, Q, H }

		/// <summary>A symbol: Data[x, y] is true for a dark module (quiet zone included).</summary>
		public sealed class Symbol {
			public bool[,] Data;
		}

		public static Symbol Encode(string text, ECC ecc) {
			var level = ecc switch {
				ECC.L => QRCoder.QRCodeGenerator.ECCLevel.L,
				ECC.M => QRCoder.QRCodeGenerator.ECCLevel.M,
				ECC.Q => QRCoder.QRCodeGenerator.ECCLevel.Q,
				_ => QRCoder.QRCodeGenerator.ECCLevel.H,
			};
			using var gen = new QRCoder.QRCodeGenerator();
			using var code = gen.CreateQrCode(text, level);
			var rows = code.ModuleMatrix;
			int n = rows.Count;
			var data = new bool[n, n];
			for (int y = 0; y < n; y++)
				for (int x = 0; x < n; x++)
					data[x, y] = rows[y][x];
			return new Symbol { Data = data };
		}
	}
}
