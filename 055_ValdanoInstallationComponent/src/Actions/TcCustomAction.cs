/*
 * Runs a class shipped inside the package as a custom action, in whichever installation phase
 * calls it. Every phase method calls LoadCustomAction. It extracts the package's CustomActions
 * directory to a temporary folder, loads the DLLs there from their bytes, and finds the type whose
 * full name equals the Class attribute. The factory then builds an instance, which is cast to the
 * phase's interface and called. Nothing is cached, so each phase call loads again. A missing
 * interface always throws for Prepare, Execute and Rollback; for Uninstall and Commit it throws
 * only when Type carries the matching flag, and otherwise just logs.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using CompatibilityHelpers;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Component.Interface.Actions;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Component.Services;
using Valdano.Installation.Interfaces.Exceptions;
using Valdano.Installation.Interfaces.Package;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Log;

namespace Valdano.Installation.Component.Actions
{
    [TcAction("CustomAction")]
    public class TcCustomAction : TcExecutableAction, TiPreparableAction, TiCommittableAction,
        TiUninstallableAction
    {
        private readonly TiCustomActionFactory m_customActionFactory;
        private readonly TiAssemblyResolver assemblyResolver;
        /// <summary>
        /// Taken from the installation controller once, in the constructor; LoadCustomAction checks
        /// and extracts its CustomActions directory.
        /// </summary>
        private readonly TiPackage m_package;

        public TcCustomAction(
            TiLogger logger,
            TiPackageInstaller installationController,
            TiStringExpander stringExpander,
            XElement self,
            TiCustomActionFactory customActionFactory,
            TiAssemblyResolver assemblyResolver)
            : base(logger, installationController, stringExpander, self)
        {
            m_customActionFactory = customActionFactory;
            this.assemblyResolver = assemblyResolver;
            m_package = InstallationController.Package;
        }

        /// <summary>
        /// Full type name, namespace included, compared ordinally against Type.FullName in
        /// FindTypeInAssemblies.
        /// </summary>
        [TcixAttribute(Required = true)]
        public string Class
        {
            get { return GetAttributeFromTcix<string>("Class"); }
        }

        /// <summary>
        /// Flags that decide whether a class without Uninstall or Commit support is a configuration
        /// error or is skipped.
        /// </summary>
        [TcixAttribute]
        public TeCustomActionType Type
        {
            get { return GetAttributeFromTcix<TeCustomActionType>("Type"); }
        }


        public void Prepare()
        {
            var preparableAction =
                LoadCustomAction() as TiPreparableAction;
            if (preparableAction != null)
            {
                preparableAction.Prepare();
                return;
            }
            throw new TcConfigurationError("Custom action " + Class + " is not valid for the preparation phase");
        }

        public override void Execute(Action<double, string> progressCallback)
        {
            var executableAction =
                LoadCustomAction() as TiExecutableAction;
            if (executableAction != null)
            {
                executableAction.Execute(progressCallback);
                return;
            }
            throw new TcConfigurationError("Custom action " + Class + " is not valid for the execution phase");
        }

        public override void Rollback(Action<double, string> progressCallback)
        {
            var executableAction =
                LoadCustomAction() as TiExecutableAction;
            if (executableAction != null)
            {
                executableAction.Rollback(progressCallback);
                return;
            }
            throw new TcConfigurationError("Custom action " + Class + " is not valid for the rollback phase");
        }

        public void Uninstall(Action<double, string> progressCallback)
        {
            var uninstallableAction =
                LoadCustomAction() as TiUninstallableAction;
            if (uninstallableAction != null)
            {
                uninstallableAction.Uninstall(progressCallback);
                return;
            }

            // Missing uninstall support is fatal only for actions flagged UninstallOnly; every
            // other action skips the phase with an info message.
            if (Type.HasFlag(TeCustomActionType.UninstallOnly))
                throw new TcConfigurationError("Custom action " + Class + " is not valid for the uninstallation phase");
            Logger.Info("Custom action " + Class +
                        " will not be uninstalled because interface TiUninstallableAction is not implemented.");
        }

        public void Commit()
        {
            var committableAction =
                LoadCustomAction() as TiCommittableAction;
            if (committableAction != null)
            {
                committableAction.Commit();
                return;
            }

            // Same rule as Uninstall: only the CommitOnly flag turns missing commit support into
            // an error.
            if (Type.HasFlag(TeCustomActionType.CommitOnly))
                throw new TcConfigurationError("Custom action " + Class + " is not valid for the commit phase");
            Logger.Info("Custom Action " + Class +
                        " will not be committed because interface TiCommittableAction is not implemented.");
        }

        private object LoadCustomAction()
        {
            Type class_type = null;
            // With no CustomActions directory class_type stays null, and the check below throws
            // the configuration error.
            if (m_package.DirectoryExists("CustomActions"))
            {
                var tempPath = m_package.ExtractToTempDir("CustomActions");
                // Files named in interfaceAssemblyNames are never loaded from the package bytes,
                // so the resolve handler can never return them.
                var dlls = Directory.GetFiles(tempPath, "*.dll").Where(a => !IsInterfaceAssemblyFile(a));

                // Add handler and package PATH before resolving assemblies
                var assemblies = new List<Assembly>();
                foreach (var dll in dlls)
                {
                    try
                    {
                        // Loading from bytes leaves the file unlocked, and the assembly has no
                        // load location to probe for its references; the handler registered below
                        // answers those requests from this list.
                        var assembly = Assembly.Load(File.ReadAllBytes(dll));
                        assemblies.Add(assembly);
                    }
                    catch (Exception ex)
                    {
                        // A DLL that fails to load is logged and skipped; the others are still
                        // loaded and searched.
                        Logger.Warn(ex, "Could not load assembly file {0}", dll);
                    }
                }

                // The lambda captures this call's list, so each LoadCustomAction call passes the
                // resolver a new handler.
                assemblyResolver.AddHandler((s, ea) => OnAssemblyResolve(s, ea, assemblies));
                assemblyResolver.AddSearchPath(tempPath);

                // Searches the assemblies in load order; the first exact match wins.
                class_type = FindTypeInAssemblies(Class, assemblies);
            }

            // IsClass also rejects a match that is an interface, struct or enum.
            if (class_type == null || !class_type.IsClass)
            {
                Logger.Error("Custom action class " + Class + " could not be found, in most cases one of the following causes must be fixed: 1. The CustomAction is compiled .Net 4.0 and could not be loaded because of .Net 3.5 environment. 2. There are DLL's delivered within your custom action which are already loaded by UIF.");

                throw new TcConfigurationError("Custom action class " + Class +
                                               " could not be found. See the logfile for more details.");
            }

            // The factory receives the type together with the controller and this action's own XML
            // element, Self.
            return m_customActionFactory.CreateCustomAction(class_type, InstallationController, Self);
        }

        private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args, List<Assembly> assemblies)
        {
            return assemblies.FirstOrDefault(a => a.GetName().ToString().Equals(args.Name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Compared by exact file name, case-sensitive, because Contains uses default string
        /// equality.
        /// </summary>
        private static readonly string[] interfaceAssemblyNames = {
            "Valdano.Installation.Interfaces.dll",
            "Valdano.Installation.Component.Interface.dll",
            "Valdano.Installation.Wizard.Interface.dll",
            "Valdano.Installation.Api.dll",
            "Valdano.Installation.Log.dll"
        };

        private static bool IsInterfaceAssemblyFile(string assemblyFullPath)
        {
            var fileName = Path.GetFileName(assemblyFullPath);
            return interfaceAssemblyNames.Contains(fileName);
        }

        private static Type FindTypeInAssemblies(string typeName, IEnumerable<Assembly> assemblies)
        {
            foreach (var assembly in assemblies)
            {
                try
                {
                    // If GetTypes throws, for example when a dependency is missing, the whole
                    // assembly is skipped, including any of its types that could be loaded.
                    foreach (var type in assembly.GetTypes())
                    {
                        if (typeName.Equals(type.FullName, StringComparison.Ordinal))
                            return type;
                    }
                }
                catch (Exception)
                {
                    // assembly types cannot be loaded - skip it
                }
            }
            // Reached when the list is empty or no assembly has the name.
            return null;
        }
    }
}
