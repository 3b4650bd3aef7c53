using System;

namespace Valdano.Installation.Interfaces.Exceptions
{
	/// <summary>A package script asks for something invalid.</summary>
	public class TcConfigurationError : Exception
	{
		public TcConfigurationError(string message) : base(message) { }
		public TcConfigurationError(string message, Exception inner) : base(message, inner) { }
	}

	/// <summary>The user aborted the installation.</summary>
	public class TcInstallationAbortedException : Exception
	{
		public TcInstallationAbortedException() : base("The installation was aborted.") { }
		public TcInstallationAbortedException(string message) : base(message) { }
	}
}

namespace Valdano.Installation.Interfaces.Exceptions
{
	/// <summary>A newer version of the package is installed already.</summary>
	public class TcNewerVersionAlreadyInstalledException : System.Exception
	{
		public TcNewerVersionAlreadyInstalledException(Valdano.SemanticVersioning.TcSemanticVersion packageVersion, Valdano.SemanticVersioning.TcSemanticVersion installedVersion)
			: base(string.Format("Version {0} cannot be installed because the newer version {1} is installed.", packageVersion, installedVersion)) { }
	}

	/// <summary>An action asks for the rollback of the package without an error dialog.</summary>
	public class TcRollbackException : System.Exception
	{
		public TcRollbackException() : base("Rollback requested.") { }
		public TcRollbackException(string message) : base(message) { }
	}
}

namespace Valdano.Installation.Interfaces.Exceptions
{
	public class TcCouldNotStartProcessException : System.Exception
	{
		public TcCouldNotStartProcessException(string command) : base("The process could not be started: " + command) { }
	}

	public class TcWrongExitCodeException : System.Exception
	{
		public TcWrongExitCodeException(int exitCode, int expectedExitCode, string command, string arguments)
			: base(string.Format("{0} {1} returned {2} instead of {3}", command, arguments, exitCode, expectedExitCode)) { }
	}

	public class TcPatchXmlFailedException : System.Exception
	{
		public TcPatchXmlFailedException(string message) : base(message) { }
	}

	public class TcServiceNotFoundException : System.Exception
	{
		public TcServiceNotFoundException(string serviceName) : base("The service " + serviceName + " does not exist.") { }
	}

	public class TcPropertyNotFoundException : System.Exception
	{
		public TcPropertyNotFoundException(string message) : base(message) { }
	}

	public class TcRegistryKeyNotFoundException : System.Exception
	{
		public TcRegistryKeyNotFoundException(string message) : base(message) { }
	}

	public class TcCreateShareFailedException : System.Exception
	{
		public TcCreateShareFailedException(string message) : base(message) { }
	}
}
