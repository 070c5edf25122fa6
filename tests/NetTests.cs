/*
 * Tests the runtime side: credentials and their PAC string form, access decisions from ACLs, role
 * providers seen through AccessManagerPrincipal, trusted Windows domains, and identity taken from
 * the process login. Setup goes through the admin API on store.Ctx after store.InitAzn(), and
 * checks use Creds built from a user id. RoleProvider.Active is shared static state, so tests that
 * change it set AuthorizationRoleProvider back at the end. The last test switches the effective
 * user id through libc, so it has to run as root, and it restores id 0 in finally.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;
using IBM.Taltavel.AccessManager.Admin;
using IBM.Taltavel.AccessManager.Azn;
using IBM.Taltavel.AccessManager.Core;
using IBM.Taltavel.AccessManager.Net;
using Xunit;

namespace IBM.Taltavel.AccessManager.Tests
{
	public class NetTests
	{
		/// <summary>
		/// Creates a user whose password is the id plus "-pass1" and adds it to each named group,
		/// creating a group the first time any user names it.
		/// </summary>
		private static void MakeUser(AdminContext c, string id, params string[] groups)
		{
			User.Create(c, id, "cn=" + id, id, id, id + "-pass1", false, false);
			foreach (string g in groups)
			{
				if (!Group.Exists(c, g))
				{
					Group.Create(c, g, "cn=" + g, g, null);
				}
				new Group(c, g).AddMembers(c, new[] { id });
			}
		}

		[Fact]
		public void CredentialsAndPacRoundTrip()
		{
			using (Store store = new Store())
			{
				// InitAzn comes before any Creds are built.
				store.InitAzn();
				MakeUser(store.Ctx, "carol", "staff", "sales");
				Creds none = new Creds();
				// Creds with no arguments are unauthenticated and carry no groups.
				Assert.Equal("Unauthenticated", none.UserId);
				Assert.Empty(none.Groups);
				// Groups come back in name order, although they were joined as staff then sales.
				Creds carol = new Creds("carol", "carol-pass1");
				Assert.Equal(new[] { "sales", "staff" }, carol.Groups);
				Assert.True(carol.ContainsGroup("staff") && !carol.ContainsGroup("admins"));
				Assert.Throws<AznException>(() => new Creds("carol", "wrong"));
				// Creds can be built from an id alone; a wrong password or an unknown user throws
				// AznException.
				Assert.Throws<AznException>(() => new Creds("nobody"));

				// The PAC string holds no newline, so it fits in one header value. Parsing it back
				// restores id and groups, also for unauthenticated creds, and text that isn't a
				// PAC throws.
				string header = new Pac(new Creds("carol")).ToString();
				Assert.DoesNotContain("\n", header);
				Creds back = new Creds(new Pac(header));
				Assert.Equal("carol", back.UserId);
				Assert.Equal(carol.Groups, back.Groups);
				Assert.Equal("Unauthenticated", new Creds(new Pac(new Pac(none).ToString())).UserId);
				Assert.Throws<AznException>(() => new Pac("not a pac"));
			}
		}

		[Fact]
		public void DecisionPrecedenceAndInheritance()
		{
			using (Store store = new Store())
			{
				AdminContext c = store.Ctx;
				store.InitAzn();
				MakeUser(c, "dave", "staff");
				MakeUser(c, "erin", "staff", "sales");
				MakeUser(c, "fred");
				Acl.Create(c, "shop");
				Acl acl = new Acl(c, "shop");
				// dave has his own entry, staff and sales have group entries, everyone else gets
				// Tr and unauthenticated users get T; the ACL sits on /Shop and is inherited by
				// /Shop/shelf.
				acl.SetUser(c, "dave", "r");
				acl.SetGroup(c, "staff", "T");
				acl.SetGroup(c, "sales", "[AMNET]m");
				acl.SetAnyOther(c, "Tr");
				acl.SetUnauth(c, "T");
				ProtObj.Create(c, "/Shop/shelf", 0, null);
				new ProtObj(c, "/Shop").AttachAcl(c, "shop");

				Creds dave = new Creds("dave"), erin = new Creds("erin"), fred = new Creds("fred");
				// A user entry wins over group entries: dave gets r but not T, even though staff
				// grants T.
				Assert.True(AznClient.DecisionAccessAllowed(dave, "/Shop/shelf", "r"));
				Assert.False(AznClient.DecisionAccessAllowed(dave, "/Shop/shelf", "T"));
				// Group entries combine: erin gets T from staff and the AMNET m from sales, but
				// not r from the any-other entry, nor a plain m, which is a different action from
				// the bracketed one.
				Assert.True(AznClient.DecisionAccessAllowed(erin, "/Shop/shelf", "T[AMNET]m"));
				Assert.False(AznClient.DecisionAccessAllowed(erin, "/Shop/shelf", "r"));
				Assert.False(AznClient.DecisionAccessAllowed(erin, "/Shop/shelf", "m"));
				// fred has no entry and falls to any-other; the path need not exist, since /Shop's
				// ACL covers everything beneath it.
				Assert.True(AznClient.DecisionAccessAllowed(fred, "/Shop/no/such/object", "Tr"));
				Assert.True(AznClient.DecisionAccessAllowed(new Creds(), "/Shop/shelf", "T"));
				Assert.False(AznClient.DecisionAccessAllowed(new Creds(), "/Shop/shelf", "r"));
				// Nothing grants fred T on /Elsewhere, which lies outside /Shop.
				Assert.False(AznClient.DecisionAccessAllowed(fred, "/Elsewhere", "T"));
			}
		}

		[Fact]
		public void AuthorizationRolesThroughThePrincipal()
		{
			using (Store store = new Store())
			{
				AdminContext c = store.Ctx;
				store.InitAzn();
				MakeUser(c, "gina");
				MakeUser(c, "hank");
				AuthorizationRoleProvider provider = new AuthorizationRoleProvider();
				Hashtable cfg = new Hashtable();
				// Roles are kept as groups named AMNET-<context>-<role>, with a DN of prefix +
				// name + suffix; Sales/Manager gives cn=AMNET-Sales-Manager,o=roles.
				cfg["roleDnPrefix"] = "cn=";
				cfg["roleDnSuffix"] = ",o=roles";
				provider.SetConfigData(cfg);
				Assert.Equal(",o=roles", provider.GetConfigData()["roleDnSuffix"]);
				provider.CreateRoleContext(c, "Sales");
				provider.CreateRole(c, "Sales", "Manager");
				provider.CreateRole(c, "Sales", "Clerk");
				provider.AddRoleMembers(c, new[] { "gina" }, "Sales", "Manager");
				Assert.Equal("cn=AMNET-Sales-Manager,o=roles", new Group(c, "AMNET-Sales-Manager").GetDN(c));
				Assert.Equal(new[] { "gina" }, provider.GetRoleMembers(c, "Sales", "Manager"));
				Assert.Equal(new[] { "Clerk", "Manager" }, provider.GetAllRoles(c, "Sales"));
				Assert.Equal(new[] { "Sales" }, provider.GetAllRoleContexts(c));

				// After SetActive, IsInRole on the principal asks the active provider within the
				// Sales context.
				RoleProvider.SetActive(c, "IBM.Taltavel.AccessManager.Net.AuthorizationRoleProvider", "Sales");
				AccessManagerPrincipal gina = new AccessManagerPrincipal(new AccessManagerIdentity(new Creds("gina")));
				AccessManagerPrincipal hank = new AccessManagerPrincipal(new AccessManagerIdentity(new Creds("hank")));
				Assert.Equal("gina", gina.Identity.Name);
				Assert.True(gina.IsInRole("Manager"));
				Assert.False(gina.IsInRole("Clerk"));
				Assert.False(hank.IsInRole("Manager"));
				Assert.Equal(new[] { "Manager" }, provider.GetUserRoles(c, new Creds("gina"), "Sales"));

				// A duplicate role, an unknown context, a context name with a space, a role name
				// with a slash and activating an unknown context each throw
				// AccessManagerException.
				Assert.Throws<AccessManagerException>(() => provider.CreateRole(c, "Sales", "Manager"));
				Assert.Throws<AccessManagerException>(() => provider.CreateRole(c, "Nowhere", "Boss"));
				Assert.Throws<AccessManagerException>(() => provider.CreateRoleContext(c, "Bad Name"));
				Assert.Throws<AccessManagerException>(() => provider.IsUserInRole(new Creds("gina"), "Sales", "Bad/Role"));
				Assert.Throws<AccessManagerException>(() =>
					RoleProvider.SetActive(c, "IBM.Taltavel.AccessManager.Net.AuthorizationRoleProvider", "Nowhere"));

				provider.RemoveRoleMembers(c, new[] { "gina" }, "Sales", "Manager");
				// Creds built after the removal show gina out of the role.
				Assert.False(RoleProvider.Active.IsUserInRole(new Creds("gina"), "Manager"));
				provider.DeleteRole(c, "Sales", "Manager");
				// DeleteRole removes both the role's group and the ACL of the same name; deleting
				// it again throws.
				Assert.False(Group.Exists(c, "AMNET-Sales-Manager") || Acl.Exists(c, "AMNET-Sales-Manager"));
				Assert.Throws<AccessManagerException>(() => provider.DeleteRole(c, "Sales", "Manager"));
				// Sets the default provider back so later tests don't inherit this active context.
				RoleProvider.SetActive("IBM.Taltavel.AccessManager.Net.AuthorizationRoleProvider");
			}
		}

		[Fact]
		public void GroupRolesFromTheCredentialsGroups()
		{
			using (Store store = new Store())
			{
				AdminContext c = store.Ctx;
				store.InitAzn();
				MakeUser(c, "ivan");
				// Here CreateRole works without a CreateRoleContext call; Ops exists as soon as a
				// role is created in it.
				GroupRoleProvider provider = new GroupRoleProvider();
				Hashtable cfg = new Hashtable();
				cfg["roleDnPrefix"] = "cn=";
				cfg["roleDnSuffix"] = ",o=roles";
				provider.SetConfigData(cfg);
				provider.CreateRole(c, "Ops", "Admin");
				provider.CreateRole(c, "Ops", "Viewer");
				provider.AddRoleMembers(c, new[] { "ivan" }, "Ops", "Admin");
				Assert.Equal(new[] { "ivan" }, provider.GetRoleMembers(c, "Ops", "Admin"));
				Assert.Equal(new[] { "Admin", "Viewer" }, provider.GetAllRoles(c, "Ops"));
				Assert.Equal(new[] { "Ops" }, provider.GetAllRoleContexts(c));
				Assert.True(provider.RoleContextExists(c, "Ops") && !provider.RoleContextExists(c, "Dev"));

				RoleProvider.SetActive(c, "IBM.Taltavel.AccessManager.Net.GroupRoleProvider", "Ops");
				AccessManagerPrincipal ivan = new AccessManagerPrincipal(new AccessManagerIdentity(new Creds("ivan")));
				Assert.True(ivan.IsInRole("Admin"));
				// With an empty context name, the active provider answers for Ops, the context
				// passed to SetActive.
				Assert.Equal(new[] { "Admin", "Viewer" }, RoleProvider.Active.GetAllRoles(c, ""));
				Assert.False(ivan.IsInRole("Viewer"));
				Assert.Equal(new[] { "Admin" }, provider.GetUserRoles(c, new Creds("ivan"), "Ops"));
				Assert.Throws<AccessManagerException>(() => provider.CreateRole(c, "Ops", "Admin"));
				Assert.Throws<AccessManagerException>(() =>
					RoleProvider.SetActive(c, "IBM.Taltavel.AccessManager.Net.GroupRoleProvider", "Dev"));
				provider.RemoveRoleMembers(c, new[] { "ivan" }, "Ops", "Admin");
				// Once ivan is removed, a fresh Creds for him no longer holds the role.
				Assert.False(RoleProvider.Active.IsUserInRole(new Creds("ivan"), "Admin"));
				provider.DeleteRole(c, "Ops", "Viewer");
				// Deleting a role that is already gone throws.
				Assert.Throws<AccessManagerException>(() => provider.DeleteRole(c, "Ops", "Viewer"));
				// Sets the default provider back for later tests.
				RoleProvider.SetActive("IBM.Taltavel.AccessManager.Net.AuthorizationRoleProvider");
			}
		}

		[Fact]
		public void TrustedWindowsDomainsList()
		{
			using (Store store = new Store())
			{
				AdminContext c = store.Ctx;
				store.InitAzn();
				// CORP is listed and gets the trust ACL on its object, while LAB is only listed;
				// IsTrusted holds for CORP alone, so a listed domain without the ACL isn't
				// trusted.
				TrustWithAcl(c, "CORP");
				TrustedWindowsDomains.AddTrust(c, "LAB");
				Assert.Equal(new[] { "CORP", "LAB" }, TrustedWindowsDomains.List(c));
				Assert.True(TrustedWindowsDomains.IsTrusted("CORP"));
				Assert.False(TrustedWindowsDomains.IsTrusted("LAB"));
				Assert.False(TrustedWindowsDomains.IsTrusted("EVIL"));
				// A duplicate add, a second removal and an empty domain name each throw.
				Assert.Throws<AccessManagerException>(() => TrustedWindowsDomains.AddTrust(c, "CORP"));
				TrustedWindowsDomains.RemoveTrust(c, "LAB");
				Assert.Throws<AccessManagerException>(() => TrustedWindowsDomains.RemoveTrust(c, "LAB"));
				Assert.Throws<AccessManagerException>(() => TrustedWindowsDomains.AddTrust(c, ""));
			}
		}

		/// <summary>
		/// Adds the domain, creates the shared trust ACL once with unauthenticated [AMNET]t, and
		/// attaches it at /AMNET/TrustedWindowsDomains/&lt;domain&gt;.
		/// </summary>
		private static void TrustWithAcl(AdminContext c, string domain)
		{
			TrustedWindowsDomains.AddTrust(c, domain);
			if (!Acl.Exists(c, "trust"))
			{
				Acl.Create(c, "trust");
				new Acl(c, "trust").SetUnauth(c, "[AMNET]t");
			}
			new ProtObj(c, "/AMNET/TrustedWindowsDomains/" + domain).AttachAcl(c, "trust");
		}

		/// <summary>
		/// libc calls that set the effective and filesystem user ids; seteuid returns 0 on success.
		/// </summary>
		[DllImport("libc")]
		private static extern int seteuid(int uid);

		[DllImport("libc")]
		private static extern int setfsuid(int uid);

		[Fact]
		public void IdentityFromTheWindowsLogin()
		{
			// id -u prints nothing on stdout for an unknown account, so the local account
			// CORP\alice is created with no home directory and no login shell; --badname lets
			// useradd take the backslash.
			if (Run("id", "-u 'CORP\\alice'") == "")
			{
				Run("useradd", "-M -s /usr/sbin/nologin --badname 'CORP\\alice'");
			}
			int uid = int.Parse(Run("id", "-u 'CORP\\alice'"));
			using (Store store = new Store())
			{
				AdminContext c = store.Ctx;
				store.InitAzn();
				MakeUser(c, "alice@CORP", "staff");
				// From here the process runs as CORP\alice, whose login the identity below is read
				// from.
				Assert.Equal(0, seteuid(uid));
				// Files are still read as root, so the stand-ins load wherever the checkout lies.
				setfsuid(0);
				try
				{
					// Before CORP is trusted, an identity from the login throws
					// AccessManagerException; once trusted it maps to alice@CORP with her groups;
					// after the user is deleted it throws AznException.
					Assert.Throws<AccessManagerException>(() => new AccessManagerIdentity());
					TrustWithAcl(c, "CORP");
					AccessManagerIdentity id = new AccessManagerIdentity();
					Assert.Equal("alice@CORP", id.Name);
					Assert.True(id.Creds.ContainsGroup("staff"));
					User.Delete(c, "alice@CORP", true);
					Assert.Throws<AznException>(() => new AccessManagerIdentity());
				}
				finally
				{
					// Switching back to root lets Store disposal and later tests run with the
					// original rights.
					seteuid(0);
				}
			}
		}

		/// <summary>
		/// Runs a program without a shell and returns its trimmed stdout; reading to the end before
		/// WaitForExit keeps a full pipe from blocking the child.
		/// </summary>
		private static string Run(string file, string args)
		{
			ProcessStartInfo psi = new ProcessStartInfo(file, args);
			psi.RedirectStandardOutput = true;
			psi.UseShellExecute = false;
			using (Process p = Process.Start(psi))
			{
				string output = p.StandardOutput.ReadToEnd().Trim();
				p.WaitForExit();
				return output;
			}
		}
	}
}
