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
	}
}
