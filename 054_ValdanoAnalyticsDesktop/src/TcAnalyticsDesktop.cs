/*
 * Starts the shared analytics pipeline for Windows desktops, supplying the desktop message
 * factory, the configured endpoints and route, and a storage file path.
 */
using System;
using System.IO;
using Valdano.Analytics.Desktop.MessageModel;
using Valdano.Analytics.Desktop.Properties;
using Valdano.Analytics.MessageModel;

namespace Valdano.Analytics.Desktop
{
	/**
	<summary>
	Windows Desktop AE for the VALDANO Analytics Service
	</summary>
	*/
	public class TcAnalyticsDesktop : TcAnalytics
	{
		/// <summary>
		/// When true, only the sender endpoint changes, to the mocked URL setting.
		/// </summary>
		public void Start(bool useSelnonoMock = false)
		{
			// The storage path joins the relative setting onto the machine-wide
			// CommonApplicationData folder.
			base.Start(new TcDesktopMessageFactory(),
						Settings.Default.MessageReceiverEndpointUrl,
						useSelnonoMock ? Settings.Default.AnalysisMessageMockedSenderEndpointUrl : Settings.Default.AnalysisMessageSenderEndpointUrl,
						Settings.Default.AnalyticsMessageSenderRoute,
						Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Settings.Default.ProgramDataStorageFilePath));
		}
	}
}
