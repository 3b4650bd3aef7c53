namespace Valdano.Installation.UpdateChecker
{
    using System.Collections.Generic;
    using CommandLine;

    /// <summary>Command line of the update checker.</summary>
    public class TcOptions
    {
        [Option('s', "source", Separator = ';', HelpText = "Folders with update packages (separated by ';').")]
        public IEnumerable<string> Sources { get; set; }

        [Option('c', "continue", HelpText = "Start the update at once.")]
        public bool ContinueUpdate { get; set; }

        [Option('r', "resume", HelpText = "Resume an update that a reboot interrupted.")]
        public bool ResumeUpdate { get; set; }
    }
}
