using System;
using System.Runtime.InteropServices;
using IBM.Taltavel.AccessManager.Core;

namespace IBM.Taltavel.AccessManager.Admin
{

	// ******************** IBM.Taltavel.AccessManager.Admin.Group ************************
	/// <summary>
	/// A class containing administrative methods for managing pdadmin user groups.  A Group
	/// instance represents a group within the Authorization Server.  This class can be used 
	/// to create, list, delete and obtain information about groups in the Authorization Server.
	/// </summary>
	public class Group {
		/// <summary>
		/// The unique identifier of the group used by the Authorization Server.
		/// </summary>
		private string groupid;

		/// <summary>
		/// Method that constructs an instance of an existing group from the ID of a group.  The group
		/// can then be used to perform operations against the Authorization Server.
		/// </summary>
		/// <param name="ctxt">The AdminContext in which to build this Group instance.</param>
		/// <param name="groupid">The ID of the group to retrieve from the Authorization Server.</param>
		/// <exception cref="AdminException">Thrown when an error is recieved from the Authorization Server.
		///									 This also gets thrown if the group does not exist.</exception>
		public Group(AdminContext ctxt, string groupid)
		{
			// Existence is checked once at construction. The instance keeps only the ID, so a
			// group deleted later is not detected until a call fails.
			if (Group.Exists(ctxt, groupid))
			{
				this.groupid = groupid;
			}
			else 
			{
				throw new AdminException("Group does not exist (" + groupid + ").");
			}
		}


		/// <summary>
		/// Every native call returns a status and writes a response handle to rsp. Both go to
		/// AdminResponse.Process, which turns errors into AdminException.
		/// </summary>
		[DllImport("pdadminapi")]
		private static extern int ivadmin_group_create2 (
			int ctxt, // in
			string groupid, // in
			string dn, // in
			string cn, // in
			string container, // in
			out int rsp // out
		);


		[DllImport("pdadminapi")]
		private static extern int ivadmin_group_import2 (
			int ctxt, // in
			string groupid, // in 
			string dn, // in
			string container, // in
			out int rsp // out
		);


		[DllImport("pdadminapi")]
		private static extern int ivadmin_group_delete2(
			int ctxt, // in
			string groupid, // in
			bool registry, // in
			out int rsp // out
		);


		[DllImport("pdadminapi")]
		private static extern int ivadmin_group_setdescription(
			int ctxt, // in
			string groupid, // in
			string description, // in
			out int rsp // out
		);


		// ivadmin_group_get info returned in a structure, so use pointers, use memory manager,
		// and struct.
		[DllImport("pdadminapi")]
		private static extern int ivadmin_group_get(
			int ctxt, // in
			string groupid, // in
			out int regGroup, // out
			out int rsp // out
		);


		// ivadmin_group_getdn returns a pointer to a char* that the group record owns
		[DllImport("pdadminapi")]
		private static extern int ivadmin_group_getdn(
			int regGroup // in
		);


		// ivadmin_group_getcn returns a pointer to a char* that the group record owns
		[DllImport("pdadminapi")]
		private static extern int ivadmin_group_getcn(
			int regGroup // in
		);


		// ivadmin_group_getdescription returns a pointer to a char* that the group record owns
		[DllImport("pdadminapi")]
		private static extern int ivadmin_group_getdescription(
			int regGroup // in
		);


		[DllImport("pdadminapi")]
		private static extern int ivadmin_group_addmembers(
			int ctxt, // in
			string groupid, // in
			int count, // in
			string[] users, // in
			out int rsp // out
		);


		[DllImport("pdadminapi")]
		private static extern int ivadmin_group_removemembers(
			int ctxt, // in
			string groupid, // in
			int count, // in
			string[] users, // in
			out int rsp // out
		);


		// ivadmin_group_getmembers information returned via a pointer to an array of char*
		// convert to some sort of array in the administration API
		[DllImport("pdadminapi")]
		private unsafe static extern int ivadmin_group_getmembers(
			int ctxt, // in
			string groupid, // in
			out int count, // out
			out char** userids, // out
			out int rsp // out
		);


