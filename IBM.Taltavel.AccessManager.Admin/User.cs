/*
 * Wraps the pdadminapi user functions for registry users identified by a userid. Static members
 * create, import, delete, list and test users. Instance members require the user to exist when the
 * object is built, then pass the stored userid and the context handle to the setters or to
 * ivadmin_user_get. Each getter fetches a fresh native user record, reads one field, copies any
 * string into managed memory and frees the record, so nothing native is held between calls. Group
 * membership lists come back as native strings, which are copied and freed one by one before their
 * pointer array is freed.
 */
using System;
using System.Runtime.InteropServices;

using IBM.Taltavel.AccessManager.Core;


namespace IBM.Taltavel.AccessManager.Admin
{
    public class User
    {
        #region Imported methods

        /// <summary>
        /// Create passes a count of 0 with a null groups array, so no group memberships are
        /// requested when the user is created.
        /// </summary>
        [DllImport("pdadminapi", CharSet = CharSet.Ansi,
				 CallingConvention = CallingConvention.StdCall)]
        private static extern int ivadmin_user_create3(int ctxt,
													    string userid,
													    string dn,
													    string cn,
													    string sn,
													    string pwd,
													    int group_count,
													    string[] groups,
													    bool ssouser,
													    bool nopwdpolicy,
													    out int rsp);	
		
		/// <summary>
		/// Import passes null for groupid, so no group is named by this call.
		/// </summary>
		[DllImport("pdadminapi", CharSet = CharSet.Ansi,
				 CallingConvention = CallingConvention.StdCall)]
		private static extern int ivadmin_user_import2(int ctxt,
														string userid,
														string dn,
														string groupid,
														bool ssouser,
														out int rsp);
														
		[DllImport("pdadminapi", CharSet = CharSet.Ansi,
				 CallingConvention = CallingConvention.StdCall)]
		private static extern int ivadmin_user_delete2(int ctxt,
														string userid,
														bool registry,
														out int rsp);
														
		[DllImport("pdadminapi", CharSet = CharSet.Ansi,
				 CallingConvention = CallingConvention.StdCall)]
		private static extern int ivadmin_user_setaccountvalid(int ctxt,
															string userid,
															bool valid,
															out int rsp);
															
		[DllImport("pdadminapi", CharSet = CharSet.Ansi,
				 CallingConvention = CallingConvention.StdCall)]
		private static extern int ivadmin_user_setpasswordvalid(int ctxt,
																string userid,
																bool valid,
																out int rsp);
		
		[DllImport("pdadminapi", CharSet = CharSet.Ansi,
				 CallingConvention = CallingConvention.StdCall)]
		private static extern int ivadmin_user_setssouser(int ctxt,
															string userid,
															bool ssoUser,
															out int rsp);
															
		[DllImport("pdadminapi", CharSet = CharSet.Ansi,
				 CallingConvention = CallingConvention.StdCall)]
		private static extern int ivadmin_user_setpassword (int ctxt,
															string userid,
															string password,
															out int rsp);
		
		[DllImport("pdadminapi", CharSet = CharSet.Ansi,
				 CallingConvention = CallingConvention.StdCall)]
		private static extern int ivadmin_user_setdescription (int ctxt,
															    string userid,
															    string description,
															    out int rsp);
		
		/// <summary>
		/// Fills regUser with a native user record. Every getter reads from it, and each getter
		/// must free it with AdminApiMemMgmt.Free after reading.
		/// </summary>
		[DllImport("pdadminapi", CharSet = CharSet.Ansi,
				 CallingConvention = CallingConvention.StdCall)]
		private static extern int ivadmin_user_get (int ctxt,
													string userid,
													out int regUser,
													out int rsp);
		
		//Unmanaged resource - must free
		[DllImport("pdadminapi", CharSet = CharSet.Ansi,
				 CallingConvention = CallingConvention.StdCall)]
		private static extern bool ivadmin_user_getaccountvalid(int regUser);
		
		//Unmanaged resource - must free
		[DllImport("pdadminapi", CharSet = CharSet.Ansi,
				 CallingConvention = CallingConvention.StdCall)]
		private static extern bool ivadmin_user_getpasswordvalid(int regUser);
		
		//Unmanaged resource - must free
		[DllImport("pdadminapi", CharSet = CharSet.Ansi,
				 CallingConvention = CallingConvention.StdCall)]
		private static extern bool ivadmin_user_getssouser(int regUser);
		
