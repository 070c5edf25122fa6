/*
 * Maps application roles onto access manager objects: each role context is a container object
 * under a fixed root path, and each role is a leaf object beneath it plus a group and an ACL that
 * share one derived name. Creating a role builds the group, the leaf, and the ACL, grants the
 * group the membership permission, and attaches the ACL to the leaf; deleting a role removes those
 * pieces. Member edits and lookups go through the group, while IsUserInRole asks the authorization
 * client whether the credentials hold the membership permission on the role's path.
 * BuildObjectPath and BuildGroupName use CurrentRoleContext when no context is given, so
 * SetCurrentRoleContext affects every call that omits one. The DN prefix and suffix come from
 * SetConfigData and must be set before CreateRole succeeds.
 */
using System;
using System.Collections.Generic;
using IBM.Taltavel.AccessManager.Admin;
using IBM.Taltavel.AccessManager.Core;
using System.Collections;
using IBM.Taltavel.AccessManager.Net;
using IBM.Taltavel.AccessManager.Azn;
using System.Diagnostics;
namespace IBM.Taltavel.AccessManager.Net
{
    public class AuthorizationRoleProvider : IRoleProvider
    {
        /// <summary>
        /// Root of the role object space. Context "Sales" maps to "/AMNET/Roles/Sales", and role
        /// "Admin" in it maps to "/AMNET/Roles/Sales/Admin". The trailing slash matters, because
        /// GetAllRoleContexts strips exactly this string's length from each listed name.
        /// </summary>
        private const string ROLE_OBJECTSPACE_ROOT = "/AMNET/Roles/";
        /// <summary>
        /// Permission string written into every role ACL by CreateRole and tested by IsUserInRole.
        /// Both sides must use the same value, or no user would ever be found in a role.
        /// </summary>
        private const string MEMBERSHIP_PERMISSION = "[AMNET]m";
        /// <summary>
        /// Start of every role group and ACL name. Context "Sales" with role "Admin" gives
        /// "AMNET-Sales-Admin".
        /// </summary>
        private const string GROUP_ACL_PREFIX = "AMNET-";
        /// <summary>
        /// Context used by SetCurrentRoleContext when it is given a null or empty name.
        /// </summary>
        private const string DEFAULT_ROLE_CONTEXT = "DefaultContext";

        /// <summary>
        /// Text placed before the group name to form the group's DN in CreateRole. It is null until
        /// configured, and CreateRole refuses to run while it is null or empty.
        /// </summary>
        private string _RoleDNPrefix;
        /// <summary>
        /// Text appended after the group name to form the DN. The same configuration rules apply as
        /// for the prefix.
        /// </summary>
        private string _RoleDNSuffix;

        public AuthorizationRoleProvider()
            : base()
        {
            AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, "AuthorizationRoleProvider()");
        }

