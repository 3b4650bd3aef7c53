using Dradetor;

namespace Resources
{
	/// <summary>
	/// The login, user and setup texts, as keys of the string table (XLator gives their text).
	/// </summary>
	public static class Strings
	{
		public static readonly Str add_first_user = Str.add_first_user;
		public static readonly Str add_user = Str.add_user;
		public static readonly Str bad_password = Str.bad_password;
		public static readonly Str edit_user = Str.edit_user;
		public static readonly Str email = Str.EMail;
		public static readonly Str email_invalid = Str.email_invalid;
		public static readonly Str enter_login = Str.enter_login;
		public static readonly Str exit_dradetor = Str.exit_dradetor;
		public static readonly Str login = Str.Login;
		public static readonly Str login_duplicate = Str.login_duplicate;
		public static readonly Str login_missing = Str.login_missing;
		public static readonly Str login_title = Str.login_title;
		public static readonly Str metacam_missing = Str.metacam_missing;
		public static readonly Str name = Str.Name;
		public static readonly Str new_password = Str.NewPassword;
		public static readonly Str no_login = Str.no_login;
		public static readonly Str old_password = Str.OldPassword;
		public static readonly Str passwd_verify = Str.PasswordsDoNotMatch;
		public static readonly Str password = Str.Password;
		public static readonly Str quit_question = Str.quit_question;
		public static readonly Str remember_me = Str.RememberMe;
		public static readonly Str roles = Str.Role;
		public static readonly Str set_password = Str.set_password;
		public static readonly Str title_chpasswd = Str.title_chpasswd;
		public static readonly Str title_login_admin = Str.title_login_admin;
		public static readonly Str title_login_existing = Str.title_login_existing;
		public static readonly Str title_login_self = Str.title_login_self;
		public static readonly Str verify = Str.RetypePassword;
	}
}
