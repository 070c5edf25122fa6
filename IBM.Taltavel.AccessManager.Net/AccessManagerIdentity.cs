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
  public class AccessManagerIdentity : IIdentity
  {
    /// <summary>
    /// Reported as AuthenticationType for every identity this class builds, whichever constructor
    /// was used.
    /// </summary>
    private const string AUTHENTICATION_TYPE = "IBM Taltavel Access Manager";

    [System.Runtime.InteropServices.DllImport("secur32", EntryPoint = "TranslateName")]
    static extern Boolean TranslateName(String inputName, int inputFormat, int outputFormat, IntPtr translatedName, ref Int32 translatedNameLength);

    private Creds creds;

    /// <summary>
    /// Wraps a credential that already exists, so no Windows domain or trust check is made here;
    /// Name and IsInRole then rest on whatever c holds.
    /// </summary>
    public AccessManagerIdentity( Creds c )
    {
      AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AccessManagerIdentity(): building from an Access Manager credential.");

      creds = c;

      AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AccessManagerIdentity(): exit.");
    }

    /// <summary>
    /// Builds the identity from the current Windows login, but only after its domain passes the
    /// trust check.
    /// </summary>
    public AccessManagerIdentity()
    {
      AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AccessManagerIdentity(): building from a Windows identity.");

      // Get the current identity
      WindowsIdentity windowsID = System.Security.Principal.WindowsIdentity.GetCurrent();

      String identString = windowsID.Name;
      windowsID.Dispose();

      // Extract the domain and the user login.
      // NOTE: Need to be sure that we are in NT domain mode !!!!
      int backslash = identString.IndexOf("\\");
      // Rejects names with no backslash or one at the start, so the domain part taken below is
      // never empty.
      if (backslash <= 0) {
        throw new AccessManagerException("Improperly formed Windows identity.");
      } 
      String domain = identString.Substring(0,backslash);
      String user = identString.Substring(backslash+1);

      // Is the domain a trusted domain ?
      if (domain == null)
        throw new AccessManagerException("Windows domain name could not be extracted.");
      // Trust is checked before any credential is built, so a login from an untrusted domain never
      // reaches the credential steps.
      if (!TrustedWindowsDomains.IsTrusted(domain))
        throw new AccessManagerException("Windows domain (" + domain + ") is not trusted.");
      AMTrace.Trace("amnet.net", TraceLevel.Verbose, "Windows domain ("+domain+") is trusted.");

      AMTrace.Trace("amnet.net", TraceLevel.Verbose, "Trusted user is "+user+".");

      // The login name without its domain is tried first as the principal name; a mapping lookup
      // is only made if that throws AznException.
      try {
        // Try to build the AM credential based on the user login.
        AMTrace.Trace("amnet.net", TraceLevel.Verbose, "Trying to build credential for "+user+".");
        creds = new Creds(user);
      } catch( AznException azne ) {
        // Failed -- need to try to get a windows domain -> principal mapping
	user = WindowsPrincipal(identString);
	// With no mapping the original credential error is raised again, so the caller sees why the
	// login name itself failed.
	if (user == null)
	  throw new AznException(azne.Message);  // User has not mapped principal name; need to set it up.
        AMTrace.Trace("amnet.net", TraceLevel.Verbose, "Trying to build credential for "+user+".");
	// A failure here is not caught and leaves the constructor with no identity built.
	creds = new Creds(user);
      }

      AMTrace.Trace("amnet.net", TraceLevel.Verbose, "Trusted user is "+user+".");

      AMTrace.Trace("amnet.net", TraceLevel.Verbose, "AccessManagerIdentity(): exit.");
    }


    public bool IsAuthenticated
    {
      // Always true, because both constructors either set a credential or throw.
      get { return true; }
    }

    public string Name
    {
      get { return creds.UserId; }
    }

    public string AuthenticationType
    {
      get { return AUTHENTICATION_TYPE; }
    }

    public Creds Creds
    {
      get { return creds; }
    }


    private unsafe static String WindowsPrincipal(String samName)
    {
      // Allocate storage for the returned principal string
      Int32 size = 256;
      IntPtr buffer =
	  System.Runtime.InteropServices.Marshal.AllocCoTaskMem(size);

      String principal=null;
      // On entry size is the buffer length, 256; the call may change it through the ref argument.
      if ( TranslateName( samName, 2, 8, buffer, ref size ) ) {
	// The result is read as a zero-terminated 8-bit string starting at the buffer.
	principal = new String((sbyte*)buffer.ToPointer());
      }
      // The buffer is freed on both the success and failure paths, after the string has been
      // copied out of it.
      System.Runtime.InteropServices.Marshal.FreeCoTaskMem(buffer);
      return principal;
    }

  }
}
