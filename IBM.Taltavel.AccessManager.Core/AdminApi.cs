using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace IBM.Taltavel.AccessManager.Core
{
	/// <summary>
	/// Copies and releases the memory that the native admin library hands back as 32-bit values.
	/// </summary>
	public sealed class AdminApiMemMgmt
	{
		[DllImport("pdadminapi")]
		private static extern void ivadmin_free(IntPtr ptr);

		private AdminApiMemMgmt()
		{
		}

		/// <summary>
		/// Releases a block that the native library allocated; zero is ignored.
		/// </summary>
		public static void Free(int ptr)
		{
			if (ptr != 0)
			{
				ivadmin_free(new IntPtr(ptr));
			}
		}

		/// <summary>
		/// Copies a native string into a managed one; zero gives null.
		/// </summary>
		public static string Copy(int ptr)
		{
			if (ptr == 0)
			{
				return null;
			}
			return Marshal.PtrToStringAnsi(new IntPtr(ptr));
		}

		/// <summary>
		/// Copies a native string into a managed one and releases the native string.
		/// </summary>
		public static string CopyAndFree(int ptr)
		{
			string result = Copy(ptr);
			Free(ptr);
			return result;
		}
	}

	/// <summary>
	/// Keeps track of the native admin contexts made from an AdminIdentity.
	/// </summary>
	public sealed class AdminContextMemMgmt
	{
		private static ArrayList contexts = new ArrayList();

		private AdminContextMemMgmt()
		{
		}

		/// <summary>
		/// Registers a native context handle.
		/// </summary>
		public static void AddContext(int context)
		{
			lock (contexts)
			{
				contexts.Add(context);
			}
			AMTrace.Trace("amnet.core", TraceLevel.Verbose, "AdminContextMemMgmt.AddContext(" + context + ").");
		}
	}

	/// <summary>
	/// The name and password of an administrator.
	/// </summary>
	public class AdminIdentity
	{
		private string username;

		private string password;

		/// <summary>
		/// Builds an administrator's identity.
		/// </summary>
		public AdminIdentity(string username, string password)
		{
			this.username = username;
			this.password = password;
		}

		/// <summary>
		/// The administrator's name.
		/// </summary>
		public string Username
		{
			get { return username; }
		}

		/// <summary>
		/// The administrator's password.
		/// </summary>
		public string Password
		{
			get { return password; }
		}
	}

	/// <summary>
	/// The attribute list that the native protected object calls take; the callers pass null.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public class AttrList
	{
		private IntPtr attrs;
	}

	/// <summary>
	/// Native admin context calls that raise an AccessManagerException when they fail.
	/// </summary>
	public sealed class AdminApi
	{
		[DllImport("pdadminapi")]
		private static extern int ivadmin_context_createdefault(string username, string password,
			out int context, out int rsp);

		[DllImport("pdadminapi")]
		private static extern int ivadmin_context_settimeout(int context, int seconds, out int rsp);

		[DllImport("pdadminapi")]
		private static extern int ivadmin_response_getcount(int rsp);

		[DllImport("pdadminapi")]
		private static extern int ivadmin_response_getmessage(int rsp, int index);

		private AdminApi()
		{
		}

		/// <summary>
		/// Logs an administrator in and returns the native context.
		/// </summary>
		public static int ContextInit(string username, string password)
		{
			int context = 0;
			int rsp = 0;
			int status = ivadmin_context_createdefault(username, password, out context, out rsp);
			Check(status, rsp);
			return context;
		}

		/// <summary>
		/// Sets how many idle seconds the native context lives.
		/// </summary>
		public static void ContextSetTimeout(int context, int seconds)
		{
			int rsp = 0;
			int status = ivadmin_context_settimeout(context, seconds, out rsp);
			Check(status, rsp);
		}

		private static void Check(int status, int rsp)
		{
			string message = null;
			if (status != 1)
			{
				int count = ivadmin_response_getcount(rsp);
				for (int i = 0; i < count; i++)
				{
					message += (i == 0 ? "" : "\n") + AdminApiMemMgmt.Copy(ivadmin_response_getmessage(rsp, i));
				}
			}
			AdminApiMemMgmt.Free(rsp);
			if (status != 1)
			{
				throw new AccessManagerException(message);
			}
		}
	}
}
