/*
 * Lets a reader push bytes back onto the stream. Pushed bytes are returned last-in first-out
 * before the wrapped stream is read again.
 */
namespace Atom {
	using System.IO;
	using System.Collections.Generic;

	public class UngetStream : DecodeBase {

		private Stack<int> mStack = new Stack<int>();

		public UngetStream(Stream stm)
			: base(stm) {
		}

		public override int ReadByte() {
			if( mStack.Count > 0 )
				return mStack.Pop();

			return mStream.ReadByte();
		}

		public void PushBack(int data) { mStack.Push(data); }
	}
}
