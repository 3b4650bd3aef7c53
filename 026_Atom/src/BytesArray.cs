/*
 * Accumulates byte arrays into one buffer that doubles when full; Data returns the whole buffer,
 * including unused tail bytes until TrimExcess shrinks it.
 */
namespace Atom {
using System;

class BytesArray {
	public void Add (byte[] data) {
		while (data.Length + mUsed > mSize) {
			mSize = Math.Max (mSize * 2, 1);
			Array.Resize (ref mBytes, mSize);
			}
		data.CopyTo (mBytes, mUsed);
		mUsed += data.Length;
		}
	public void TrimExcess () { mSize = mUsed; Array.Resize (ref mBytes, mSize); }
	public byte[] Data { get { return mBytes; } }

	private byte[] mBytes = new byte[16];
	private int mUsed = 0;
	private int mSize = 16;
	}

}
