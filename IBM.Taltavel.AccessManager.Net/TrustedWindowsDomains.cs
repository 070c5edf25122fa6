using System;
using System.Diagnostics;

using IBM.Taltavel.AccessManager.Core;
using IBM.Taltavel.AccessManager.Azn;
using IBM.Taltavel.AccessManager.Admin;

namespace IBM.Taltavel.AccessManager.Net
{
  /// <summary>
  /// This class gives provides methods for managing the list of trusted Windows Domains.
  /// </summary>
  /// <remarks>
  /// A user may authenticate to the .NET application in one of two ways: via an Access
  /// Manager login, or via a Windows domain token (see AccessManagerIdentity class for details).
  /// 
  /// If logging in via an Access Manager login, the user identity is straightforwardly determined.
  /// If logging in via a Windows domain token, the user identity is not as straight forward
  /// to determine, for two reasons:
  /// 
  /// Access Manager supports multiple authentication modules.  It is possible for a user's Access Manager 
  /// principal name to be distinct from their Windows domain login.  Therefore, the
  /// Windows domain login cannot be automatically assumed to be correct.
  /// 
  /// Access Manager allows an arbitrary characters in identity fields such as username.  Windows does
  /// not.  Therefore, it might Windows domain login might not able to be mapped to an Access Manager
  /// principal.
  /// 
  /// To determine what Access Manager user the user should be assigned, the logic of login is as follows:
  /// 
  /// 1) Get the Windows domain login.
  /// 2) Assume this login == Access Manager principal name.  Build a credential, and test it.
  /// 3) If the credential test fails, look for a Windows domain => principal mapping entry; build a credential based on the mapping entry, and test it.
  /// 4) If that fails, give up.
  /// </remarks>
  public sealed class TrustedWindowsDomains
  {
    /// <summary>
    /// Each trusted domain is a protected object directly under this path, e.g. domain CORP gives
    /// "/AMNET/TrustedWindowsDomains/CORP".
    /// </summary>
    private const String TRUST_OBJECTSPACE_ROOT = "/AMNET/TrustedWindowsDomains/";
    /// <summary>
    /// The permission an access decision must grant on a domain's object for that domain to count
    /// as trusted.
    /// </summary>
    private const String TRUST_PERMISSION = "[AMNET]t";


    // No instances allowed
    private TrustedWindowsDomains()
    {
      ;
    }

    /// <summary>
    /// This method checks to see whether a specified Windows domain is trusted.
    /// </summary>
    /// <param name="domain">Windows domain which should be tested.</param> 
    public static bool IsTrusted( String domain )
    {
      AMTrace.Trace("amnet.net", TraceLevel.Verbose, "TrustedWindowsDomains.IsTrusted("+domain+"): entry.");

      // The decision is made with a credential built with no arguments, not with the user's own
      // credential.
      Creds admCreds = new Creds();
      bool isTrusted = AznClient.DecisionAccessAllowed( admCreds, TRUST_OBJECTSPACE_ROOT+domain, TRUST_PERMISSION);

      AMTrace.Trace("amnet.net", TraceLevel.Verbose, "TrustedWindowsDomains.IsTrusted("+domain+","+isTrusted+"): exit.");
      return isTrusted;
    }


    /// <summary>
    /// This method trusts additional Windows domains.
    /// </summary>
    /// <param name="ctxt">Admin configuration to operate on.</param> 
    /// <param name="domain">Windows domain which should be trusted.</param> 
    public static void AddTrust( AdminContext ctxt, String domain )
    {
      // Null and empty names are refused, since either would make the path name the root itself.
      if ( domain==null || domain.Length<=0 )
        throw new AccessManagerException("Windows domain must be specified.");

      // A second add of the same domain throws instead of doing nothing.
      if ( ProtObj.Exists(ctxt, TRUST_OBJECTSPACE_ROOT+domain) )
        throw new AccessManagerException("Windows domain is already trusted.");

      // Creates the object that IsTrusted checks; the description is the domain name followed by "
      // Windows Domain".
      ProtObj.Create(ctxt, TRUST_OBJECTSPACE_ROOT+domain, AdminConstants.IVADMIN_PROTOBJ_TYPE__APP_LEAF,  domain+" Windows Domain" );
    }


    /// <summary>
    /// This method removes trust from additional Windows domains.
    /// </summary>
    /// <param name="ctxt">Admin configuration to operate on.</param> 
    /// <param name="domain">Windows domain from which trust should be removed.</param> 
    public static void RemoveTrust( AdminContext ctxt, String domain )
    {
      if ( domain==null || domain.Length<=0 )
        throw new AccessManagerException("Windows domain must be specified.");

      // Removing a domain that is not trusted throws instead of doing nothing.
      if ( !ProtObj.Exists(ctxt, TRUST_OBJECTSPACE_ROOT+domain) )
        throw new AccessManagerException("Windows domain is not currently trusted.");

      ProtObj.Delete(ctxt, TRUST_OBJECTSPACE_ROOT+domain);
    }

    /// <summary>
    /// This method lists all trusted Windows domains.
    /// </summary>
    /// <param name="ctxt">Admin configuration to operate on.</param> 
    public static String[] List( AdminContext ctxt )
    {
      String[] list = ProtObj.List( ctxt, TRUST_OBJECTSPACE_ROOT);

      if (list != null) {
	for( int i=0; i<list.Length; i++ ) {
	  // Assumes every listed name starts with the root path, e.g.
	  // "/AMNET/TrustedWindowsDomains/CORP" becomes "CORP".
	  list[i] = list[i].Substring(TRUST_OBJECTSPACE_ROOT.Length);
	}
      }
      return list;
    }

  }
}
