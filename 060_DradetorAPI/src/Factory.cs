namespace Dradetor.API
{
   /// <summary>Static entry to Dradetor API functionality.</summary>
	public class Factory
   {
		/// <summary>True if license is valid</summary>
		public static bool	LicenseOK
		{
			get	{ return Lic.Valid; }
		}

		/// <summary>Logs in to database as named user with password</summary>
		public static bool Login(string username = null, string password = "")
		{
			// Init runs before the login attempt, so it is called even when the login fails.
			PX.Init(false, false, false);

			try
			{
				// Outside a known host application, the add-in name is used as the application
				// name, if one is set.
				if (BA.AppID == EApp.None && CAD.Addin.AppName.NotBlank())
					BA.AppName = CAD.Addin.AppName;

				if (username.IsBlank())
					return DB.UserName.NotBlank ();

				return DB.Login (username, password);
			}
			catch
			{
				return false;
			}
		}

      /// <summary>Opens the Factory settings dialog box.</summary>
      public static void RunSettingsDlg()
      {
	      FX.Init();
         Lib.SetRootWindow ();
         PX.RunDialog(new FactoryDlg());
      }
   }
}
