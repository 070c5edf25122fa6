using System;
using System.Collections;
using System.Collections.Generic;
using System.Security;
using System.Diagnostics;
using IBM.Taltavel.AccessManager.Core;
using IBM.Taltavel.AccessManager.Admin;
using IBM.Taltavel.AccessManager.Azn;

namespace IBM.Taltavel.AccessManager.Net
{
    public class GroupRoleProvider : IRoleProvider
    {
        /// <summary>
        /// A null default means roles created without a context are plain group names with no
        /// "context/" prefix.
        /// </summary>
        const String DEFAULT_ROLE_CONTEXT = null;

        /// <summary>
        /// Prefix to use when creating an LDAP entry (for a role/group).
        /// </summary>
        String _RoleDNPrefix;

        /// <summary>
        /// Suffix to use when creating an LDAP entry (for a role/group).
        /// </summary>
        String _RoleDNSuffix;

        /// <summary>
        /// Create an instance of the RoleProvider
        /// </summary>
        public GroupRoleProvider() : base()
        {
            AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, "GroupRoleProvider()");
        }

        /// <summary>
        /// Create an instance of the RoleProvider by specifying an context and role context.
        /// </summary>
        public GroupRoleProvider(AdminContext ctxt, String roleContext) : base(ctxt, roleContext)
        {
            AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, "GroupRoleProvider(AdminContext, RoleContext)");
        }

        /// <summary>
        /// The Default Rolecontext to use if one is not specified.
        /// </summary>
        public override String DefaultRoleContext
        {
            get
            {
                // TAM can't support a default role context
                return (DEFAULT_ROLE_CONTEXT);
            }
        }

        /// <summary>
        /// Scan a hashtable for a specific parameter and return its value.
        /// </summary>
        private String ExtractParam(Hashtable ht, String paramName, String currentValue)
        {
            // A missing key keeps the current value, while a key present with an empty string
            // clears it to null, so configuration can unset a value but not leave it untouched by
            // sending "".
            String paramValue = (String)ht[paramName];
            if (paramValue == null)
            {
                // Configuration data doesn't contain a value for this parameter
                paramValue = currentValue;
            }
            else
            {
                // Configuration data contains a value for the parameter.
                if (paramValue.Length == 0)
                {
                    // An empty string is the same as a null.
                    paramValue = null;
                }
            }
            return paramValue;
        }

        /// <summary>
        /// Configure the RoleProvider with configuration data.
        /// Could be called by an ASP.NET management server or in a standalone application.
        /// </summary>
        public override void SetConfigData(Hashtable configData)
        {
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "GroupRoleProvider.SetConfigData(): entry.");

            if (configData != null)
            {
                foreach (String paramName in configData.Keys)
                {
                    // Key comparison is case-sensitive; other spellings are traced as invalid and
                    // ignored.
                    if (paramName.Equals("roleDnPrefix"))
                    {
                        _RoleDNPrefix = ExtractParam(configData, "roleDnPrefix", _RoleDNPrefix);
                        AMTrace.Trace("amnet.net", TraceLevel.Info, "DN Prefix is " + _RoleDNPrefix);
                    }
                    else if (paramName.Equals("roleDnSuffix"))
                    {
                        _RoleDNSuffix = ExtractParam(configData, "roleDnSuffix", _RoleDNSuffix);
                        AMTrace.Trace("amnet.net", TraceLevel.Info, "DN Suffix is " + _RoleDNSuffix);
                    }
                    else
                    {
                        AMTrace.Trace("amnet.net", TraceLevel.Warning, "Invalid configuration parameter (" + paramName + ")");
                    }
                }
            }

            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "GroupRoleProvider.SetConfigData(): exit.");
        }

        /// <summary>
        /// Get all of the configurable configuration data. 
        /// Could be called by an ASP.NET management server or in a standalone application.
        /// </summary>
        public override Hashtable GetConfigData()
        {
            Hashtable configData = new Hashtable();
            // Unset values are stored as null entries rather than omitted, so both keys are always
            // present.
            configData.Add("roleDnPrefix", _RoleDNPrefix);
            configData.Add("roleDnSuffix", _RoleDNSuffix);

            return configData;
        }

        /// <summary>
        /// Add members to a role.
        /// Stored as a TAM group
        /// </summary>
        public override void AddRoleMembers(AdminContext ctxt, String[] usernames, String roleContext, String roleName)
        {
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "GroupRoleProvider.AddRoleMembers(): entry.");

            // Sanity checks
            if ((usernames == null) || (usernames.Length == 0))
            {
                throw new AccessManagerException("Usernames have not been specified.");
            }

            if (String.IsNullOrEmpty(roleName))
            {
                throw new AccessManagerException("Role name has not been specified.");
            }

            // Usernames and the role are not checked to exist here; the group name is resolved
            // against the current context when none is given.
            Group group = new Group(ctxt, BuildGroupName(roleContext, roleName));

            // Add users to the role/group.
            group.AddMembers(ctxt, usernames);

            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "GroupRoleProvider.AddRoleMembers(): exit.");
        }

        /// <summary>
        /// Remove members from a role.
        /// </summary>
        public override void RemoveRoleMembers(AdminContext ctxt, String[] usernames, String roleContext, String roleName)
        {
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "GroupRoleProvider.RemoveRoleMembers(): entry.");

            // Sanity checks
            if ((usernames == null) || (usernames.Length == 0))
            {
                throw new AccessManagerException("Usernames have not been specified.");
            }

            if (String.IsNullOrEmpty(roleName))
            {
                throw new AccessManagerException("Role name has not been specified.");
            }

            Group group = new Group(ctxt, BuildGroupName(roleContext, roleName));

            // Remove users from the role/group.
            group.RemoveMembers(ctxt, usernames);

            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "GroupRoleProvider.RemoveRoleMembers(): exit.");
        }

        /// <summary>
        /// Get the list of users in a specific role
        /// </summary>
        public override String[] GetRoleMembers(AdminContext ctxt, String roleContext, String roleName)
        {
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "GroupRoleProvider.GetRoleMembers(): entry.");

            // This empty array is always replaced by GetMembers or lost to an exception.
            String[] roleMembers = new String[] { };

            // Sanity checks
            if (String.IsNullOrEmpty(roleName))
            {
                throw new AccessManagerException("Role name has not been specified.");
            }

            Group group = new Group(ctxt, BuildGroupName(roleContext, roleName));

            // Get group/role members
            roleMembers = group.GetMembers(ctxt);

            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "GroupRoleProvider.GetRoleMembers(): exit.");

            return roleMembers;
        }
        
        /// <summary>
        /// Return all role contexts based on the names of existing roles.
        /// </summary>
        /// <param name="ctxt">The administration context</param>
        /// <returns>An array of role contexts</returns>
        public override String[] GetAllRoleContexts(AdminContext ctxt)
        {
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "GroupRoleProvider.GetAllRoleContexts(): entry.");

            String[] roleContexts = new String[] { };

            // Sanity checks
            if (ctxt == null)
            {
                throw new AccessManagerException("Invalid administration context.");
            }

            String[] roles = Group.ListGroups(ctxt, "*/*", AdminConstants.IVADMIN_MAXRETURN);
            if (roles != null)
            {
                List<String> listRoleContexts = new List<String>();

                foreach (String roleName in roles)
                {
                    int intIndex = roleName.IndexOf('/');
                    // A '/' at index 0 would give an empty context, so only a positive index
                    // counts.
                    if (intIndex > 0)
                    {
                        String role = roleName.Substring(0, intIndex);
                        // Several roles share one context, so each context is added once;
                        // List.Contains makes this quadratic in the number of roles.
                        if (listRoleContexts.Contains(role) == false)
                        {
                            listRoleContexts.Add(role);
                        }
                    }
                }

                roleContexts = listRoleContexts.ToArray();
            }

            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "GroupRoleProvider.GetAllRoleContexts(): exit.");

            return roleContexts;
        }

        /// <summary>
        /// Get all of the roles for a workspace context.
        /// If the workspace context is empty (or not specified) then the current role context is used.
        /// </summary>
        public override String[] GetAllRoles(AdminContext ctxt, String roleContext)
        {
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "GroupRoleProvider.GetAllRoles(): entry.");

            String[] roles;

            // Sanity checks
            if (ctxt == null)
            {
                throw new AccessManagerException("Invalid administration context.");
            }

            if (String.IsNullOrEmpty(roleContext))
            {
                roles = Group.ListGroups(ctxt, BuildGroupName(null, "*"), AdminConstants.IVADMIN_MAXRETURN);
            }
            else
            {
                roles = Group.ListGroups(ctxt, BuildGroupName(roleContext, "*"), AdminConstants.IVADMIN_MAXRETURN);
            }

            //
            // Strip the workspace context from the start of each role name.
            //
            if (roles != null && (String.IsNullOrEmpty(roleContext) == false || String.IsNullOrEmpty(CurrentRoleContext) == false))
            {
                // Names are rewritten in place; a name without a '/' after the first character is
                // skipped and leaves its slot to be overwritten by a later entry, so trailing
                // entries may keep their original text.
                int current = 0;
                foreach (String roleName in roles)
                {
                    int intIndex = roleName.IndexOf('/');
                    if (intIndex > 0)
                    {
                        roles[current++] = roleName.Substring(intIndex + 1);
                    }
                }
            }

            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "GroupRoleProvider.GetAllRoles(): exit.");
            
            return roles;
        }

        /// <summary>
        /// Create a role context.
        /// TAM doesn't need to do anything to implement this functionality because context is encoded in role names.
        /// </summary>
        public override void CreateRoleContext(AdminContext ctxt, String roleContext)
        {
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "GroupRoleProvider.CreateRoleContext(): entry.");

            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "GroupRoleProvider.CreateRoleContext(): exit.");
        }

        /// <summary>
        /// Delete a role context.
        /// TAM doesn't need to do anything to implement this functionality because context is encoded in role names.
        /// </summary>
        public override void DeleteRoleContext(AdminContext ctxt, String roleContext)
        {
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "GroupRoleProvider.DeleteRoleContext(): entry.");

            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "GroupRoleProvider.DeleteRoleContext(): exit.");
        }

        /// <summary>
        /// Create Role
        /// </summary>
        public override void CreateRole(AdminContext ctxt, String roleContext, String roleName)
        {
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "GroupRoleProvider.CreateRole(): entry.");

            String groupName;

            // Sanity checks
            if (ctxt == null)
            {
                throw new AccessManagerException("Invalid administration context.");
            }

            // An empty context falls back to the current one, which BuildGroupName would also do;
            // only a non-empty context is validated by name.
            if (String.IsNullOrEmpty(roleContext) == true)
            {
                roleContext = CurrentRoleContext;
            }
            else if (ProtObj.IsNameValid(roleContext) == false)
            {
                throw new AccessManagerException("Role context name is invalid.");
            }

            if (ProtObj.IsNameValid(roleName) == false)
            {
                throw new AccessManagerException("Role name is invalid.");
            }

            // Existence is checked before the prefix and suffix, so a duplicate role is reported
            // even when the DN configuration is missing.
            if (RoleExists(ctxt, roleContext, roleName) == true)
            {
                throw new AccessManagerException("Role already exists.");
            }

            // The prefix and suffix are required only to create groups; the other operations work
            // on group names alone.
            if (String.IsNullOrEmpty(_RoleDNPrefix))
            {
                throw new AccessManagerException("Role DN prefix has not been specified.");
            }

            if (String.IsNullOrEmpty(_RoleDNSuffix))
            {
                throw new AccessManagerException("Role DN suffix has not been specified.");
            }
            
            groupName = BuildGroupName(roleContext, roleName);          

            // The registry entry DN is prefix + "context/role" + suffix, and the group name and
            // description are both the context-qualified name.
            Group.Create( ctxt, 
                          groupName, 
                          _RoleDNPrefix + groupName + _RoleDNSuffix, 
                          groupName, 
                          null 
            );

            AMTrace.Trace("amnet.net", TraceLevel.Info, "Successfuly created role " + roleName + ".");
           
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "GroupRoleProvider.CreateRole(): exit.");
        }

        /// <summary>
        /// Delete Role
        /// </summary>
        public override void DeleteRole(AdminContext ctxt, String roleContext, String roleName)
        {
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "GroupRoleProvider.DeleteRole(): entry.");

            // Sanity checks
            if (ctxt == null)
            {
                throw new AccessManagerException("Invalid administration context.");
            }

            if (String.IsNullOrEmpty(roleContext) == true)
            {
                roleContext = CurrentRoleContext;
            }
            else if (ProtObj.IsNameValid(roleContext) == false)
            {
                throw new AccessManagerException("Role context name is invalid.");
            }

            if (ProtObj.IsNameValid(roleName) == false)
            {
                throw new AccessManagerException("Role name is invalid.");
            }

            if (RoleExists(ctxt, roleContext, roleName) == false)
            {
                throw new AccessManagerException("Role does not exist.");
            }

            // The role must already exist; a missing role throws rather than being ignored.
            Group.Delete(ctxt, BuildGroupName(roleContext, roleName), true);

            AMTrace.Trace("amnet.net", TraceLevel.Info, "Successfuly deleted role " + roleName + ".");

            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "GroupRoleProvider.DeleteRole(): exit.");
        }

        /// <summary>
        /// A simple mechanism to check if a user belongs to a role.
        /// The TAM RoleProvider stores roles in the 'Groups' list of a user's
        /// creds to manage role membership.
        /// Ensure that you call the SetCurrentRoleContext() method prior to calling this method
        /// to set the appropriate role context.
        /// </summary>
        public override bool IsUserInRole(Creds creds, String role)
        {
            // This uses whatever context was last set; with none set the bare role name is
            // matched.
            return IsUserInRole(creds, CurrentRoleContext, role);
        }

        /// <summary>
        /// A simple mechanism to check if a user belongs to a role.
        /// The TAM RoleProvider stores roles in the 'Groups' list of a user's
        /// creds to manage role membership.
        /// </summary>
        public override bool IsUserInRole(Creds creds, String roleContext, String role)
        {
            // Membership is read from the credentials alone, with no registry call, so changes
            // show only in credentials issued after them.
            return (creds.ContainsGroup(BuildGroupName(roleContext, role)));
        }

        /// <summary>
        /// TAM roles are predominantly stored in the 'Groups' list of a user's
        /// creds. As such, it is not necessary to set the role context.
        /// However, if TAM administration methods are used, the role context may be required.
        /// </summary>
        public override void SetCurrentRoleContext(AdminContext ctxt, String roleContext)
        {
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "GroupRoleProvider.SetCurrentRoleContext(): entry.");

            // Without an administration context the existence check is skipped and the context is
            // stored unverified, with only a warning traced.
            if (ctxt != null)
            {
                if (RoleContextExists(ctxt, roleContext) == false)
                {
                    throw new AccessManagerException("Role context does not exist (" + roleContext + ")");
                }
            }
            else
            {
                AMTrace.Trace("amnet.net", TraceLevel.Warning, "GroupRoleProvider.SetCurrentRoleContext(): invalid administration context.");
            }

            // This value feeds BuildGroupName for every later call that passes no context,
            // including IsUserInRole(creds, role).
            CurrentRoleContext = roleContext;
            AMTrace.Trace("amnet.net", TraceLevel.Info, "GroupRoleProvider.SetCurrentRoleContext(): Role context set to: " + CurrentRoleContext);

            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "GroupRoleProvider.SetCurrentRoleContext(): exit.");
        }

        /// <summary>
        /// Check to see if a TAM Group exists. The naming convention implies that the group is in fact a 'role'.
        /// Role contexts are prepended to role names when they are stored in the registry - they have no real meaning to the registry.
        /// </summary>
        public override bool RoleExists(AdminContext ctxt, String roleContext, String role)
        {
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "GroupRoleProvider.RoleExists(): entry.");
            bool bSuccess = false;

            if (ctxt == null)
            {
                throw new AccessManagerException("Invalid administration context.");
            }

            if (ProtObj.IsNameValid(role) == false)
            {
                throw new AccessManagerException("Role name is invalid.");
            }

            String groupName = BuildGroupName(roleContext, role);

            // Check if the group exists.
            bSuccess = Group.Exists(ctxt, groupName);

            AMTrace.Trace("amnet.net", TraceLevel.Info, "Role " + groupName + " exists in TAM: " + bSuccess);

            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "GroupRoleProvider.RoleExists(): exit.");
            return (bSuccess);
        }

        /// <summary>
        /// Determines if a role context exists.
        /// A lack of roles equates to a non-existent role context.
        /// </summary>
        public override bool RoleContextExists(AdminContext ctxt, String roleContext)
        {
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "GroupRoleProvider.RoleContextExists(): entry.");

            bool bSuccess = false;

            // Sanity checks
            if (ctxt == null)
            {
                throw new AccessManagerException("Invalid administration context.");
            }

            // An empty context always counts as existing, so SetCurrentRoleContext accepts null or
            // "" and clears the current context.
            if (String.IsNullOrEmpty(roleContext) == true)
            {
                AMTrace.Trace("amnet.net", TraceLevel.Info, "Role Context is empty.");
                bSuccess = true;
            }
            else
            {
                // Query Role Space for names starting with the provided workspace context
                String[] roles = Group.ListGroups(ctxt, roleContext + "/*", 1);
                // This assumes ListGroups returns an array rather than null when nothing matches,
                // unlike the null checks in the listing methods.
                if (roles.Length > 0)
                {
                    bSuccess = true;
                    AMTrace.Trace("amnet.net", TraceLevel.Info, "GroupRoleProvider.RoleContextExists(): Role context " + roleContext + " exists.");
                }
            }

            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "GroupRoleProvider.RoleContextExists(): exit.");

            return (bSuccess);
        }

        /// <summary>
        /// Get all roles for a specific user.
        /// </summary>
        public override String[] GetUserRoles(AdminContext ctxt, Creds creds, String roleContext)
        {
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "GroupRoleProvider.GetUserRoles(): entry.");

            String[] roles = null;

            // Sanity checks
            if (ctxt == null)
            {
                throw new AccessManagerException("Invalid administration context.");
            }

            // Creds is not checked for null, so a null creds or a null Groups list raises a
            // NullReferenceException here.
            String[] groups = creds.Groups;
            // The list is sized to the group count, the most roles that can be found; TrimExcess
            // below drops the unused capacity.
            List<String> tmpRoles = new List<String>(groups.Length);
            if (String.IsNullOrEmpty(roleContext))
            {
                AMTrace.Trace("amnet.net", TraceLevel.Info, "GroupRoleProvider.GetUserRoles(): No Role-Context supplied. Get roles straight from cred.");

                // No role context supplied.
                // All groups without a role context are the user's roles,
                // but groups *with* a Role Context may be provided too (by TAM policies).
                foreach (String group in groups)
                {
                    // With no context requested, groups that carry any context prefix are left
                    // out, so only plain role names are returned.
                    if (group.Contains("/") == false)
                    {
                        tmpRoles.Add(group);
                    }
                }
            }
            else
            {
                AMTrace.Trace("amnet.net", TraceLevel.Info, "GroupRoleProvider.GetUserRoles(): Role-Context " + roleContext + " supplied. Get " + creds.UserId + " roles from cred.");

                // Prepare role context for use in string comparisons.
                roleContext = roleContext + "/";

                foreach (String group in groups)
                {
                    // An ordinal comparison with the trailing '/' added keeps context "Sales" from
                    // matching groups of a context such as "SalesEast".
                    if (group.StartsWith(roleContext, StringComparison.Ordinal) == true)
                    {
                        // Only the part after "context/" is returned, for example "Sales/Admin"
                        // becomes "Admin".
                        tmpRoles.Add(group.Substring(roleContext.Length));
                    }
                }
            }
            tmpRoles.TrimExcess();
            roles = tmpRoles.ToArray();
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "GroupRoleProvider.GetUserRoles(): exit.");

            return (roles);
        }

        /// <summary>
        /// Take a role context and name, and convert it to a TAM Group name.
        /// The TAM group name is in effect the filter passed to the ListGroups API method to 
        /// get roles in a role context.
        /// </summary>
        private String BuildGroupName(String roleContext, String role)
        {
            String groupName = null;

            // An empty context falls back to CurrentRoleContext, so the same call can build
            // different names depending on what SetCurrentRoleContext last stored. With both empty
            // and role null, the result is null.
            if (String.IsNullOrEmpty(roleContext))
            {
                // Take current role context into account.
                // NOTE that this may result in a null group name.
                if (String.IsNullOrEmpty(CurrentRoleContext))
                {
                    groupName = role;
                }
                else
                {
                    // Group names take the form "context/role", for example context "Sales" and
                    // role "Admin" give "Sales/Admin". Other methods split on the first '/' to
                    // recover the context, so a context must not itself contain '/'.
                    groupName = CurrentRoleContext + "/" + role;
                }
            }
            else
            {
                // The context is used as given, with no check here; a null role yields just the
                // context, which GetAllRoles relies on only via the "*" role, so role is expected
                // to be non-null in normal calls.
                groupName = roleContext;
                if (role != null)
                {
                    groupName = groupName + "/" + role;
                }
            }

            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "Role Name: " + role + "\tEquivalent TAM Group Name: " + groupName);

            return (groupName);
        }
    }
}
