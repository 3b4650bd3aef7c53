/*
 * Keeps the user list in a ConfigDb store, while password checks and changes go straight to the
 * Users table through DB. The first user added gets the Config role when no role is set, and later
 * users get User. Add saves the list first and then writes a non-blank password with SetPassword.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dradetor {
  using static Console;

  [Table( P.User, Kind = ETableKind.System )]
  public partial class User : Bag, ISyncable, IEntity,
                      IEquatable<User> {
    [Column( ECol.ID )]
    public Id ID { get; set; }

    [Column( ECol.Name | ECol.Unique, MaxLen = 32 )]
    public string Login;

    [Column( MaxLen = 32 ), AuDefault( "" ), Password]
    public string Password;

    public string FullName, Email, Factory;

    [Column( ECol.Required )] public ERole Roles;

    public P     ProfileID => P.User;
    [AuDefault( true ), Column]
    public bool  Active    = true;
    public byte[] Picture;

    static readonly ConfigDb<UserDB> Cfg = new ConfigDb<UserDB>( EFactoryData.Users );

    public static IEnumerable<User> All => Cfg.DB.All ?? (Cfg.DB.All = new List<User>());
    public static DateTime? TSUpdate    => Cfg.TS;

    /// <summary>
    /// Add reads this before it appends the new user, so an empty or null stored list gives Config.
    /// </summary>
    public static ERole NewRoleDefault =>
      Cfg.DB.All.IsBlank() ? ERole.Config : ERole.User;

    public static string DefaultLoginName
    {
      get
      {
        var v = Environment.GetEnvironmentVariable( "pxuserkey" );
        // With no users stored, pxuserkey is ignored and the name comes from mentuser, then from
        // the OS user name, each passed through CleanupLogin.
        if( All.IsBlank() ) v                                              = "";
        if( v.IsBlank() ) v = Environment.GetEnvironmentVariable( "mentuser" ).CleanupLogin();
        if( v.IsBlank() ) v = Environment.UserName.CleanupLogin();
        return v;
      }
    }

    [Column( ECol.RowVersion )]
    public ulong RV { get; set; }

    [Column( ECol.UID | ECol.SetOnCreate )]
    public Guid UID { get; set; }

    internal bool SetPassword( string oldVal, string newVal ) =>
      (oldVal == null && Vault.CheckPermissions( EPermit.Admin ) && DB.User.ID != ID)
        ? 0 < DB.Exec( "UPDATE Users SET Password={1} WHERE ID={0}", ID, newVal )
        : 0 < DB.Exec( "UPDATE Users SET Password={1} WHERE ID={0} AND Password={2}", ID, newVal, oldVal );

    /// <summary>
    /// True when the stored password equals this object's Password field.
    /// </summary>
    public bool NeedsPasswordReset => ID == DB.Query<Id>( "SELECT ID FROM Users WHERE ID={0} AND Password={1}", ID, Password );

    public bool CheckPassword( string password ) =>
      ID == DB.Query<Id>( "SELECT ID FROM Users WHERE ID={0} AND Password={1}", ID, password );

    public override string ToString() => FullName;

    public static bool Add( User user )
    {
      if( Get( user.Login ) == null )
      {
        if( user.Roles == ERole.None ) user.Roles = NewRoleDefault;
        if( Cfg.DB.All == null )
          Cfg.DB.All = new List<User>();
        Cfg.DB.All.Add( user );
        Cfg.Save();
        if( !user.Password.IsBlank() )
          user.SetPassword( "", user.Password );
        return true;
      }
      return false;
    }

    public static User Get( string user )
    {
      if( user.IsBlank() || Cfg.DB.All.IsBlank() )
        return null;
      return All.FirstOrDefault( u =>
        u.Login.EqualsIC( user ) );
    }

    public static User Get( Id id )
    {
      if( Cfg.DB.All.IsBlank() )
        return null;
      return All.FirstOrDefault( u => u.ID == id );
    }

    internal static void ClearAll(bool logout)
    {
      if( Cfg.DB.All.IsBlank() )
        return;
      Cfg.DB.All.Clear();
      SaveAll();
      // Logout runs only after the cleared list has been saved.
      if (logout) DB.Logout();
    }

    public static void SaveAll()
    {
      Cfg.Save();
    }
  }
}