		//Unmanaged resource - must free
		[DllImport("pdadminapi", CharSet = CharSet.Ansi,
				 CallingConvention = CallingConvention.StdCall)]
		private static extern int ivadmin_user_getdn(int regUser);
		
		//Unmanaged resource - must free
		[DllImport("pdadminapi", CharSet = CharSet.Ansi,
				 CallingConvention = CallingConvention.StdCall)]
		private static extern int ivadmin_user_getsn(int regUser);

		//Unmanaged resource - must free
		[DllImport("pdadminapi", CharSet = CharSet.Ansi,
				 CallingConvention = CallingConvention.StdCall)]
		private static extern int ivadmin_user_getcn(int regUser);
		
		//Unmanaged resource - must free
		[DllImport("pdadminapi", CharSet = CharSet.Ansi,
				 CallingConvention = CallingConvention.StdCall)]
		private static extern int ivadmin_user_getdescription(int regUser);
		
		/// <summary>
		/// Returns count native group-name strings. GetGroups copies and frees each one, then frees
		/// the array.
		/// </summary>
		[DllImport("pdadminapi", CharSet = CharSet.Ansi,
         CallingConvention = CallingConvention.StdCall)]
		
		unsafe private static extern int ivadmin_user_getmemberships
												(int ctx,
												string userid,
												out int count,
												out char** groupids,
												out int rsp); 
											
		/// <summary>
		/// pattern and maxreturn come unchanged from List. The managed result is sized by the count
		/// reported back.
		/// </summary>
		[DllImport("pdadminapi", CharSet = CharSet.Ansi,
         CallingConvention = CallingConvention.StdCall)]
		
		unsafe private static extern int ivadmin_user_list
												(int ctxt,
												string pattern,
												int maxreturn,
												out int count,
												out char** userids,
												out int rsp);

		#endregion Imported methods

		#region Class properties

		/// <summary>
		/// Assigned only in the constructor, after Exists succeeds, and never changed afterwards,
		/// so every instance method acts on that id.
		/// </summary>
		private string userid = null;

		#endregion Class properties

		#region Constructor/destructor methods

		/// <summary>
		/// Construction costs one ivadmin_user_get round trip through Exists. Any AdminException
		/// during that lookup becomes false, which leads to the "User does not exist" exception
		/// here.
		/// </summary>
		public User(AdminContext ctxt, string userid)
		{
			if(Exists(ctxt, userid) == true)
			{
				this.userid = userid;
			}

			else
			{
				throw new AdminException("User does not exist (" + userid + ").");
			}
		}

		#endregion Constructor/destructor methods

		#region Public methods
		
		// Set methods
		
		public void SetAccountValid(AdminContext ctxt, bool valid)
		{
			// All the setters share one pattern: call the native setter with the stored userid,
			// then pass rc and rsp to AdminResponse.Process. None of them checks again whether the
			// user still exists.
			int rsp = 0;

			int rc = ivadmin_user_setaccountvalid (ctxt.GetContext(),
													userid,
													valid,
													out rsp);

			AdminResponse.Process (rc, rsp);
		}

		public void SetPasswordValid(AdminContext ctxt, bool valid)
		{
			int rsp = 0;

			int rc = ivadmin_user_setpasswordvalid (ctxt.GetContext(),
													userid,
													valid,
													out rsp);

			AdminResponse.Process (rc, rsp);
		}

		public void SetSsoUser(AdminContext ctxt, bool ssoUser)
		{
			int rsp = 0;

			int rc = ivadmin_user_setssouser (ctxt.GetContext(),
												userid,
												ssoUser,
												out rsp);

			AdminResponse.Process (rc, rsp);
		}

		public void SetPassword(AdminContext ctxt, string password)
		{
			int rsp = 0;

			// The password is marshaled as an ANSI string, as the DllImport CharSet declares.
			int rc = ivadmin_user_setpassword (ctxt.GetContext(),
												userid,
												password,
												out rsp);

			AdminResponse.Process (rc, rsp);
		}

		public void SetDescription(AdminContext ctxt, string description)
		{
			int rsp = 0;
			
			int rc = ivadmin_user_setdescription(ctxt.GetContext(),
													userid,
													description,
													out rsp);

			AdminResponse.Process (rc, rsp);
		}

