/*
 * Builds a dialog that collects a MariaDB database name, a data folder and, optionally, a SQL
 * server host with a login, prefilling every field from the "Database" section of the INI. The
 * Save button is routed through CmdRouter to TrySave, which validates the inputs, writes them with
 * SaveDBInfo and then checks the connection on a background task. The result is handled back on
 * the UI thread, where the dialog closes on success. Run shows the dialog, saves the fields again
 * and sets the Configured flag unless the dialog was cancelled.
 */
using Dradetor.Controls;
using Dradetor.Net;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using Net = Dradetor.Net;
using System.Collections.Specialized;
using System.Collections.ObjectModel;

namespace Dradetor;

public class DBConnectionDlg : PXWindow
{
	// bindable members
	private readonly StackPanel SP;
	private readonly ComboBox mDBHostCombo;
	private readonly ProgressMeter mProgress;
	private readonly CheckBox mUseSQL;
	private readonly CheckBox mUseLogin;
	private readonly TextBox mLogin;
	private readonly TextBox mDBName;
	private readonly TextBox mDataDir;
	private readonly PasswordBox mPassword;
	private readonly PasswordBox mPassword2;

	public DBConnectionDlg()
	{
		Init(XLator.XL(Str.Connect_to_MariaDB_Database), DefaultFlags | EFlag.CenterOnScreen);
		WindowStartupLocation = WindowStartupLocation.CenterOwner;

		TextBlock txt = UI.MakeTextBlock(Str.NoDB_Prompt).Set(HorizontalAlignment.Left).SetWidth(300)
			.SetMargin(0, 4);
		txt.TextWrapping = TextWrapping.Wrap;
		txt.TextTrimming = TextTrimming.None;
		Panel.SetMargin(10);
		Panel.Add(txt, Dock.Top);

		// SaveDBInfo writes this same section, so the fields reopen with the last saved values.
		INI ini = BA.Ini.SetSection("Database");

		var panel1 = new StackPanel();
		const int kPad = 4;

		panel1.Children.Add(UI.MakeLabel(Str.Database_Name).SetTooltip(Str.Database_name_tp));
		panel1.Children.Add(mDBName = new PXPromptBox { Prompt = Str.Database_Name, Text = ini.GetS("DBName") }
			.SetMargin(0, 0, 0, kPad));

		panel1.Children.Add(UI.MakeLabel(Str.Database_Path).SetTooltip(Str.Database_path_tp));
		panel1.Children.Add(mDataDir = new PXPromptBox { Prompt = Str.Database_Path, Text = ini.GetS("DataDir") }
			.SetMargin(0, 0, 0, 2 * kPad));

		Panel.Add(panel1, Dock.Top);

		// use SQL server?
		CheckBox tglSQL;
		Panel.Add(tglSQL = mUseSQL = new CheckBox
		{
			Content = XLator.XL(Str.Create_DB_on_SQL_server),
		}.SetTooltip(Str.SQL_Server_tp), Dock.Top);

		var bvc = new BooleanToVisibilityConverter();
		Panel.Add(SP = new StackPanel(), Dock.Top);
		// SP is shown only while the SQL checkbox is checked, through the converter bound to
		// IsChecked; unchecked or null collapses it.
		SP.DataBind(UIElement.VisibilityProperty, nameof(CheckBox.IsChecked), tglSQL, bvc);

		// SQL server stuff
		SP.Add(mDBHostCombo = new ComboBox
		{
			IsEditable = true,
		}.Set(VerticalAlignment.Center).SetPadding(1).Set(HorizontalAlignment.Stretch)
		.SetMargin(0, 0, 0, 2 * kPad));
		// Showing the SQL section makes the combo visible, which triggers a refresh of the host
		// list.
		mDBHostCombo.IsVisibleChanged += OnHostsComboVisible;

		string dbhost = ini.GetS("DBServer");
		// A stored server name turns the SQL option on, which in turn makes SP and the host combo
		// visible.
		if (!dbhost.IsBlank())
		{
			tglSQL.IsChecked = true;
			mDBHostCombo.Text = dbhost;
		}

		SP.Add(mUseLogin = new CheckBox { Content = XLator.XL(Str.Created_login) }.SetTooltip(Str.Create_and_add_login_tp));
		// Any positive SQLLogin value checks the box; SaveDBInfo only ever writes 1 or clears the
		// key.
		if (ini.GetN("SQLLogin") > 0) mUseLogin.IsChecked = true;

		StackPanel pan;
		SP.Add(pan = new StackPanel());
		pan.DataBind(UIElement.VisibilityProperty, nameof(CheckBox.IsChecked), mUseLogin, bvc);

		pan.Children.Add(UI.MakeLabel(Str.Username));
		pan.Children.Add(mLogin = new PXPromptBox { Prompt = Str.User_for_db_server }.SetMargin(0, 0, 0, kPad));
		pan.Children.Add(UI.MakeLabel(Str.Password));
		pan.Children.Add(mPassword = new PasswordBox().SetMargin(0, 0, 0, kPad));
		pan.Children.Add(UI.MakeLabel(Str.Confirm_Pswd));
		pan.Children.Add(mPassword2 = new PasswordBox().SetMargin(0, 0, 0, kPad));

		mLogin.Text = ini.GetS("DBUser");
		// The stored password is encrypted, and both boxes get the decrypted text so the match
		// check in Validate passes when nothing is edited.
		mPassword.Password = mPassword2.Password = ini.GetS("Password").Decrypt();

		// save button
		var pan2 = new DockPanel { LastChildFill = false }.SetMargin(0, 3 * kPad, 0, 0).Set(VerticalAlignment.Center);
		Panel.Add(pan2, Dock.Bottom);

		Button btnSave = MakeButton(XLator.XL(Str.Save)).SetMinWidth(80).Set(HorizontalAlignment.Left).Set(VerticalAlignment.Center);
		// This tag ties the button to the CmdSink on TrySave through the router set up at the end
		// of the constructor.
		btnSave.Tag = "cmd:Save";
		pan2.Add(btnSave, Dock.Left);

		PXProgressBar bar;
		pan2.Add(bar = new PXProgressBar()
			.SetWidth(100).Set(VerticalAlignment.Center).SetTooltip(Str.Progress_tp), Dock.Right);
		bar.Focusable = false;
		// mProgress also acts as a busy flag: TrySave refuses to run while IsOpen is true, and its
		// CT is handed to the host scan.
		bar.DataContext = mProgress = new ProgressMeter { IsOpen = false };

		new CmdRouter().SetMainWindow(this);
	}

