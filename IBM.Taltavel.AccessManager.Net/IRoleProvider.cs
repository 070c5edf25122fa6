using System;
using System.Diagnostics;
using System.Collections;

using IBM.Taltavel.AccessManager.Core;
using IBM.Taltavel.AccessManager.Azn;
using IBM.Taltavel.AccessManager.Admin;

namespace IBM.Taltavel.AccessManager.Net
{
  /// <summary>
  /// This interface is used by the .NET plug-ins to abstract the role-based 
  /// authorization implementation.
  /// </summary>
  public abstract class IRoleProvider 
  {
    /// <summary>
    /// Only a derived class can change this value; outside code reads it.
    /// </summary>
    public string CurrentRoleContext 
    {
      get { return _CurrentRoleContext; }
      protected set { _CurrentRoleContext = value; }
    }

    private string _CurrentRoleContext;

    /// <summary>
    /// Reads the abstract DefaultRoleContext while the base is still being constructed, so a
    /// derived override must not depend on its own fields set in its constructor.
    /// </summary>
    public IRoleProvider() 
    {
      AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, "IRoleProvider() - entry.");
      _CurrentRoleContext = DefaultRoleContext;
      AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, "IRoleProvider() - exit.");
    }
    /// <summary>
    /// Calls the abstract SetCurrentRoleContext before the derived constructor body has run, so the
    /// override must work on a partly built object.
    /// </summary>
    public IRoleProvider(AdminContext ctxt, string roleContext) 
    {
      AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, "IRoleProvider(AdminContext, RoleContext) - entry.");
      SetCurrentRoleContext(ctxt, roleContext);
      AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, "IRoleProvider(AdminContext, RoleContext) - exit.");
    }

    /// <summary>This method sets configuration data on this role provider.  The hashtable
    ///          contains data items keyed by each configuration variable.</summary>
    /// <param name="configData">Configuration data for the provider.</param>
    public abstract void SetConfigData( Hashtable configData );

    /// <summary>This method gets configuration data on this role provider.  The hashtable
    ///          contains data items keyed by each configuration variable.</summary>
    /// <returns>Configuration information for the provider.</returns>
    public abstract Hashtable GetConfigData();


    /// <summary>Add the list of users to the list of role members.
    ///
    /// </summary>
    /// <param name="ctxt">The AdminContext to access.</param>
    /// <param name="usernames">The list of users to add.</param>
    /// <param name="roleContext">The role context to add to.</param>
    /// <param name="roleName">The role to get members from.</param>
    public abstract void AddRoleMembers( AdminContext ctxt, string[] usernames, string roleContext, string roleName);

    /// <summary>Remove the list of users from the list of role members.
    ///
    /// </summary>
    /// <param name="ctxt">The AdminContext to access.</param>
    /// <param name="usernames">The list of users to remove.</param>
    /// <param name="roleContext">The role context to remove from.</param>
    /// <param name="roleName">The role to get members from.</param>
    public abstract void RemoveRoleMembers(AdminContext ctxt, string[] usernames, string roleContext, string roleName);

    /// <summary>Get the list of users in the role.
    ///
    /// </summary>
    /// <param name="ctxt">The AdminContext to access.</param>
    /// <param name="roleContext">The role context to get roles from.</param>
    /// <param name="roleName">The role to get members from.</param>
    public abstract string[] GetRoleMembers(AdminContext ctxt, string roleContext, string roleName);

    /// <summary>Get all role contexts.
    ///
    /// </summary>
    /// <param name="ctxt">The AdminContext to access.</param>
    public abstract string[] GetAllRoleContexts(AdminContext ctxt);

    /// <summary>Get all roles in the role context.
    ///
    /// </summary>
    /// <param name="ctxt">The AdminContext to access.</param>
    /// <param name="roleContext">The role context to get roles from.</param>
    public abstract string[] GetAllRoles(AdminContext ctxt, string roleContext);

    /// <summary>This method will create a new authorization role context.
    ///
    /// </summary>
    /// <param name="ctxt">The AdminContext to access.</param>
    /// <param name="roleContext">The new role context to create.</param>
    public abstract void CreateRoleContext(AdminContext ctxt, string roleContext);

    /// <summary>This method will remove an existing authorization role context.
    ///
    /// </summary>
    /// <param name="ctxt">The AdminContext to access.</param>
    /// <param name="roleContext">The role context to remove.</param>
    public abstract void DeleteRoleContext(AdminContext ctxt, string roleContext);

    /// <summary>This method will create a new authorization role in an existing context.
    ///
    /// </summary>
    /// <param name="ctxt">The AdminContext to access.</param>
    /// <param name="roleContext">The context to add the role to.</param>
    /// <param name="roleName">The new role to create.</param>
    public abstract void CreateRole(AdminContext ctxt, string roleContext, string roleName); 

    /// <summary>This method will remove a role from an existing authorization role context.
    ///
    /// </summary>
    /// <param name="ctxt">The AdminContext to access.</param>
    /// <param name="roleContext">The context to remove the role from.</param>
    /// <param name="roleName">The role to remove.</param>
    public abstract void DeleteRole(AdminContext ctxt, string roleContext, string roleName); 

    /// <summary>This method checks whether the specified user is a member of
    /// the specified role (in the current role context).</summary>
    /// <param name="creds">The Access Manager credentials.</param> 
    /// <param name="role">The role.</param> 
    /// <returns>
    /// This method returns <code>true</code> if is user is a member of the specified role,
    /// <code>false</code> otherwise.</returns>
    public abstract bool IsUserInRole( Creds creds, string role );

    /// <summary>This method checks whether the specified user is a member of
    /// the specified role.</summary>
    /// <param name="creds">The Access Manager credentials.</param> 
    /// <param name="roleContext">The role context to use.</param> 
    /// <param name="role">The role.</param> 
    /// <returns>
    /// This method returns <code>true</code> if is user is a member of the specified role,
    /// <code>false</code> otherwise.</returns>
    public abstract bool IsUserInRole( Creds creds, string roleContext, string role);

    /// <summary>This method sets the current role context.</summary>
    /// <param name="ctxt">AdminContext object to use for any subsequent operations.</param> 
    /// <param name="roleContext">Role context to use for any subsequent operations.</param>
    public abstract void SetCurrentRoleContext( AdminContext ctxt, string roleContext );

    /// <summary>This returns the default role context.</summary>
    public abstract String DefaultRoleContext { get; }

    /// <summary>This method checks whether the specified role exists.</summary>
    /// <param name="ctxt">AdminContext object to use for this operations.</param> 
    /// <param name="roleContext">Role context to use.</param>
    /// <param name="role">Role to check for.</param>
    public abstract bool RoleExists(AdminContext ctxt, string roleContext, string role);

    /// <summary>This method checks whether the specified role context exists.</summary>
    /// <param name="ctxt">AdminContext object to use for this operations.</param> 
    /// <param name="roleContext">Role context to check for.</param>
    public abstract bool RoleContextExists(AdminContext ctxt, string roleContext);

    /// <summary>This method gets all the roles that a user belongs to.</summary>
    /// <param name="ctxt">AdminContext object to use for this operations.</param> 
    /// <param name="creds">The Access Manager credentials.</param> 
    /// <param name="roleContext">The role context to use.</param> 
    public abstract String[] GetUserRoles( AdminContext ctxt, Creds creds, String roleContext );

  }
}