		// Get
		public bool IsAccountValid(AdminContext ctxt)
		{
			// Fetches a fresh record on every call instead of caching one.
			int rsp = 0;
			int regUser = 0;

			int rc = ivadmin_user_get (ctxt.GetContext(),
										userid,
										out regUser,
										out rsp);

			AdminResponse.Process (rc, rsp);

			// The flag is read before the record is freed, because reading after Free would touch
			// released native memory.
			bool valid = ivadmin_user_getaccountvalid(regUser);

            AdminApiMemMgmt.Free(regUser);

			return valid;
		}

		public bool IsPasswordValid(AdminContext ctxt)
		{
			int rsp = 0;
			int regUser = 0;	
			
			int rc = ivadmin_user_get (ctxt.GetContext(),
										userid,
										out regUser,
										out rsp);
										
			AdminResponse.Process (rc, rsp);
			
			// Same order as IsAccountValid: read the flag, then free the record.
			bool valid = ivadmin_user_getpasswordvalid(regUser);

            AdminApiMemMgmt.Free(regUser);

            return valid;
		}

		public bool IsSsoUser(AdminContext ctxt)
		{
			int rsp = 0;
			int regUser = 0;	
			
			int rc = ivadmin_user_get (ctxt.GetContext(),
										userid,
										out regUser,
										out rsp);
										
			AdminResponse.Process (rc, rsp);
			
			// Same order as IsAccountValid: read the flag, then free the record.
			bool ssoUser = ivadmin_user_getssouser(regUser);

            AdminApiMemMgmt.Free(regUser);

            return ssoUser;
		}


		public string Id
		{
			get
			{
				return userid;
			}
		}

		public string GetDN(AdminContext ctxt)
		{
			int rsp = 0;
			int regUser = 0;

			int rc = ivadmin_user_get(ctxt.GetContext(),
										userid,
										out regUser,
										out rsp);

			AdminResponse.Process(rc, rsp);

			// The string is copied into a managed one before the record is freed. After Free,
			// only the managed copy remains usable.
			string dn = AdminApiMemMgmt.Copy(ivadmin_user_getdn(regUser));

            AdminApiMemMgmt.Free(regUser);

            return dn;
		}

		public string GetSN(AdminContext ctxt)
		{
			int rsp = 0;
			int regUser = 0;	
			
			int rc = ivadmin_user_get (ctxt.GetContext(),
										userid,
										out regUser,
										out rsp);
										
			AdminResponse.Process (rc, rsp);
			
			// Same order as GetDN: copy the string into managed memory, then free the record.
			string sn = AdminApiMemMgmt.Copy(ivadmin_user_getsn(regUser));

            AdminApiMemMgmt.Free(regUser);

            return sn;
		}

		public string GetCN(AdminContext ctxt)
		{
			int rsp = 0;
			int regUser = 0;	
			
			int rc = ivadmin_user_get (ctxt.GetContext(),
										userid,
										out regUser,
										out rsp);
										
			AdminResponse.Process (rc, rsp);
			
			// Copied before the record is freed, so the returned string does not depend on native
			// memory.
			string cn = AdminApiMemMgmt.Copy(ivadmin_user_getcn(regUser));

            AdminApiMemMgmt.Free(regUser);

            return cn;
		}

		public string GetDescription(AdminContext ctxt)
		{
			int rsp = 0;
			int regUser = 0;	
			
			int rc = ivadmin_user_get (ctxt.GetContext(),
										userid,
										out regUser,
										out rsp);
										
			AdminResponse.Process (rc, rsp);
			
			// Copied before the record is freed, so the returned string does not depend on native
			// memory.
			string description = AdminApiMemMgmt.Copy(ivadmin_user_getdescription(regUser));

            AdminApiMemMgmt.Free(regUser);

            return description;
		}

		/// <summary>
		/// Each group name is copied and released with CopyAndFree, and the pointer array holding
		/// them is freed only afterwards. With count 0, an empty array is returned.
		/// </summary>
		unsafe public string[] GetGroups(AdminContext ctxt)
		{
			int rsp = 0;
			char** groups;
			int count = 0;

			//This function will allocate memory for us so we need to free it
			int rc = ivadmin_user_getmemberships(ctxt.GetContext(),
												userid,
												out count,
												out groups,
												out rsp);

			AdminResponse.Process(rc, rsp);

			//Now we need to take that memory and move it into a string array
			string[] orgGroups = new string[count];

			for(int i = 0; i < count; i++)
			{
				orgGroups[i] = AdminApiMemMgmt.CopyAndFree((int)groups[i]);
			}

			AdminApiMemMgmt.Free(((int)groups));
			
			return orgGroups;
		}
       
