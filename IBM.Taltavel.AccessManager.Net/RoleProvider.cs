using System;
using System.Diagnostics;

using IBM.Taltavel.AccessManager.Core;
using IBM.Taltavel.AccessManager.Azn;
using IBM.Taltavel.AccessManager.Admin;

namespace IBM.Taltavel.AccessManager.Net
{
  /// <summary>
  /// This interface is used by the .NET plug-ins to abstract the role-based 
  /// authorization implementation.
  /// </summary>
  public sealed class RoleProvider
  {
    /// <summary>
    /// Until SetActive is called, role checks use an AuthorizationRoleProvider built with no
    /// arguments.
    /// </summary>
    static IRoleProvider activeProvider = new AuthorizationRoleProvider();

    private RoleProvider() {}
    public static IRoleProvider Active { get{ return activeProvider; } }

    /// <summary>
    /// This method sets the active provider for role definition and management.
    /// The provider should implement IRoleProvider.
    /// </summary>
    public static void SetActive( string className )
    {
      Type theType = Type.GetType( className );
      // The new provider replaces the old one only after it is built and cast; if that throws, the
      // current provider stays active.
      activeProvider = (IRoleProvider)Activator.CreateInstance( theType);
      AMTrace.Trace("amnet.net", TraceLevel.Info, "Role provider is "+className+".");
    }

    /// <summary>
    /// This method sets the active provider for role definition and management.
    /// The provider should implement IRoleProvider.
    /// </summary>
    public static void SetActive( AdminContext ctxt, string className, string roleContext )
    {
      Type theType = Type.GetType( className );
      // Constructor arguments are passed as ctxt then roleContext, matching
      // IRoleProvider(AdminContext, string).
      // A constructor's exception (such as a missing role context) reaches the caller unwrapped.
      IRoleProvider provider;
      try { provider = (IRoleProvider)System.Activator.CreateInstance( theType, new object[] {ctxt, roleContext} ); }
      catch (System.Reflection.TargetInvocationException e) { throw e.InnerException; }
      activeProvider = provider;
      AMTrace.Trace("amnet.net", TraceLevel.Info, "Role provider is "+className+", initialised with role context: "+roleContext);
    }

  }
}
