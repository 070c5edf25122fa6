/*
 * Covers sessions and user administration: logging in through AdminContext with a password or an
 * AdminIdentity, session timeout, the blocking AdminContextPool, and the lifecycles of users,
 * groups, ACLs and protected objects. Each test opens its own Store and does setup through
 * store.Ctx. Some tests then open further contexts as other users to prove that a password, an
 * account flag or a domain setting took effect. Failures are expected as AdminException, except a
 * bad AdminIdentity login, which raises AccessManagerException.
 */
using System;
using System.Threading;
using IBM.Taltavel.AccessManager.Admin;
using IBM.Taltavel.AccessManager.Core;
using Xunit;

namespace IBM.Taltavel.AccessManager.Tests
{
	public class AdminTests
	{
		[Fact]
		public void SessionsLoginTimeOutAndFailures()
		{
			using (Store store = new Store())
			{
				// alice's password is used below to open her own session in the Default domain.
				User.Create(store.Ctx, "alice", "cn=alice", "alice", "a", "alice-pw1", false, false);
				using (AdminContext alice = new AdminContext("alice", "alice-pw1", "Default"))
				{
					// alice's own session can list her.
					Assert.Single(User.List(alice, "alice", 0));
				}
				// The two-argument form gives no domain; a wrong password throws, and the first
				// response item is typed as an error.
				AdminException e = Assert.Throws<AdminException>(() => new AdminContext("alice", "wrong"));
				Assert.Equal(AdminConstants.IVADMIN_RESPONSE_ERROR, e.GetResponseItems()[0].Type);
				// Marking the account invalid makes the same correct password fail.
				new User(store.Ctx, "alice").SetAccountValid(store.Ctx, false);
				Assert.Throws<AdminException>(() => new AdminContext("alice", "alice-pw1"));

				// Store.Password is the sec_master password the Store was set up with.
				AdminContext fromIdentity = new AdminContext(new AdminIdentity("sec_master", Store.Password));
				// With a timeout of 1 the next call still works, but the call after an idle sleep
				// of 2100 ms must fail with a message containing "timed out".
				fromIdentity.SetTimeOut(1);
				Assert.Single(User.List(fromIdentity, "sec_master", 0));
				Thread.Sleep(2100);
				e = Assert.Throws<AdminException>(() => User.List(fromIdentity, "*", 0));
				Assert.Contains("timed out", e.Message);
				// A bad password through AdminIdentity raises AccessManagerException, not
				// AdminException.
				Assert.Throws<AccessManagerException>(() => new AdminContext(new AdminIdentity("sec_master", "bad")));
			}
		}

		[Fact]
		public void PoolGrabWaitsForAReturn()
		{
			// The pool holds one sec_master context, so a second Grab blocks while that context is
			// out.
			using (Store store = new Store())
			using (AdminContextPool pool = new AdminContextPool(1, "sec_master", Store.Password))
			{
				// GetCallStack(0) records who grabbed slot 0: it contains this test's method name
				// while the context is held and is null once it is returned.
				AdminContextPoolElt held = pool.GrabContext();
				Assert.Equal(0, pool.FreeContexts);
				Assert.Contains("PoolGrabWaitsForAReturn", pool.GetCallStack(0));
				// The returner frees the held context after 300 ms; the Grab on the main thread
				// blocks until then and gets the same slot, index 0.
				Thread returner = new Thread(() => { Thread.Sleep(300); pool.ReturnContext(held); });
				returner.Start();
				AdminContextPoolElt next = pool.GrabContext();
				Assert.Equal(0, next.PoolIndex);
				Assert.Single(User.List(next.Context, "sec_master", 0));
				pool.ReturnContext(next);
				// Returning a context that is already back in the pool throws.
				Assert.Throws<AdminException>(() => pool.ReturnContext(next));
				Assert.Null(pool.GetCallStack(0));

				// A grabber still waiting when the pool is disposed is refused.
				pool.GrabContext();
				// The grab just above takes the only context and never returns it, so the waiter's
				// Grab blocks until the pool is disposed.
				Exception refused = null;
				// Record.Exception captures what the waiter's Grab throws so the main thread can
				// assert on it after Join.
				Thread waiter = new Thread(() => refused = Record.Exception(() => pool.GrabContext()));
				// As a background thread, the waiter can't keep the test process alive if its Grab
				// never returns.
				waiter.IsBackground = true;
				waiter.Start();
				// The pause gives the waiter time to reach Grab before Dispose runs.
				Thread.Sleep(300);
				pool.Dispose();
				// Join bounds the wait at 5 s; the using block then disposes the pool a second
				// time, which must not throw.
				Assert.True(waiter.Join(5000));
				Assert.IsType<AdminException>(refused);
			}
		}

