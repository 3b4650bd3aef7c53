/*
 * Hands out one synchronized settings object through Default. On the first read of Default, it
 * subscribes AutoSaveSettings to the application's Shutdown event, which saves the settings at
 * shutdown only when SaveMySettingsOnExit is true.
 */
using System;
using System.Configuration;

namespace CF.My
{
	[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
	internal sealed class MySettings : global::System.Configuration.ApplicationSettingsBase
	{

		/// <summary>
		/// SettingsBase.Synchronized wraps the instance so that concurrent property access is
		/// synchronized.
		/// </summary>
		private static MySettings defaultInstance = (MySettings)global::System.Configuration.SettingsBase.Synchronized(new MySettings());

        #region "My.Settings Auto-Save Functionality"
		private static bool addedHandler;

		private static object addedHandlerLockObject = new object();

		[global::System.Diagnostics.DebuggerNonUserCodeAttribute(), global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		private static void AutoSaveSettings(object sender, global::System.EventArgs e)
		{
			if (global::CF.My.MyProject.Application.SaveMySettingsOnExit)
			{
				global::CF.My.MySettingsProperty.Settings.Save();
			}
		}
        #endregion
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		public MySettings() : base()
		{
		}

		public static MySettings Default {
			get {
				if (addedHandler == false) {
	                lock (addedHandlerLockObject) {
	                    // Checked again under the lock because another thread may have attached
	                    // the handler since the first check; without this the save could be
	                    // subscribed twice.
	                    if (addedHandler == false) {
							global::CF.My.MyProject.Application.Shutdown += AutoSaveSettings;
							addedHandler = true;
						}
					}
				}
				return defaultInstance;
			}
		}
	}

}
