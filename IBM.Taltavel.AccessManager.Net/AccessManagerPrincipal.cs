using System;
using System.Diagnostics;
using System.Runtime.Serialization.Formatters.Binary;

using System.Security.Principal;

using IBM.Taltavel.AccessManager.Azn;
using IBM.Taltavel.AccessManager.Admin;
using IBM.Taltavel.AccessManager.Core;

namespace IBM.Taltavel.AccessManager.Net
{
  /// <summary>
  /// This class is used by the implementation of the .NET Identity and Authorization models.
  /// It should not normally be called by Account applications.
  /// </summary>
  [Serializable]
  public class AccessManagerPrincipal : IPrincipal
  {
    private AccessManagerIdentity ident;

    /// <summary>
    /// The identity is kept as given; Identity returns this same object.
    /// </summary>
    public AccessManagerPrincipal( AccessManagerIdentity ident )
    {
      this.ident = ident;
    }


    public IIdentity Identity
    {
      get { return ident; }
    }

    /// <summary>
    /// Membership is decided only by the active role provider, using the credential held by the
    /// identity.
    /// </summary>
    public bool IsInRole( string role )
    {
      // Reads ident.Name, so a null identity fails here before the provider is called.
      AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AccessManagerPrincipal.IsInRole("+ident.Name+","+role+"): entry.");

      bool isIn;

      // Use the current role provider
      isIn = RoleProvider.Active.IsUserInRole( ident.Creds, role );

      AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AccessManagerPrincipal.IsInRole("+ident.Name+","+role+","+isIn+"): exit.");
      return isIn;
    }

  }
}
