using Tests.Common;
using Xunit;

namespace Dradetor.Server.Tests
{
	public class ServerTests
	{
		static (int Code, string Output) Run(params string[] args)
		{
			var (code, output, _) = ExeRunner.Run("PServer.exe", args, stdin: "", timeoutMs: 60000);
			return (code, output);
		}

		[Fact]
		public void UnknownSwitchIsUnsupported()
		{
			var (code, output) = Run("-Frobnicate");
			Assert.Contains("Unsupported: -Frobnicate", output);
			Assert.Equal(0, code);
		}

		[Fact]
		public void RestartSQLInstanceWithoutInstanceShowsUsage()
		{
			var (code, output) = Run("-RestartSQLInstance");
			Assert.Contains("Expecting SQL instance name.", output);
			Assert.Contains("PServer -RestartSQLInstance <Instance Name>", output);
			Assert.Equal(0, code);
		}

		[Fact]
		public void ServerWithoutLicenceServesNothing()
		{
			// -Testing starts the server like a plain start; with no licence the start ends the
			// process with -1 before the console takes a command.
			var (code, output, _) = ExeRunner.Run("PServer.exe", new[] { "-Testing" }, stdin: "HELP\nSTOP\n", timeoutMs: 60000);
			Assert.Equal(255, code & 0xFF);
			Assert.DoesNotContain("Available commands", output);
		}
	}
}