	/// <summary>
	/// Sink. Save and create db. Close if successful.
	/// Otherwise issue a popup msg and keep the window open.
	/// </summary>
	[CmdSink(new[] { "cmd:Save" })]
	bool TrySave(bool exec)
	{
		// avoid trying opening the window repeatedly while it's
		// already trying to connect in the background
		if (mDBName.Text.IsBlank() || mDataDir.Text.IsBlank() || mProgress.IsOpen)
			return false;
		// With exec false the router is only asking whether Save is enabled, which needs both
		// required fields filled and no check running.
		if (!exec)
			return true;
		if (!Validate())
			return false;

		SaveDBInfo();

		// Inputs are locked while the background check runs so the settings cannot change
		// mid-attempt; the continuation unlocks them.
		mUseSQL.IsEnabled = SP.IsEnabled = false;
		mProgress.IsOpen = true;
		Task.Run(() =>
			{
				return Server.CheckDatabaseConnection();
			})
			.ContinueWith((x) =>
			{
				bool cdc = x.Result;
				// When the SQL server is used without a saved login, an account is created, stored
				// and the connection retried once; a blank user name from CreateSQLAccount reports
				// an error and closes the dialog with DialogResult false.
				if (mUseSQL.IsChecked == true && mUseLogin.IsChecked == false)
				{ // create the login and try again
					(string user, string pass) = Server.CreateSQLAccount();
					if (user.IsBlank())
					{
						BA.Out(EOut.eErr, XLator.XL(Str.Refusing_to_use_root_sql_account));
						DialogResult = false;
						Close();
						return;
					}
					mUseLogin.IsChecked = true;
					mLogin.Text = user;
					mPassword.Password = mPassword2.Password = pass;
					SaveDBInfo();
					cdc = Server.CheckDatabaseConnection();
				}
				mUseSQL.IsEnabled = SP.IsEnabled = true;
				// update the UI
				CmdRouter.Revalidate();

				mDBHostCombo.Focus();

				// Only a successful check closes the dialog; a failure leaves it open so the user
				// can edit and retry.
				if (cdc)
				{
					PX.Out(EOut.eOut, Str.Connected);
					DialogResult = true;
					Close();
				}
				else
				{
					PX.Out(EOut.eErr, Str.ConnFailed);
				}
				mProgress.IsOpen = false;
			},
			TaskScheduler.FromCurrentSynchronizationContext());
		return true;
	}

	private async void OnHostsComboVisible(object sender, DependencyPropertyChangedEventArgs e)
	{
		// onactivate doesn't seem to be available in wpf
		// so let's simulate it...
		if (!mDBHostCombo.IsVisible)
			return;

		await RefreshDBHosts();
	}

