namespace Flux {
	/// <summary>
	/// Writer of the compact binary drawing format: one opcode byte, then its coordinates as
	/// single-precision floats (a colour as one byte).
	/// </summary>
	public class MMF {
		public enum E {
			Version = 1,
			OpenPline = 2,
			Line = 3,
			HLine = 4,
			VLine = 5,
			Circle = 6,
			SetColor = 7,
			ArcPtRadCWNear = 8,
			ArcPtRadCCWNear = 9,
			ArcPtRadCWFar = 10,
			ArcPtRadCCWFar = 11,
			ExPlineClosed = 12,
			ExPline = 13,
			End = 14,
			Pline = 19,
		}

		readonly Stream mStm;

		public MMF(Stream stm) => mStm = stm;

		public MMF Out(E code) {
			mStm.WriteByte((byte)code);
			return this;
		}

		public MMF OutB(E code, int value) {
			Out(code);
			mStm.WriteByte((byte)value);
			return this;
		}

		public MMF OutF(double value) {
			mStm.Write(BitConverter.GetBytes((float)value), 0, 4);
			return this;
		}

		public MMF OutF(E code, double value) => Out(code).OutF(value);

		public MMF OutF(E code, Point2 pt) => Out(code).OutF(pt.X).OutF(pt.Y);
	}
}
