using System;
using System.IO;
using IBM.Taltavel.AccessManager.Admin;
using IBM.Taltavel.AccessManager.Azn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IBM.Taltavel.AccessManager.Tests
{
	/// <summary>
	/// A policy store of the test's own in the stand-in library, with sec_master logged in.
	/// </summary>
	public class Store : IDisposable
	{
		public const string Password = "secret-pw";

		public AdminContext Ctx;

		public Store()
		{
			string file = Path.Combine(Path.GetTempPath(), "amtest-" + Guid.NewGuid().ToString("N") + ".db");
			Environment.SetEnvironmentVariable("PDADMIN_STORE", file);
			Environment.SetEnvironmentVariable("PDADMIN_SEC_MASTER_PASSWORD", Password);
			Ctx = new AdminContext("sec_master", Password);
		}

		/// <summary>
		/// Initialises the authorization client as sec_master on this store.
		/// </summary>
		public void InitAzn()
		{
			string cfg = Path.GetTempFileName();
			File.WriteAllText(cfg, "# the identity that policy is read with\nuser = sec_master\npassword = " + Password + "\n");
			AznClient.Initialize(cfg);
		}

		public void Dispose()
		{
			Ctx.Dispose();
		}
	}
}
