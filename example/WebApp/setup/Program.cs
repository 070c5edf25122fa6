/*
 * Prepares a deployed copy of the example web app from two arguments: the deploy directory and the
 * port of the echo service. It creates users, roles and the web service proxy objects in the
 * store. It then writes the authorization client's configuration and fills Web.config's
 * placeholders, storing the administrator's name and password encrypted. Settings from
 * WEBAPP_SETTINGS overwrite or add entries under the amnet element.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using IBM.Taltavel.AccessManager.Admin;
using IBM.Taltavel.AccessManager.Core;
using IBM.Taltavel.AccessManager.Net;

namespace WebAppSetup
{
	/// <summary>
	/// Prepares a deployed copy of the example web app: the store's users, groups, roles and web
	/// service proxy objects, the authorization client's configuration, and Web.config's settings.
	/// </summary>
	public class Program
	{
		public static void Main(string[] args)
		{
			// Both args[0] and args[1] are needed; with fewer arguments indexing throws before any
			// change is made.
			string deploy = args[0];
			string password = Environment.GetEnvironmentVariable("PDADMIN_SEC_MASTER_PASSWORD");
			using (AdminContext ctx = new AdminContext("sec_master", password))
			{
				User.Create(ctx, "carol", "cn=carol,o=example", "Carol", "C", "carol-pass1", false, false);
				User.Create(ctx, "dan", "cn=dan,o=example", "Dan", "D", "dan-pass1", false, false);
				User.Create(ctx, "bind_user", "cn=bind_user,o=example", "bind", "bind", "bind-pass1", false, false);
				Hashtable cfg = new Hashtable();
				cfg["roleDnPrefix"] = "cn=";
				cfg["roleDnSuffix"] = ",o=example";
				AuthorizationRoleProvider azn = new AuthorizationRoleProvider();
				azn.SetConfigData(cfg);
				azn.CreateRoleContext(ctx, "Sales");
				azn.CreateRole(ctx, "Sales", "Manager");
				azn.AddRoleMembers(ctx, new string[] { "carol" }, "Sales", "Manager");
				GroupRoleProvider groups = new GroupRoleProvider();
				groups.SetConfigData(cfg);
				groups.CreateRole(ctx, "Ops", "Admin");
				groups.AddRoleMembers(ctx, new string[] { "carol" }, "Ops", "Admin");

				// The web service proxy: carol may use EchoService; each level sets headers to inject.
				string proxy = "/AMNET/WebServiceProxy";
				string port = proxy + "/EchoService/127.0.0.1/" + args[1];
				// Parents are created before children because each object name extends the one
				// before it.
				ProtObj.Create(ctx, proxy, 15, "web service proxies");
				ProtObj.Create(ctx, proxy + "/EchoService", 15, "the echo service");
				ProtObj.Create(ctx, port, 15, "the echo service on this host");
				Acl.Create(ctx, "proxy");
				// The only ACL entry grants the letter AMNET:p, the single letter that an [AMNET]p
				// check asks for.
				new Acl(ctx, "proxy").SetUser(ctx, "carol", "[AMNET]p");
				new ProtObj(ctx, proxy).AttachAcl(ctx, "proxy");
				new ProtObj(ctx, proxy).SetAttribute(ctx, "inject_iv_user", "true");
				new ProtObj(ctx, proxy).SetAttribute(ctx, "inject_via_header", "true");
				new ProtObj(ctx, proxy + "/EchoService").SetAttribute(ctx, "inject_via_header", "false");
				new ProtObj(ctx, proxy + "/EchoService").SetAttribute(ctx, "inject_iv_creds", "true");
				new ProtObj(ctx, port).SetAttribute(ctx, "inject_ba_user_name", "true");
			}
			// Uses the key = value lines that AznClient.Initialize parses, with user and password
			// and no domain.
			File.WriteAllText(Path.Combine(deploy, "azn.conf"), "user = sec_master\npassword = " + password + "\n");

			string file = Path.Combine(deploy, "Web.config");
			// The values are encrypted at machine scope with the store's name as entropy, so only
			// a protector for the same store on the same machine decrypts them.
			DataProtector dp = new DataProtector(DataProtector.Store.ApacheWebServerPlugin);
			string text = File.ReadAllText(file).Replace("@DEPLOY@", deploy)
				.Replace("@ADMIN_USER@", dp.EncryptAndEncodeString("sec_master"))
				.Replace("@ADMIN_PASSWORD@", dp.EncryptAndEncodeString(password))
				.Replace("@MODULE@", Setting("WEBAPP_MODULE", "AccessManagerAuthenticator"))
				.Replace("@AUTH_MODE@", Setting("WEBAPP_AUTH_MODE", "None"));
			XDocument config = XDocument.Parse(text);
			XElement amnet = config.Root.Element("amnet");
			// WEBAPP_SETTINGS holds key=value entries separated by ';' or newlines, for example
			// "a=1;b=2", and both key and value are trimmed.
			foreach (string line in Setting("WEBAPP_SETTINGS", "").Split(new char[] { ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int eq = line.IndexOf('=');
				string key = line.Substring(0, eq).Trim();
				// Removing the old add elements first leaves one entry per key.
				amnet.Elements("add").Where(e => (string)e.Attribute("key") == key).Remove();
				amnet.Add(new XElement("add", new XAttribute("key", key), new XAttribute("value", line.Substring(eq + 1).Trim())));
			}
			config.Save(file);
			Console.WriteLine("Prepared " + deploy + ".");
		}

		private static string Setting(string name, string fallback)
		{
			string value = Environment.GetEnvironmentVariable(name);
			// An unset or empty variable gives the fallback.
			return String.IsNullOrEmpty(value) ? fallback : value;
		}
	}
}
