using System;
using System.Runtime.InteropServices;
using IBM.Taltavel.AccessManager.Core;

namespace IBM.Taltavel.AccessManager.Admin
{
  /// <summary>
  /// This objects represents an administration domain.
  /// </summary>
  public sealed class Domain {
    /// <summary>
    /// Administration domain handle.
    /// </summary>
    private int handle = 0;

    [DllImport ("pdadminapi")]
    static private extern int ivadmin_domain_create(
						    int ctx,
						    string domainid,
						    string adminid,
						    string password,
						    string description,
				      out int rsp );

    [DllImport("pdadminapi")]
    static private extern  int ivadmin_domain_delete(
						     int ctx,
						     string domainid,
						     bool registry,
				       out int  rsp );
    
    [DllImport ("pdadminapi")]
    static private extern int ivadmin_domain_get(
						 int ctx,
						 string domainid,
				   out int domain,
				   out int rsp );

    [DllImport("pdadminapi")]
    static private extern int ivadmin_domain_getdescription( int domain );

    [DllImport("pdadminapi")]
    static private extern int ivadmin_domain_getid( int domain );

    [DllImport ("pdadminapi")]
    static private extern unsafe int ivadmin_domain_list(
							 int ctx,
				       out int count,
				       out sbyte** domainids,
				       out int rsp );

    [DllImport("pdadminapi")]
    static private extern int ivadmin_domain_setdescription(
							    int  ctx,
							    string domainid,
							    string description,
				      out int  rsp );

    /// <summary>
    /// Constructs an administration domain under the specified
    /// context.
    /// </summary>
    /// <param name="ctx">Context to associate with this domain.</param>
    /// <param name="domainId">The name of the domain.</param>
    public Domain (AdminContext ctx, string domainId)
    {
      // The handle is written by the native call and is freed by the finalizer, so each Domain
      // holds native memory until collected.
      int rsp;
      int status = ivadmin_domain_get(ctx.GetContext(), 
				      domainId, 
				      out this.handle,
				      out rsp);

      AdminResponse.Process(status, rsp);
    }

    ~Domain() {
      // A zero handle means the lookup produced nothing, so there is nothing to free.
      if(this.handle != 0) {
	AdminApiMemMgmt.Free(this.handle);
	this.handle = 0;
      }
    }

    /// <summary>
    /// Gets the domain description.
    /// </summary>
    public string Description
    {
      // Read from the handle obtained at construction, so later changes on the server are not seen
      // through this object.
      get { return( AdminApiMemMgmt.Copy(Domain.ivadmin_domain_getdescription(this.handle)) ); }
    }
      
    /// <summary>
    /// Gets the domain name.
    /// </summary>
    public string Name
    {
      get { return( AdminApiMemMgmt.Copy(Domain.ivadmin_domain_getid(this.handle)) ); }
    }

    /// <summary>
    /// Sets the desription of a domain.
    /// </summary>
    /// <param name="ctx">The context under which this domain was accessed.</param>
    /// <param name="domainId">The name of an existing administration domain.</param>
    /// <param name="description">The new description of the domain.</param>
    public static void SetDescription(AdminContext ctx, string domainId, string description) 
    {
      // Static because it changes the server copy by name, not the handle held by any Domain
      // instance.
      int rsp;
      int status = ivadmin_domain_setdescription(ctx.GetContext(), 
						 domainId, 
						 description, 
						 out rsp);

      AdminResponse.Process(status, rsp);
    }

    /// <summary>
    /// Creates an administration domain.
    /// </summary>
    /// <param name="ctx">The context under which to create the new domain.</param>
    /// <param name="domainId">The name for the new domain.</param>
    /// <param name="adminId">An administration account.</param>
    /// <param name="adminPassword">The password for the administration account.</param>
    /// <param name="description">Optional description for the new domain.</param>
    public static void Create(AdminContext ctx, string domainId, string adminId, string adminPassword, string description)
    {
      int rsp;
      int status = ivadmin_domain_create(ctx.GetContext(), 
					 domainId, 
					 adminId, 
					 adminPassword, 
					 description, 
					 out rsp);

      AdminResponse.Process(status, rsp);
    }


    /// <summary>
    /// Deletes an administration domain.
    /// </summary>
    /// <param name="ctx">The context under which to delete the domain.</param>
    /// <param name="domainId">The name of the domain to delete.</param>
    /// <param name="deleteFromRegistry">Whether the domain is also removed from the registry.</param>
    public static void Delete(AdminContext ctx, string domainId, bool deleteFromRegistry)
    {
      int rsp;
      int status = ivadmin_domain_delete(ctx.GetContext(), 
					 domainId, 
					 deleteFromRegistry, 
					 out rsp);

      AdminResponse.Process(status, rsp);
    }


    /// <summary>
    /// Returns all the domain names that this administration context has rights to view.
    /// </summary>
    /// <param name="ctx">The context under which to list the domains.</param>
    /// <returns>A string arrary of domain names.</returns>
    public static unsafe string[] List(AdminContext ctx ) 
    {
      int rsp = 0;
      int count;
      sbyte** domStrs;

      int status = ivadmin_domain_list(ctx.GetContext(), 
				       out count, 
				       out domStrs, 
				       out rsp);


      // Check the results.
      AdminResponse.Process(status, rsp);

      // Convert our list to pass out as a string array.
      string[] strings = new string[count];
      // Each domain name is copied and freed, then the pointer array is freed once below.
      for (int i = 0; i < count; i++) {
	  int nativeStringHandle = 
	    *(int*) ((int)domStrs + (i * sizeof(sbyte *)));

	  strings[i] = AdminApiMemMgmt.CopyAndFree(nativeStringHandle);
      }
      // free the pointer array
      AdminApiMemMgmt.Free((int)domStrs);

      return (strings);
    }

    public static bool Exists(AdminContext ctx, string domainId) {
      int rsp;
      int handle;
      bool result = false;

      // The response from this call is freed unread, and existence is judged only by a non-zero
      // handle.
      int status = ivadmin_domain_get(ctx.GetContext(), 
				      domainId, 
				      out handle,
				      out rsp);
      AdminApiMemMgmt.Free(rsp);

      if(handle != 0) {
	AdminApiMemMgmt.Free(handle);
	result = true;
      }
      
      return( result );
    }

  }
}