	/// <summary>
	/// Validate and configure error context in case of validation errors.
	/// </summary>
	private bool Validate()
	{
		try
		{
			// Errors from an earlier attempt are cleared first, and the checks below add to one
			// error set that HasErrors reads at the end.
			this.ClearError();

			if (mDBName.Text.IsBlank())
			{
				this.SetError(mDBName, Str.Cant_be_empty_);
			}
			if (mDataDir.Text.IsBlank())
			{
				this.SetError(mDataDir, Str.Cant_be_empty_);
			}
			else
			{
				if (!PX.IsFilenameValid(mDataDir.Text, true))
				{
					this.SetError(mDataDir, Str.B6AD8B74);
					return false;
				}
				// strict folder name requirements
				if (Path.GetPathRoot(mDataDir.Text).IsBlank()
					|| mDataDir.Text.Split(@"\").Length < 3)
				{
					this.SetError(mDataDir, Str.Folder_name_error);
					return false;
				}
				// create it if it doesn't exist
				try { Directory.CreateDirectory(mDataDir.Text); }
				catch { }
				if (!mDataDir.Text.IsDir())
				{
					this.SetError(mDataDir, Str.FE3E5B29);
				}
			}

			// The host is checked only when SQL is on, and the login fields only when the login
			// box is also checked.
			if (mUseSQL.IsChecked != true)
				return !this.HasErrors();

			if (mDBHostCombo.Text.IsBlank())
				this.SetError(mDBHostCombo, Str.Cant_be_empty_);

			if (mUseLogin.IsChecked != true)
				return !this.HasErrors();

			if (mLogin.Text.IsBlank())
				this.SetError(mLogin, Str.Cant_be_empty_);

			if (mPassword.Password.IsBlank())
				this.SetError(mPassword, Str.Cant_be_empty_);
			else if (!mPassword.Password.Equals(mPassword2.Password))
				this.SetError(mPassword2, Str.Passwords_do_not_match);
		}
		finally
		{
			// This sits in finally so focus moves to the first flagged control even on the early
			// returns.
			WPFExtensions.FocusOnFirstError(Panel);
		}
		return !this.HasErrors();
	}

	/// <summary>
	/// Bind to local list of hosts running SQL servers
	/// </summary>
	private async Task RefreshDBHosts()
	{
		var combo = mDBHostCombo;
		ObservableCollection<string> ds;
		// An existing collection is reused, so later refreshes fill the same list that is already
		// bound to the combo.
		if (combo.ItemsSource != null)
			ds = (ObservableCollection<string>)combo.ItemsSource;
		else combo.ItemsSource = ds = [];

		ds.CollectionChanged += delegate (object a, NotifyCollectionChangedEventArgs b)
			{ // select the first entry when nothing is selected or typed yet
				// PX.After defers the check, and the first host is selected only if the user has
				// neither picked nor typed one.
				PX.After(() =>
				{
					if (combo.SelectedIndex < 0 && combo.Text.IsBlank())
						combo.SelectedIndex = 0;
				});
			};

		// add local instances
		await Network.FillSQLInstancesAsync(ds, mProgress.CT);
	}

	/// <summary>
	/// Save the connection info to the INI file
	/// </summary>
	private void SaveDBInfo()
	{
		INI ini = BA.Ini.SetSection("Database");

		ini.Set("DBName", mDBName.Text.Trim());
		ini.Set("DataDir", mDataDir.Text.Trim());
		// The server key is nulled when SQL is off; the constructor treats a blank value as SQL
		// off.
		ini.Set("DBServer", mUseSQL.IsChecked == true ? mDBHostCombo.Text.Trim() : null);
		if (mUseLogin.IsChecked == true && mUseSQL.IsChecked == true)
		{
			ini.Set("SQLLogin", 1);
			string u = mLogin.Text.Trim();
			if (u.IsBlank())
				u = null;
			ini.Set("DBUser", u);

			string p = mPassword.Password;
			if (p.IsBlank())
				p = null;
			ini.Set("Password", p.Encrypt());
		}
		else
		{
			// The login keys are cleared whenever either checkbox is off, so the next open starts
			// with the login box unchecked and the fields empty.
			ini.Set("SQLLogin", null);
			ini.Set("DBUser", null);
			ini.Set("Password", null);
		}
	}

	/// <summary>
	/// Show the dialog.
	/// </summary>
	public static bool Run()
	{
		var dlg = new DBConnectionDlg();
		PX.RunDialog(dlg);
		// The fields are saved whether or not the dialog was cancelled; only the Configured flag
		// depends on Cancelled.
		dlg.SaveDBInfo();
		if (dlg.Cancelled)
			return false;

		// set config flag
		BA.Ini.Set("Configured", 1);
		return true;
	}
}
