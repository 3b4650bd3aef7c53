namespace Flux {
	/// <summary>An error marked in the styled text editor: where it is and what it says.</summary>
	public class FTError {
		public int Line;
		public int Column;
		public int Length;
		public string Message;

		public FTError() { }
		public FTError(int line, int column, int length, string message) { Line = line; Column = column; Length = length; Message = message; }

		public bool EQ(FTError other) => other != null && Line == other.Line && Column == other.Column && Length == other.Length && Message == other.Message;
		public override string ToString() => $"{Line}:{Column} {Message}";
	}
}
