using System;
using System.Collections.Generic;
using Valdano.Installation.Interfaces.Package;

namespace Valdano.Installation.Interfaces.Controllers
{
	/// <summary>Runs one package in the operation mode it was built for.</summary>
	public interface TiInstallationController
	{
	}

	/// <summary>Fluent builder: package, then operation mode, then Build.</summary>
	public interface TiInstallationControllerBuilder
	{
		TiInstallationControllerBuilderWithPackage OpenPackage(TiPackage package);
	}

	public interface TiInstallationControllerBuilderWithPackage
	{
		TiInstallationControllerBuilderWithPackage ParseAdditionalOptions(string[] args, Action<string> usageError);
		TiInstallationControllerBuilderWithPackageAndOperationMode ForInstallation();
		TiInstallationControllerBuilderWithPackageAndOperationMode ForUninstallation();
		TiInstallationControllerBuilderWithPackageAndOperationMode ForRollback();
		TiInstallationControllerBuilderWithPackageAndOperationMode For(TeOperationMode mode);
	}

	public interface TiInstallationControllerBuilderWithPackageAndOperationMode
	{
		TiInstallationControllerBuilderWithPackageAndOperationMode ResumePreviousExecution();
		TiInstallationController Build();
	}

	/// <summary>A module of the installation host: the verbs it adds and what runs for them.</summary>
	public interface TiAppModule
	{
		IEnumerable<Type> GetVerbs();
		int Run(object options);
	}

	/// <summary>The module that runs when no verb is given.</summary>
	public interface TiDefaultAppModule : TiAppModule
	{
		int Run();
	}
}
