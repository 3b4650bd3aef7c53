/*
 * Command names matched against the first command-line argument, ignoring case.
 */
namespace Dradetor.Tools
{
    internal enum CmdOp
    {
        Version = 0,
        GetArgs,
        Ping,
        Reset,
        PreImport,
        CodeFinish
    }
}
