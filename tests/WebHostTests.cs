/*
 * Each test starts the example web app with one authenticator module and a settings string, sends
 * requests carrying WebSEAL-style iv-* headers, and checks the status code, the lines the page
 * writes back (user, principal type, IsInRole result) and the host's trace log. Tests that read
 * policy themselves point PDADMIN_STORE at the host's deployed policy.db before opening an
 * AdminContext or initialising AznClient. The session cache test depends on real time, with its
 * sleeps sized against the idle time-out and lifetime in its settings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using IBM.Taltavel.AccessManager.Admin;
using IBM.Taltavel.AccessManager.Azn;
using Xunit;

namespace IBM.Taltavel.AccessManager.Tests
{
	public class WebHostTests
	{
		private const string Module = "AccessManagerAuthenticator";
		private const string Lite = "AccessManagerAuthenticatorLite";

		[Fact]
		public void AuthenticatorTrustChecksIdentityAndSessionCache()
		{
			// Trust here needs the HTTP_IV_GROUPS header, a last Via hop of webseal1 or webseal2,
			// and Basic credentials for bind_user; allowUnauthenticated lets the unauthenticated
			// identity in, and the one-second stats intervals get the stats lines into the trace
			// while the test runs.
			using (WebHost host = new WebHost(Module, "checkAccessManagerHeaders=HTTP_IV_GROUPS;viaRecipients=webseal1, webseal2;"
				+ "bindUser=bind_user;bindCacheLifetime=60;allowUnauthenticated=true;defaultDocument=Default.aspx;"
				+ "sessionCacheEnabled=true;sessionIdHeader=HTTP_IV_SESSION;sessionCacheEntryIdleTimeout=4;"
				+ "sessionCacheEntryLifetime=8;sessionCacheStatsInterval=1;statsInterval=1;adminContextPoolStatsInterval=1"))
			{
				string bind = WebHost.Basic("bind_user", "bind-pass1");
				Response ok = host.Get("/Default.aspx", "iv-user", "carol", "iv-groups", "\"x\"", "Via", "1.1 webseal1", "Authorization", bind);
				Assert.Equal(200, ok.Status);
				Assert.Contains("user: carol", ok.Body);
				Assert.Contains("principal: IBM.Taltavel.AccessManager.Net.AccessManagerPrincipal", ok.Body);
				Assert.Contains("IsInRole(Manager): True", ok.Body);
				// Same iv-groups value as carol but a different answer, so the Manager role comes
				// from policy and not from the header.
				Assert.Contains("IsInRole(Manager): False", host.Get("/Default.aspx", "iv-user", "dan", "iv-groups", "x", "Via", "1.1 webseal1", "Authorization", bind).Body);

				// Trust: the last Via endpoint, the expected headers, the bind password.
				Assert.Equal(200, host.Get("/Default.aspx", "iv-user", "carol", "iv-groups", "x", "Via", "1.1 evil, 1.1 webseal2", "Authorization", bind).Status);
				// Only the last Via entry is checked: webseal1 listed first does not help when
				// evil is last.
				Assert.Equal(401, host.Get("/Default.aspx", "iv-user", "carol", "iv-groups", "x", "Via", "1.1 webseal1, 1.1 evil", "Authorization", bind).Status);
				Assert.Equal(401, host.Get("/Default.aspx", "iv-user", "carol", "iv-groups", "x", "Authorization", bind).Status);
				Assert.Equal(401, host.Get("/Default.aspx", "iv-user", "carol", "Via", "1.1 webseal1", "Authorization", bind).Status);
				// iv-groups-segments satisfies the header check in place of iv-groups.
				Assert.Equal(200, host.Get("/Default.aspx", "iv-user", "carol", "iv-groups-segments", "1", "Via", "1.1 webseal1", "Authorization", bind).Status);
				Assert.Equal(401, host.Get("/Default.aspx", "iv-user", "carol", "iv-groups", "x", "Via", "1.1 webseal1", "Authorization", WebHost.Basic("bind_user", "wrong")).Status);
				Assert.Equal(401, host.Get("/Default.aspx", "iv-user", "carol", "iv-groups", "x", "Via", "1.1 webseal1").Status);

				// Identity forms: unauthenticated, segmented, none.
				string[] trusted = { "iv-groups", "x", "Via", "1.1 webseal1", "Authorization", bind };
				Assert.Contains("user: Unauthenticated", host.Get("/Default.aspx", With(trusted, "iv-user", "unauthenticated")).Body);
				// The segment count says how many parts to join in order, so "ca" then "rol" gives
				// carol; with one of two parts present the next request is refused.
				Assert.Contains("user: carol", host.Get("/Default.aspx", With(trusted, "iv-user-segments", "2", "iv-user-1", "ca", "iv-user-2", "rol")).Body);
				Assert.Equal(401, host.Get("/Default.aspx", With(trusted, "iv-user-segments", "2", "iv-user-1", "ca")).Status);
				Assert.Equal(401, host.Get("/Default.aspx", trusted).Status);
				// A name the policy does not know is refused even through the trusted proxy.
				Assert.Equal(401, host.Get("/Default.aspx", With(trusted, "iv-user", "nobody")).Status);

				// The default document for a blank URL (the host itself maps "/" to Default.aspx).
				Response blank = host.Get("/shop/", With(trusted, "iv-user", "carol"));
				// Redirects to defaultDocument appended to the requested directory.
				Assert.Equal(302, blank.Status);
				Assert.EndsWith("/shop/Default.aspx", blank.Location);

				// Session cache: a hit keeps the first principal until the idle time-out removes it.
				Assert.Contains("user: carol", host.Get("/Default.aspx", With(trusted, "iv-user", "carol", "iv-session", "s1")).Body);
				Assert.Contains("user: carol", host.Get("/Default.aspx", With(trusted, "iv-user", "dan", "iv-session", "s1")).Body);
				Assert.Contains("user: carol", host.Get("/Default.aspx", With(trusted, "iv-user", "carol", "iv-session", "s2")).Body);
				// Five one-second waits: s2 is touched each second and stays, while s1 sits idle
				// about 5 s, past the 4 s idle time-out, so s1 is rebuilt for dan.
				for (int i = 0; i < 5; i++)
				{
					Thread.Sleep(1000);
					host.Get("/Default.aspx", With(trusted, "iv-user", "dan", "iv-session", "s2"));
				}
				Assert.Contains("user: dan", host.Get("/Default.aspx", With(trusted, "iv-user", "dan", "iv-session", "s1")).Body);
				// Five more seconds put s2 about 10 s past its creation, beyond the 8 s entry
				// lifetime, so even a busy entry expires and s2 is rebuilt for dan.
				for (int i = 0; i < 5; i++)
				{
					Thread.Sleep(1000);
					host.Get("/Default.aspx", With(trusted, "iv-user", "dan", "iv-session", "s2"));
				}
				Assert.Contains("user: dan", host.Get("/Default.aspx", With(trusted, "iv-user", "dan", "iv-session", "s2")).Body);

				string trace = host.Trace;
				Assert.Contains("Role provider is IBM.Taltavel.AccessManager.Net.AuthorizationRoleProvider, initalised with role context Sales", trace);
				Assert.Contains("Authentication successes: total=", trace);
				Assert.Contains("Session cache hits: total=", trace);
				Assert.Contains("Session cache size = ", trace);
				Assert.Contains("AdminContextPool.Stats pool size: 2", trace);
				// Written by the request whose Via ended in evil.
				Assert.Contains("Last endpoint is not trusted.", trace);
			}
		}

		/// <summary>
		/// Returns a new array, so the shared trusted headers stay unchanged between calls.
		/// </summary>
		private static string[] With(string[] headers, params string[] more)
		{
			string[] all = new string[headers.Length + more.Length];
			headers.CopyTo(all, 0);
			more.CopyTo(all, headers.Length);
			return all;
		}

		[Fact]
		public void AuthenticatorReadsAPacAndFallsThrough()
		{
			// With the PAC identity format, iv-user carries a PAC; fall-through lets a value that
			// is not a PAC still get a 200, with an empty user name.
			using (WebHost host = new WebHost(Module, "identityFormat=access-manager-pac;enableFallThrough=true"))
			{
				// The test's own client must read the policy the host deployed, so the store is
				// switched before AznClient.Initialize and before the PAC is built.
				Environment.SetEnvironmentVariable("PDADMIN_STORE", host.Deploy + "/policy.db");
				string cfg = Path.GetTempFileName();
				File.WriteAllText(cfg, "user = sec_master\npassword = " + Store.Password + "\n");
				AznClient.Initialize(cfg);
				string pac = new Pac(new Creds("carol")).ToString();
				Response r = host.Get("/Default.aspx", "iv-user", pac);
				Assert.Contains("user: carol", r.Body);
				Assert.Contains("IsInRole(Manager): True", r.Body);
				r = host.Get("/Default.aspx", "iv-user", "carol");
				Assert.Equal(200, r.Status);
				Assert.Contains("user: \n", r.Body);
			}
		}

		[Fact]
		public void LiteTakesRolesFromIvGroups()
		{
			// Empty settings: roles come straight from the quoted group names in iv-groups, with
			// AMNET-Sales-Manager giving Manager and Ops/Admin not giving Admin.
			using (WebHost host = new WebHost(Lite, ""))
			{
				Response r = host.Get("/Default.aspx", "iv-user", "carol", "iv-groups", "\"AMNET-Sales-Manager\",\"Ops/Admin\"");
				Assert.Contains("user: carol", r.Body);
				Assert.Contains("principal: System.Security.Principal.GenericPrincipal", r.Body);
				Assert.Contains("IsInRole(Manager): True", r.Body);
				Assert.Contains("IsInRole(Admin): False", host.Get("/Default.aspx?role=Admin", "iv-user", "carol", "iv-groups", "\"Ops/Admin\"").Body);
				// No identity headers give 401 and the page never runs, so no user line is
				// written.
				r = host.Get("/Default.aspx");
				Assert.Equal(401, r.Status);
				Assert.DoesNotContain("user:", r.Body);
			}
			// With GroupRoleProvider and role context Ops, the group Ops/Admin maps to the Admin
			// role.
			using (WebHost host = new WebHost(Lite, "roleProvider=IBM.Taltavel.AccessManager.Net.GroupRoleProvider;roleContext=Ops;"
				+ "sessionCacheEnabled=true;sessionIdHeader=HTTP_IV_SESSION;viaRecipients=webseal1"))
			{
				Response r = host.Get("/Default.aspx?role=Admin", "iv-user", "carol", "iv-groups", "\"AMNET-Sales-Manager\",\"Ops/Admin\"", "Via", "1.1 webseal1", "iv-session", "s1");
				Assert.Contains("IsInRole(Admin): True", r.Body);
				// A cached session is taken only through the trusted proxy.
				Assert.Contains("user: carol", host.Get("/Default.aspx", "Via", "1.1 webseal1", "iv-session", "s1").Body);
				Assert.Equal(401, host.Get("/Default.aspx", "iv-session", "s1").Status);
			}
		}

		[Fact]
		public void LiteInWindowsAuthenticationMode()
		{
			// Windows mode maps iv-user to a WindowsPrincipal of that local account, and
			// impersonation is per thread.
			using (WebHost host = new WebHost(Lite, "threadLevelImpersonation=true", "Windows"))
			{
				Response r = host.Get("/Default.aspx", "iv-user", "root");
				Assert.Contains("user: root", r.Body);
				Assert.Contains("principal: System.Security.Principal.WindowsPrincipal", r.Body);
				Assert.Contains("user: nobody", host.Get("/Default.aspx", "iv-user", "nobody").Body);

				// Once the request has ended, the host's threads run as themselves again.
				Process pgrep = Process.Start(new ProcessStartInfo("pgrep", "-f socket=tcp:127.0.0.1:" + (host.Port + 1000)) { UseShellExecute = false, RedirectStandardOutput = true });
				string server = pgrep.StandardOutput.ReadToEnd().Trim();
				foreach (string task in Directory.GetDirectories("/proc/" + server + "/task"))
				{
					// In each thread's status file the Uid line starts with real and effective uid
					// 0, so no thread is left running as the impersonated nobody.
					Assert.Contains("Uid:\t0\t0\t", File.ReadAllText(task + "/status"));
				}
			}
		}

		[Fact]
		public void ProxyInjectsHeadersAndTokenManagerSignsIn()
		{
			// A role context that does not exist leaves the previous role provider active.
			using (WebHost host = new WebHost(Module, "wseSetCurrentPrincipal=true;roleContext=Nowhere"))
			{
				// Proxy.aspx echoes the headers the proxy would send, one per line; the PAC is
				// taken from the second line, so the echo order matters.
				string echo = host.Get("/Proxy.aspx", "iv-user", "carol").Body;
				Assert.Contains("iv-user=carol\n", echo);
				Assert.Contains("via=\n", echo);
				// The injected Basic header carries the user name with the password unused.
				Assert.Contains("Authorization=" + WebHost.Basic("carol", "unused") + "\n", echo);
				string pac = echo.Split('\n')[1].Substring("iv-creds=".Length);
				Assert.True(new Creds(new Pac(pac)).ContainsGroup("AMNET-Sales-Manager"));
				Assert.Contains("refused: GetWebRequest(): user is not permitted", host.Get("/Proxy.aspx", "iv-user", "dan").Body);

				// The settings are cached per proxy key: a changed attribute is not read again.
				Environment.SetEnvironmentVariable("PDADMIN_STORE", host.Deploy + "/policy.db");
				using (AdminContext c = new AdminContext("sec_master", Store.Password))
				{
					new ProtObj(c, "/AMNET/WebServiceProxy").SetAttribute(c, "inject_iv_creds", "false");
				}
				Assert.Contains("iv-creds=UE", host.Get("/Proxy.aspx", "iv-user", "carol").Body);

				// Token.aspx signs in with the query's user and password, so the principal and
				// thread identity become carol although iv-user is dan.
				string token = host.Get("/Token.aspx?user=carol&password=carol-pass1", "iv-user", "dan").Body;
				Assert.Contains("principal: IBM.Taltavel.AccessManager.Net.AccessManagerPrincipal carol", token);
				Assert.Contains("thread: carol", token);
				Assert.Contains("refused: Authentication failed", host.Get("/Token.aspx?user=carol&password=bad", "iv-user", "dan").Body);
				// hashed=1 is refused: only a plain text password is taken.
				Assert.Contains("refused: Only plain text", host.Get("/Token.aspx?user=carol&password=carol-pass1&hashed=1", "iv-user", "dan").Body);
			}
		}

		[Fact]
		public void AuthenticatorRequiresSsl()
		{
			// Over plain HTTP every request is refused with 401 before the page runs, and the
			// reason goes to the trace.
			using (WebHost host = new WebHost(Module, "checkSSL=true"))
			{
				Response r = host.Get("/Default.aspx", "iv-user", "carol");
				Assert.Equal(401, r.Status);
				Assert.DoesNotContain("user:", r.Body);
				Assert.Contains("Must use HTTP over SSL.", host.Trace);
			}
		}

		[Fact]
		public void AuthenticatorWithoutAnAdminPool()
		{
			// With no admin pool, header authentication and token sign-in still work, and the
			// trace notes that the role context was not validated.
			using (WebHost host = new WebHost(Module, "adminContextPoolSize=0"))
			{
				Assert.Contains("user: carol", host.Get("/Default.aspx", "iv-user", "carol").Body);
				// The proxy's policy can't be read, so the proxy is refused.
				Assert.Contains("refused: GetWebRequest(): error calculating injection settings", host.Get("/Proxy.aspx", "iv-user", "dan").Body);
				Assert.Contains("principal: IBM.Taltavel.AccessManager.Net.AccessManagerPrincipal carol", host.Get("/Token.aspx?user=carol&password=carol-pass1", "iv-user", "dan").Body);
				Assert.Contains("Role context set (not validated).", host.Trace);
			}
		}
	}
}
