using IBM.Taltavel.AccessManager.Core;
using System.Runtime.InteropServices;

namespace IBM.Taltavel.AccessManager.Admin
{
	/// <summary>
	/// Provides management capabilities for single sign-on credentials.
	/// </summary>
	public class SsoCred
	{
		#region API Declarations
		/// <summary>
		/// Every SSO call passes 0 as ssotype, so only that one credential type is handled.
		/// </summary>
		[DllImport("pdadminapi")]
		private static extern int ivadmin_ssocred_create(int ctxt, string target,
			int ssotype, string userid, string ssouserid, string ssopassword,
			out int rsp);
		[DllImport("pdadminapi")]
		private static extern int ivadmin_ssocred_delete(int ctxt, string target,
			int ssotype, string userid, out int rsp);
		[DllImport("pdadminapi")]
		private static extern int ivadmin_ssocred_get(int ctxt, string target,
			int ssotype, string userid, out int ssocred, out int rsp);
		[DllImport("pdadminapi")]
		private static extern int ivadmin_ssocred_getid(int ssocred);
		[DllImport("pdadminapi")]
		private static extern int ivadmin_ssocred_getssouser(int ssocred);
		[DllImport("pdadminapi")]
		private static extern int ivadmin_ssocred_getssopassword(int ssocred);
		[DllImport("pdadminapi")]
		private unsafe static extern int ivadmin_ssocred_list(int ctxt, string userid,
			out int count, out int *ssocreds, out int rsp);
		[DllImport("pdadminapi")]
		private static extern int ivadmin_ssocred_set(int ctxt, string target,
			int ssotype, string userid, string ssouserid, string ssopassword,
			out int rsp);
		#endregion

		private string target;
		private string userid;

		/// <summary>
		/// Instances of SsoCred can be obtained through calls to the Create, Get,
		/// or List static methods in this class.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <param name="target">The single sign-on credential target.</param>
		/// <param name="userid">The WebSEAL user id.</param>
		public SsoCred(AdminContext ctxt, string target, string userid)
		{
			// Existence is checked before the fields are set, so a failed lookup throws
			// AdminException and no instance is created.
			if (Exists(ctxt, target, userid))
			{
				this.target = target;
				this.userid = userid;
			}
			else
			{
				throw new AdminException("SSO credential does not exist (" + target 
					+ "," + userid + ")");
			}
		}

		/// <summary>
		/// Creates a new single sign-on credential.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <param name="target">The single sign-on credential target.</param>
		/// <param name="userid">The WebSEAL user id.</param>
		/// <param name="ssouserid">The user id that should be presented to the third-party system.</param>
		/// <param name="ssopassword">The password that should be presented to the third-party system.</param>
		public static void Create(AdminContext ctxt, string target, string userid,
			string ssouserid, string ssopassword)
		{
			int rsp = 0;
			int rc = ivadmin_ssocred_create(ctxt.GetContext(), target, AdminConstants.IVADMIN_SSOCRED_SSOWEB, userid,
				ssouserid, ssopassword, out rsp);
			AdminResponse.Process(rc, rsp);
		}

		/// <summary>
		/// Removes from the Secure Administration Service database all
		/// single sign-on credential information for the specified
		/// target and UserID.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <param name="target">The single sign-on target to be removed.
		/// The target is the same target that is specified in the junction
		/// definition, unless /vdir was specified in the junction definition.</param>
		/// <param name="userid">The WebSEAL user ID whose entry is to be removed.</param>
		public static void Delete(AdminContext ctxt, string target, string userid)
		{
			int rsp = 0;
			int rc = ivadmin_ssocred_delete(ctxt.GetContext(), target, AdminConstants.IVADMIN_SSOCRED_SSOWEB, userid,
				out rsp);
			AdminResponse.Process(rc, rsp);
		}

		/// <summary>
		/// Sets single sign-on credentials.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <param name="ssouserid">The UserID that must be sent to the third-party
		/// server in the client request.</param>
		/// <param name="ssopassword">The password that must be sent to the
		/// third-party server in the client request.</param>
		public void Set(AdminContext ctxt, string ssouserid, string ssopassword)
		{
			int rsp = 0;
			int rc = ivadmin_ssocred_set(ctxt.GetContext(), target, AdminConstants.IVADMIN_SSOCRED_SSOWEB, userid,
				ssouserid, ssopassword, out rsp);
			AdminResponse.Process(rc, rsp);
		}

