/*
 * Bundles a command, its arguments and a settable OK flag.
 */
namespace Dradetor
{
  public class CmdArgs
  {
    public readonly ECmd Cmd;
    public readonly object[] Args;
    public CmdArgs(ECmd cmd, params object[] args) { Cmd = cmd; Args = args; }
    public bool OK { get; set; }
  }
}
