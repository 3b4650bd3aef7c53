using System;
using System.Collections.Generic;
using Locking.API;
using Xunit;

namespace Locking.Tests
{
	public class StorageTests
	{
		[Fact]
		public void StoredValuesReadBackWithTheirTypes()
		{
			// The local store (network clock, lease state) is kept as JSON between runs.
			var t = new DateTime(2026, 3, 5, 10, 30, 0, DateTimeKind.Local);
			var saved = new Dictionary<string, object> { { "LastClockValue", t }, { "LastSerialState", ELockError.LicenseLeaseExpired }, { "LeaseExpiryKey", 123456 } };

			var read = DataLib.Deserialize(DataLib.Serialize(saved)) as Dictionary<string, object>;

			Assert.NotNull(read);
			Assert.Equal(t, DataLib.Cast(read["LastClockValue"], DateTime.MaxValue));
			Assert.Equal(ELockError.LicenseLeaseExpired, DataLib.Cast(read["LastSerialState"], ELockError.OK));
			Assert.Equal(123456, DataLib.Cast(read["LeaseExpiryKey"], 0));
		}

		[Fact]
		public void IniSetAddsAMissingKeyAndNullRemovesIt()
		{
			var ini = new IniFile(new[] { "[Options]", "Port=8080" }, "Options");

			ini.Set("Host", "server1");
			Assert.Equal("server1", ini.GetS("Host"));
			Assert.Equal("8080", ini.GetS("Port"));

			ini.Set("Port", null);
			ini.Set("Missing", null);
			Assert.Equal("[Options]\r\nHost=server1\r\n", System.Text.Encoding.UTF8.GetString(ini.ToRawData()));
		}
	}
}