		/// <summary>
		/// Retrieves all of the single sign-on credentials in WebSEAL's
		/// domain that are defined for the specified WebSEAL user.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <param name="userid">The WebSEAL user ID.</param>
		/// <returns>WebSEAL user's single sign-on credentials.</returns>
		public unsafe static SsoCred[] List(AdminContext ctxt, string userid)
		{
			int rsp = 0;
			int* creds;
			int count;

			int rc = ivadmin_ssocred_list(ctxt.GetContext(), userid, out count,
				out creds, out rsp);
			AdminResponse.Process(rc, rsp);

			// Each entry costs a server round trip, because the SsoCred constructor calls Exists
			// again; a credential removed meanwhile makes the whole List call throw.
			SsoCred[] reply = new SsoCred[count];
			for (int i = 0; i < count; i ++)
			{
				// The target name is read from the native handle before that handle is freed on
				// the next line.
				reply[i] = new SsoCred(ctxt, AdminApiMemMgmt.Copy(ivadmin_ssocred_getid(creds[i])), userid);
				AdminApiMemMgmt.Free(creds[i]);
			}
			// The outer array is freed after its entries have been freed.
			AdminApiMemMgmt.Free((int)creds);

			return(reply);
		}
		/// <summary>
		/// Returns the single sign-on credential target.
		/// </summary>
		public string Target
		{
			get { return (target); }
		}
		/// <summary>
		/// Returns the single sign-on credentials WebSEAL user id.
		/// </summary>
		public string UserId
		{
			get { return (userid); }
		}
		/// <summary>
		/// Returns true if the credential exists, false otherwise.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <param name="target">The single sign-on credential target.</param>
		/// <param name="userid">The WebSEAL user ID.</param>
		/// <returns>True if the credential exists, false otherwise.</returns>
		public static bool Exists(AdminContext ctxt, string target, string userid)
		{
			bool exists = false;
			try
			{
				// Any AdminException, for example from a missing credential, is taken to mean it
				// does not exist; other exceptions still propagate.
				int rsp = 0;
				int creds;
				int rc = ivadmin_ssocred_get(ctxt.GetContext(), target, AdminConstants.IVADMIN_SSOCRED_SSOWEB, userid,
					out creds, out rsp);
				AdminResponse.Process(rc, rsp);
				// The handle is only used to prove the credential exists, so it is freed at once.
				AdminApiMemMgmt.Free(creds);
				exists = true;
			}
			catch (AdminException)
			{
				// Don't do anything
			}
			return(exists);
		}
		/// <summary>
		/// Returns the user name that will be send to the third-party system.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <returns>Returns the user name that will be send to the
		/// third-party system.</returns>
		public string GetSsoUser(AdminContext ctxt)
		{
			int rsp = 0;
			int ssoCredId;
			int rc = ivadmin_ssocred_get(ctxt.GetContext(), target, AdminConstants.IVADMIN_SSOCRED_SSOWEB, userid,
				out ssoCredId, out rsp);
			AdminResponse.Process(rc, rsp);
			// The string is copied into a managed one before the handle is freed on the next
			// line.
			string ssouser = AdminApiMemMgmt.Copy(ivadmin_ssocred_getssouser(ssoCredId));
			AdminApiMemMgmt.Free(ssoCredId);
			return(ssouser);
		}
		/// <summary>
		/// Returns the password that will be sent to the third-party system.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <returns>Returns the password that will be sent to the
		/// third-party system.</returns>
		public string GetSsoPassword(AdminContext ctxt)
		{
			int rsp = 0;
			int ssoCredId;
			int rc = ivadmin_ssocred_get(ctxt.GetContext(), target, AdminConstants.IVADMIN_SSOCRED_SSOWEB, userid,
				out ssoCredId, out rsp);
			AdminResponse.Process(rc, rsp);
			// The password is read from the handle before the handle is freed on the next line.
			string ssopassword = AdminApiMemMgmt.Copy(ivadmin_ssocred_getssopassword(ssoCredId));
			AdminApiMemMgmt.Free(ssoCredId);
			return(ssopassword);
		}
	}
}
