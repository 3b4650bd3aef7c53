using System.Collections.Generic;
using System.Linq;

using static Dradetor.ERole;

namespace Dradetor.API {
public class User {

  /// <summary>
  /// IsUserAdmin checks this static user, not the instance, and returns false if the role check
  /// throws.
  /// </summary>
  public static Dradetor.User PXUser;

  /// <summary>Returns all the users in the users DB</summary>
  public static IEnumerable<Dradetor.User> AllUsers => Dradetor.User.All;

  /// <summary>Returns the default login username</summary>
  /// <returns>default login username</returns>
  public static string DefaultLoginName => Dradetor.User.DefaultLoginName;

  /// <summary>Validate the user against one of the login username / password combination</summary>
  /// <returns>True if the credentials are correct</returns>
  public static bool IsValidUser(string username, string password) => Dradetor.User.All.Any(x => x.Login == username && x.Password == password);

  /// <summary>Returns true if this user has Administrator role</summary>
  /// <returns>True if this user has Administrator role</returns>
  public bool IsUserAdmin() { try { return Vault.IsInRole(PXUser, Admin); } catch { return false; }}

  /// <summary>
  /// Filled once when the type is first used, so users added later are not listed.
  /// </summary>
  public static List<string> AllUsernames = Dradetor.User.All.Select(x => x.Login).ToList();

} // User
} // Dradetor.API
