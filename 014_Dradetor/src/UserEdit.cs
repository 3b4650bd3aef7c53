/*
 * Shows one modal dialog for four user operations, selected by EUserOp: login, adding a user,
 * editing a user and changing a password. Do hands each operation to a static helper that builds
 * the window, runs it with PX.RunDialog and returns mUser, which is null when the dialog was
 * cancelled. The constructor sets only the title and size. Init builds the rows once the window
 * has loaded, and OkToClose does all validation and saving when the window closes. So pressing
 * Enter in any field (which calls Close) submits the form, and a validation error keeps the window
 * open. Login skips the dialog when a password is available from the environment or from the
 * remembered entry in the INI.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dradetor.Controls;
using Res = Resources.Strings;

namespace Dradetor
{
internal class UserEdit : PXWindow
  {
  readonly bool   mAdminMode;
  readonly EUserOp Mode;
  User            mUser;
  ComboBox        mRole;
  TextBox         mLogin;
  TextBox         mName;
  TextBox         mEmail;
  PasswordBox     mOldPasswd;
  PasswordBox     mPasswd;
  PasswordBox     mPasswd2;
  CheckBox        mRememberMe;
  Grid            mGrid;

  /// <summary>
  /// A missing user, or one with ID 0, counts as new; when nobody is logged in yet, the title asks
  /// for the first user.
  /// </summary>
  private UserEdit(User user, EUserOp mode)
    {
    mUser = user;
    Mode = mode;
    Str text = mode == EUserOp.LOGIN  ? Res.enter_login
            : mode == EUserOp.CHPASSWD? Res.set_password
            : Res.edit_user;

  if (mode != EUserOp.LOGIN && mode != EUserOp.CHPASSWD)
    {
    if (user == null || user.ID == 0)
      {
      text = Res.add_user;
      if (DB.User == null)
        {
        text = Res.add_first_user;
        }
      }
    }

    // Checked once for the current user; the result decides whether roles can be edited and
    // whether NEW asks before quitting.
    mAdminMode = Vault.CheckPermissions(EPermit.USER_ADMIN);
    
    Init(XLator.XL(text),EFlag.FixedSize);

    MinWidth  = 415;
    MaxWidth  = 500;
    SizeToContent = SizeToContent.WidthAndHeight;
    WindowStartupLocation = WindowStartupLocation.CenterScreen;

  // Rows are built after the window loads, and every close goes through OkToClose, which can
  // refuse it.
  Loaded += (a,b) => Init();
 Closing += OkToClose;
    }

  void Init()
    {
    Panel.SetMargin(8,2);

    DockPanel root = new DockPanel();
    Panel.Add(root, Dock.Top);

    Str title     = Res.login_title;
    if (Mode == EUserOp.NEW) title = mAdminMode ? Res.title_login_admin : Res.title_login_self;
    else if (Mode == EUserOp.CHPASSWD) title = Res.title_chpasswd;
    else if (Mode == EUserOp.EDIT) title = Res.title_login_existing;

    TextBlock label = UI.MakeTextBlock(title);
    label.TextWrapping = TextWrapping.Wrap;                       
    root.Add(label, Dock.Top);

    // Column 0 holds the labels, column 1 is a fixed 4-pixel gap and column 2 holds the inputs;
    // the remaining width is split 30:70.
    Grid grid= mGrid = new Grid()
      .Set(HorizontalAlignment.Right)
      .AddColumn(new GridLength(30,GridUnitType.Star))
      .AddColumn(4)
      .AddColumn(new GridLength(70,GridUnitType.Star))
      .SetMargin(8);

    root.Add(grid, Dock.Top);

    AddRow(grid, mLogin    = new PXTextBox{Text=mUser?.Login    }, Res.login);
    // The login can only be typed when logging in or creating a user.
    if (Mode != EUserOp.LOGIN && Mode != EUserOp.NEW) mLogin.IsEnabled = false;

    if (Mode == EUserOp.NEW || Mode == EUserOp.EDIT)
      {
      AddRow(grid, mName     = new PXTextBox{Text=mUser?.FullName }, Res.name);

      bool isdemo= Lic.Demo;
      ERole roles = ERole.ADMIN|ERole.SALES|ERole.STAFF|ERole.LICENSE;

      // NONE and GUEST are never offered, and outside demo licences only the four flags in roles
      // are listed.
      mRole = UI.MakeCombo<ERole>(x => x !=  ERole.NONE && x != ERole.GUEST && (isdemo || roles.HasFlag(x)));

      mRole.SelectedValue = Mode == EUserOp.NEW ? User.NewRoleDefault : mUser.Roles;

      AddRow(grid, mRole, Res.roles);
      // Only an admin can change roles, and not on their own account.
      mRole.IsEnabled = mAdminMode && ! mUser.Equals(DB.User);

      AddRow(grid, mEmail    = new PXTextBox{Text=mUser?.Email    }, Res.email);

      // For a new user, the login is cleaned up with CleanupLogin when the field loses focus.
      if (Mode == EUserOp.NEW) mLogin.LostFocus += (a,b) => 
        {
        String test = mLogin.Text.CleanupLogin();
        if (test != mLogin.Text) mLogin.Text = test;
        };
      }

    Str str = Res.password;
    if (Mode == EUserOp.CHPASSWD)
      {
      str = Res.new_password;
      // The old password is asked for when the user changes their own password, or that of a user
      // who has USER_ADMIN.
      if (mUser.Equals(DB.User) || Vault.CheckPermissions(mUser,EPermit.USER_ADMIN))
        AddRow(grid, mOldPasswd = new PasswordBox(), Res.old_password);
      }

    if (Mode != EUserOp.EDIT) AddRow(grid, mPasswd = new PasswordBox(), str);

 // find first blank field and put cursor there

    grid.FindVisualChildren<Control>(x => x is TextBox tb && tb.Text.IsBlank() || x is PasswordBox).
      FirstOrDefault()?.Focus();

    if (Mode == EUserOp.NEW || Mode == EUserOp.CHPASSWD)
      {
      AddRow(grid, mPasswd2 = new PasswordBox(), Res.verify);
      }

    // The remember-me box appears for login and for self-registration. It starts checked for
    // self-registration; for a prefilled login it is checked only if the Users section of the INI
    // holds an entry under that name.
    if (Mode == EUserOp.LOGIN || title == Res.title_login_self)
      {
      bool show = title == Res.title_login_self;
      if (Mode == EUserOp.LOGIN && ! mLogin.Text.IsBlank())
        show = ! BA.Ini["Users"].GetS(mLogin.Text).IsBlank();

      AddRow(grid, mRememberMe = new CheckBox { Name = Res.remember_me.ToString(), Content = XLator.XL(Res.remember_me), IsChecked = show });
      }

    // In test runs the dialog closes at once, which still runs the validation in OkToClose.
    if (BA.Testing) Close();
    }

  /// <summary>
  /// Validates the fields when the window closes and applies the change; setting e.Cancel keeps the
  /// window open.
  /// </summary>
  void OkToClose(object sender, CancelEventArgs e)
    {
    void UpdatePasskey()
      {
      // Only a login writes the credentials to the environment; calls in other modes return here.
      if (Mode != EUserOp.LOGIN) return;

      // these environment variables will be passed to the subprocesses
      // permitting single-signon in some circumstances.

      Environment.SetEnvironmentVariable("pxuserkey",mLogin.Text,EnvironmentVariableTarget.Process);
      Environment.SetEnvironmentVariable("pxpasskey",mPasswd.Password,EnvironmentVariableTarget.Process);

      if (BA.AppID == EApp.MONITOR) PMonitor.Login(mLogin.Text,mPasswd.Password);
      }

    // Cancelling sets mUser to null, so the caller gets null. For a login, or a non-admin adding
    // themselves, declining the quit question undoes the cancel and keeps the dialog open.
    if (Cancelled)
      {
      mUser = null;

    // if login was cancelled, ask if really want to quit
      if (Mode == EUserOp.LOGIN || (Mode == EUserOp.NEW && ! mAdminMode))
        if (! Hook.Ask(XLator.XL(Res.exit_dradetor),XLator.XL(Res.quit_question)))
        {
        Cancelled = false;
        e.Cancel = true;
        }

      return;
      }

    try
      {
      ClearError();

      // All checks run before HasErrors, so several fields can be marked in one pass.
      if (mLogin.Text.IsBlank())  SetError(mLogin,  Res.login_missing);
      else if (Mode == EUserOp.NEW && User.Get(mLogin.Text) != null)
                                  SetError(mLogin,  Res.login_duplicate);

      if (mPasswd2 != null && mPasswd.Password != mPasswd2.Password)
                                  SetError(mPasswd2,Res.passwd_verify);

      if (mEmail != null && ! mEmail.Text.IsBlank() &&! mEmail.Text.IsValidEmail())
                                  SetError(mEmail,  Res.email_invalid);

    // if no errors, update info

      if (HasErrors()) return;

      if (Mode == EUserOp.NEW || Mode == EUserOp.EDIT)
        {
        mUser.FullName = mName.Text;
        // A blank full name falls back to the capitalized login, which is also written back into
        // the field.
        if (mUser.FullName.IsBlank()) mName.Text = mUser.FullName = mLogin.Text.Capitalize();

        // Login and password are written only for a new user; an edit keeps both.
        if (Mode == EUserOp.NEW)
          {
          mUser.Login = mLogin.Text;
          mUser.Password = mPasswd.Password;
          }

        if (mRole != null) mUser.Roles = (ERole) mRole.SelectedValue;
        mUser.Email = mEmail.Text;
        if (Mode == EUserOp.EDIT)
          {
          // Edits are saved here; a new user is only filled in and returned to the caller.
          User.SaveAll();
          }

        else UpdatePasskey();

        return;
        }

      if (Mode == EUserOp.LOGIN)
        {
        // The user is looked up by the typed login; an unknown login or a wrong password marks the
        // field and keeps the window open.
        mUser = User.Get(mLogin.Text);
        if (mUser == null)
          {
          SetError(mLogin, Res.no_login);
          return;
          }
        else if (! mUser.CheckPassword(mPasswd.Password))
          {
          SetError(mPasswd, Res.bad_password);
          return;
          }

        UpdatePasskey();
        return;
        }

      if (Mode == EUserOp.CHPASSWD)
        {
        // mOldPasswd is null when no old-password row was shown, so SetPassword then gets null;
        // the error goes to whichever password box exists.
        if (mUser.SetPassword(mOldPasswd?.Password, mPasswd.Password))
          {
          if (mUser.ID == DB.User.ID) UpdatePasskey();
          }
        else SetError(mOldPasswd ?? mPasswd, Res.bad_password);
        }
      }

    finally
      {
      // Runs on every exit from the try, including the early returns after errors, so any error
      // cancels the close and moves focus to the first marked field.
      if (HasErrors())
        {
        if (! BA.Testing)
          {
          e.Cancel = true;
          mGrid.FocusOnFirstError();
          }
        }

      else if (mRememberMe != null)
        {
        // Without errors, the remember-me choice is stored under the trimmed login: the encrypted
        // password when checked, otherwise null.
        BA.Ini["Users"].Set(mLogin.Text.Trim(), mRememberMe.IsChecked.GetValueOrDefault() ? mPasswd.Password.Encrypt() : null);
        }
      }
    }

  /// <summary>
  /// Puts the optional label in column 0 with the control as its Target, so the label's access key
  /// moves focus to the control; the control goes in column 2.
  /// </summary>
  void AddRow(Grid grid, Control txt, Str str = default )
    {
    var row = grid.AddRow();

    if (str != default)
      {
      var st = UI.MakeLabel(str).Set(HorizontalAlignment.Right).SetMargin(1);
      grid.Add(st, row, 0);
      st.Target = txt;
      }

    txt.SetMargin(1).SetWidth(200);
    txt.Background = FBrush.CtrlBgrd;
    // Enter closes the window, which runs the validation in OkToClose.
    txt.KeyDown += (o,e) => { if (e.Key == Key.Enter) { Close(); e.Handled = true; } };
    grid.Add(txt, row, 2);
    }

  public static User Do(EUserOp op, String login)
    {
    switch (op)
      {
      case EUserOp.NEW:     return Add(login);
      case EUserOp.LOGIN:   return Login();
      case EUserOp.EDIT:    return Edit(User.Get(login));
      case EUserOp.CHPASSWD:return SetPassword(login);
      }

    // An unknown operation returns null without showing a dialog.
    return null;
    }

  static User Edit(User u)
    {
    if (u == null) u = DB.User;
    // A user without an ID is handled as a new user.
    var w = new UserEdit(u, u.ID == 0 ? EUserOp.NEW : EUserOp.EDIT);

    PX.RunDialog(w);

    return w.mUser;
    }

  static User Add(string user)
    {
    String name = "";
    // A blank login takes the default login name, and the full name comes from UserName. "?" gives
    // an empty login field, and in the other cases the full name is the capitalized login.
    if (user.IsBlank()) 
      {
      user = User.DefaultLoginName;
      name = UserName;
      }
    if (user == "?") user = "";
    if (name.IsBlank()) name = user.Capitalize();
    var w = new UserEdit(new User{Login=user,FullName=name}, EUserOp.NEW);

    PX.RunDialog(w);

    return w.mUser;
    }

  static User Login()
    {
    String login = User.DefaultLoginName;

    // A default login of "?" skips automatic sign-in and goes straight to the dialog.
    if (login != "?")
      {
      User u = User.Get(login);

      if (u == null)
        {
        // An unknown default login leads to creating a user instead of logging in.
        return Add("");
        }

      String pwd = Password(login) ?? "";
      // A password from the environment or a decryptable remembered entry logs in without a
      // dialog; "?" marks a failed decryption, which this check skips.
      if (pwd != "?" && u.CheckPassword(pwd))
        {
        if (BA.AppID == EApp.MONITOR) PMonitor.Login(login,pwd);

        return u;
        }
      }
 
    // The dialog is prefilled with the default user if one exists.
    var w = new UserEdit(User.Get(login), EUserOp.LOGIN);

    PX.RunDialog(w);

    return w.mUser;
    }

  static User SetPassword(string user)
    {
    // Without a login, the current user's password is changed.
    if (user == null) user = DB.UserName;
    var w = new UserEdit(User.Get(user), EUserOp.CHPASSWD);

    PX.RunDialog(w);

    return w.mUser;
    }


  static String UserName
    {
    get
       {
       // Uses the first non-blank value among pxuserkey, mentuser and the OS account name; "?" in
       // pxuserkey counts as blank.
       var x =  Environment.GetEnvironmentVariable("pxuserkey");
       if (x == "?") x = "";
       if (x.IsBlank()) x = Environment.GetEnvironmentVariable("mentuser").Capitalize();
       if (x.IsBlank()) x = Environment.UserName.Capitalize();
       return x;
       }
    }

  static String Password(String username)
    {
    String pwd = Environment.GetEnvironmentVariable("pxpasskey");
    // used by control monitor to single sign-on

    if (! pwd.IsBlank()) return pwd;

    // Otherwise the remembered entry in the Users section is decrypted; if that fails, "?" is
    // returned, which Login treats as no password.
    pwd = BA.Ini["Users"].GetS(username);
    try { return pwd.Decrypt(); } catch { return "?"; }
    }
  }
}
