/*
 * Declares shell interop pieces: two fixed GUIDs exposed as read-only properties, and a P/Invoke
 * binding for the shlwapi StrRetToBuf function.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace Dradetor.NativeShellUtils
{
    internal class BHID
    {
        static readonly Guid mSFObject = new Guid("3981e224-f559-11d3-8e3a-00c04f6837d5");
        static readonly Guid mSFUIObject = new Guid("3981e225-f559-11d3-8e3a-00c04f6837d5");

        public static Guid SFObject => mSFObject;
        public static Guid SFUIObject => mSFUIObject;
    }

    internal class ShlWapi
    {
        /// <summary>
        /// StrRetToBuf writes the STRRET's text into pszBuf, at most cchBuf characters, and returns
        /// an HRESULT.
        /// </summary>
        [DllImport("shlwapi.dll", SetLastError = false)]
        public static extern int StrRetToBuf(ref STRRET pstr, nint pidl, StringBuilder pszBuf, uint cchBuf);
    }

    internal class CoClass
    {
    }
}
