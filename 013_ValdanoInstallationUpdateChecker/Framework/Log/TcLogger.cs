using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Valdano.Installation.Log
{
	/// <summary>
	/// Writes the log to a file (one line per message: time, level, data values, text) and,
	/// when given, to a second writer such as the console.
	/// </summary>
	public class TcLogger : TiLogger
	{
		private readonly object sync = new object();
		private readonly Dictionary<string, object> data = new Dictionary<string, object>();
		private readonly TextWriter echo;

		public TcLogger(string logFile, TextWriter echo = null)
		{
			CurrentLogfile = Path.GetFullPath(logFile);
			Directory.CreateDirectory(Path.GetDirectoryName(CurrentLogfile));
			this.echo = echo;
		}

		public string CurrentLogfile { get; }

		public string GetLogPath() => Path.GetDirectoryName(CurrentLogfile);

		public void SetData(string key, object value)
		{
			lock (sync)
			{
				if (value == null)
					data.Remove(key);
				else
					data[key] = value;
			}
		}

		private static string Format(string format, object[] args)
		{
			if (args == null || args.Length == 0)
				return format;
			try
			{
				return string.Format(CultureInfo.InvariantCulture, format, args);
			}
			catch (FormatException)
			{
				return format + " " + string.Join(", ", args.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture)).ToArray());
			}
		}

		private void Write(string level, Exception exception, string text)
		{
			lock (sync)
			{
				var values = data.Any() ? " [" + string.Join(", ", data.Select(d => d.Key + "=" + d.Value).ToArray()) + "]" : string.Empty;
				var line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} {1,-5}{2} {3}", DateTime.Now, level, values, text);
				if (exception != null)
					line += Environment.NewLine + exception;
				File.AppendAllText(CurrentLogfile, line + Environment.NewLine);
				echo?.WriteLine(line);
			}
		}

		public void Trace(string format, params object[] args) => Write("TRACE", null, Format(format, args));
		public void Debug(string format, params object[] args) => Write("DEBUG", null, Format(format, args));
		public void Info(string format, params object[] args) => Write("INFO", null, Format(format, args));
		public void Warn(string format, params object[] args) => Write("WARN", null, Format(format, args));
		public void Warn(Exception exception, string format, params object[] args) => Write("WARN", exception, Format(format, args));
		public void WarnException(string message, Exception exception) => Write("WARN", exception, message);
		public void Error(string format, params object[] args) => Write("ERROR", null, Format(format, args));
		public void Error(Exception exception, string format, params object[] args) => Write("ERROR", exception, Format(format, args));
		public void ErrorException(string message, Exception exception) => Write("ERROR", exception, message);
		public void Fatal(Exception exception, string format, params object[] args) => Write("FATAL", exception, Format(format, args));
	}
}
