/*
 * Holds a raw byte array as content under the Blob profile.
 */
using P = Dradetor.P;

namespace Dradetor
{
    [Internal.Table(P.Blob)]
    public class Blob : Content
    {
        public override P ProfileID => EProfile.Blob;

        public byte[] Data
        {
            get => mData;
            set { mData = value; }
        }

        private byte[] mData;
    }
}
