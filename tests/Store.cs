using System;
using System.IO;
using IBM.Taltavel.AccessManager.Admin;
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

		public void Dispose()
		{
			Ctx.Dispose();
		}
	}
}
