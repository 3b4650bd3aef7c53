namespace Valdano.Installation.SoftwareManagement.Module
{
    using System;
    using System.IO;
    using System.Linq;
    using CommandLine;
    using Valdano.Installation.Application;
    using Valdano.Installation.Component;
    using Valdano.Installation.Configuration;
    using Valdano.Installation.Interfaces.Controllers;
    using Valdano.Installation.Log;

    /// <summary>
    /// Starts the module as the installation host does: its verbs (manage) are parsed and the
    /// module runs with the chosen options; without a verb the default module runs.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            var logFile = Path.Combine(Path.Combine(TcDataDirectoryPathService.GetInstance().GetDataDirectory(true), "Logs"), "SoftwareManagement.log");
            var container = new TcContainer();
            container.BindInstance<TiLogger>(new TcLogger(logFile));
            TcSoftwareManagementBindings.Register(TcComponentModule.Register(container));
            if (args.Length == 0)
            {
                return container.Get<TiDefaultAppModule>().Run();
            }

            var module = container.Get<TiAppModule>();
            return Parser.Default.ParseArguments(args, module.GetVerbs().ToArray()).MapResult(module.Run, errors => 1);
        }
    }
}
