using System;

namespace Valdano.Installation.Interfaces.Exceptions
{
	/// <summary>A package or configuration file is not as the framework expects.</summary>
	public class TcConfigurationException : Exception
	{
		public TcConfigurationException(string message) : base(message) { }
		public TcConfigurationException(string message, Exception inner) : base(message, inner) { }
	}

	/// <summary>The dependencies of a plan cannot be fulfilled.</summary>
	public class TcDependencyViolationException : Exception
	{
		public TcDependencyViolationException(string message) : base(message) { }
	}
}
