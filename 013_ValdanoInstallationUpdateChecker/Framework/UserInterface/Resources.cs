namespace Valdano.Installation.UserInterface.Properties
{
	/// <summary>Texts of the installation user interface.</summary>
	public static class Resources
	{
		public static string Access_Denied => "Access denied";
		public static string ReadOnly_Message => "The file {0} is read-only and cannot be replaced.";
		public static string TcDependencyResolvingInstaller_Installing => "Installing {0}";
		public static string TcDependencyResolvingInstaller_Uninstalling => "Uninstalling {0}";
		public static string TcDependencyResolvingInstaller_ResumeInstallation_Error => "The installation cannot be resumed.";
		public static string TcDependencyResolvingInstaller_ResumingInstallation_Description => "An installation was interrupted by a reboot. Continue it (Ok), roll it back (Abort) or cancel?";
		public static string TcDependencyResolvingInstaller_Rollback => "Installing {0} failed. Roll back the packages installed before it?";
		public static string TcDependencyResolvingInstaller_UnexpectedReboot_Exception => "The machine was restarted unexpectedly.";
		public static string TcDependencyResolvingInstaller_ValidationFailed => "The package {0} is not valid: {1}";
		public static string TcDependency_DependencyViolation => "The dependencies of the packages are not fulfilled.";
		public static string TcDependency_FixPackage_BaseMissing => "The package that the fix package fixes is not installed.";
		public static string TcInstallRegistry_InstallItem => "Writing registry entries";
		public static string TcInstallRegistry_RemoveItem => "Removing registry entries";
		public static string TcUcManagerMain_ErrorTitle => "Error";
		public static string TcUifPackageInstaller_Preparing => "Preparing...";
		public static string TcUifPackageInstaller_UninstallFailedInstallState_Message => "The package {0} cannot be uninstalled because its install state is missing.";
		public static string TcUifPackageInstaller_UninstallFailedInstallState_DetailedMessage => "The package is removed from the list of installed packages.";
		public static string TcWindowMain_Title => "Installation";
	}
}