		[Fact]
		public void UsersLifecycle()
		{
			using (Store store = new Store())
			{
				AdminContext c = store.Ctx;
				User.Create(c, "bob", "cn=bob,o=corp", "Bob", "Builder", "bob-pass1", true, false);
				User bob = new User(c, "bob");
				Assert.Equal("cn=bob,o=corp", bob.GetDN(c));
				Assert.Equal("Bob", bob.GetCN(c));
				Assert.Equal("Builder", bob.GetSN(c));
				Assert.True(bob.IsSsoUser(c) && bob.IsAccountValid(c) && bob.IsPasswordValid(c));
				bob.SetDescription(c, "builds");
				bob.SetSsoUser(c, false);
				bob.SetPasswordValid(c, false);
				Assert.Equal("builds", bob.GetDescription(c));
				Assert.False(bob.IsSsoUser(c) || bob.IsPasswordValid(c));
				bob.SetPassword(c, "new-pass2");
				// Opening and disposing a session with new-pass2 proves the new password took
				// effect.
				new AdminContext("bob", "new-pass2").Dispose();

				Group.Create(c, "builders", "cn=builders", "builders", null);
				new Group(c, "builders").AddMembers(c, new[] { "bob" });
				Assert.Equal(new[] { "builders" }, bob.GetGroups(c));
				Assert.True(bob.IsMember(c, "builders"));

				User.Create(c, "bea", "cn=bea", "Bea", "B", "x", false, true);
				// Pattern lists come back in name order, bea before bob although bob was created
				// first; a count argument of 0 returns every match, while 1 cuts the list to one
				// entry.
				Assert.Equal(new[] { "bea", "bob" }, User.List(c, "b*", 0));
				Assert.Single(User.List(c, "*", 1));

				// A duplicate id is refused, and so is carl's "short" password, although bea's "x"
				// was accepted with different flags.
				Assert.Throws<AdminException>(() => User.Create(c, "bob", "cn=other", "B", "B", "bob-pass1", false, false));
				Assert.Throws<AdminException>(() => User.Create(c, "carl", "cn=carl", "C", "C", "short", false, false));

				// After Delete with false, Import by DN brings bob back but without his group
				// membership; after Delete with true there is nothing left to import.
				User.Delete(c, "bob", false);
				Assert.False(User.Exists(c, "bob"));
				User.Import(c, "bob", "cn=bob,o=corp", false);
				Assert.True(User.Exists(c, "bob"));
				Assert.Empty(new User(c, "bob").GetGroups(c));
				User.Delete(c, "bob", true);
				Assert.Throws<AdminException>(() => User.Import(c, "bob", "cn=bob,o=corp", false));
				Assert.Throws<AdminException>(() => new User(c, "bob"));
			}
		}

