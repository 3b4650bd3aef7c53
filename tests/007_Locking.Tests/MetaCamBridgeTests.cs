using System.Collections.Generic;
using Tests.Common;
using Xunit;

namespace Locking.Tests
{
	public class MetaCamBridgeTests
	{
		static (int exit, string output) Run(string salt, params string[] args)
		{
			var env = new Dictionary<string, string> { ["FLockingSalt"] = salt, ["LicDBFile"] = TestEnv.TempFile("metacam.lock") };
			var (exit, output, _) = ExeRunner.Run("MCAMLock.exe", args, env: env);
			return (exit, output);
		}

		[Fact]
		public void BridgeAnswersZeroWithoutSaltOrCommand()
		{
			Assert.Equal(0, Run("", "1").exit);

			var (exit, output) = Run("123456789ABCDEF0");
			Assert.Equal(0, exit);
			Assert.Contains("Insufficient arguments", output);
		}
	}
}
