/*
 * Starts the server either as a console program or, when not run interactively, as a Windows
 * service. The static constructor wires up the assembly resolver and the invariant culture before
 * Main runs, and Main initializes BA and passes it Out as its printer. In console mode a leading
 * switch either does a one-off task and exits, or it leads into StartService and a command prompt
 * that runs until STOP and then calls StopService. The service class calls the same StartService
 * and StopService. Out and OutL print coloured lines and show backtick-quoted spans in yellow.
 */
using Dradetor.Net;
using Dradetor;
using System;
using System.Globalization;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace Dradetor.Server
{
    class Program
    {
        static Program()
        {
            // NameSpace is set before the handler is registered, since LibResolve builds resource
            // names from it as soon as it fires.
            Resolvers.NameSpace = "Dradetor.Server";
            AppDomain.CurrentDomain.AssemblyResolve += Resolvers.LibResolve;
            // Setting both the current culture and the default for new threads makes numbers
            // format as "1.5" rather than "1,5", whatever the machine's locale.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        }

        /// <summary>
        /// The main entry point for the application.
        /// 
        /// PServer -Testing
        /// PServer -RunFennoza
        /// PServer -RestartSQLInstance .\SQLEXPRESS
        /// PServer -KillAllApps
        /// </summary>
        [STAThread]
        internal static void Main(string[] args)
        {
            BA.Init();
            BA.OutPrinter = Out;

            // The service control manager starts the process non-interactively; a console launch
            // runs the command switches and prompt instead. Mono reports no process as interactive:
            // there the service is the run that mono-service hosts, in an app domain of its own.
            if (Environment.UserInteractive || (Type.GetType("Mono.Runtime") != null && AppDomain.CurrentDomain.IsDefaultAppDomain())) RunConsole(args);
            else System.ServiceProcess.ServiceBase.Run(new PServer.FennozaService());
        }

        private static void RunConsole(string[] args)
        {
            try
            {
                // Only the first argument selects a switch; -RestartSQLInstance is the only switch
                // that reads the second.
                if (!args.IsBlank())
                {
                    var cmd = args.First().Trim();
                    var startServer = false;
                    switch (cmd)
                    {
                        case "-KillAllApps":
                            // Any failure is ignored, and the run ends quietly because startServer
                            // stays false.
                            try { Dradetor.Net.Server.KillAllFennozaApps(); } catch { }
                            break;
                        case "-Testing":
                            BA.Testing = true;
                            Console.Title = "Fennoza Server: Testing...";
                            startServer = true;
                            break;
                        case "-RunFennoza":
                            // If the license check fails, the process exits with -1 and the server
                            // is not started.
                            if (!Dradetor.Net.Server.CheckAndActivateLicense(true)) {
                                Environment.Exit(-1);
                                break;
                            }
                            // Act.Delay schedules a launch of Dradetor.exe from the local folder
                            // with the -delaymonitor switch.
                            Act.Delay(() => System.Diagnostics.Process.Start(BA.GetLocalFile("Dradetor.exe"), "-delaymonitor"), 100, Int32.MaxValue, true);
                            startServer = true;
                            break;
                        case "-RestartSQLInstance":
                            // A missing instance name becomes "", which prints the usage text;
                            // startServer stays false, so the method returns.
                            var sqlInstanceArg = args.Skip(1).FirstOrDefault() ?? "";
                            if (sqlInstanceArg.IsBlank())
                            {
                                Console.WriteLine("Expecting SQL instance name.");
                                Console.WriteLine(" Usage: PServer -RestartSQLInstance <Instance Name>");
                                Console.WriteLine(" Example: PServer -RestartSQLInstance .\\SQLEXPRESS");
                                break;
                            }
                            // The exit code is 0 when the restart succeeds and 1 otherwise.
                            Environment.Exit(Dradetor.Net.Server.RestartSQLService(sqlInstanceArg) ? 0 : 1);
                            break;
                        case "-CheckInstalledSchemaSame":
                            // The process exit code is whatever CheckInstalledSchemaSame returns.
                            Environment.Exit(Dradetor.Net.Server.CheckInstalledSchemaSame()); 
                            break;
                        default:
                            Console.WriteLine("Unsupported: " + cmd);
                            break;
                    }
                    // Only -Testing and -RunFennoza go on to start the server; the other switches
                    // finish here. Running with no arguments starts the server directly.
                    if (!startServer) return;

                }

                StartService();


                var stop = false;
                while (!stop)
                {
                    try
                    {
                        Console.Write(">");
                        var cmdLine = Console.ReadLine();
                        // An empty line just shows the prompt again.
                        if (String.IsNullOrEmpty(cmdLine)) continue;

                        // The line is split on single spaces, so "mkadmin ops" gives cmd "mkadmin"
                        // and opt "ops". Two spaces in a row produce an empty element, so "echosql
                        // 1" leaves opt blank and toggles instead.
                        args = cmdLine.Split(' ');
                        var cmd = args.First().Trim();
                        var opt = "";
                        if (args.Length > 1) opt = args[1].Trim();
                        var arg1 = ""; if (args.Length > 2) arg1 = args[2].Trim();

                        // Commands are matched without regard to case because the command is
                        // upper-cased first.
                        switch (cmd.ToUpper())
                        {
                            case "STOP":
                                stop = true;
                                break;
                            case "CLS":
                                Console.Clear();
                                Dradetor.Net.Server.ResetCounters();
                                break;
                            case "ECHOSQL":
                                // With no option the setting toggles: when echo is on, opt becomes
                                // "0" and echo turns off. Any value other than "0" turns echo on.
                                if (opt.IsBlank()) opt = Dradetor.Net.Server.EchoSQL ? "0" : "1";
                                if (opt == "0") {
                                    OutL("Echo SQL: `OFF`");
                                    Dradetor.Net.Server.EchoSQL = false;
                                }
                                else {
                                    OutL("Echo SQL: `ON`");
                                    // Turning echo on also resets QCounter to zero.
                                    Dradetor.Net.Server.QCounter = 0;
                                    Dradetor.Net.Server.EchoSQL = true;
                                }
                                break;
                            case "HELP": case "?": case "H":
                                PrintHelp();
                                break;
                            case "LIC":
                                Dradetor.Net.Server.ShowLicense();
                                break;
                            case "SELECT":
                                // The whole typed line is passed on, so the SELECT statement runs
                                // exactly as it was entered.
                                Dradetor.Net.Server.RunQuery(cmdLine);
                                break;
                            case "SESSIONS":
                                Dradetor.Net.Server.DumpLicSessions();
                                break;
                            case "MKADMIN":
                                if (opt.IsBlank()) { OutL("Usage: mkadmin <username>"); break; }
                                if (Dradetor.Net.Server.MakeAdmin(opt))
                                    OutL("Changed '" + opt + "' role to 'Site admin'");
                                break;
                            default:
                                OutL("Unsupported command `" + cmdLine + "`.");
                                OutL("Try `help` to list supported commands.");
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        // An error in one command is printed in red, and the prompt loop keeps
                        // running.
                        Out(EOut.Error, e.Message);
                    }

                }

                StopService();
            }
            catch (Exception e)
            {
                // Errors from switch handling or StartService end the console run with exit code
                // -1 and a plain message.
                Environment.ExitCode = -1;
                Console.WriteLine("Error: " + e.Message);
            }
        }

        // called by FennozaService
        internal static void StartService()
        {
            // AppName is set before the license check and the startup steps that follow it.
            BA.AppName = "PServer";
            // A failed license check ends the whole process with -1, including when the service
            // control manager started it.
            if (!Dradetor.Net.Server.CheckAndActivateLicense(true)) { 
                Environment.Exit(-1);
                return;
            }

            // DBEvents is initialized before the IPC server is started.
            DBEvents.Init();
            IPC.StartServer();
        }

        internal static void StopService()
        {
            IPC.StopServer();
        }


        private static void PrintHelp()
        {
            OutL("Available commands :-");
            OutL("`CLS`                : Clears the screen.");
            OutL("`EchoSql [0/1]`      : Turns sql echo off/on. If no arguments is given, toggles echo mode.");
            OutL("`Stop`               : Stops the server.");
            OutL("`Help`               : Prints this help.");
        }

        /// <summary>
        /// Resets the colour, then colours the line by its kind; any other kind keeps the console
        /// default. The chosen colour covers the whole line only if it has no backtick, because
        /// OutL resets the colour for the plain segments.
        /// </summary>
        public static void Out(EOut eo, string fmt, params object[] args)
        {
            Console.ResetColor();
            switch (eo)
            {
                case EOut.Ok: Console.ForegroundColor = ConsoleColor.Gray; break;
                case EOut.Status: Console.ForegroundColor = ConsoleColor.Yellow; break;
                case EOut.Error: Console.ForegroundColor = ConsoleColor.Red; break;
            }
            OutL(fmt, args);
        }

        public static void OutL(string fmt, params object[] args)
        {
            // The formatted text is split on backticks, so "Echo SQL: `ON`" gives ["Echo SQL: ",
            // "ON", ""], and the odd-indexed "ON" prints in yellow.
            var strs = string.Format(fmt, args).Split('`');
            for (int i = 0; i < strs.Length; ++i)
            {
                // Text with no backtick is a single segment, which keeps whatever colour the
                // caller set.
                if (strs.Length > 1)
                {
                    if ((i & 1) == 1) Console.ForegroundColor = ConsoleColor.Yellow;
                    else Console.ResetColor();
                }
                Console.Write(strs[i]);
            }
            Console.WriteLine();
            // The colour is reset at the end, so later writes start in the default colour.
            Console.ResetColor();
        }
    }
}
