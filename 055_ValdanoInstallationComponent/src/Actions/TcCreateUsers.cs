/*
 * Creates local Windows user accounts listed as User child elements. Each account is then added to
 * the groups named in its comma-separated Group attribute, which defaults to Users. Existing
 * accounts are reused unchanged but still receive the group memberships. Well-known groups (users,
 * administrators, everyone) are found by SID and others by name; a missing named group can be
 * created when CreateGroup is set. Group errors are logged rather than thrown, and rollback only
 * logs a warning, so accounts remain after an aborted install.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Globalization;
using System.Security.Principal;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Component.Interface.Actions;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Log;
using System.Xml.Linq;

namespace Valdano.Installation.Component.Actions
{
    [TcAction("CreateUsers")]
    public class TcCreateUsers : TcExecutableAction
    {
        public TcCreateUsers(TiLogger logger, TiPackageInstaller installationController,
                         TiStringExpander stringExpander, XElement self)
            : base(logger, installationController, stringExpander, self)
        { }

        [TcixChildElement]
        public List<User> Users => GetElementsFromTcix<User>();

        [TcixChildElement]
        public class User : TcixChildElement
        {
            [TcixAttribute(Required = true)]
            public string Name => GetAttributeFromTcix<string>("Name");

            /// <summary>
            /// Used only when the account is new. An existing user's password is left as it is.
            /// </summary>
            [TcixAttribute(Required = true)]
            public string Password => GetAttributeFromTcix<string>("Password");

            [TcixAttribute]
            public string Description => GetAttributeFromTcix<string>("Description");

            /// <summary>
            /// May list several groups separated by commas, for example "Users, Administrators".
            /// </summary>
            [TcixAttribute(Default = "Users")]
            public string Group => GetAttributeFromTcix<string>("Group");

            /// <summary>
            /// Applies only to groups looked up by name. Well-known groups are never created.
            /// </summary>
            [TcixAttribute]
            public bool CreateGroup => GetAttributeFromTcix<bool>("CreateGroup");

            /// <summary>
            /// When true, the interactive logon right is denied through TcUserRightsUtility, for
            /// new and existing accounts alike.
            /// </summary>
            [TcixAttribute]
            public bool DenyInteractiveLogon => GetAttributeFromTcix<bool>("DenyInteractiveLogon");
        }

        #region TiExecutableAction implementation

        public override void Execute(Action<double, string> progressCallback)
        {
            progressCallback(0.0, "Creating users");

            // Create users
            foreach (User user in Users)
                InstallItem(user);
        }

        /// <summary>
        /// Nothing is undone: accounts and group memberships made by Execute remain.
        /// </summary>
        public override void Rollback(Action<double, string> progressCallback)
        {
            Logger.Warn("CreateUsers does not support rollback!");
            Logger.Warn("Set attribute On=\"Install\" to suppress this warning.");
        }

        #endregion TiExecutableAction implementation

        private void InstallItem(User item)
        {
            string name = item.Name ?? throw new InvalidOperationException("Name attribute is missing");
            string password = item.Password ?? throw new InvalidOperationException("Password attribute is missing");
            // A null group skips all group handling in CreateUser.
            string group = item.Group;

            CreateUser(name, password, group, item.Description, item.DenyInteractiveLogon, item.CreateGroup);
        }

        private void CreateUser(string name, string password, string group, string description, bool denyInteractiveLogon, bool createGroup)
        {
            Logger.Info("Creating user {0}", name);

            // Names are trimmed, so "Users, Administrators" passes "Administrators" without its
            // leading space.
            string[] groupNames = group == null ? null : Array.ConvertAll(group.Split(','), g => g.Trim());

            // Declared outside the try so that finally disposes it whether it was found or
            // created, even if saving or a group change throws.
            UserPrincipal userPrincipal = null;
            try
            {
                using (PrincipalContext principalContext = new PrincipalContext(ContextType.Machine))
                {
                    Logger.Info("PrincipalContext: {0}", principalContext.Name);

                    // create new user
                    userPrincipal = UserPrincipal.FindByIdentity(principalContext, IdentityType.Name, name);
                    // The user is looked up by name. A new account is enabled, its password never
                    // expires, and the user cannot change it.
                    if (userPrincipal == null)
                    {
                        userPrincipal = new UserPrincipal(principalContext)
                                        {
                                            DisplayName = name,
                                            Name = name,
                                            Description = description,
                                            UserCannotChangePassword = true,
                                            PasswordNeverExpires = true,
                                            Enabled = true
                                        };
                        userPrincipal.SetPassword(password);
                        userPrincipal.Save();
                    }
                    else Logger.Info("User {0} already exists.", name);

                    // add user to group
                    if (groupNames != null)
                    {
                        foreach (string groupName in groupNames)
                        {
                            // Membership is checked first, so a rerun does not try to add the same
                            // user to a group again.
                            if (!IsUserInGroup(userPrincipal, principalContext, groupName))
                                AddUserToGroup(userPrincipal, principalContext, groupName, createGroup);
                        }
                    }
                }

                // denyInteractiveLogon
                if (denyInteractiveLogon)
                    TcUserRightsUtility.DenyInteractiveLogon(name);
            }
            finally
            {
                userPrincipal?.Dispose();
            }
        }
        
        /// <summary>
        /// Walks the group's members through the underlying DirectoryEntry "Members" call and
        /// compares each member's objectSid with the user's SID. Returns false when the group is
        /// not found, which leaves the lookup or creation to AddUserToGroup.
        /// </summary>
        private bool IsUserInGroup(UserPrincipal user, PrincipalContext context, string groupName)
        {
            SecurityIdentifier sid = GetWellKnownSid(groupName);
            GroupPrincipal gPrincipal = sid != null
                                            ? GroupPrincipal.FindByIdentity(context, IdentityType.Sid, sid.Value)
                                            : GroupPrincipal.FindByIdentity(context, groupName);
            if (gPrincipal != null)
            {
                var members = gPrincipal.GetUnderlyingObject();
                var entry = (DirectoryEntry) members;
                object members2 = entry.Invoke("Members", new object[] { });
                foreach (object member in (System.Collections.IEnumerable) members2)
                {
                    SecurityIdentifier memberId;
                    using (DirectoryEntry m = new DirectoryEntry(member))
                        memberId = new SecurityIdentifier((byte[]) m.Properties["objectSid"].Value, 0);
                    // SecurityIdentifier's == operator compares SID values, not references.
                    if (memberId == user.Sid)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Empty names are skipped; for example, "Users," splits into "Users" and "". Well-known
        /// groups are looked up by SID only and are never created. Other names are looked up by
        /// name and, when missing and createGroup is true, created with the user as their first
        /// member. Failures to add are logged as errors, not thrown.
        /// </summary>
        private void AddUserToGroup(UserPrincipal user, PrincipalContext context, string groupName, bool createGroup)
        {
            if (string.IsNullOrEmpty(groupName))
                return;
            SecurityIdentifier sid = GetWellKnownSid(groupName);
            if (sid != null)
            {
                // Use WellKnownSidType to get name, necessary for us language versions of windows
                GroupPrincipal group = GroupPrincipal.FindByIdentity(context, IdentityType.Sid, sid.Value);
                if (group != null)
                {
                    try
                    {
                        group.Members.Add(user);
                        group.Save();
                    }
                    catch (Exception)
                    {
                        Logger.Error("Could not add " + user.DisplayName + " to group " + groupName +
                                     ". Please try to add user manually.");
                    }
                }
                else
                {
                    Logger.Error("Cannot find group " + groupName + ". New user will not be added to this group.");
                    return;
                }
            }
            else
            {
                Logger.Info(string.Format(CultureInfo.InvariantCulture, "Cannot find SID for group {0}. Try to add {1} to group by name.", groupName, user));
                GroupPrincipal group = GroupPrincipal.FindByIdentity(context, groupName);
                if (group != null)
                {
                    try
                    {
                        group.Members.Add(user);
                        group.Save();
                    }

                    catch (Exception)
                    {
                        Logger.Error("Could not add " + user.DisplayName + " to group " + groupName +
                                     ". Please try to add user manually.");
                    }
                }
                // Reached only when the name lookup failed. Without createGroup, the missing group
                // is skipped with only the info log above.
                if (group == null & createGroup)
                {
                    try
                    {
                        Logger.Info("Create new group: " + groupName + ". And try to add user " + user.DisplayName + " to the group.");
                        using (GroupPrincipal newGroupPrincipal = new GroupPrincipal(context, groupName))
                        {
                            newGroupPrincipal.Members.Add(user);
                            newGroupPrincipal.Save();
                        }
                    }
                    catch (Exception)
                    {
                        Logger.Error("Could not add " + user.DisplayName + " to group " + groupName + ". Please try to add user manually.");
                    }
                }
            }
        }

        /// <summary>
        /// Maps the three supported names, in any letter case, to built-in SIDs. Any other name
        /// returns null, which sends the caller to a lookup by name.
        /// </summary>
        private SecurityIdentifier GetWellKnownSid(string group)
        {
            switch (group.ToLower())
            {
                case "users": return new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                case "administrators": return new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                case "everyone": return new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                default: return null;
            }
        }
    }
}
