using System;
using System.Diagnostics;
using IBM.Taltavel.AccessManager.Admin;
using IBM.Taltavel.AccessManager.Core;

namespace IBM.Taltavel.AccessManager.Azn
{
	/// <summary>
	/// An Access Manager credential: the user and the groups that the user belongs to.
	/// </summary>
	[Serializable]
	public class Creds
	{
		/// <summary>
		/// The user id of an unauthenticated credential.
		/// </summary>
		public const string UNAUTHENTICATED = "Unauthenticated";

		private string userId;

		private string[] groups;

		/// <summary>
		/// Builds an unauthenticated credential, which has no groups.
		/// </summary>
		public Creds()
		{
			userId = UNAUTHENTICATED;
			groups = new string[0];
		}

		/// <summary>
		/// Builds the credential of a registry user, with its groups.
		/// </summary>
		/// <param name="user">The user id.</param>
		public Creds(string user)
		{
			AdminContext ctxt = AznClient.Context;
			try
			{
				groups = new User(ctxt, user).GetGroups(ctxt);
			}
			catch (AdminException e)
			{
				throw new AznException("No credential for user " + user + ": " + e.Message);
			}
			userId = user;
			AMTrace.Trace("amnet.azn", TraceLevel.Verbose, "Creds(" + user + "): " + groups.Length + " groups.");
		}

		/// <summary>
		/// Builds the credential of a registry user once its password is checked.
		/// </summary>
		/// <param name="user">The user id.</param>
		/// <param name="password">The user's password.</param>
		public Creds(string user, string password) : this(CheckPassword(user, password))
		{
		}

		/// <summary>
		/// Builds the credential that a PAC carries.
		/// </summary>
		/// <param name="pac">The PAC.</param>
		public Creds(Pac pac)
		{
			userId = pac.UserId;
			groups = pac.Groups;
		}

		private static string CheckPassword(string user, string password)
		{
			try
			{
				new AdminContext(user, password).Dispose();
			}
			catch (AdminException e)
			{
				throw new AznException("Authentication failed for user " + user + ": " + e.Message);
			}
			return user;
		}

		/// <summary>
		/// The user id, or "Unauthenticated".
		/// </summary>
		public string UserId
		{
			get { return userId; }
		}

		/// <summary>
		/// The groups that the user belongs to.
		/// </summary>
		public string[] Groups
		{
			get { return (string[])groups.Clone(); }
		}

		/// <summary>
		/// Tells whether the user belongs to a group.
		/// </summary>
		/// <param name="name">The group id.</param>
		public bool ContainsGroup(string name)
		{
			return Array.IndexOf(groups, name) >= 0;
		}
	}
}
