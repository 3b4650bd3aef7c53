using System;
using System.Net.NetworkInformation;
using Valdano.Analytics.MessageModel;

namespace Valdano.Analytics.Desktop.MessageModel
{
	public class TcDesktopMessageFactory : TiAnalyticsMessageFactory
	{
		/**
		<summary>
		Get desktop specific MessageModel derived from received ProductMessage
		</summary>
	
		<param name="productMessage">Received ProductMessage</param>
	
		<returns>MessageModel</returns>
		*/
		public TcAnalyticsMessage GetAnalyticsMessage(Valdano.Analytics.MessageReceiverEndpoint.Models.TcProductMessage productMessage)
		{
			// The timestamp is taken at conversion time in UTC, not when the product message was
			// sent.
			return new TcDesktopMessage() {
				ApplicationName = productMessage.ApplicationName,
				ApplicationInstance = productMessage.ApplicationInstance,
				ApplicationVersion = productMessage.ApplicationVersion,
				MessageType = productMessage.MessageType,
				MessageContent = productMessage.MessageContent as Newtonsoft.Json.Linq.JObject,
				NetworkIdentifier = NetworkIdentifier,
				AnalyticsClientVersion = TcAnalyticsMessageFactory.AnalyticsClientVersion,
				AnalyticsClientId = TcAnalyticsMessageFactory.AnalyticsClientId,
				OsVersion = TcAnalyticsMessageFactory.OsVersion,
				OsLanguage = TcAnalyticsMessageFactory.OsLanguage, 
				HostIdentifier = HostIdentifier,
				MessageTimestampInternal = DateTime.UtcNow,
			};
		}

		/*
		<summary>
		network identifier in the form of a hashed domain name or a workgroup name
		</summary>
		*/
		private static string NetworkIdentifier
		{
			get
			{
				// Computed once per process and cached, including an "unknown" result, so a later
				// domain join is not seen until restart.
				if(sNetworkIdentifier == null)
				{
					sNetworkIdentifier = GetDomainIdentifier();
					// Only the literal "unknown" from the domain lookup triggers the workgroup
					// lookup, so a machine with no domain gets a "WG_" prefixed value or
					// "unknown".
					if(sNetworkIdentifier == "unknown")
					{
						sNetworkIdentifier = GetWorkgroupIdentifier();
					}
				}
				return sNetworkIdentifier;
			}
		}

		/*
		<summary>
		domain identifier in the form of a hashed domain name.
		</summary>

		<returns>Returns a string containing the hashed domain name or "unknown"</returns>
		*/
		private static string GetDomainIdentifier()
		{
			try
			{
				//This may throw an exception
				return Valdano.Analytics.MessageModel.TcAnonymization.GetHashedString(System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain().Name);
			}catch(Exception e)
			{
				mLogger.Warn("Could not discover current domain name.", e);
			}

			// Fallback when the Active Directory lookup fails, using the DNS domain suffix of the
			// machine; an empty suffix falls through to "unknown".
			try
			{
				IPGlobalProperties myProps = IPGlobalProperties.GetIPGlobalProperties();
				//Use endpoint's domain name
				string lDomainName = myProps.DomainName;

				//If the domain name is given ... yeah
				if(!string.IsNullOrEmpty(lDomainName))
				{
					return Valdano.Analytics.MessageModel.TcAnonymization.GetHashedString(lDomainName);
				}
			}catch(Exception e)
			{
				mLogger.Warn("Could not discover domain name from ip global properties.", e);			
			}
			return "unknown";
		}

		/*
		<summary>
		workgroup identifier in the form of a hashed workgroup name.
		</summary>

		<returns>Returns a string containing "WG_<Hashed-WorkgroupName>" or "unknown"</returns>
		*/
		private static string GetWorkgroupIdentifier()
		{
			try
			{
				System.Management.ManagementObject lWmiObject = new System.Management.ManagementObject(string.Format(@"Win32_ComputerSystem.Name='{0}'", System.Environment.MachineName));
				// If the Workgroup property is null, ToString throws and the catch returns
				// "unknown".
				string lWorkgroupName = lWmiObject["Workgroup"].ToString();
				return string.Format("WG_{0}", Valdano.Analytics.MessageModel.TcAnonymization.GetHashedString(lWorkgroupName));
			}
			catch(Exception e)
			{
				mLogger.Warn("Could not discover current work group name.", e);
				return "unknown";
			}
		}

		/*
		<summary>
		host identifier in the form of a hashed hostname.
		</summary>
		*/
		private static string HostIdentifier
		{
			get
			{
				// Any failure to read or hash the machine name is cached as "unknown" for the rest
				// of the process.
				if(sHostIdentifier == null)
				{
					try
					{
						sHostIdentifier = Valdano.Analytics.MessageModel.TcAnonymization.GetHashedString(System.Environment.MachineName);
					}
					catch(Exception e)
					{
						mLogger.Error("Could not discover current machine name.", e);
						sHostIdentifier = "unknown";
					}
				}
				return sHostIdentifier;
			}
		}

		/**
		<summary>
		Cached hashed domain or workgroup name.
		</summary>
		*/
		private static string sNetworkIdentifier = null;
		
		/**
		<summary>
		Cached hashed machine name
		</summary>
		*/
		private static string sHostIdentifier = null;
		
		private static readonly log4net.ILog mLogger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
	}
}
