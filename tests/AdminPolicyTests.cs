/*
 * Exercises the policy side of the admin API: actions and action groups, POPs with time-of-week
 * and IP rules, authorization rules, SSO resources and credentials, domains and server
 * configuration. Each test builds its own Store, works through the AdminContext in store.Ctx, and
 * disposes the Store at the end. Objects are created through static methods, read back through
 * instance getters, and checked to raise AdminException on duplicates, unknown names and deletions
 * while in use. Objects that can hang off a protected object (POPs, rules) must be detached before
 * their Delete succeeds.
 */
using System;
using IBM.Taltavel.AccessManager.Admin;
using IBM.Taltavel.AccessManager.Core;
using Xunit;
using Action = IBM.Taltavel.AccessManager.Admin.Action;

namespace IBM.Taltavel.AccessManager.Tests
{
	public class AdminPolicyTests
	{
		[Fact]
		public void ActionsAndActionGroups()
		{
			using (Store store = new Store())
			{
				AdminContext c = store.Ctx;
				Action.Create(c, "k", "kick", "Custom");
				Action k = new Action(c, "k");
				Assert.Equal("kick", k.GetDescription(c));
				Assert.Equal("Custom", k.GetType(c));
				Assert.Equal("k", Action.List(c)[0].Id);
				Action.CreateGroup(c, "AMNET");
				Action.CreateInGroup(c, "m", "manage", "AMNET", "AMNET");
				Action.CreateInGroup(c, "p", "proxy", "AMNET", "AMNET");
				// GroupList includes a group named "primary" that this test never creates, listed
				// after the new AMNET group.
				Assert.Equal(new[] { "AMNET", "primary" }, Action.GroupList(c));
				Action[] amnet = Action.ListInGroup(c, "AMNET");
				// ListInGroup returns m before p, and each entry carries the name of its group.
				Assert.Equal("m,p", amnet[0].Id + "," + amnet[1].Id);
				Assert.Equal("AMNET", amnet[1].GroupName);
				Assert.Equal("proxy/AMNET", amnet[1].GetDescription(c) + "/" + amnet[1].GetType(c));
				// Exists is scoped to a group: k was made with Create outside any group, so
				// looking it up in AMNET is false.
				Assert.False(Action.Exists(c, "AMNET", "k"));
				// Reusing id m in the same group is refused, and so is an id longer than one
				// character.
				Assert.Throws<AdminException>(() => Action.CreateInGroup(c, "m", "again", "AMNET", "AMNET"));
				Assert.Throws<AdminException>(() => Action.Create(c, "long", "not one letter", "Custom"));
				// Removing m leaves one action; once the whole group is deleted, listing it throws
				// rather than returning an empty array.
				Action.DeleteFromGroup(c, "m", "AMNET");
				Assert.Single(Action.ListInGroup(c, "AMNET"));
				Action.DeleteGroup(c, "AMNET");
				Assert.Throws<AdminException>(() => Action.ListInGroup(c, "AMNET"));
				// k was the only ungrouped action, so the plain list is empty again.
				Action.Delete(c, "k");
				Assert.Empty(Action.List(c));
			}
		}