		[Fact]
		public void GroupsLifecycle()
		{
			using (Store store = new Store())
			{
				AdminContext c = store.Ctx;
				User.Create(c, "u1", "cn=u1", "u1", "u1", "password1", false, false);
				User.Create(c, "u2", "cn=u2", "u2", "u2", "password2", false, false);
				// The group is created with a null description, which SetDescription then fills
				// in.
				Group.Create(c, "staff", "cn=staff,o=corp", "Staff", null);
				Group staff = new Group(c, "staff");
				staff.SetDescription(c, "all staff");
				Assert.Equal("cn=staff,o=corp", staff.GetDN(c));
				Assert.Equal("Staff", staff.GetCN(c));
				Assert.Equal("all staff", staff.GetDescription(c));
				staff.AddMembers(c, new[] { "u1", "u2" });
				Assert.Equal(new[] { "u1", "u2" }, staff.GetMembers(c));
				staff.RemoveMembers(c, new[] { "u1" });
				Assert.False(staff.IsMember(c, "u1"));
				Assert.True(staff.IsMember(c, "u2"));
				// Adding a user who is already a member, adding an unknown user and removing a
				// non-member each throw.
				Assert.Throws<AdminException>(() => staff.AddMembers(c, new[] { "u2" }));
				Assert.Throws<AdminException>(() => staff.AddMembers(c, new[] { "nobody" }));
				Assert.Throws<AdminException>(() => staff.RemoveMembers(c, new[] { "u1" }));

				Group.Create(c, "sales", "cn=sales", "Sales", null);
				// Pattern lists of groups come back in name order.
				Assert.Equal(new[] { "sales", "staff" }, Group.ListGroups(c, "s*", 0));
				Assert.Throws<AdminException>(() => Group.Create(c, "staff", "cn=x", "x", null));
				// As with users, a group deleted with false can be imported again, with no
				// members; after Delete with true it can't be opened.
				Group.Delete(c, "staff", false);
				Assert.False(Group.Exists(c, "staff"));
				Group.Import(c, "staff", "cn=staff,o=corp", null);
				Assert.Empty(new Group(c, "staff").GetMembers(c));
				Group.Delete(c, "staff", true);
				Assert.Throws<AdminException>(() => new Group(c, "staff"));
			}
		}

		[Fact]
		public void AclEntries()
		{
			using (Store store = new Store())
			{
				AdminContext c = store.Ctx;
				User.Create(c, "ann", "cn=ann", "ann", "ann", "password1", false, false);
				Group.Create(c, "team", "cn=team", "team", null);
				Acl.Create(c, "app-acl");
				Acl acl = new Acl(c, "app-acl");
				// "Tr[AMNET]m" grants T and r plus the m action from the AMNET group; the bracket
				// names an action group.
				acl.SetUser(c, "ann", "Tr[AMNET]m");
				acl.SetGroup(c, "team", "T");
				acl.SetAnyOther(c, "r");
				// An empty string is an entry that grants nothing, distinct from having no entry:
				// it reads back as "" until removed, after which the getters return null.
				acl.SetUnauth(c, "");
				Assert.Equal("Tr[AMNET]m", acl.GetUser(c, "ann"));
				Assert.Equal(new[] { "ann" }, acl.GetUsers(c));
				Assert.Equal(new[] { "team" }, acl.GetGroups(c));
				Assert.Equal("T", acl.GetGroup(c, "team"));
				Assert.Equal("r", acl.GetAnyOther(c));
				Assert.Equal("", acl.GetUnauth(c));
				acl.RemoveUser(c, "ann");
				acl.RemoveGroup(c, "team");
				acl.RemoveAnyOther(c);
				acl.RemoveUnauth(c);
				Assert.Null(acl.GetUser(c, "ann"));
				Assert.Null(acl.GetAnyOther(c));
				Assert.Empty(acl.GetGroups(c));
				// Removing an absent user, setting an unknown user and creating an existing ACL
				// each throw.
				Assert.Throws<AdminException>(() => acl.RemoveUser(c, "ann"));
				Assert.Throws<AdminException>(() => acl.SetUser(c, "nobody", "r"));
				Assert.Throws<AdminException>(() => Acl.Create(c, "app-acl"));
				Assert.Equal(new[] { "app-acl" }, Acl.List(c));
				Acl.Delete(c, "app-acl");
				Assert.False(Acl.Exists(c, "app-acl"));
			}
		}

