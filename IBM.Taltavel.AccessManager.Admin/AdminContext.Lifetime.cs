using System;
using System.Runtime.InteropServices;
using IBM.Taltavel.AccessManager.Core;

namespace IBM.Taltavel.AccessManager.Admin {

  /// <summary>
  /// An object to host an administration context.
  /// </summary>
  public partial class AdminContext: IDisposable
  {
    /// <summary>
    /// The administration context.
    /// </summary>
    private int context;

    /// <summary>
    /// Guards against deleting the native context twice when Dispose is called and the finalizer
    /// later runs.
    /// </summary>
    private bool disposed = false;

    [DllImport("pdadminapi")]
    static private extern int ivadmin_context_createdefault(string username, 
							    string password, 
							    out int context, 
							    out int rsp);

    [DllImport("pdadminapi")]
    static private extern int ivadmin_context_createdefault2(string username, 
							    string password, 
							    string domain,
							     out int context, 
							     out int rsp);

    [DllImport("pdadminapi")]
    static private extern  int ivadmin_context_delete(int ctx, 
						      out int rsp);

    /// <summary>
    /// Creates an admin context with the provided creds.
    /// </summary>
    /// <param name="username">An administrator.</param>
    /// <param name="password">The administrator's password.</param>
    public AdminContext(string username, string password)
    {
      int rsp = 0;

      // The context field is filled by the native call before Process checks the response, so a
      // failed login leaves whatever value it wrote.
      int status = ivadmin_context_createdefault(username, password, out this.context, out rsp);
      AdminResponse.Process(status, rsp);
    }

    /// <summary>
    /// Creates an admin context with the provided creds.
    /// </summary>
    /// <param name="username">An administrator.</param>
    /// <param name="password">The administrator's password.</param>
    /// <param name="domain">The administration domain to acces.</param>
    public AdminContext(string username, string password, string domain)
    {
      int rsp = 0;

      int status = ivadmin_context_createdefault2(username, password, domain, out this.context, out rsp);
      AdminResponse.Process(status, rsp);
    }

    /// <summary>
    /// Destroys the AdminContext.
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    private void Dispose(bool disposing)
    {
      if (!disposed)
      {
        disposed = true;
        // A zero context means none was created or it was already released, so no delete call is
        // made.
        if(this.context != 0) {
          int rsp = 0;

          int status = ivadmin_context_delete(this.context, out rsp);
          // The handle is freed and cleared even when the delete fails; the failure is thrown from
          // Dispose, never from the finalizer.
          try {
            AdminResponse.Process(status, rsp);
          }
          catch (AdminException) when (!disposing) {
          }
          finally {
            AdminApiMemMgmt.Free(this.context);
            this.context = 0;
          }
        }
      }
    }
    ~AdminContext()
    {
      Dispose(false);
    }

    /// <summary>
    /// Gets the context ivadmin_context.
    /// </summary>
    /// <returns>The ivadmin_context as an int.</returns>
    internal int GetContext() {
      return this.context;
    }
  }
}
