using System;
using System.Runtime.InteropServices;
using IBM.Taltavel.AccessManager.Core;

namespace IBM.Taltavel.AccessManager.Admin
{

	// ************************************ IBM.Taltavel.AccessManager.Admin.Acl *********************
	/// <summary>
	/// This class is used to represents an Acl and to be able to perform operations against it.  The
	/// Acl can be created, deleted, and listed.  It can also be interrogated for the users, groups, any-other,
	/// and unauthenticated user values.
	/// </summary>
	public class Acl 
	{
		/// <summary>
		/// The unique identifier of the Acl policy.
		/// </summary>
		private string aclid;


		/// <summary>
		/// The ACL entry points follow the Group pattern: an int context, string IDs, and an out
		/// rsp code that is passed to AdminResponse.Process.
		/// </summary>
		[DllImport("pdadminapi")]
		private static extern int ivadmin_acl_create(
			int ctxt, // in
			string aclid, // in
			out int rsp // out
		);


		[DllImport("pdadminapi")]
		private static extern int ivadmin_acl_delete(
			int ctxt, // in
			string aclid, // in
			out int rsp // out
		);


		[DllImport("pdadminapi")]
		private unsafe static extern int ivadmin_acl_list(
			int ctxt, // in
			out int count, // out
			out char** aclids, // out
			out int rsp // out
		);


		/// <summary>
		/// acl receives a native ACL handle as an int. The handle must be freed with
		/// AdminApiMemMgmt.Free after the get/list accessors have used it.
		/// </summary>
		[DllImport("pdadminapi")]
		private static extern int ivadmin_acl_get(
			int ctxt, // in
			string aclid, // in
			out int acl, // out
			out int rsp // out
		);


		[DllImport("pdadminapi")]
		private static extern int ivadmin_acl_setuser(
			int ctxt, // in
			string aclid, // in
			string userid, // in
			string actions, // in
			out int rsp // out
		);


		[DllImport("pdadminapi")]
		private static extern int ivadmin_acl_setgroup(
			int ctxt, // in
			string aclid, // in
			string groupid, // in
			string actions, // in
			out int rsp // out
		);


		[DllImport("pdadminapi")]
		private static extern int ivadmin_acl_setanyother(
			int ctxt, // in
			string aclid, // in
			string actions, // in
			out int rsp // out
		);


		[DllImport("pdadminapi")]
		private static extern int ivadmin_acl_setunauth(
			int ctxt, // in
			string aclid, // in
			string actions, // in
			out int rsp // out
		);


		[DllImport("pdadminapi")]
		private static extern int ivadmin_acl_removeuser(
			int ctxt, // in
			string aclid, // in
			string userid, // in
			out int rsp // out
		);


		[DllImport("pdadminapi")]
		private static extern int ivadmin_acl_removegroup(
			int ctxt, // in
			string aclid, // in
			string groupid, // in
			out int rsp // out
		);


		[DllImport("pdadminapi")]
		private static extern int ivadmin_acl_removeanyother(
			int ctxt, // in
			string aclid, // in
			out int rsp // out
		);


		[DllImport("pdadminapi")]
		private static extern int ivadmin_acl_removeunauth(
			int ctxt, // in
			string aclid, // in
			out int rsp // out
		);



		// ivadmin_acl_getuser returns char* or null
		[DllImport("pdadminapi")]
		private static extern int ivadmin_acl_getuser(
			int acl, // in
			string userid // in
		);


		// ivadmin_acl_listusers returns array of char* and count
		[DllImport("pdadminapi")]
		private unsafe static extern int ivadmin_acl_listusers(
			int acl, // in
			out int count, // out
			out char** userids // out
		);


		// ivadmin_acl_getgroup returns char* or null
		[DllImport("pdadminapi")]
		private static extern int ivadmin_acl_getgroup(
			int acl, // in
			string groupid // in
		);


		// ivadmin_acl_listgroups returns array of char* and count
		[DllImport("pdadminapi")]
		private unsafe static extern int ivadmin_acl_listgroups(
			int acl, // in
			out int count, // out
			out char** groupids // out
		);


		// ivadmin_acl_getanyother returns char* or null
		[DllImport("pdadminapi")]
		private static extern int ivadmin_acl_getanyother(
			int acl // in
		);


		// ivadmin_acl_getunauth returns  char* or null
		[DllImport("pdadminapi")]
		private static extern int ivadmin_acl_getunauth(
			int acl // in
		);


