/*
 * Implements a fluent builder for installing a component package. Each fluent step only queues an
 * action in m_builderActions; Build resolves the lazily created controller and replays the actions
 * in the order they were queued, so every action sees that controller. OpenPackage also reads the
 * package's metadata through the configuration reader at call time. Supports accepts a zip package
 * named .tciz or an expanded package named .tcix whose metadata root element is Component.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using CompatibilityHelpers;
using Valdano.Installation.Component.Configuration;
using Valdano.Installation.Interfaces;
using Valdano.Installation.Interfaces.Controllers;
using Valdano.Installation.Interfaces.Package;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Log;
using Valdano.Installation.Package;

namespace Valdano.Installation.Component
{
    internal class TcComponentInstallationControllerBuilder : TiInstallationControllerBuilder, TiInstallationControllerBuilderWithPackage, TiInstallationControllerBuilderWithPackageAndOperationMode
    {
        private readonly TiLogger m_logger;
        /// <summary>
        /// Its Value is read only in Build.
        /// </summary>
        private readonly CompatibilityHelpers.Lazy<TcUifPackageInstaller> m_lazyController;
        private readonly TiPackageFactory m_packageFactory;
        private readonly TiConfigurationReader m_configurationReader;

        private readonly StringWriter m_usageWriter;
        /// <summary>
        /// Filled in call order; the lambdas read the m_controller field when they run, so Build
        /// has to assign it before replaying them.
        /// </summary>
        private readonly List<Action> m_builderActions;
        /// <summary>
        /// Null until Build assigns it.
        /// </summary>
        private TcUifPackageInstaller m_controller;

        public TcComponentInstallationControllerBuilder(TiLogger logger, CompatibilityHelpers.Lazy<TcUifPackageInstaller> lazyController, TiPackageFactory packageFactory, TiConfigurationReader configurationReader)
        {
            m_logger = logger;
            m_lazyController = lazyController;
            m_packageFactory = packageFactory;
            m_configurationReader = configurationReader;

            m_usageWriter = new StringWriter();
            m_builderActions = new List<Action>();
        }

        TiInstallationControllerBuilderWithPackage TiInstallationControllerBuilder.OpenPackage(TiPackage package)
        {
            var metadataFilename = GetMetadataFilename(package);
            // The stream is disposed right after loading, so the reader has to finish with it
            // inside this block.
            using (var metadataStream = package.GetStream(metadataFilename))
            {
                m_configurationReader.LoadConfiguration(metadataStream);
            }

            // Calling OpenPackage again queues another assignment, and the last package queued
            // wins when Build replays them.
            m_builderActions.Add(() => m_controller.Package = package);

            return this;
        }

        TiInstallationControllerBuilderWithPackage TiInstallationControllerBuilderWithPackage.ParseAdditionalOptions(string[] args, Action<string> usageError)
        {
            return this;
        }

        TiInstallationControllerBuilderWithPackageAndOperationMode TiInstallationControllerBuilderWithPackage.ForInstallation()
        {
            m_builderActions.Add(() => m_controller.OperationMode = TeOperationMode.Install);

            return this;
        }

        TiInstallationControllerBuilderWithPackageAndOperationMode TiInstallationControllerBuilderWithPackage.ForUninstallation()
        {
            m_builderActions.Add(() => m_controller.OperationMode = TeOperationMode.Uninstall);

            return this;
        }

        TiInstallationControllerBuilderWithPackageAndOperationMode TiInstallationControllerBuilderWithPackage.ForRollback()
        {
            m_builderActions.Add(() => m_controller.OperationMode = TeOperationMode.Rollback);

            return this;
        }

        TiInstallationControllerBuilderWithPackageAndOperationMode TiInstallationControllerBuilderWithPackage.For(TeOperationMode mode)
        {
            // Mode steps are queued too, so for a chain such as For(Uninstall) followed by
            // ForInstallation the later action runs last and the controller ends up in Install
            // mode.
            m_builderActions.Add(() => m_controller.OperationMode = mode);

            return this;
        }

        TiInstallationControllerBuilderWithPackageAndOperationMode TiInstallationControllerBuilderWithPackageAndOperationMode.ResumePreviousExecution()
        {
            // Only flags the controller as restarted; the operation mode still comes from an
            // earlier mode step.
            m_builderActions.Add(() => m_controller.IsRestarted = true);

            return this;
        }

        TiInstallationController TiInstallationControllerBuilderWithPackageAndOperationMode.Build()
        {
            m_controller = m_lazyController.Value;

            // Replaying in list order keeps the fluent call order, which decides the final value
            // when a property is set twice.
            foreach (var builderAction in m_builderActions)
            {
                builderAction();
            }

            throw new NotImplementedException("This class is obsolete and should be removed.");
        }

        private string GetMetadataFilename(TiPackage package)
        {
            // If it is a compressed package, the metadata file is called "component.tcix"!
            if (IsCompressedPackage(package))
            {
                return "component.tcix";
            }

            return Path.GetFileName(package.OriginalFileName);
        }

        private static bool IsCompressedPackage(TiPackage package)
        {
            // Both the type and the extension must match; a TcZipPackage whose file ends in .zip
            // is not treated as compressed.
            var result = package is TcZipPackage;
            if (result == false)
            {
                return false;
            }

            var extension = Path.GetExtension(package.OriginalFileName);
            // GetExtension returns an empty string for a name without an extension, and the
            // comparison ignores case, so Setup.TCIZ matches.
            var isCompressedPackage = string.IsNullOrEmpty(extension) == false 
                && extension.Equals(".tciz", StringComparison.InvariantCultureIgnoreCase);
            return isCompressedPackage;
        }

        private static bool IsExpandedPackage(TiPackage package)
        {
            var result = package is TcExpandedPackage;
            if (result == false)
            {
                return false;
            }

            var extension = Path.GetExtension(package.OriginalFileName);
            var isCompressedPackage = string.IsNullOrEmpty(extension) == false
                && extension.Equals(".tcix", StringComparison.InvariantCultureIgnoreCase);
            return isCompressedPackage;
        }

        public bool Supports(TiPackage package)
        {
            var isCompressedPackage = IsCompressedPackage(package);
            var isExpandedPackage = IsExpandedPackage(package);
            m_logger.Trace("IsCompressedPackage({0}) => {1}", package, isCompressedPackage);
            m_logger.Trace("IsExpandedPackage({0}) => {1}", package, isExpandedPackage);
            // The && short-circuits, so the metadata is opened only for packages that passed one
            // of the type and extension checks.
            var supports = (isCompressedPackage || isExpandedPackage) && CheckRootElement(package);
            m_logger.Trace("Supports({0}) => {1}", package, supports);
            return supports;
        }

        private bool CheckRootElement(TiPackage package)
        {
            var result = false;
            var metadataFilename = GetMetadataFilename(package);

            try
            {
                // Any failure while opening or parsing the metadata is logged and leaves result
                // false, so an unreadable metadata file makes Supports return false instead of
                // throwing.
                using (var metadataStream = package.GetStream(metadataFilename))
                using (var metadataReader = XmlReader.Create(metadataStream))
                {
                    var xDocument = System.Xml.Linq.XDocument.Load(metadataReader);
                    var root = xDocument.Root;
                    if (root != null)
                    {
                        m_logger.Trace("Root element name: {0}", root.Name);
                        // Only the local name is compared, so a Component root passes whether or
                        // not it is in a namespace.
                        result = root.Name.LocalName == "Component";
                    }
                    else
                    {
                        m_logger.Trace("No root element found.");
                    }
                }
            }
            catch (Exception e)
            {
                m_logger.Error(e, "Could not parse metadata file {0}", metadataFilename);
            }
            m_logger.Trace("CheckRootElement({0}) => {1}", package, result);
            return result;
        }
    }
}
