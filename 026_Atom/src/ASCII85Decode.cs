/*
 * Decodes ASCII base-85 text from the wrapped stream into bytes. ReadByte hands out bytes queued
 * in mOutput first. When the queue is empty, it gathers up to five digits and turns them into one
 * 32-bit group, whose bytes it queues high byte first. miEOF stops further reading once the '~'
 * end marker is seen.
 */
namespace Atom {
	using System;
	using System.IO;
	using System.Collections.Generic;

	public class ASCII85Decode : DecodeBase {

		private bool miEOF = false;
		List<int> mInput = new List<int>();
		List<int> mOutput = new List<int>();

		#region construction

		public ASCII85Decode(Stream stm) : base(stm) { }

		public override int ReadByte() {
			if( mOutput.Count > 0 ) {
				int n = mOutput[0];
				mOutput.RemoveAt(0);
				return n;
			} else if( miEOF )
				return -1;

			mInput.Clear();

			bool done = false;
			while( !done ) {
				int ch = mStream.ReadByte();
				switch( ch ) {
					case -1:
						return -1;
					case '~':
						miEOF = true;
						mStream.ReadByte(); // read the >
						done = true;
						break;
					case 'z':
						for( int i = 0; i < 5; ++i )
							mInput.Add(0);
						break;
					default:
						// decode range validation
						if( ch >= '!' && ch <= 'u' )
							mInput.Add(ch - '!');
						break;
				}

				if( mInput.Count == 5 ) {
					break;
				}
			}

			// see how many were real characters at the end
			int nRealChars = mInput.Count - 1;

			// a partial last group is padded with the highest digit, u
			while( mInput.Count < 5 )
				mInput.Add('u' - '!');

			// process the tuple
			uint tuple = (uint)(
				mInput[0] * (85L * 85L * 85L * 85L) +
				mInput[1] * (85L * 85L * 85L) +
				mInput[2] * (85L * 85L) +
				mInput[3] * (85L) +
				mInput[4]);

			// A full group of five digits gives four bytes, and a last group of n digits gives
			// n-1. For example, three digits give two bytes, and no digits give none, so the read
			// returns -1.
			for( int i = 0; i < nRealChars; ++i ) {
				mOutput.Add((int)(tuple >> 24));
				tuple <<= 8;
			}

			if( mOutput.Count == 0 )
				return -1;

			int n2 = mOutput[0];
			mOutput.RemoveAt(0);
			return n2;
		}

		#endregion
	}
}
