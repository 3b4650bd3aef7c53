using System.ComponentModel.DataAnnotations;

namespace Valdano.Analytics.Desktop.MessageModel
{
	/// <summary>
	/// Adds the hashed host and network identifiers to the shared analytics message; both are
	/// required for validation.
	/// </summary>
	public class TcDesktopMessage : Valdano.Analytics.MessageModel.TcAnalyticsMessage
	{
		/**
		<summary>
		Windows Hashed Hostname
		</summary>
		*/	
		[Required]
		[Newtonsoft.Json.JsonProperty("host_identifier")]
		public string HostIdentifier{get; set;}

		/**
		<summary>
		Windows Hashed Domain Name Or Workgroup
		</summary>
		*/
		[Required]
		[Newtonsoft.Json.JsonProperty("network_identifier")]
		public string NetworkIdentifier{get; set;}
	}
}
