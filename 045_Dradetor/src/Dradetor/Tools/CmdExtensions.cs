/*
 * Helpers over CmdCode: a success test, a conversion to an exit code, and a range test that
 * depends on the enum's member order.
 */
namespace Dradetor.Tools
{
    internal static class CmdExtensions
    {
        public static bool OK(this CmdCode code)
        {
            return code == CmdCode.Success;
        }

        public static bool AppNotAvailable(this CmdCode cmd)
        {
            // The range covers values 5 through 8, so SessionExpired (9) is not counted, and
            // inserting members inside that range changes the result.
            return cmd >= CmdCode.ApplicationNotInstalled &&
                   cmd <= CmdCode.ApplicationInstalledButConnectionFailed;
        }

        public static int ToInt(this CmdCode code)
        {
            return (int)code;
        }
    }
}
