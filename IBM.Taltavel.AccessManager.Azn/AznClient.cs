using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using IBM.Taltavel.AccessManager.Admin;
using IBM.Taltavel.AccessManager.Core;

namespace IBM.Taltavel.AccessManager.Azn
{
	/// <summary>
	/// Answers access questions from the policy, which it reads through the Admin part with the
	/// identity named in its configuration file.
	/// </summary>
	public sealed class AznClient
	{
		private const string PRIMARY_ACTION_GROUP = "primary";

		private static AdminContext context = null;

		private AznClient()
		{
		}

		/// <summary>
		/// Reads the configuration file (lines of key = value: user, password and optionally
		/// domain, the identity that policy is read with) and logs that identity in.
		/// </summary>
		/// <param name="configFile">The path of the configuration file.</param>
		public static void Initialize(string configFile)
		{
			Hashtable cfg = new Hashtable();
			try
			{
				foreach (string line in File.ReadAllLines(configFile))
				{
					int eq = line.IndexOf('=');
					if (eq > 0 && !line.TrimStart().StartsWith("#"))
					{
						cfg[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
					}
				}
			}
			catch (IOException e)
			{
				throw new AznException("Cannot read the authorization configuration " + configFile + ": " + e.Message);
			}
			if (cfg["user"] == null || cfg["password"] == null)
			{
				throw new AznException("The authorization configuration " + configFile + " names no user and password.");
			}
			try
			{
				context = cfg["domain"] == null ? new AdminContext((string)cfg["user"], (string)cfg["password"])
					: new AdminContext((string)cfg["user"], (string)cfg["password"], (string)cfg["domain"]);
			}
			catch (AdminException e)
			{
				throw new AznException("Authorization client login failed: " + e.Message);
			}
			AMTrace.Trace("amnet.azn", TraceLevel.Info, "AznClient initialised as " + cfg["user"] + ".");
		}

		/// <summary>
		/// Tells whether Initialize has succeeded.
		/// </summary>
		public static bool IsInitialized()
		{
			return context != null;
		}

		internal static AdminContext Context
		{
			get
			{
				if (context == null)
				{
					throw new AznException("The authorization client is not initialized.");
				}
				return context;
			}
		}

		/// <summary>
		/// Decides whether a credential may perform an action on an object. The object's effective
		/// ACL applies (for an object that does not exist, that of its nearest existing ancestor);
		/// its entry for the credential is the unauthenticated entry for an unauthenticated
		/// credential, else the user's entry, else the union of its groups' entries, else
		/// any-other. No ACL denies.
		/// </summary>
		/// <param name="creds">The credential.</param>
		/// <param name="objectName">The protected object, for example /AMNET/Roles/Sales/Admin.</param>
		/// <param name="action">The action: a letter of the primary group, or [group]letter.</param>
		public static bool DecisionAccessAllowed(Creds creds, string objectName, string action)
		{
			AdminContext ctxt = Context;
			string name = objectName;
			while (!ProtObj.Exists(ctxt, name))
			{
				int slash = name.LastIndexOf('/');
				if (slash < 0 || name == "/")
				{
					return false;
				}
				name = slash == 0 ? "/" : name.Substring(0, slash);
			}
			string aclId = new ProtObj(ctxt, name).GetEffectiveAclId(ctxt);
			if (aclId == null)
			{
				AMTrace.Trace("amnet.azn", TraceLevel.Verbose, "No ACL applies to " + objectName + ".");
				return false;
			}
			Acl acl = new Acl(ctxt, aclId);
			ArrayList entries = new ArrayList();
			if (Creds.UNAUTHENTICATED.Equals(creds.UserId))
			{
				entries.Add(acl.GetUnauth(ctxt));
			}
			else
			{
				entries.Add(acl.GetUser(ctxt, creds.UserId));
				if (entries[0] == null)
				{
					entries.Clear();
					foreach (string group in creds.Groups)
					{
						string entry = acl.GetGroup(ctxt, group);
						if (entry != null)
						{
							entries.Add(entry);
						}
					}
				}
				if (entries.Count == 0)
				{
					entries.Add(acl.GetAnyOther(ctxt));
				}
			}
			Hashtable granted = new Hashtable();
			foreach (string entry in entries)
			{
				if (entry != null)
				{
					foreach (string letter in Letters(entry).Keys)
					{
						granted[letter] = true;
					}
				}
			}
			Hashtable wanted = Letters(action);
			bool allowed = wanted.Count > 0;
			foreach (string letter in wanted.Keys)
			{
				allowed = allowed && granted.ContainsKey(letter);
			}
			AMTrace.Trace("amnet.azn", TraceLevel.Verbose, "DecisionAccessAllowed(" + creds.UserId + ", " + objectName
				+ ", " + action + "): ACL " + aclId + " -> " + allowed + ".");
			return allowed;
		}

		/// <summary>
		/// The letters of a permission string, each as group:letter.
		/// </summary>
		private static Hashtable Letters(string permissions)
		{
			Hashtable letters = new Hashtable();
			string group = PRIMARY_ACTION_GROUP;
			for (int i = 0; i < permissions.Length; i++)
			{
				if (permissions[i] == '[')
				{
					int end = permissions.IndexOf(']', i);
					if (end < 0)
					{
						break;
					}
					group = permissions.Substring(i + 1, end - i - 1);
					i = end;
				}
				else
				{
					letters[group + ":" + permissions[i]] = true;
				}
			}
			return letters;
		}
	}
}
