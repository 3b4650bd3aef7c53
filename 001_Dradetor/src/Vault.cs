using System;
using System.Collections.Generic;
using Aegis;
using static Dradetor.Str;

namespace Dradetor;

static public class Vault
{
  static readonly Array sAllRoles = Enum.GetValues(typeof(ERole));
  /// <summary>
  /// Roles missing from this table grant nothing. SysAdmin grants every bit; Admin and Engine grant
  /// all but bit 1; Operator all but bits 1 and 2.
  /// </summary>
  static readonly Dictionary<ERole,EPermit> sAllowed = new Dictionary<ERole,EPermit>
  {
    { ERole.SysAdmin, ~(EPermit)0 },
    { ERole.Admin, ~(EPermit)1 },
    { ERole.Engine, ~(EPermit)1 },
    { ERole.Operator, ~(EPermit)3 },
    { ERole.Supervisor, (EPermit)2832 },
    { ERole.Inspection, (EPermit)1792 },
    { ERole.Display, (EPermit)2064 }
  };

  static public void AssertPermissions(this EPermit permit)
  {
    if (!permit.CheckPermissions())
      throw new InsufficientPermissionException(permit, XLator.XL(InsufficientPermission));
  }

  static public void AssertPermissions(this Enum e)
  {
    var f = e.GetPermissions();
    if (!f.CheckPermissions())
      throw new InsufficientPermissionException(f,
        XLator.XL(InsufficientPermissionToEdit,XLator.XL(e)));
  }
  
  /// <summary>
  /// Checks enum flag permissions.
  /// </summary>
  /// <param name="e">Enum object with the permission tag.</param>
  /// <returns>True if the user possess the required permissions.</returns>
  static public bool CheckPermissions(this Enum e, bool warn = false)
  {
    var r = e.GetPermissions().CheckPermissions();
    if (!r && warn)
      BA.Out(EOut.Warning, XLator.XL(InsufficientPermissionToEdit, XLator.XL(e)), []);
    return r;
  }

  static public bool CheckPermissions(this EPermit permit)
  {
    // A zero permit needs no user at all, so it passes even before login.
    if (permit == (EPermit)0) return true;

    if (DB.User is not {} user)
      return false;

    return user.CheckPermissions(permit);
  }

  /// <summary>
  /// An inactive user fails every non-zero permit regardless of roles.
  /// </summary>
  static public bool CheckPermissions(this User user, EPermit permit)
    => user is { Active: true } &&
       IsAllowed(user.Roles, permit);

  /// <summary>
  /// Checks if the notation has base permissions to view it.
  /// </summary>
  static public bool CheckPermissions(this Type type)
    => type.GetPermissions().CheckPermissions();


  /// <summary>
  /// Gets the form or control permit needed to view it.
  /// </summary>
  /// <param name="type">type of form or control.</param>
  /// <returns>Permit needed.</returns>
  static public EPermit GetPermissions(this Type type)
  {
    var a = type.GetCustomAttributes(typeof(PermissionAttribute), true);
    // Only the first PermissionAttribute counts, inherited ones included; a type without one needs
    // no permit.
    return a.IsBlank() ? 0 : ((PermissionAttribute)a[0]).Permit;
  }

  /// <summary>
  /// gets the permissions/capabilities of an enum flag.
  /// </summary>
  /// <param name="e">Enum flag with permission tag.</param>
  /// <returns>Permits given to that enum flag.</returns>
  static public EPermit GetPermissions(this Enum e)
  {
    // With no users defined, every enum flag needs no permission.
    if (User.All.IsBlank())
      return 0;
    
    var enumType = e.GetType();
    // The Users catalog never requires a permission, so it stays readable and editable without a
    // permitted user.
    if (enumType == typeof(EFactoryData) && (EFactoryData)e == EFactoryData.Users)
      return 0;

    var member = enumType.GetMember(e.ToString());
    if (member.IsBlank())
      return 0;

    var attributes = member[0].GetCustomAttributes(typeof(PermissionAttribute), true);
    if (attributes.IsBlank())
      return 0;

    return ((PermissionAttribute)attributes[0]).Permit;
  }

  static bool IsAllowed(ERole role, EPermit permit)
  {
    if (role == ERole.None)
      return false;
    // A single-bit role is looked up directly; a combined role passes if any one of its bits
    // grants the permit.
    if (role.IsBit())
      return Check(role, permit);
    foreach (ERole r in sAllRoles)
    {
      if ((role & r) != 0 && Check(r, permit))
        return true;
    }
    return false;
    
    bool Check(ERole rBit, EPermit p)
    {
      if (!sAllowed.TryGetValue(rBit, out var v))
        return false;
      // Passing needs only one overlapping bit, so a multi-bit permit is granted when any of its
      // bits is allowed.
      return (v & p) != 0;
    }
  }
  
  static public bool IsEngine(this User user) => user.IsInRole(ERole.Engine);
  
  /// <summary>
  /// HasFlag needs every bit of role, so a combined role matches only a user holding all of them.
  /// </summary>
  static public bool IsInRole(this User user, ERole role)
    => user is {} u && u.Roles.HasFlag(role);
}
