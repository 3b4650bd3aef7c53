using System;
using System.IO;
using System.Windows;
using Flux.Internal;

namespace Flux.App
{
	/// <summary>
	/// The Flux desktop application: AppCore boots the engine and handles the command line at
	/// start-up; the main window is shown unless the start-up ended the application.
	/// </summary>
	public class App : Application
	{
		/// <summary>The bytes of the API assembly, for scripts that reference it.</summary>
		public static byte[] APIRawBytes
		{
			get
			{
				string file = typeof(Flux.API.Library).Assembly.Location;
				return file.IsBlank() || !File.Exists(file) ? null : File.ReadAllBytes(file);
			}
		}

		App()
		{
			new AppCore(this);
			Startup += OnStartup;
		}

		// AppCore's handler runs first (registered in its constructor); it shuts the application
		// down for batch runs, a second instance, an old framework or an expired licence.
		void OnStartup(object sender, StartupEventArgs e)
		{
			if (FX.SecondInstance)
				return;
			var win = new MainWindow();
			MainWindow = win;
			win.Show();
		}

		[STAThread]
		public static int Main()
		{
			var app = new App();
			return app.Run();
		}
	}
}
