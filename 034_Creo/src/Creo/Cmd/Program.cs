/*
 * Maps the first argument to a CmdOp, runs it on the app chosen at startup, and returns its
 * CmdCode as the exit code. The static constructor sets App before Main runs.
 */
using Dradetor.Tools;

namespace Creo.Cmd;

class Program
{
    private static readonly bool EmulationMode;
    private static readonly CreoApp App;

    private static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            CreoCmd.Process(args);
        }

        // Parsing ignores case and accepts enum numbers, so "ping" and "2" both select Ping;
        // anything else exits with 3.
        if (!Enum.TryParse<CmdOp>(args[0], true, out var command))
        {
            return CmdCode.UnsupportedCommand.ToInt();
        }

        try
        {
            switch (command)
            {
                case CmdOp.Ping:
                    return App.Ping().ToInt();
                case CmdOp.Version:
                    App.PrintVersion();
                    break;
                case CmdOp.Reset:
                    App.ResetConnection();
                    break;
                case CmdOp.PreImport:
                {
                    // Missing source or destination arguments arrive as null.
                    var src = args.Skip(1).FirstOrDefault();
                    var dest = args.Skip(2).FirstOrDefault();
                    return App.ExtractInstances(src, dest).ToInt();
                }
                default:
                    break;
            }

            return CmdCode.Success.ToInt();
        }
        catch (Exception ex)
        {
            // Any exception from a command is printed and exits with 4.
            Console.WriteLine($"Error: {ex.Message}");
            return CmdCode.FailedWithUnknownError.ToInt();
        }
    }

    static Program()
    {
        // Emulation is on only when the variable is exactly "1".
        EmulationMode = Environment.GetEnvironmentVariable("Emulation") == "1";
        App = EmulationMode ? new CreoEmulator() : new CreoCmd();
    }
}