		[Fact]
		public void PopsWithIPAuthAndFind()
		{
			using (Store store = new Store())
			{
				AdminContext c = store.Ctx;
				POP.Create(c, "office");
				POP pop = new POP(c, "office");
				pop.SetDescription(c, "office hours");
				// Weekdays from 540 to 1050 minutes after midnight, which is 09:00 to 17:30, with
				// times read as UTC.
				TimeOfWeek tow = new TimeOfWeek();
				tow.DaysBitmap = AdminConstants.IVADMIN_TOD_WEEKDAY;
				tow.StartMinutesSinceMidnight = 540;
				tow.EndMinutesSinceMidnight = 1050;
				tow.TimeReference = AdminConstants.IVADMIN_TIME_UTC;
				pop.SetTimeOfWeek(c, tow);
				pop.SetAnyOtherNetwork(c, 2);
				pop.SetWarningMode(c, true);
				// The two audit flags are OR-ed into one level, which reads back as 6.
				pop.SetAuditLevel(c, AdminConstants.IVADMIN_AUDIT_DENY | AdminConstants.IVADMIN_AUDIT_ERROR);
				// The level is set from a constant but read back as the string "privacy"; an
				// unknown name such as "secret" is refused.
				pop.SetQualityOfProtection(c, AdminConstants.IVADMIN_QOP_PRIVACY);
				Assert.Equal("office hours", pop.GetDescription(c));
				Assert.True(tow.Equals(pop.GetTimeOfWeek(c)));
				Assert.Equal(2, pop.GetAnyOtherNetwork(c));
				Assert.True(pop.GetWarningMode(c));
				Assert.Equal(6, pop.GetAuditLevel(c));
				Assert.Equal("privacy", pop.GetQualityOfProtection(c));
				Assert.Throws<AdminException>(() => pop.SetQualityOfProtection(c, "secret"));

				// An IPAuth pairs a network and netmask with an authentication level; addresses
				// are 32-bit values whose most significant byte is the first dotted-decimal octet.
				IPAuth lan = new IPAuth();
				lan.Network.Network.Address = 0xC0A80000;
				lan.Network.Netmask.Address = 0xFFFF0000;
				lan.AuthnLevel = 1;
				pop.SetIPAuth(c, lan);
				IPNetwork banned = new IPNetwork();
				banned.Network.Address = 0x0A090000;
				banned.Netmask.Address = 0xFFFFFF00;
				// The forbidden network is listed among the IPAuth entries; the test expects it at
				// index 0, ahead of the LAN entry, and compares only its Network part.
				pop.SetIPAuthForbidden(c, banned);
				IPAuth[] entries = pop.ListIPAuth(c);
				Assert.Equal(2, entries.Length);
				Assert.True(entries[1].Equals(lan));
				Assert.True(entries[0].Network.Equals(banned));
				// Removing by network leaves only the LAN entry; removing the same network again
				// throws.
				pop.RemoveIPAuth(c, banned);
				Assert.Single(pop.ListIPAuth(c));
				Assert.Throws<AdminException>(() => pop.RemoveIPAuth(c, banned));

				// Creating /Shop/till also brings /Shop into being so the POP can be attached to
				// the parent. Find reports only where the POP is attached directly, while the
				// child sees it as its effective POP through inheritance.
				ProtObj.Create(c, "/Shop/till", 0, "till");
				new ProtObj(c, "/Shop").AttachPop(c, "office");
				Assert.Equal(new[] { "/Shop" }, pop.Find(c));
				Assert.Equal("office", ProtObj.Get(c, "/Shop/till").GetEffectivePopId(c));
				// A POP still attached can't be deleted; detaching it from /Shop first lets Delete
				// succeed.
				Assert.Throws<AdminException>(() => POP.Delete(c, "office"));
				new ProtObj(c, "/Shop").DetachPop(c);
				POP.Delete(c, "office");
				Assert.Empty(POP.List(c));
				Assert.False(POP.Exists(c, "office"));
			}
		}

		[Fact]
		public void AuthorizationRules()
		{
			using (Store store = new Store())
			{
				AdminContext c = store.Ctx;
				// Arguments are id, description, rule text and fail reason; the setters below
				// replace the description and reason but leave the text.
				AuthzRule.Create(c, "weekdays", "only on weekdays", "<xsl:if test='x'>!TRUE!</xsl:if>", "not today");
				AuthzRule rule = new AuthzRule(c, "weekdays");
				rule.SetDescription(c, "weekdays only");
				rule.SetFailReason(c, "come back monday");
				Assert.Equal("weekdays only", rule.GetDescription(c));
				Assert.Equal("<xsl:if test='x'>!TRUE!</xsl:if>", rule.GetRuleText(c));
				Assert.Equal("come back monday", rule.GetFailReason(c));
				// An empty rule text is refused.
				Assert.Throws<AdminException>(() => rule.SetRuleText(c, ""));
				// A protected object can be created with a null description.
				ProtObj.Create(c, "/Rules/obj", 0, null);
				ProtObj obj = new ProtObj(c, "/Rules/obj");
				// While the rule is attached, Delete throws; after detaching it is still listed
				// and can be deleted.
				obj.AttachAuthzRule(c, "weekdays");
				Assert.Equal("weekdays", obj.GetAuthzRuleId(c));
				Assert.Throws<AdminException>(() => AuthzRule.Delete(c, "weekdays"));
				obj.DetachAuthzRule(c);
				Assert.Equal(new[] { "weekdays" }, AuthzRule.List(c));
				AuthzRule.Delete(c, "weekdays");
				Assert.False(AuthzRule.Exists(c, "weekdays"));
			}
		}