		/// <summary>
		/// Method that constructs an instance of an existing ACL from the ID of an ACL policy.  The Acl can
		/// then be used to perform operations against the Authorization Server.
		/// </summary>
		/// <param name="ctxt">The AdminContext in which to build this Acl instance.</param>
		/// <param name="aclid">The ID of the Acl to retrieve from the Authorization Server.</param>
		/// <exception cref="AdminException">Thrown when an error is recieved from the Authorization Server, this
		///									 includes an error if the Acl does not exist on the Authorization Server.</exception>
		public Acl ( AdminContext ctxt, string aclid ) 
		{
			// Existence is checked once at construction. Later calls use the stored ID and report
			// any server error themselves.
			if (Acl.Exists(ctxt, aclid) ) 
			{
				this.aclid = aclid;
			}
			else 
			{
				throw new AdminException("ACL does not exist (" + aclid + ")");
			}
		}


		/******************************************************************************
		******* Exists() methods are done by us (Not part of API provided methods) *****
		******************************************************************************/


		/// <summary>
		/// Static method that creates a new Acl on the Authorization Server.  The Acl can then be used
		/// to hold policy and be associated with protected objects.
		/// </summary>
		/// <param name="ctxt">The AdminContext with the credentials that should be used for this operation.</param>
		/// <param name="aclid">The ID of the Acl to create.</param>
		/// <exception cref="AdminException">Thrown when an error happens on the Authorization Server.</exception>
		public static void Create ( AdminContext ctxt, string aclid ) 
		{
			int rsp = 0;

			// Create a new acl
			int status = ivadmin_acl_create(ctxt.GetContext(), aclid, out rsp);

			// process the response, will throw an exception if needed
			AdminResponse.Process( status, rsp );
		}



		/// <summary>
		/// Static method that deletes an Acl from the Authorization Server.
		/// </summary>
		/// <param name="ctxt">The AdminContext with the credentials that should be used for this operation.</param>
		/// <param name="aclid">The ID of the Acl to delete.</param>
		/// <exception cref="AdminException">Thrown when an error happens on the Authorization Server.</exception>
		public static void Delete ( AdminContext ctxt, string aclid ) 
		{
			int rsp = 0;

			// Delete the acl
			int status = ivadmin_acl_delete(ctxt.GetContext(), aclid, out rsp);

			// process the response, will throw an exception if needed
			AdminResponse.Process( status, rsp );
		}


		/// <summary>
		/// Property to return the ID of this Acl instance.
		/// </summary>
		public string Id 
		{
			get { return aclid; }
		}


		/// <summary>
		/// Static method that returns a string array of Acl Ids from the Authorization Server.  
		/// </summary>
		/// <param name="ctxt">The AdminContext with the credentials that should be used for this operation.</param>
		/// <returns>An array of ids of the Acls on the server.</returns>
		/// <exception cref="AdminException">Thrown when an error happens on the Authorization Server.</exception>
		public unsafe static string[] List ( AdminContext ctxt ) {

			int rsp = 0;

			char** aclids;
			int count = 0;
			string[] ids;

			// Get the list of acl ids 
			int status = ivadmin_acl_list(ctxt.GetContext(), out count, out aclids, out rsp);

			// process the response, will throw an exception if needed
			AdminResponse.Process( status, rsp );

			// now convert the returned information into a managed string array
			ids = new string[count];

			for ( int i=0; i<count; i++ )
			{
				// Each 32-bit slot is copied and freed before the array pointer is released.
				ids[i] = AdminApiMemMgmt.CopyAndFree(*(int*)(aclids+i));
			}

			// release memory
			AdminApiMemMgmt.Free( (int) aclids );

			// return the data
			return ids;
		}


		/// <summary>
		/// Method that sets policy to allow a user to perform an action against the protected object
		/// associated with this Acl.
		/// </summary>
		/// <param name="ctxt">The AdminContext with the credentials that should be used for this operation.</param>
		/// <param name="userid">The userid to which this Acl policy should apply.</param>
		/// <param name="actions">The actions that the user can perform upon the protected object associated
		///						  with this Acl.  See the Taltavel Access Manager documentation for a full description.</param>
		/// <exception cref="AdminException">Thrown when an error is returned from the Authorization Server.</exception>
		public void SetUser ( AdminContext ctxt, string userid, string actions ) {

			int rsp = 0;

			// set the user
			int status = ivadmin_acl_setuser( ctxt.GetContext(), aclid, userid, actions, out rsp);

			// process the response, will throw an exception if needed
			AdminResponse.Process( status, rsp );

		}