		[DllImport("pdadminapi")]
		private unsafe static extern int ivadmin_group_list(
			int ctxt, // in
			string pattern, // in
			int maxreturn, // in
			out int count, // out
			out char** groupids, // out
			out int rsp // out
		);


				
		/// <summary>
		/// Method that sets the description of the group.
		/// </summary>
		/// <param name="ctxt">The AdminContext with the credentials that should be used for this operation.</param>
		/// <param name="description">The new description value.</param>
		/// <exception cref="AdminException">Thrown when an error happens on the Authorization Server.</exception>
		public void SetDescription(AdminContext ctxt, string description)
		{
			int rsp = 0;

			int status = ivadmin_group_setdescription(ctxt.GetContext(), groupid, description, out rsp);

			AdminResponse.Process(status, rsp);
		}


		/// <summary>
		/// Property to return the ID of this Group instance.
		/// </summary>
		public string Id 
		{
			get { return groupid; }
		}


		/// <summary>
		/// Method that returns the DN of this group.
		/// </summary>
		/// <exception cref="AdminException">Thrown when an error happens on the Authorization Server.</exception>
		public string GetDN ( AdminContext ctxt ) {

			int rsp = 0;
			int reg_group = 0;
			// Each getter fetches the group record fresh from the server, so it makes one server
			// round trip per call.
			int status = ivadmin_group_get(ctxt.GetContext(), groupid, out reg_group, out rsp);

			// process the response, will throw an exception if needed
			AdminResponse.Process( status, rsp );


			// Now we should fetch the DN
			string dn = AdminApiMemMgmt.Copy(ivadmin_group_getdn(reg_group));

			// release memory
			AdminApiMemMgmt.Free(reg_group);

			// return the DN
			return dn;
		}


		/// <summary>
		/// Method that returns the CN of this group.
		/// </summary>
		/// <exception cref="AdminException">Thrown when an error happens on the Authorization Server.</exception>
		public string GetCN ( AdminContext ctxt ) {

			int rsp = 0;
			int reg_group = 0;
			int status = ivadmin_group_get(ctxt.GetContext(), groupid, out reg_group, out rsp);

			// process the response, will throw an exception if needed
			AdminResponse.Process( status, rsp );

			// Now we should fetch the CN
			string cn = AdminApiMemMgmt.Copy(ivadmin_group_getcn(reg_group));

			// release memory
			AdminApiMemMgmt.Free(reg_group);

			// return the CN
			return cn;
		}


		/// <summary>
		/// Method that returns the description for this group.
		/// </summary>
		/// <exception cref="AdminException">Thrown when an error happens on the Authorization Server.</exception>
		public string GetDescription ( AdminContext ctxt ) {

			int rsp = 0;
			int reg_group = 0;
			int status = ivadmin_group_get(ctxt.GetContext(), groupid, out reg_group, out rsp);

			// process the response, will throw an exception if needed
			AdminResponse.Process( status, rsp );

			// Now we should fetch the description
			string desc = AdminApiMemMgmt.Copy(ivadmin_group_getdescription(reg_group));

			// release memory
			AdminApiMemMgmt.Free(reg_group);

			// return the description
			return desc;
		}


		/// <summary>
		/// Method that adds users as members to this group.  The users
		/// must exist on the Authorization Server's registry before they
		/// are added to the group.
		/// </summary>
		/// <param name="ctxt">The AdminContext with the credentials that should be used for this operation.</param>
		/// <param name="users">The IDs of the users to add as members to this group.</param>
		/// <exception cref="AdminException">Thrown when an error happens on the Authorization Server.
		///									 This includes errors when the users do not exist.</exception>
		public void AddMembers ( AdminContext ctxt, string[] users ) {

			int rsp = 0;

			// users.Length is sent as the count, so a null array throws NullReferenceException
			// before any native call. An empty array sends a count of 0.
			int status = ivadmin_group_addmembers(ctxt.GetContext(), groupid, users.Length, users, out rsp);

			// process the response, will throw an exception if needed
			AdminResponse.Process( status, rsp );
		}