		[Fact]
		public void SsoResourcesAndCredentials()
		{
			using (Store store = new Store())
			{
				AdminContext c = store.Ctx;
				// Creates sam so that credentials can be keyed by his id.
				User.Create(c, "sam", "cn=sam", "sam", "sam", "password1", true, false);
				SsoResource.Create(c, "mail", "the mail server");
				SsoResource.Create(c, "wiki", "the wiki");
				Assert.Equal(new[] { "mail", "wiki" }, SsoResource.List(c));
				Assert.Equal("the wiki", new SsoResource(c, "wiki").GetDescription(c));
				// Arguments are resource, user, SSO user name and SSO password; Set replaces the
				// last two together.
				SsoCred.Create(c, "mail", "sam", "sam.mail", "mail-pw");
				SsoCred.Create(c, "wiki", "sam", "sam.wiki", "wiki-pw");
				SsoCred mail = new SsoCred(c, "mail", "sam");
				mail.Set(c, "samuel", "new-pw");
				Assert.Equal("samuel", mail.GetSsoUser(c));
				Assert.Equal("new-pw", mail.GetSsoPassword(c));
				SsoCred[] creds = SsoCred.List(c, "sam");
				// Credentials list per user, mail before wiki.
				Assert.Equal("mail,wiki", creds[0].Target + "," + creds[1].Target);
				// A credential for a resource that doesn't exist is refused.
				Assert.Throws<AdminException>(() => SsoCred.Create(c, "none", "sam", "x", "y"));
				SsoCred.Delete(c, "mail", "sam");
				Assert.False(SsoCred.Exists(c, "mail", "sam"));
				// Deleting the wiki resource also drops sam's wiki credential, so with mail
				// already gone his list is empty, and opening the deleted resource throws.
				SsoResource.Delete(c, "wiki");
				Assert.Empty(SsoCred.List(c, "sam"));
				Assert.Throws<AdminException>(() => new SsoResource(c, "wiki"));
			}
		}

		[Fact]
		public void DomainsAndDomainLogin()
		{
			using (Store store = new Store())
			{
				AdminContext c = store.Ctx;
				// Create names an admin and password for the domain; that admin can then log in to
				// this domain and no other.
				Domain.Create(c, "Sales", "sales_admin", "sales-pw1", "the sales domain");
				// The static setter replaces the description given at creation.
				Domain.SetDescription(c, "Sales", "sales");
				Domain sales = new Domain(c, "Sales");
				Assert.Equal("Sales", sales.Name);
				Assert.Equal("sales", sales.Description);
				// The domain list holds Default alongside the new Sales domain.
				Assert.Equal(new[] { "Default", "Sales" }, Domain.List(c));
				using (AdminContext admin = new AdminContext("sales_admin", "sales-pw1", "Sales"))
				{
					Assert.True(Domain.Exists(admin, "Sales"));
				}
				// A wrong password, another existing domain (Apac) and an unknown domain each make
				// the login throw.
				Assert.Throws<AdminException>(() => new AdminContext("sales_admin", "wrong", "Sales"));
				Domain.Create(c, "Apac", "apac_admin", "apac-pw1", null);
				Assert.Throws<AdminException>(() => new AdminContext("sales_admin", "sales-pw1", "Apac"));
				Assert.Throws<AdminException>(() => new AdminContext("sales_admin", "sales-pw1", "Nowhere"));
				Assert.Throws<AdminException>(() => Domain.Create(c, "Sales", "x", "y", null));
				// Sales can be deleted, but deleting Default is refused.
				Domain.Delete(c, "Sales", true);
				Assert.False(Domain.Exists(c, "Sales"));
				Assert.Throws<AdminException>(() => Domain.Delete(c, "Default", false));
			}
		}

		[Fact]
		public void ServersStandIn()
		{
			using (Store store = new Store())
			{
				AdminContext c = store.Ctx;
				// Configuring with name "amnet" and host "host1" registers a server that is
				// addressed below as "amnet-host1".
				Server.ConfigureServer(c, "app.conf", "/keys", "amnet", "host1", Server.RemoteMode, "pw", true, 7135, false, 0, 0);
				Server.Replicate(c, "amnet-host1");
				// PerformTask answers with one line of the form "<server>: <task> done".
				Assert.Equal(new[] { "amnet-host1: list done" }, Server.PerformTask(c, "amnet-host1", "list"));
				// Replicating to a server that was never configured throws.
				Assert.Throws<AdminException>(() => Server.Replicate(c, "other-host"));
				Server.UnconfigureServer(c, "app.conf", "amnet", "host1");
				// After unconfiguring, the server name is unknown again, so a task on it throws.
				Assert.Throws<AdminException>(() => Server.PerformTask(c, "amnet-host1", "list"));
			}
		}
	}
}