		[Fact]
		public void ProtectedObjectsInheritAndHoldAttributes()
		{
			using (Store store = new Store())
			{
				AdminContext c = store.Ctx;
				// Creates the object space rooted at /App as an application container.
				ObjectSpace.Create(c, "/App", AdminConstants.IVADMIN_PROTOBJ_TYPE__APP_CONTAINER, "apps");
				Assert.Equal(new[] { "/App" }, ObjectSpace.List(c));
				// Creating the leaf also creates /App/shop, while a name never created doesn't
				// exist.
				ProtObj.Create(c, "/App/shop/cart", AdminConstants.IVADMIN_PROTOBJ_TYPE__APP_LEAF, "the cart");
				Assert.True(ProtObj.Exists(c, "/App/shop"));
				Assert.False(ProtObj.Exists(c, "/App/none"));
				// List returns only direct children, and a trailing slash on the parent is
				// accepted.
				Assert.Equal(new[] { "/App/shop" }, ProtObj.List(c, "/App"));
				Assert.Equal(new[] { "/App/shop/cart" }, ProtObj.List(c, "/App/shop/"));

				Acl.Create(c, "top");
				ProtObj app = new ProtObj(c, "/App");
				// The ACL is attached at /App only: the cart has no ACL of its own, inherits top
				// as its effective ACL, and top can't be deleted while attached.
				app.AttachAcl(c, "top");
				ProtObj cart = ProtObj.Get(c, "/App/shop/cart");
				Assert.Null(cart.GetAclId(c));
				Assert.Equal("top", cart.GetEffectiveAclId(c));
				Assert.Equal("the cart", cart.GetDescription(c));
				Assert.Equal(AdminConstants.IVADMIN_PROTOBJ_TYPE__APP_LEAF, cart.GetObjectType(c));
				Assert.True(cart.GetPolicyAttachable(c));
				Assert.Null(cart.GetPopId(c));
				Assert.Null(cart.GetEffectiveAuthzRuleId(c));
				Assert.Throws<AdminException>(() => Acl.Delete(c, "top"));
				Assert.Throws<AdminException>(() => cart.AttachAcl(c, "missing"));
				// With the ACL detached from /App there is nothing left to inherit, so the
				// effective ACL is null.
				app.DetachAcl(c);
				Assert.Null(cart.GetEffectiveAclId(c));

				// Attributes are multi-valued: setting color twice keeps both values in the order
				// set, and attribute names come back in name order.
				cart.SetAttribute(c, "inject_iv_user", "true");
				cart.SetAttribute(c, "color", "red");
				cart.SetAttribute(c, "color", "blue");
				Assert.Equal(new[] { "color", "inject_iv_user" }, cart.GetAttributes(c));
				Assert.Equal(new[] { "red", "blue" }, cart.GetAttributeValues(c, "color"));
				// DeleteAttribute removes one value; DeleteAttributes removes the name, after
				// which its values are null and a second removal throws.
				cart.DeleteAttribute(c, "color", "red");
				Assert.Equal(new[] { "blue" }, cart.GetAttributeValues(c, "color"));
				cart.DeleteAttributes(c, "color");
				Assert.Null(cart.GetAttributeValues(c, "color"));
				Assert.Throws<AdminException>(() => cart.DeleteAttributes(c, "color"));

				ProtObj.Delete(c, "/App/shop/cart");
				Assert.Throws<AdminException>(() => ProtObj.Delete(c, "/App/shop/cart"));
				// The object space can be deleted while /App/shop still exists under it.
				ObjectSpace.Delete(c, "/App");
				Assert.Empty(ObjectSpace.List(c));
			}
		}
	}
}