		/// <summary>
		/// Method that sets policy to allow a group to perform an action against the protected object
		/// associated with this Acl.
		/// </summary>
		/// <param name="ctxt">The AdminContext with the credentials that should be used for this operation.</param>
		/// <param name="groupid">The groupid to which this Acl policy should apply.</param>
		/// <param name="actions">The actions that the group can perform upon the protected object associated
		///						  with this Acl.  See the Taltavel Access Manager documentation for a full description.</param>
		/// <exception cref="AdminException">Thrown when an error is returned from the Authorization Server.</exception>
		public void SetGroup ( AdminContext ctxt, string groupid, string actions ) {

			int rsp = 0;

			// set the group
			int status = ivadmin_acl_setgroup( ctxt.GetContext(), aclid, groupid, actions, out rsp);

			// process the response, will throw an exception if needed
			AdminResponse.Process( status, rsp );

		}
	
	
		/// <summary>
		/// Method that sets policy to allow the "Any-other" user to perform an action against the protected object
		/// associated with this Acl.
		/// </summary>
		/// <param name="ctxt">The AdminContext with the credentials that should be used for this operation.</param>
		/// <param name="actions">The actions that the Any-other user can perform upon the protected object associated
		///						  with this Acl.  See the Taltavel Access Manager documentation for a full description.</param>
		/// <exception cref="AdminException">Thrown when an error is returned from the Authorization Server.</exception>
		public void SetAnyOther ( AdminContext ctxt, string actions ) {

			int rsp = 0;

			// set any-other
			int status = ivadmin_acl_setanyother( ctxt.GetContext(), aclid, actions, out rsp);

			// process the response, will throw an exception if needed
			AdminResponse.Process( status, rsp );
		}


		/// <summary>
		/// Method that sets policy to allow the "Unauthenticated" user to perform an action against the protected object
		/// associated with this Acl.
		/// </summary>
		/// <param name="ctxt">The AdminContext with the credentials that should be used for this operation.</param>
		/// <param name="actions">The actions that the Unauthenticated user can perform upon the protected object associated
		///						  with this Acl.  See the Taltavel Access Manager documentation for a full description.</param>
		/// <exception cref="AdminException">Thrown when an error is returned from the Authorization Server.</exception>
		public void SetUnauth ( AdminContext ctxt, string actions ) {

			int rsp = 0;

			// set unauth
			int status = ivadmin_acl_setunauth( ctxt.GetContext(), aclid, actions, out rsp);

			// process the response, will throw an exception if needed
			AdminResponse.Process( status, rsp );
		}


		/// <summary>
		/// Method to remove policy specified for a user from this Acl.
		/// </summary>
		/// <param name="ctxt">The AdminContext with the credentials that should be used for this operation.</param>
		/// <param name="userid">The userid to have the policy removed.</param>
		/// <exception cref="AdminException">Thrown when an error is returned from the Authorization Server.</exception>
		public void RemoveUser ( AdminContext ctxt, string userid ) {

			int rsp = 0;

			// remove the user
			int status = ivadmin_acl_removeuser( ctxt.GetContext(), aclid, userid, out rsp);

			// process the response, will throw an exception if needed
			AdminResponse.Process( status, rsp );

		}



		/// <summary>
		/// Method to remove policy specified for a group from this Acl.
		/// </summary>
		/// <param name="ctxt">The AdminContext with the credentials that should be used for this operation.</param>
		/// <param name="groupid">The groupid to have the policy removed.</param>
		/// <exception cref="AdminException">Thrown when an error is returned from the Authorization Server.</exception>
		public void RemoveGroup ( AdminContext ctxt, string groupid ) {

			int rsp = 0;

			// remove the group
			int status = ivadmin_acl_removegroup( ctxt.GetContext(), aclid, groupid, out rsp);

			// process the response, will throw an exception if needed
			AdminResponse.Process( status, rsp );
		}


		/// <summary>
		/// Method to remove policy specified for the Any-other user from this Acl.
		/// </summary>
		/// <param name="ctxt">The AdminContext with the credentials that should be used for this operation.</param>
		/// <exception cref="AdminException">Thrown when an error is returned from the Authorization Server.</exception>
		public void RemoveAnyOther ( AdminContext ctxt ) {

			int rsp = 0;

			// remove any-other
			int status = ivadmin_acl_removeanyother( ctxt.GetContext(), aclid, out rsp);

			// process the response, will throw an exception if needed
			AdminResponse.Process( status, rsp );
		}


