using IBM.Taltavel.AccessManager.Core;
using System;
using System.Runtime.InteropServices;

namespace IBM.Taltavel.AccessManager.Admin
{
	/// <summary>
	/// Provides management capabilities for protected object spaces.
	/// </summary>
	public sealed class ObjectSpace
	{
		#region API Declarations
		/// <summary>
		/// Declarations mirror the server's admin API; each returns a status code and reports
		/// detail through rsp.
		/// </summary>
		[DllImport("pdadminapi")]
		private static extern int ivadmin_objectspace_create(int ctxt,
			string objspaceid,
			int type,
			string description,
			out int rsp);
		[DllImport("pdadminapi")]
		private static extern int ivadmin_objectspace_delete(int ctxt,
			string objspaceid,
			out int rsp);
		[DllImport("pdadminapi")]
		private unsafe static extern int ivadmin_objectspace_list(int ctxt,
			out int count,
			out IntPtr* objspace_list,
			out int rsp);
		#endregion

		/// <summary>
		/// The private constructor blocks instances, since every member is static.
		/// </summary>
		private ObjectSpace()
		{
		}

		/// <summary>
		/// Creates a new object space.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <param name="objspaceid">The object space id name.</param>
		/// <param name="type">The object space type.  Supported values
		/// include TYPE_SINGLE and TYPE_TREE.</param>
		/// <param name="description">The optional <code>description</code>
		/// can omitted by passing in a <code>null</code> value.</param>
		public static void Create(AdminContext ctxt, string objspaceid, int type,
			string description)
		{
			int rsp = 0;
			int rc = ObjectSpace.ivadmin_objectspace_create(ctxt.GetContext(), objspaceid,
				type, description, out rsp);
			AdminResponse.Process(rc, rsp);
		}

		/// <summary>
		/// Deletes a object space.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <param name="objspaceid">The object space id name.</param>
		public static void Delete(AdminContext ctxt, string objspaceid)
		{
			int rsp = 0;
			int rc = ObjectSpace.ivadmin_objectspace_delete(ctxt.GetContext(), objspaceid,
				out rsp);
			AdminResponse.Process(rc, rsp);
		}

		/// <summary>
		/// List defined object spaces.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <returns>A list of object space id names</returns>
		public unsafe static string[] List(AdminContext ctxt)
		{
			int rsp = 0;
			IntPtr* osnamelist;
			int count;

			int rc = ObjectSpace.ivadmin_objectspace_list(ctxt.GetContext(), out count,
				out osnamelist, out rsp);
			AdminResponse.Process(rc, rsp);

			// The array is sized from count, so no spaces gives an empty array.
			string[] osnames = new string[count];
			for (int i = 0; i < count; i ++)
			{
				// Each name is copied and freed in turn, and then the list array is freed.
				osnames[i] = AdminApiMemMgmt.CopyAndFree((int)osnamelist[i]);
			}
			AdminApiMemMgmt.Free((int)osnamelist);
			return (osnames);
		}
	}
}
