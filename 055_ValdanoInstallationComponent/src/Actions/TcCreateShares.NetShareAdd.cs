using System;
using System.Runtime.InteropServices;

namespace Valdano.Installation.Component.Actions
{
    public partial class TcCreateShares
    {
        /// <summary>
        /// Adds the share described by shareInfo on the local machine (NetShareAdd, level 2).
        /// True when the share was created.
        /// </summary>
        private bool CreateShare(SHARE_INFO_2 shareInfo)
        {
            var buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SHARE_INFO_2)));
            try
            {
                Marshal.StructureToPtr(shareInfo, buffer, false);
                var result = NetShareAdd(null, 2, buffer, IntPtr.Zero);
                if (result != NERR_Success)
                {
                    Logger.Error("Error creating shared folder {0}, error code {1}", shareInfo.shi2_netname, result);
                    return false;
                }
                return true;
            }
            finally
            {
                Marshal.DestroyStructure(buffer, typeof(SHARE_INFO_2));
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