		/// <summary>
		/// Method to remove policy specified for the unauthenticated user from this Acl.
		/// </summary>
		/// <param name="ctxt">The AdminContext with the credentials that should be used for this operation.</param>
		/// <exception cref="AdminException">Thrown when an error is returned from the Authorization Server.</exception>
		public void RemoveUnauth ( AdminContext ctxt ) {

			int rsp = 0;

			// remove unauth
			int status = ivadmin_acl_removeunauth( ctxt.GetContext(), aclid, out rsp);

			// process the response, will throw an exception if needed
			AdminResponse.Process( status, rsp );
		}



		/// <summary>
		/// Method that retrieves the policy for a specified user from this Acl.
		/// </summary>
		/// <param name="ctxt">The AdminContext with the credentials that should be used for this operation.</param>
		/// <param name="userid">The user to retrieve the policy for.</param>
		/// <returns>A String containing the policy information for the user, null if no policy exists for the user.</returns>
		/// <exception cref="AdminException">Thrown when an error is returned from the Authorization Server.</exception>
		public string GetUser ( AdminContext ctxt, string userid ) {

			int rsp = 0;
			int acl = 0;

			// get the acl
			int status = ivadmin_acl_get(ctxt.GetContext(), aclid, out acl, out rsp);
			// process the response, will throw an exception if needed
			AdminResponse.Process( status, rsp );

			// The policy string is fetched before the ACL handle is freed. The code treats the
			// returned string as separate memory, which it frees through CopyAndFree later.
			int policy = ivadmin_acl_getuser( acl, userid );
			// release memory
			AdminApiMemMgmt.Free( acl );

			// Zero means the ACL has no entry for this user, and in that case null is returned
			// instead of an empty string.
			if (policy != 0) 
			{
				// if we get a non-null policy, convert to string and return
				return AdminApiMemMgmt.CopyAndFree(policy);
			}

			// otherwise return null
			return null;
		}


		/// <summary>
		/// Method that retrieves a list of users for whom policy exists in this Acl.
		/// </summary>
		/// <param name="ctxt">The AdminContext with the credentials that should be used for this operation.</param>
		/// <returns>An array of userids to which policy in this Acl applies.</returns>
		/// <exception cref="AdminException">Thrown when an error is returned from the Authorization Server.</exception>
		public unsafe string[] GetUsers ( AdminContext ctxt ) {

			int rsp = 0;
			int acl = 0;
			char** userids;
			int count = 0;
			string[] users;

			// get the acl
			int status = ivadmin_acl_get(ctxt.GetContext(), aclid, out acl, out rsp);
			// process the response, will throw an exception if needed
			AdminResponse.Process( status, rsp );

			// get list of user policy
			status = ivadmin_acl_listusers(acl, out count, out userids);
			// release memory
			AdminApiMemMgmt.Free( acl );


			// now convert the returned information into a managed string array
			users = new string[count];

			for ( int i=0; i<count; i++ )
			{
				// The slot is read as a 32-bit pointer. It is copied to a managed string and then
				// freed.
				users[i] = AdminApiMemMgmt.CopyAndFree(*(int*)(userids+i));
			}

			// release memory
			AdminApiMemMgmt.Free( (int) userids );


			return users;
		}


		/// <summary>
		/// Method that retrieves the policy for a specified group from this Acl.
		/// </summary>
		/// <param name="ctxt">The AdminContext with the credentials that should be used for this operation.</param>
		/// <param name="groupid">The group to retrieve the policy for.</param>
		/// <returns>A String containing the policy information for the group, null if no policy exists for the group.</returns>
		/// <exception cref="AdminException">Thrown when an error is returned from the Authorization Server.</exception>
		public string GetGroup ( AdminContext ctxt, string groupid ) {

			int rsp = 0;
			int acl = 0;

			// get the acl
			int status = ivadmin_acl_get(ctxt.GetContext(), aclid, out acl, out rsp);
			// process the response, will throw an exception if needed
			AdminResponse.Process( status, rsp );

			// The group policy is read before the ACL handle is freed. A zero result means no
			// entry exists.
			int policy = ivadmin_acl_getgroup( acl, groupid );
			// release memory
			AdminApiMemMgmt.Free( acl );

			// Zero means there is no entry for the group, so null is returned.
			if (policy != 0) 
			{
				// if we get a non-null policy, convert to string and return
				return AdminApiMemMgmt.CopyAndFree(policy);
			}

			// otherwise return null
			return null;
		}


