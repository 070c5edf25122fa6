/*
 * Creates a small policy with the admin libraries and reads it back: a user, a group holding that
 * user, an ACL and a protected object. It prints what the store returns for them, then sets up a
 * Sales role and prints, for each of two users, whether it holds that role. Every call shares one
 * admin context, opened with the password from PDADMIN_SEC_MASTER_PASSWORD and disposed when the
 * using block ends.
 */
using System;
using System.Collections;
using System.IO;
using IBM.Taltavel.AccessManager.Admin;
using IBM.Taltavel.AccessManager.Azn;
using IBM.Taltavel.AccessManager.Net;

namespace AdminExample
{
	/// <summary>
	/// The libraries' short example: administers a little policy and reads it back.
	/// </summary>
	public class Program
	{
		public static void Main(string[] args)
		{
			string password = Environment.GetEnvironmentVariable("PDADMIN_SEC_MASTER_PASSWORD");
			using (AdminContext ctx = new AdminContext("sec_master", password))
			{
				User.Create(ctx, "jdoe", "cn=jdoe,o=example", "John", "Doe", "jdoe-pass1", false, false);
				Group.Create(ctx, "sales", "cn=sales,o=example", "sales", null);
				Group sales = new Group(ctx, "sales");
				sales.AddMembers(ctx, new string[] { "jdoe" });
				Acl.Create(ctx, "sales-acl");
				Acl acl = new Acl(ctx, "sales-acl");
				// Read through AznClient's Letters parser, this entry grants primary:T, primary:r
				// and AMNET:m, because a bracketed name switches the group for the letters after
				// it.
				acl.SetGroup(ctx, "sales", "Tr[AMNET]m");
				ProtObj.Create(ctx, "/AMNET/Sales", AdminConstants.IVADMIN_PROTOBJ_TYPE__APP_CONTAINER, "sales pages");
				ProtObj obj = new ProtObj(ctx, "/AMNET/Sales");
				obj.AttachAcl(ctx, "sales-acl");
				obj.SetAttribute(ctx, "inject_iv_user", "true");

				User jdoe = new User(ctx, "jdoe");
				Console.WriteLine("user " + jdoe.Id + ": " + jdoe.GetDN(ctx) + ", groups " + String.Join(",", jdoe.GetGroups(ctx)));
				Console.WriteLine("group sales: members " + String.Join(",", sales.GetMembers(ctx)));
				Console.WriteLine("acl sales-acl: group sales " + acl.GetGroup(ctx, "sales"));
				Console.WriteLine("object " + obj.Id + ": acl " + obj.GetAclId(ctx) + ", inject_iv_user="
					+ String.Join(",", obj.GetAttributeValues(ctx, "inject_iv_user")));

				// A role check: jdoe is made a Manager in the Sales role context.
				string aznConfig = Path.GetTempFileName();
				// Initialize needs the user and password keys and rejects the file otherwise; with
				// no domain line it logs in through the two-argument AdminContext.
				File.WriteAllText(aznConfig, "user = sec_master\npassword = " + password + "\n");
				AznClient.Initialize(aznConfig);
				AuthorizationRoleProvider roles = new AuthorizationRoleProvider();
				Hashtable cfg = new Hashtable();
				cfg["roleDnPrefix"] = "cn=";
				cfg["roleDnSuffix"] = ",o=example";
				roles.SetConfigData(cfg);
				roles.CreateRoleContext(ctx, "Sales");
				roles.CreateRole(ctx, "Sales", "Manager");
				roles.AddRoleMembers(ctx, new string[] { "jdoe" }, "Sales", "Manager");
				RoleProvider.SetActive(ctx, "IBM.Taltavel.AccessManager.Net.AuthorizationRoleProvider", "Sales");
				foreach (string user in new string[] { "jdoe", "sec_master" })
				{
					// Creds(user) reads the groups through AznClient.Context, so this loop must
					// come after Initialize or it throws an AznException.
					AccessManagerPrincipal principal = new AccessManagerPrincipal(new AccessManagerIdentity(new Creds(user)));
					Console.WriteLine(user + " IsInRole(Manager): " + principal.IsInRole("Manager"));
				}
				// A second create of the same user id lands here when it throws an AdminException,
				// so the message is printed and Main still returns normally.
				try
				{
					User.Create(ctx, "jdoe", "cn=jdoe,o=example", "John", "Doe", "jdoe-pass1", false, false);
				}
				catch (AdminException e)
				{
					Console.WriteLine("refused: " + e.Message);
				}
			}
		}
	}
}
