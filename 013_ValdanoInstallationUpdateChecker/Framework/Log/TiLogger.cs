using System;

namespace Valdano.Installation.Log
{
	/// <summary>The installation log. Messages are format strings with arguments.</summary>
	public interface TiLogger
	{
		void Trace(string format, params object[] args);
		void Debug(string format, params object[] args);
		void Info(string format, params object[] args);
		void Warn(string format, params object[] args);
		void Warn(Exception exception, string format, params object[] args);
		void WarnException(string message, Exception exception);
		void Error(string format, params object[] args);
		void Error(Exception exception, string format, params object[] args);
		void ErrorException(string message, Exception exception);
		void Fatal(Exception exception, string format, params object[] args);

		/// <summary>A value written with every following line (null removes it).</summary>
		void SetData(string key, object value);

		/// <summary>The folder of the log file.</summary>
		string GetLogPath();

		/// <summary>The full path of the log file.</summary>
		string CurrentLogfile { get; }
	}
}