        public AuthorizationRoleProvider(AdminContext ctxt, string roleContext)
            : base(ctxt, roleContext)
        {
            AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, "AuthorizationRoleProvider(AdminContext, RoleContext)");
        }

        #region IRoleProvider Members
        public override string DefaultRoleContext
        {
            get { return DEFAULT_ROLE_CONTEXT; }
        }

        /// <summary>
        /// Returns currentValue when the key is absent or maps to null, and returns null when it
        /// maps to an empty string. So an empty value clears a setting, while a missing key keeps
        /// the old one. The cast requires string values.
        /// </summary>
        private string ExtractParam(Hashtable ht, string paramName, string currentValue)
        {
            string outputValue = (string)ht[paramName];

            if (outputValue == null)
            {
                outputValue = currentValue;
            }
            else if (outputValue.Length == 0)
            {
                outputValue = null;
            }
            return outputValue;
        }

        /// <summary>
        /// Only the keys roleDnPrefix and roleDnSuffix are applied. Any other key is logged as a
        /// warning and skipped, and a null table leaves both settings unchanged.
        /// </summary>
        public override void SetConfigData(Hashtable configData)
        {
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AuthorizationRoleProvider.SetConfigData(): entry.");

            if (configData != null)
            {
                foreach (string key in configData.Keys)
                {
                    if (key.Equals("roleDnPrefix"))
                    {
                        _RoleDNPrefix = ExtractParam(configData, "roleDnPrefix", _RoleDNPrefix);
                        AMTrace.Trace("amnet.net", TraceLevel.Info, "DN Prefix is " + _RoleDNPrefix);
                    }
                    else if (key.Equals("roleDnSuffix"))
                    {
                        _RoleDNSuffix = ExtractParam(configData, "roleDnSuffix", _RoleDNSuffix);
                        AMTrace.Trace("amnet.net", TraceLevel.Info, "DN Suffix is " + _RoleDNSuffix);
                    }
                    else
                    {
                        AMTrace.Trace("amnet.net", TraceLevel.Warning, "Invalid configuration parameter (" + key + ")");
                    }
                }
            }

            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AuthorizationRoleProvider.SetConfigData(): exit.");
        }

        /// <summary>
        /// Both keys are always present, even with null values. Feeding this table back into
        /// SetConfigData keeps current values for null entries, because ExtractParam treats null
        /// like an absent key.
        /// </summary>
        public override Hashtable GetConfigData()
        {
            Hashtable cfg = new Hashtable();
            cfg.Add("roleDnPrefix", _RoleDNPrefix);
            cfg.Add("roleDnSuffix", _RoleDNSuffix);
            return cfg;
        }

        /// <summary>
        /// Adds users to the role's group only when RoleExists confirms both the context and the
        /// role object. If either is missing, the method returns without change and without error.
        /// </summary>
        public override void AddRoleMembers(AdminContext ctxt, string[] usernames, string roleContext, string roleName)
        {
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AuthorizationRoleProvider.AddRoleMembers(): entry.");

            if (usernames == null || usernames.Length == 0)
            {
                throw new AccessManagerException("Usernames have not been specified.");
            }
            if (string.IsNullOrEmpty(roleName))
            {
                throw new AccessManagerException("Role name has not been specified.");
            }

            Group grp;
            // A null or empty roleContext resolves to CurrentRoleContext here, matching how
            // RoleExists resolves it through BuildObjectPath. Both names therefore point at the
            // same role.
            string groupName = BuildGroupName(roleContext, roleName);

            if (RoleExists(ctxt, roleContext, roleName))
            {
                grp = new Group(ctxt, groupName);
                grp.AddMembers(ctxt, usernames);
            }

            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AuthorizationRoleProvider.AddRoleMembers(): exit.");
        }

        /// <summary>
        /// Mirrors AddRoleMembers: a missing role is silently ignored. Here only a null roleName is
        /// rejected directly, so an empty name is judged by ProtObj.IsNameValid inside RoleExists.
        /// </summary>
        public override void RemoveRoleMembers(AdminContext ctxt, string[] usernames, string roleContext, string roleName)
        {
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AuthorizationRoleProvider.RemoveRoleMembers(): entry.");

            if (usernames == null || usernames.Length == 0)
            {
                throw new AccessManagerException("Usernames have not been specified.");
            }
            if (roleName == null)
            {
                throw new AccessManagerException("Role name has not been specified.");
            }

            Group grp;
            string groupName = BuildGroupName(roleContext, roleName);

            if (RoleExists(ctxt, roleContext, roleName))
            {
                grp = new Group(ctxt, groupName);
                grp.RemoveMembers(ctxt, usernames);
            }

            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AuthorizationRoleProvider.RemoveRoleMembers(): exit.");
        }

        /// <summary>
        /// Returns an empty array, not an exception, when the role or its context does not exist. A
        /// null roleName still throws.
        /// </summary>
        public override string[] GetRoleMembers(AdminContext ctxt, string roleContext, string roleName)
        {
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AuthorizationRoleProvider.GetRoleMembers(): entry.");

            string[] members = new string[] { };
            if (roleName == null)
            {
                throw new AccessManagerException("Role name has not been specified.");
            }

            Group grp;
            string groupName = BuildGroupName(roleContext, roleName);

            if (RoleExists(ctxt, roleContext, roleName))
            {
                grp = new Group(ctxt, groupName);
                members = grp.GetMembers(ctxt);
            }

            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AuthorizationRoleProvider.GetRoleMembers(): exit.");
            return members;
        }

        /// <summary>
        /// Lists the children of the role root and strips the root prefix from each entry. For
        /// example, "/AMNET/Roles/Sales" becomes "Sales". Each listed name is expected to start
        /// with the full root string.
        /// </summary>
        public override string[] GetAllRoleContexts(AdminContext ctxt)
        {
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AuthorizationRoleProvider.GetAllRoleContexts(): entry.");
            string[] roleContexts = new string[] { };

            if (ctxt == null)
            {
                throw new AccessManagerException("Invalid administration context.");
            }

            roleContexts = ProtObj.List(ctxt, ROLE_OBJECTSPACE_ROOT);

            for (int i = 0; i < roleContexts.Length; i++)
            {
                roleContexts[i] = roleContexts[i].Substring(ROLE_OBJECTSPACE_ROOT.Length);
            }

            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AuthorizationRoleProvider.GetAllRoleContexts(): exit.");
            return roleContexts;
        }

        /// <summary>
        /// Lists the leaf objects under the context container and keeps only the last path segment.
        /// A null or empty roleContext lists the current context.
        /// </summary>
        public override string[] GetAllRoles(AdminContext ctxt, string roleContext)
        {
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AuthorizationRoleProvider.GetAllRoles(): entry.");
            string[] roles = new string[] { };

            if (ctxt == null)
            {
                throw new AccessManagerException("Invalid administration context.");
            }

            string op = BuildObjectPath(roleContext, null);

            roles = ProtObj.List(ctxt, op);

            for (int i = 0; i < roles.Length; i++)
            {
                // op has no trailing slash, so the extra 1 removes the separator. With op
                // "/AMNET/Roles/Sales" (18 chars), "/AMNET/Roles/Sales/Admin" is cut at index 19
                // to give "Admin".
                roles[i] = roles[i].Substring(op.Length + 1);
            }

            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AuthorizationRoleProvider.GetAllRoles(): exit.");
            return roles;
        }

        /// <summary>
        /// Creates only the container object for a context. It fails if the name is invalid or the
        /// context already exists. Roles are added to it later through CreateRole.
        /// </summary>
        public override void CreateRoleContext(AdminContext ctxt, string roleContext)
        {
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AuthorizationRoleProvider.CreateRoleContext(): entry.");

            if (ctxt == null)
            {
                throw new AccessManagerException("Invalid administration context.");
            }

            if (!ProtObj.IsNameValid(roleContext))
            {
                throw new AccessManagerException("Role context name is invalid.");
            }

            if (RoleContextExists(ctxt, roleContext))
            {
                throw new AccessManagerException("Role context already exists.");
            }

            ProtObj.Create(ctxt, BuildObjectPath(roleContext, null), AdminConstants.IVADMIN_PROTOBJ_TYPE__APP_CONTAINER, roleContext);

            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AuthorizationRoleProvider.CreateRoleContext(): exit.");
        }

        /// <summary>
        /// Deletes only the container object of the context. The groups and ACLs named after its
        /// roles are not touched by this method.
        /// </summary>
        public override void DeleteRoleContext(AdminContext ctxt, string roleContext)
        {
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AuthorizationRoleProvider.DeleteRoleContext(): entry.");

            if (ctxt == null)
            {
                throw new AccessManagerException("Invalid administration context.");
            }

            if (!ProtObj.IsNameValid(roleContext))
            {
                throw new AccessManagerException("Role context name is invalid.");
            }

            if (!RoleContextExists(ctxt, roleContext))
            {
                throw new AccessManagerException("Role context does not exist.");
            }

            ProtObj.Delete(ctxt, BuildObjectPath(roleContext, null));

            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AuthorizationRoleProvider.DeleteRoleContext(): exit.");
        }

        /// <summary>
        /// Checks run in order: admin context, DN prefix and suffix, context name and existence,
        /// role name, then role absence. Any failure throws before anything is created.
        /// </summary>
        public override void CreateRole(AdminContext ctxt, string roleContext, string roleName)
        {
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AuthorizationRoleProvider.CreateRole(): entry.");

            if (ctxt == null)
            {
                throw new AccessManagerException("Invalid administration context.");
            }
            if (string.IsNullOrEmpty(_RoleDNPrefix))
            {
                throw new AccessManagerException("Role DN prefix has not been specified.");
            }
            if (string.IsNullOrEmpty(_RoleDNSuffix))
            {
                throw new AccessManagerException("Role DN suffix has not been specified.");
            }

            // An empty context means the current one; otherwise the name must pass
            // ProtObj.IsNameValid before its existence is checked.
            if (string.IsNullOrEmpty(roleContext))
            {
                roleContext = CurrentRoleContext;
            }
            else if (!ProtObj.IsNameValid(roleContext))
            {
                throw new AccessManagerException("Role context name is invalid.");
            }

            if (!RoleContextExists(ctxt, roleContext))
            {
                throw new AccessManagerException("Role context does not exist.");
            }

            if (!ProtObj.IsNameValid(roleName))
            {
                throw new AccessManagerException("Role name is invalid.");
            }

            if (RoleExists(ctxt, roleContext, roleName))
            {
                throw new AccessManagerException("Role already exists.");
            }

            //Create resources in TAM
            string objPath = BuildObjectPath(roleContext, roleName);
            string groupName = BuildGroupName(roleContext, roleName);
            // The DN is plain concatenation. With prefix "cn=" and suffix ",dc=x", role "Admin" in
            // "Sales" gives "cn=AMNET-Sales-Admin,dc=x". Any separators must be part of the
            // configured prefix and suffix.
            string groupDN =  _RoleDNPrefix + groupName + _RoleDNSuffix;

            // RoleExists checked only the object path. This also requires that no group or ACL
            // already carries the derived name. If any one of the three exists, nothing is created
            // and the method throws.
            if (!Group.Exists(ctxt, groupName) && !ProtObj.Exists(ctxt, objPath) && !Acl.Exists(ctxt, groupName))
            {
                // The group is created first because the ACL entry set below refers to it by name.
                // The leaf object and the ACL must both exist before the ACL can be attached.
                Group.Create(ctxt, groupName, groupDN, roleName, null);
                ProtObj.Create(ctxt, objPath, AdminConstants.IVADMIN_PROTOBJ_TYPE__APP_LEAF, roleName);
                Acl.Create(ctxt, groupName);
                // Grants the role's own group the membership permission on the ACL of the same
                // name. This entry is what later makes IsUserInRole return true for group members.
                new Acl(ctxt, groupName).SetGroup(ctxt, groupName, MEMBERSHIP_PERMISSION);
                // Attaching the ACL to the leaf object makes authorization decisions on this path
                // use the role's ACL.
                ProtObj.Get(ctxt, objPath).AttachAcl(ctxt, groupName);
                AMTrace.Trace("amnet.net", TraceLevel.Info, "Successfuly created role " + roleName + ".");
            }
            else
            {
                AMTrace.Trace("amnet.net", TraceLevel.Info, "Failed to create role " + roleName
                + " under role context " + roleContext + ". A name clash with a Group, ACL or ObjectPath has occured.");
                throw new AccessManagerException("Failed to create role " + roleName
                + " under role context " + roleContext + ". A component of the role already exist in TAM.");
            }

            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AuthorizationRoleProvider.CreateRole(): exit.");
        }

        /// <summary>
        /// Validates the same way as CreateRole, but requires the role to exist. It then removes
        /// the object, the ACL, and the group in that order.
        /// </summary>
        public override void DeleteRole(AdminContext ctxt, string roleContext, string roleName)
        {
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AuthorizationRoleProvider.DeleteRole(): entry.");

            if (ctxt == null)
            {
                throw new AccessManagerException("Invalid administration context.");
            }

            if (string.IsNullOrEmpty(roleContext))
            {
                roleContext = CurrentRoleContext;
            }
            else if (!ProtObj.IsNameValid(roleContext))
            {
                throw new AccessManagerException("Role context name is invalid.");
            }

            if (!RoleContextExists(ctxt, roleContext))
            {
                throw new AccessManagerException("Role context does not exist.");
            }

            if (!ProtObj.IsNameValid(roleName))
            {
                throw new AccessManagerException("Role name is invalid.");
            }

            if (!RoleExists(ctxt, roleContext, roleName))
            {
                throw new AccessManagerException("Role does not exist.");
            }

            //Delete TAM Resources
            string objPath = BuildObjectPath(roleContext, roleName);
            string groupName = BuildGroupName(roleContext, roleName);

            ProtObj.Delete(ctxt, objPath);
            Acl.Delete(ctxt, groupName);
            Group.Delete(ctxt, groupName, true);
            AMTrace.Trace("amnet.net", TraceLevel.Info, "Successfuly deleted role " + roleName + ".");

            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AuthorizationRoleProvider.DeleteRole(): exit.");
        }

        /// <summary>
        /// Uses whatever CurrentRoleContext holds at the time of the call.
        /// </summary>
        public override bool IsUserInRole(Creds creds, string role)
        {
            return IsUserInRole(creds, CurrentRoleContext, role);
        }

        /// <summary>
        /// Needs no admin context: the answer comes entirely from the authorization decision for
        /// the membership permission on the role's object path. The role's existence is not checked
        /// here.
        /// </summary>
        public override bool IsUserInRole(Creds creds, string roleContext, string role)
        {
            bool ret = false;

            if (string.IsNullOrEmpty(roleContext))
            {
                roleContext = CurrentRoleContext;
            }
            else if (!ProtObj.IsNameValid(roleContext))
            {
                throw new AccessManagerException("Role context name is invalid.");
            }

            if (!ProtObj.IsNameValid(role))
            {
                throw new AccessManagerException("Role name is invalid.");
            }

            ret = AznClient.DecisionAccessAllowed(creds, BuildObjectPath(roleContext, role), MEMBERSHIP_PERMISSION);

            return ret;
        }

        /// <summary>
        /// A null or empty name selects DefaultContext. Existence is checked only when ctxt is
        /// non-null. With a null ctxt, a warning is logged and the unchecked name is still stored.
        /// </summary>
        public override void SetCurrentRoleContext(AdminContext ctxt, string roleContext)
        {
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AuthorizationRoleProvider.SetCurrentRoleContext(): entry.");

            if (string.IsNullOrEmpty(roleContext))
            {
                roleContext = DEFAULT_ROLE_CONTEXT;
            }
            else if (!ProtObj.IsNameValid(roleContext))
            {
                throw new AccessManagerException("Role context name is invalid.");
            }

            if (ctxt != null)
            {
                if (!RoleContextExists(ctxt, roleContext))
                {
                    throw new AccessManagerException("Role context does not exist (" + roleContext + ")");
                }
            }
            else
            {
                AMTrace.Trace("amnet.net", TraceLevel.Warning, "AuthorizationRoleProvider.SetCurrentRoleContext(): invalid administration context.");
            }

            CurrentRoleContext = roleContext;

            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AuthorizationRoleProvider.SetCurrentRoleContext(): exit.");
        }

        /// <summary>
        /// True only when both the context container and the role leaf exist. The role name is
        /// validated, but the context name is not.
        /// </summary>
        public override bool RoleExists(AdminContext ctxt, string roleContext, string role)
        {
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AuthorizationRoleProvider.RoleExists(): entry.");

            if (ctxt == null)
            {
                throw new AccessManagerException("Invalid administration context.");
            }

            if (!ProtObj.IsNameValid(role))
            {
                throw new AccessManagerException("Role name is invalid.");
            }

            bool ret = RoleContextExists(ctxt, roleContext) && ProtObj.Exists(ctxt, BuildObjectPath(roleContext, role));
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AuthorizationRoleProvider.RoleExists(): exit.");
            return ret;
        }

        /// <summary>
        /// Only checks that the context's container object exists. A null or empty roleContext
        /// resolves to CurrentRoleContext through BuildObjectPath.
        /// </summary>
        public override bool RoleContextExists(AdminContext ctxt, string roleContext)
        {
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AuthorizationRoleProvider.RoleContextExists(): entry.");

            if (ctxt == null)
            {
                throw new AccessManagerException("Invalid administration context.");
            }

            bool ret = ProtObj.Exists(ctxt, BuildObjectPath(roleContext, null));
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AuthorizationRoleProvider.RoleContextExists(): exit.");
            return ret;
        }      

        /// <summary>
        /// Lists every role in the context, then makes one authorization decision per role. The
        /// cost therefore grows with the number of roles. If no role matches, the result is an
        /// empty array.
        /// </summary>
        public override string[] GetUserRoles(AdminContext ctxt, Creds creds, string roleContext)
        {
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AuthorizationRoleProvider.GetUserRoles(): entry.");

            if (ctxt == null)
            {
                throw new AccessManagerException("Invalid administration context.");
            }
            if (string.IsNullOrEmpty(roleContext))
            {
                roleContext = CurrentRoleContext;
                AMTrace.Trace("amnet.net", TraceLevel.Info, "AuthorizationRoleProvider.GetUserRoles(): No Role-Context supplied. Defaulting to: " + roleContext);
            }

            string[] ret = null;
            // GetAllRoles receives the already-resolved context, so the listing and the per-role
            // checks below use the same context.
            string[] roles = GetAllRoles(ctxt, roleContext);

            List<string> retRoles = new List<string>(roles.Length);

            foreach (string role in roles)
            {
                if (IsUserInRole(creds, roleContext, role))
                {
                    retRoles.Add(role);
                }
            }

            retRoles.TrimExcess();
            ret = retRoles.ToArray();

            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AuthorizationRoleProvider.GetUserRoles(): exit.");
            return ret;
        }

        #endregion


        /// <summary>
        /// Builds "/AMNET/Roles/&lt;context&gt;" and appends "/&lt;role&gt;" when a role is given.
        /// With context null and current context "Sales", role "Admin" gives
        /// "/AMNET/Roles/Sales/Admin".
        /// </summary>
        private string BuildObjectPath(string roleContext, string role)
        {
            string op = ROLE_OBJECTSPACE_ROOT;
            if (string.IsNullOrEmpty(roleContext))
            {
                op += CurrentRoleContext;
            }
            else
            {
                op += roleContext;
            }

            if (!string.IsNullOrEmpty(role))
            {
                op = op + "/" + role;
            }

            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AuthorizationRoleProvider.BuildObjectPath(): Object Path Generated: " + op);

            return op;
        }

        /// <summary>
        /// Builds "AMNET-&lt;context&gt;" and appends "-&lt;role&gt;" when a role is given. Because
        /// "-" also appears in names, context "A-B" with role "C" and context "A" with role "B-C"
        /// both give "AMNET-A-B-C". The group existence check in CreateRole catches that clash.
        /// </summary>
        private string BuildGroupName(string roleContext, string role)
        {
            string groupName = GROUP_ACL_PREFIX;
            if (string.IsNullOrEmpty(roleContext))
            {
                groupName += CurrentRoleContext;
            }
            else
            {
                groupName += roleContext;
            }

            if (!string.IsNullOrEmpty(role))
            {
                groupName = groupName + "-" + role;
            }
            AMTrace.Trace("amnet.net", TraceLevel.Verbose, "Role Name: " + role + "\tEquivalent TAM Group Name: " + groupName);

            return groupName;
        }
    }
}