        /// <summary>
        /// Builds a Group for the given name and scans its member ids. The match ignores case under
        /// the invariant culture, so "UserA" matches "usera". The loop stops at the first match.
        /// </summary>
        public bool IsMember(AdminContext ctxt, string group) 
        {
            bool isMember = false;

            Group groupObj = new Group(ctxt, group);
            string[] members = groupObj.GetMembers(ctxt);
            
            for (int i = 0; i < members.Length; i++) 
            {
                if(String.Compare(members[i], 
								userid, 
								true, 
								System.Globalization.CultureInfo.InvariantCulture) == 0)
                {
                    isMember = true;
                    break;
                }
            }

            return isMember;
        }
														

		#endregion Public methods

		#region Class methods

		//Create
		unsafe public static void Create(AdminContext ctxt,
										string userid,
										string dn,
										string cn,
										string sn,
										string pwd,
										bool ssoUser,
                                        bool ignorePwdPolicy)
		{
			int rsp = 0;

			// Zero groups and a null array are passed, so no groups are assigned here.
			// ignorePwdPolicy maps to the native nopwdpolicy argument.
			int rc = ivadmin_user_create3(ctxt.GetContext(),
										  userid,
										  dn,
										  cn,
										  sn,
										  pwd,
										  0,
										  null,
										  ssoUser,
                                          ignorePwdPolicy,
										  out rsp);

			AdminResponse.Process(rc, rsp);
		}

		//Import
		public static void Import(AdminContext ctxt,
									string userid,
									string dn,
									bool ssoUser)
		{
			int rsp = 0;

			// No group id is given to the import. Only the userid, dn and SSO flag are forwarded.
			int rc = ivadmin_user_import2(ctxt.GetContext(),
										userid,
										dn,
										null,
										ssoUser,
										out rsp);

			AdminResponse.Process(rc, rsp);
		}

		//Delete
		public static void Delete(AdminContext ctxt,
									string userid,
									bool registry)
		{
			int rsp = 0;

			// Forwards the registry flag unchanged to the native delete.
			int rc = ivadmin_user_delete2(ctxt.GetContext(),
											userid,
                                            registry,
											out rsp);

			AdminResponse.Process(rc, rsp);
		}

		// List
		unsafe public static string[] List(AdminContext ctxt,
											string pattern,
											int maxreturn)
		{
			// The managed array is sized by the count the library reports, not by maxreturn. Each
			// id is copied and freed before the pointer array is freed.
			int rsp = 0;
			char** userids;
			int count = 0;

			//This function will allocate memory for us so we need to free it
			int rc = ivadmin_user_list(ctxt.GetContext(),
										pattern,
										maxreturn,
										out count,
										out userids,
										out rsp);

			AdminResponse.Process(rc, rsp);

			//Now we need to take that memory and move it into a string array
			string[] users = new string[count];

			for(int i = 0; i < count; i++)
			{
				// CopyAndFree releases each native string as it is copied, so only the array
				// remains to be freed after the loop.
				users[i] = AdminApiMemMgmt.CopyAndFree((int)userids[i]);
            }

			AdminApiMemMgmt.Free(((int)userids));

			return users;
		}

		//Exists
		public static bool Exists(AdminContext ctxt,
									string userid)
        {
            // Any AdminException raised while the lookup is processed is caught and reported as
            // false, whatever its cause.
            bool exists = false; 
            
            try 
            {
                int rsp = 0;
                int regUser = 0;

                int rc = ivadmin_user_get (ctxt.GetContext(),
                    userid,
                    out regUser,
                    out rsp);

                AdminResponse.Process (rc, rsp);

                // The record is needed only to show that the lookup succeeded, so it is freed at
                // once without reading any field.
                AdminApiMemMgmt.Free(regUser);
                       
                exists = true;            
            }
            catch (AdminException) 
            {
            }
            
            return exists;
        }

		#endregion Class methods
	}
}