		/// <summary>
		/// Method that removes users as members from this group.  The users
		/// must exist on the Authorization Server's registry and must also be members
		/// of the group for them to be removed.
		/// </summary>
		/// <param name="ctxt">The AdminContext with the credentials that should be used for this operation.</param>
		/// <param name="users">The IDs of the users to remove as members from this group.</param>
		/// <exception cref="AdminException">Thrown when an error happens on the Authorization Server
		///									 This includes an error for when the users do not exist.</exception>
		public void RemoveMembers ( AdminContext ctxt, string[] users ) {

			int rsp = 0;

			// users.Length is sent as the count, so a null array throws NullReferenceException
			// before any native call.
			int status = ivadmin_group_removemembers(ctxt.GetContext(), groupid, users.Length, users, out rsp);

			// process the response, will throw an exception if needed
			AdminResponse.Process( status, rsp );
		}


		/// <summary>
		/// Method that returns a list of the user members of this group.
		/// </summary>
		/// <returns>An array of the user ids of this group's members.</returns>
		/// <exception cref="AdminException">Thrown when an error happens on the Authorization Server.</exception>
		public unsafe string[] GetMembers ( AdminContext ctxt ) {

			int rsp = 0;
			char** members;
			int count;
			string[] mems;

			int status = ivadmin_group_getmembers(ctxt.GetContext(), groupid, out count, out members, out rsp);

			// process the response, will throw an exception if needed
			AdminResponse.Process( status, rsp );

			// now convert the returned information into a managed string array
			mems = new string[count];

			// Each element is read as a 32-bit pointer. It is copied to a managed string and freed
			// one by one before the array itself is freed, which must come last.
			for ( int i=0; i<count; i++ )
			{
				// *(int*)(members+i) reads the i-th char* slot. This assumes pointers are 4 bytes
				// wide.
				mems[i] = AdminApiMemMgmt.CopyAndFree(*(int*)(members+i));
			}

			// release memory
			AdminApiMemMgmt.Free( (int) members );

			// When count is 0 the result is an empty array, not null.
			return mems;
		}


		/// <summary>
		/// Method that tests for membership of a user in this group.
		/// </summary>
		/// <param name="ctxt">The AdminContext with the credentials that should be used for this operation.</param>
		/// <param name="user">The ID of the user to test for membership in this group.</param>
		/// <returns>True if the user is a member of this group, otherwise false.</returns>
		/// <exception cref="AdminException">Thrown when an error happens on the Authorization Server.</exception>
		public bool IsMember ( AdminContext ctxt, string user ) {
			// default to not a member
			bool isMember = false;

			// Membership is found by fetching the whole member list and scanning it in order, so
			// the cost grows with group size.
			string[] members = this.GetMembers(ctxt);

			for ( int i=0; i<members.Length; i++ ) 
			{
				// The match uses ordinal, case-sensitive string equality, so IDs that differ only
				// in case do not match.
				if ( members[i].Equals(user) ) 
				{
					isMember = true;
					break; // lets get out of here
				}
			}

			return isMember;
		}


		// Exists(), Create(), Import(), Delete(), and ListGroups() are static methods used by the class
		// directly, not instances of the class

		/// <summary>
		/// Overloaded method that creates a group on the Authorization Server.  The users
		/// must not exist previous to this call.  Use the alternate Import() method to import
		/// existing groups into the Authorization Server.
		/// </summary>
		/// <param name="ctxt">The AdminContext with the credentials that should be used for this operation.</param>
		/// <param name="groupid">The unique ID of the group to create on the Authorization Server.</param>
		/// <param name="dn">The DN of this group as it appears in the registry.</param>
		/// <param name="cn">This is the CN of the group as it appears in the registry.  This is required on the
		///					 native SSL policy server.  Can be null when another registry type is used.</param>
		/// <param name="container">(optional) The object space container where the group should be created
		///							on the Authorization Server.  Can be null.</param>
		/// <exception cref="AdminException">Thrown when an error happens on the Authorization Server.  This also
		///									 happens when the group already exists on the Authorization Server.</exception>
		public static void Create ( AdminContext ctxt, string groupid, string dn, string cn, string container ) {

			int rsp = 0;

			// Create a new group
			int status = ivadmin_group_create2(ctxt.GetContext(), groupid, dn, cn, container, out rsp);

			// process the response, will throw an exception if needed
			AdminResponse.Process( status, rsp );
		}