		/// <summary>
		/// Method that retrieves a list of groups for whom policy exists in this Acl.
		/// </summary>
		/// <param name="ctxt">The AdminContext with the credentials that should be used for this operation.</param>
		/// <returns>An array of groupids to which policy in this Acl applies.</returns>
		/// <exception cref="AdminException">Thrown when an error is returned from the Authorization Server.</exception>
		public unsafe string[] GetGroups ( AdminContext ctxt ) {

			int rsp = 0;
			int acl = 0;
			char** groupids;
			int count = 0;
			string[] groups;

			// get the acl
			int status = ivadmin_acl_get(ctxt.GetContext(), aclid, out acl, out rsp);
			// process the response, will throw an exception if needed
			AdminResponse.Process( status, rsp );

			// get list of group policy
			status = ivadmin_acl_listgroups(acl, out count, out groupids);
			// release memory
			AdminApiMemMgmt.Free( acl );


			// now convert the returned information into a managed string array
			groups = new string[count];

			for ( int i=0; i<count; i++ )
			{
				// Each 32-bit slot is copied and freed before the array itself is freed.
				groups[i] = AdminApiMemMgmt.CopyAndFree(*(int*)(groupids+i));
			}

			// release memory
			AdminApiMemMgmt.Free( (int) groupids );

			return groups;
		}


		/// <summary>
		/// Method to retrieve the policy for the Any-other user from this Acl.
		/// </summary>
		/// <param name="ctxt">The AdminContext with the credentials that should be used for this operation.</param>
		/// <returns>A string containing the policy information for the any-other user, or null if none exists.</returns>
		/// <exception cref="AdminException">Thrown when an error is returned from the Authorization Server.</exception>
		public string GetAnyOther ( AdminContext ctxt ) {

			int rsp = 0;
			int acl = 0;

			// get the acl
			int status = ivadmin_acl_get(ctxt.GetContext(), aclid, out acl, out rsp);
			// process the response, will throw an exception if needed
			AdminResponse.Process( status, rsp );

			// The any-other policy is fetched before the handle is released. Zero means none is
			// set.
			int policy = ivadmin_acl_getanyother( acl );
			// release memory
			AdminApiMemMgmt.Free( acl );

			if (policy != 0) 
			{
				// if we get a non-null policy, convert to string and return
				return AdminApiMemMgmt.CopyAndFree(policy);
			}

			// otherwise return null
			return null;

		}


		/// <summary>
		/// Method to retrieve the policy for the Unauthenticated user from this Acl.
		/// </summary>
		/// <param name="ctxt">The AdminContext with the credentials that should be used for this operation.</param>
		/// <returns>A string containing the policy information for unauthenticated user, null if none exists.</returns>
		/// <exception cref="AdminException">Thrown when an error is returned from the Authorization Server.</exception>
		public string GetUnauth ( AdminContext ctxt ) {

			int rsp = 0;
			int acl = 0;

			// get the acl
			int status = ivadmin_acl_get(ctxt.GetContext(), aclid, out acl, out rsp);
			// process the response, will throw an exception if needed
			AdminResponse.Process( status, rsp );

			// The unauthenticated policy is fetched before the handle is released. Zero means none
			// is set.
			int policy = ivadmin_acl_getunauth( acl );
			// release memory
			AdminApiMemMgmt.Free( acl );

			if (policy != 0) 
			{
				// if we get a non-null policy, convert to string and return
				return AdminApiMemMgmt.CopyAndFree(policy);
			}

			// otherwise return null
			return null;
		}


		/// <summary>
		/// Static method that checks for an Acl of the specified ID on the Authorization Server.
		/// </summary>
		/// <param name="ctxt">The AdminContext with the credentials that should be used for this operation.</param>
		/// <param name="aclid">The ID of the Acl to check for existence.</param>
		/// <returns>True if the Acl exists, otherwise false.</returns>
		public static bool Exists ( AdminContext ctxt, string aclid ) {
			// Any AdminException, whatever its cause, is reported as "does not exist".
			bool exists = false;
			try 
			{
				int rsp = 0;
				int acl = 0;
				// try to get information on the Acl
				int status = ivadmin_acl_get(ctxt.GetContext(), aclid, out acl, out rsp);
				// process the response, will throw an exception if needed
				AdminResponse.Process( status, rsp );

				// release the memory
				AdminApiMemMgmt.Free( acl );

				// if we are here, the ACL exists
				exists = true;
			} 
			catch ( AdminException )	
			{
			}

			return exists;
		}
	}
}
