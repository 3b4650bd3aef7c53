// Stands in for the licence container wrapper library (licence allocation on a hardware/software
// container). No container can be present here, so every allocation is refused.
using System.Collections.Generic;

/// <summary>A licence asked for: firm code and product code.</summary>
public class TcLicenseItem {
	public uint FirmCode { get; }
	public uint ProductCode { get; }
	public TcLicenseItem(uint firmCode, uint productCode) { FirmCode = firmCode; ProductCode = productCode; }
}

/// <summary>One error reported by an allocation.</summary>
public class TcLicensingError {
	public string ErrorText { get; set; }
}

public enum TcLicenseType { None, Local, Network }

/// <summary>Outcome of an allocation.</summary>
public class TcLicensingAllocateResult {
	public bool Status { get; set; }
	public byte[] Response { get; set; } = new byte[0];
	public string ErrorText { get; set; } = "";
	public List<TcLicensingError> ErrorMessages { get; } = new List<TcLicensingError>();
	public TcLicenseType LicenseType { get; set; }
	public uint? CmContainerSerial { get; set; }
	public int HandleId { get; set; }
}

public static class TcLicensing {
	/// <summary>Allocates a licence; with no container present the answer is always a refusal.</summary>
	public static TcLicensingAllocateResult AllocateLicense(byte[] challenge, TcLicenseItem item, TcLicenseItem fallback, bool network, string server, bool quiet) {
		var result = new TcLicensingAllocateResult { Status = false, ErrorText = $"No licence container holds product {item.ProductCode}." };
		result.ErrorMessages.Add(new TcLicensingError { ErrorText = result.ErrorText });
		return result;
	}

	/// <summary>Releases a licence handle; a refused allocation holds none.</summary>
	public static void ReleaseLicense(int handleId) { }
}

public static class TcResponseProvider {
	/// <summary>The container's signed answer to a challenge; none without a container.</summary>
	public static byte[] GetLicenseCheckResponse(byte[] challenge, TcLicenseItem item, bool allocated) => new byte[0];
}
