/*
 * Starts an external process configured by the action's XML attributes and can run in any of the
 * four phases; only Execute and Rollback pass a progress callback. Exec builds the
 * ProcessStartInfo and, when Wait is set, blocks until the process exits. It then compares the
 * exit code with the expected one. On a mismatch, the first ExitCode child whose Value equals the
 * actual code, or else the Default child, decides whether to throw and with what message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Linq;
using CompatibilityHelpers;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Component.Interface.Actions;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Interfaces.Exceptions;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Interfaces.XmlHelpers;
using Valdano.Installation.Log;

namespace Valdano.Installation.Component.Actions
{
    [TcAction("Exec")]
    public class TcExec : TcExecutableAction, TiPreparableAction, TiCommittableAction
    {
        /// <summary>
        /// Describes the handling of one specific exit code; Exec reads the same attributes
        /// directly from Self rather than through this class.
        /// </summary>
        [TcixChildElement("ExitCode")]
        public class ExitCodeElement : TcAction.TcixChildElement
        {
            [TcixAttribute(Required = true)]
            public int Value
            {
                get { return GetAttributeFromTcix<int>("Value"); }
            }

            [TcixAttribute(Default = "True")]
            public bool IsError
            {
                get { return GetAttributeFromTcix<bool>("IsError"); }
            }

            [TcixChildElement]
            public TcLocalizedString Message
            {
                get { return GetLocalizedStringFromTcix("Message"); }
            }
        }

        /// <summary>
        /// Applies when the exit code differs from the expected one and no ExitCode child has that
        /// value.
        /// </summary>
        [TcixChildElement("Default")]
        public class DefaultElement : TcAction.TcixChildElement
        {
            [TcixAttribute]
            public bool IsError
            {
                get { return GetAttributeFromTcix<bool>("IsError"); }
            }

            [TcixChildElement]
            public TcLocalizedString Message
            {
                get { return GetLocalizedStringFromTcix("Message"); }
            }
        }

        [TcixAttribute("Source", Required = true)]
        public string Command
        {
            get { return GetAttributeFromTcix<string>("Command"); }
        }

        [TcixAttribute(DefaultDescription = "The directory of the executable")]
        public string WorkingDir
        {
            // Falls back to the executable's directory. For example "C:\tools\setup.exe" gives
            // "C:\tools", and a bare "setup.exe" gives an empty string.
            get { return GetAttributeFromTcix<string>("WorkingDir") ?? Path.GetDirectoryName(Command) ?? string.Empty; }
        }

        [TcixAttribute]
        public string Arguments
        {
            get { return GetAttributeFromTcix<string>("Arguments"); }
        }

        [TcixAttribute]
        public bool UseShellExecute
        {
            get { return GetAttributeFromTcix<bool>("UseShellExecute"); }
        }

        /// <summary>
        /// When false, Exec returns right after starting, so the exit code is never checked.
        /// </summary>
        [TcixAttribute(Default = "True")]
        public bool Wait
        {
            get { return GetAttributeFromTcix<bool>("Wait"); }
        }

        [TcixAttribute("ExitCode", Default = "0")]
        public int ExpectedExitCode
        {
            get { return GetAttributeFromTcix<int>("ExpectedExitCode"); }
        }

        /// <summary>
        /// When true, all exit code handling is skipped, including ExitCode and Default children.
        /// </summary>
        [TcixAttribute]
        public bool IgnoreExitCode
        {
            get { return GetAttributeFromTcix<bool>("IgnoreExitCode"); }
        }

        [TcixAttribute]
        public bool CreateNoWindow
        {
            get { return GetAttributeFromTcix<bool>("CreateNoWindow"); }
        }

        [TcixChildElement]
        public IEnumerable<ExitCodeElement> ExitCodeElements
        {
            get { return GetElementsFromTcix<ExitCodeElement>(); }
        }

        [TcixChildElement]
        public DefaultElement Default
        {
            get { return GetSingleElementFromTcix<DefaultElement>("Default"); }
        }

        public TcExec(
            TiLogger logger,
            TiPackageInstaller installationController,
            TiStringExpander stringExpander,
            XElement self)
            : base(logger, installationController, stringExpander, self)
        {
        }

        public override void Execute(Action<double, string> progressCallback)
        {
            Exec(progressCallback);
        }

        public override void Rollback(Action<double, string> progressCallback)
        {
            Exec(progressCallback);
        }

        public void Commit()
        {
            Exec();
        }

        public void Prepare()
        {
            Exec();
        }

        /// <summary>
        /// progressCallback is null when called from Prepare and Commit, so those phases report no
        /// progress.
        /// </summary>
        private void Exec(Action<double, string> progressCallback = null)
        {
            var startInfo = new ProcessStartInfo
                                {
                                    Arguments = Arguments,
                                    ErrorDialog = false,
                                    FileName = Command,
                                    WorkingDirectory = WorkingDir,
                                    UseShellExecute = UseShellExecute,
                                    CreateNoWindow = CreateNoWindow,
                                };

            Logger.Debug("Starting process: {0} with command line {1}", Command, Arguments);
            if (progressCallback != null)
            {
                // Reports the action's whole Cost once, before the process starts.
                progressCallback(Cost, "Executing: " + Command);
            }

            var proc = Process.Start(startInfo);

            // Process.Start can return null, for example when the shell hands the file to an
            // already running process; this is only an error when the code must wait for it.
            if (proc == null && Wait)
            {
                throw new TcCouldNotStartProcessException(Command);
            }

            if (!Wait)
            {
                return;
            }
            proc.WaitForExit();

            if (!IgnoreExitCode && proc.ExitCode != ExpectedExitCode)
            {
                var isError = true;
                string messageStr = null;
                // Example: ExpectedExitCode 0, the process returns 3010, and a child ExitCode with
                // Value 3010 and IsError False makes the run succeed quietly.
                var el = Self.Elements().FirstOrDefault(e => e.Name == "ExitCode" && e.Attribute("Value") != null && TcXmlExtensions.AsInt32(e.Attribute("Value").Value, 0) == proc.ExitCode)
                 ?? Self.Element("Default");
                // With no matching child and no Default, isError stays true and no message is set,
                // so the generic exception below is thrown.
                if(el != null)
                {
                    // A missing IsError attribute counts as true.
                    isError = el.Attribute("IsError").AsBoolean(true);
                    var messageEle = el.Element("Message");
                    var message = messageEle == null ? null : messageEle.AsLocalizedString();
                    if (message != null)
                        messageStr = StringExpander.ExpandString(message.ToString(), Properties);
                }

                if (isError)
                {
                    if (messageStr != null)
                        throw new Exception(messageStr);

                    throw new TcWrongExitCodeException(proc.ExitCode, ExpectedExitCode, Command, Arguments);

                }
                
            }
        }
    }
}