		/// <summary>
		/// Overloaded method that imports a group to the Authorization Server.  The group
		/// must already exist in registry, and the group cannot already exist on the Authorization Server.
		/// </summary>
		/// <param name="ctxt">The AdminContext with the credentials that should be used for this operation.</param>
		/// <param name="groupid">The ID of the group (as it is in registry) to import to the Authorization Server.</param>
		/// <param name="dn">The DN of this group (as it is in registry).</param>
		/// <param name="container">(optional) The object space container where the new group should be created
		///							on the Authorization Server.  Can be null.</param>
		/// <exception cref="AdminException">Thrown when an error happens on the Authorization Server.  This also
		///									 happens when the group already exists on the Authorization Server.</exception>
		public static void Import ( AdminContext ctxt, string groupid, string dn, string container ) {

			int rsp = 0;

			// Import a group
			int status = ivadmin_group_import2(ctxt.GetContext(), groupid, dn, container, out rsp);

			// process the response, will throw an exception if needed
			AdminResponse.Process( status, rsp );
		}


		/// <summary>
		/// Overloaded method that deletes a group from the Authorization Server.
		/// </summary>
		/// <param name="ctxt">The AdminContext with the credentials that should be used for this operation.</param>
		/// <param name="groupid">The ID of the group to delete.</param>
		/// <param name="registry">True means the group is deleted from the registry also.  False means group
		///						   is deleted only from the Authorization Server, but remains in registry.</param>
		/// <exception cref="AdminException">Thrown when an error happens on the Authorization Server.</exception>
		public static void Delete ( AdminContext ctxt, string groupid, bool registry ) {

			int rsp = 0;

			// registry selects whether the group is also removed from the registry, or only from
			// the Authorization Server.
			int status = ivadmin_group_delete2(ctxt.GetContext(), groupid, registry, out rsp);

			// process the response, will throw an exception if needed
			AdminResponse.Process( status, rsp );
		}


		/// <summary>
		/// Static method that returns a string array of group Ids from the Authorization Server.  The
		/// returned information is filtered by the pattern provided.  The maxReturn parameter will indicate
		/// the maximum number of items to return.
		/// </summary>
		/// <param name="ctxt">The AdminContext with the credentials that should be used for this operation.</param>
		/// <param name="pattern">The pattern (group name "*" wildcard can be used) to filter the groups returned.</param>
		/// <param name="maxReturn">The maximum number of items to return (useful when you have lots of groups).</param>
		/// <returns>An array of group IDs.</returns>
		/// <exception cref="AdminException">Thrown when an error happens on the Authorization Server.</exception>
		public unsafe static string[] ListGroups ( AdminContext ctxt, string pattern, int maxReturn ) {

			int rsp = 0;

			char** groupids;
			int count = 0;
			string[] groups;

			// Get the list of groups
			int status = ivadmin_group_list(ctxt.GetContext(), pattern, maxReturn, out count, out groupids, out rsp);

			// process the response, will throw an exception if needed
			AdminResponse.Process( status, rsp );

			// now convert the returned information into a managed string array
			groups = new string[count];

			// The native array is copied and freed entry by entry, then the array is freed. The
			// same order is used in every list method.
			for ( int i=0; i<count; i++ )
			{
				groups[i] = AdminApiMemMgmt.CopyAndFree(*(int*)(groupids+i));
			}

			// release memory
			AdminApiMemMgmt.Free( (int) groupids );

			// return the data
			return groups;
		}


		/// <summary>
		/// Static method that checks for the existence of a group on the Authorization Server.
		/// </summary>
		/// <param name="ctxt">The AdminContext with the credentials that should be used for this operation.</param>
		/// <param name="groupid">The ID of the group to check for.</param>
		/// <returns>True if the group exists, otherwise false.</returns>
		public static bool Exists ( AdminContext ctxt, string groupid )  {
			// default false
			bool exists = false;

			// Any AdminException is read as "does not exist", so permission or connection errors
			// also return false.
			try 
			{
				int rsp = 0;
				int reg_group = 0;
				int status = ivadmin_group_get(ctxt.GetContext(), groupid, out reg_group, out rsp);

				// process the response, will throw an exception if needed
				AdminResponse.Process( status, rsp );

				// release memory
				AdminApiMemMgmt.Free(reg_group);
				// This line is reached only when Process did not throw, meaning the server found
				// the group.
				exists = true;
			}
			catch (AdminException ) 
			{
				// ignore exceptions
			}

			// return the value
			return exists;
		}
	}
}
