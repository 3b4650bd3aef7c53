using System.Configuration;
using System.Diagnostics;
using System.CodeDom.Compiler;

namespace Valdano.Analytics.Desktop.Properties {
	[GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.9.0.0")]
	internal sealed class Settings : ApplicationSettingsBase
	{
		private static Settings defaultInstance = ((Settings)(SettingsBase.Synchronized(new Settings())));

		public static Settings Default => defaultInstance;

		[ApplicationScopedSetting]
		[DebuggerNonUserCode]
		[DefaultSettingValue("https://analytics-service.example/")]
		public string AnalysisMessageSenderEndpointUrl => ((string)(this["AnalysisMessageSenderEndpointUrl"]));

		[ApplicationScopedSetting]
		[DebuggerNonUserCode]
		[DefaultSettingValue("VALDANO\\Analytics\\desktop_storage.db")]
		public string ProgramDataStorageFilePath => ((string)(this["ProgramDataStorageFilePath"]));

		[ApplicationScopedSetting]
		[DebuggerNonUserCode]
		[DefaultSettingValue("https://localhost:11001/")]
		public string AnalysisMessageMockedSenderEndpointUrl => ((string)(this["AnalysisMessageMockedSenderEndpointUrl"]));

		[ApplicationScopedSetting]
		[DebuggerNonUserCode]
		[DefaultSettingValue("http://localhost:12001/")]
		public string MessageReceiverEndpointUrl => ((string)(this["MessageReceiverEndpointUrl"]));

		[ApplicationScopedSetting]
		[DebuggerNonUserCode]
		[DefaultSettingValue("api/desktop_analytics/v1/messages_bulk")]
		public string AnalyticsMessageSenderRoute => ((string)(this["AnalyticsMessageSenderRoute"]));
	}
}
