/*
 * Creates and removes machine documentation entries for the installed component, but only where
 * the three availability checks of TcMachineSettingFiles all pass. The constructor reads the
 * component's Id, Version and Group from the Summary element of the owning document, and the kind,
 * attribute and value settings from Execute/MachineDocumentation. It builds the handler only if
 * the machine check passes. Execute, Uninstall and Rollback repeat the check and hand the stored
 * id and group to the handler. Install and Uninstall also pass the version string converted to a
 * four-part System.Version.
 */
using System;
using System.Data.SqlClient;
using System.Xml.Linq;
using Valdano.Annotations;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Log;
using Valdano.Installation.Component.Interface.Actions;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.MachineDocumentation;
using Valdano.SemanticVersioning;

namespace Valdano.Installation.Component.Actions
{
    [TcActionAttribute("MachineDocumentation")]
    public class TcMachineDocumentation : TcExecutableAction, TiUninstallableAction
    {
        private readonly string id;
        private readonly string version;
        private readonly string group;
        private readonly XElement machineDoc;
        private readonly string machineInstallKind;
        private readonly string machineSeriesAttribute;
        private readonly string machineSeriesValue;
        private readonly bool isMainPackage;
        private readonly string packageName;
        private readonly TiMachineDocumentationHandler machineDocumentationHandler;
        private readonly TiLogger logger;

        public TcMachineDocumentation([NotNull] TiLogger logger, [NotNull] TiPackageInstaller installationController, [CanBeNull] TiStringExpander stringExpander, [NotNull] XElement self)
            : base(logger, installationController, stringExpander, self)
        {
            this.logger = logger;
            // Reads from the document root, not from Self, so nothing is found unless the root
            // element is named Component; Self.Document is null when Self isn't part of a
            // document, and any missing element leaves the matching fields null.
            var component = Self.Document?.Element("Component");

            if (component != null)
            {
                var summary = component.Element("Summary");
                if (summary != null)
                {
                    id = summary.Element("Id")?.Value;
                    version = summary.Element("Version")?.Value;
                    group = summary.Element("Group")?.Value;

                }
                var execute = component.Element("Execute");
                if (execute != null)
                {
                    machineDoc = execute.Element("MachineDocumentation");
                }
            }

            if (machineDoc != null)
            {
                var attributes = machineDoc.Attributes();
                // Attribute names match case-insensitively, so Kind and KIND both work; if one
                // name appears more than once in different casings, the last one wins.
                foreach (XAttribute entry in attributes)
                {
                    if (entry.Name.ToString().Equals("kind", StringComparison.OrdinalIgnoreCase))
                    {
                        machineInstallKind = entry.Value;
                    }

                    if (entry.Name.ToString().Equals("attribute", StringComparison.OrdinalIgnoreCase))
                    {
                        machineSeriesAttribute = entry.Value;
                    }

                    if (entry.Name.ToString().Equals("value", StringComparison.OrdinalIgnoreCase))
                    {
                        machineSeriesValue = entry.Value;
                    }
                }
            }

            // The handler exists only when the machine check passes at construction; otherwise
            // every operation below does nothing.
            var loadDescriptor = installationController.Package.OriginalFileName;
            if (IsMachineInstall())
            {
                machineDocumentationHandler = new TcMachineDocumentationHandler(base.Logger, loadDescriptor, machineInstallKind, machineSeriesAttribute, machineSeriesValue, isMainPackage, packageName);
            }
        }

        public override void Execute(Action<double, string> progressCallback)
        {
            // The check runs again here, so the machine setting files must still be present at
            // execution time.
            if (IsMachineInstall() && machineDocumentationHandler != null)
            {
                progressCallback(0, "Creating machine documentation");

                // When the parser reports WasSystemVersion, the original string is parsed as a
                // System.Version; otherwise only major, minor and patch are kept with revision 0,
                // e.g. 2.3.1 becomes 2.3.1.0.
                var semVer = TcSemanticVersion.Parse(version, false);
                var systemVersion = semVer.WasSystemVersion ? new Version(version) : new Version(semVer.Major, semVer.Minor, semVer.Patch, 0);

                machineDocumentationHandler.Install(id, systemVersion, group);
            }
        }

        /// <summary>
        /// Removes the entries through the handler using the same id, group and version conversion
        /// as Execute.
        /// </summary>
        public void Uninstall(Action<double, string> progressCallback)
        {
            if (IsMachineInstall() && machineDocumentationHandler != null)
            {
                progressCallback(0, "Removing machine documentation");

                var semVer = TcSemanticVersion.Parse(version, false);
                var systemVersion = semVer.WasSystemVersion ? new Version(version) : new Version(semVer.Major, semVer.Minor, semVer.Patch, 0);

                machineDocumentationHandler.Uninstall(id, systemVersion, group);
            }
        }

        public override void Rollback(Action<double, string> progressCallback)
        {
            if (IsMachineInstall() && machineDocumentationHandler != null)
            {
                progressCallback(0, "Rolling back machine documentation");
                // Rollback passes only id and group, with no version.
                machineDocumentationHandler.Rollback(id, group);
            }
        }

        /// <summary>
        /// Builds a fresh TcMachineSettingFiles on every call, so each check reflects the files
        /// present at that moment; all three availability flags must be true.
        /// </summary>
        private bool IsMachineInstall()
        {
            var wf = new TcMachineSettingFiles(logger);
            return (wf.IsWhatFilesAvailable && wf.IsSerieTxtAvailable && wf.IsSerieXmlAvailable);
        }
    }
}
