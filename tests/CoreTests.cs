/*
 * Checks core helpers that need no Store: how AdminException formats response items,
 * protected-object name rules, category-filtered tracing to a file, per-name event statistics,
 * DataProtector reversing ProtectedData output, and IPNetwork formatting and equality.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using IBM.Taltavel.AccessManager.Admin;
using IBM.Taltavel.AccessManager.Core;
using Xunit;
using DataProtector = IBM.Taltavel.AccessManager.Core.DataProtector;

namespace IBM.Taltavel.AccessManager.Tests
{
	public class CoreTests
	{
		[Fact]
		public void BuildAndThrowJoinsItemsAndHandlesNull()
		{
			// Each item is (type, code, text); type 2 prints as ERROR, 0 as INFO and an unknown
			// type such as 9 as UNKNOWN, each in the form "TYPE: text (code)", joined with
			// newlines.
			AdminResponseItem[] items = { new AdminResponseItem(2, 5, "bad"), new AdminResponseItem(0, 1, "note") };
			AdminException e = Assert.Throws<AdminException>(() => AdminException.BuildAndThrow(items));
			Assert.Equal("ERROR: bad (5)\nINFO: note (1)", e.Message);
			// The exception keeps the very array it was given; with null it carries null and a
			// fixed message.
			Assert.Same(items, e.GetResponseItems());
			e = Assert.Throws<AdminException>(() => AdminException.BuildAndThrow(null));
			Assert.Equal("No response items.", e.Message);
			Assert.Null(e.GetResponseItems());
			Assert.Equal("UNKNOWN: x (7)", new AdminResponseItem(9, 7, "x").ToString());
		}

		[Fact]
		public void ProtObjNameRules()
		{
			// Letters, digits, hyphen, underscore and dot pass; an empty name, a space, a slash or
			// an asterisk fail.
			Assert.True(ProtObj.IsNameValid("Web-App_1.0"));
			Assert.False(ProtObj.IsNameValid(""));
			Assert.False(ProtObj.IsNameValid("a b"));
			Assert.False(ProtObj.IsNameValid("a/b"));
			Assert.False(ProtObj.IsNameValid("a*"));
		}

		[Fact]
		public void TraceWritesOnlyWhatTheCategoryLevelAdmits()
		{
			string file = Path.GetTempFileName();
			// Nothing traced before Init reaches the file. After Init a category writes only if it
			// has a level that admits the event: Error passes a Warning level, Verbose doesn't,
			// and amnet.other has no level at all.
			AMTrace.Trace("amnet.core", TraceLevel.Error, "before init");
			AMTrace.Init(file);
			AMTrace.SetTraceLevel("amnet.core", TraceLevel.Warning);
			AMTrace.Trace("amnet.core", TraceLevel.Error, "an error");
			AMTrace.Trace("amnet.core", TraceLevel.Verbose, "a detail");
			AMTrace.Trace("amnet.other", TraceLevel.Error, "no level set");
			string text = File.ReadAllText(file);
			// Lines read as category, level and message separated by spaces.
			Assert.Contains("amnet.core Error an error", text);
			Assert.DoesNotContain("a detail", text);
			Assert.DoesNotContain("no level set", text);
			Assert.DoesNotContain("before init", text);
		}

		[Fact]
		public void StatsAddUpEventsPerName()
		{
			// Stats is reached through static calls, so a GUID suffix keeps counts from other runs
			// and tests out of this name.
			string name = "test." + Guid.NewGuid();
			foreach (int ms in new[] { 0, 30 })
			{
				StatsEvent evt = new StatsEvent();
				evt.EventName = name;
				evt.Start();
				Thread.Sleep(ms);
				evt.Finish();
				Stats.AddEvent(evt);
			}
			Assert.Equal(2, Stats.GetCount(name));
			// One event sleeps 0 ms and one 30 ms, so the maximum is at least 30 and the minimum
			// below it; with two events the average is their midpoint, compared to six decimal
			// places.
			Assert.True(Stats.GetMaxEventTime(name) >= 30);
			Assert.True(Stats.GetMinEventTime(name) < 30);
			Assert.Equal((Stats.GetMinEventTime(name) + Stats.GetMaxEventTime(name)) / 2, Stats.GetAverageEventTime(name), 6);
			// A name with no events has a count of 0.
			Assert.Equal(0, Stats.GetCount("never." + name));
		}

		[Fact]
		public void DataProtectorDecryptsWhatProtectedDataEncrypted()
		{
			// Protects with LocalMachine scope and the store's name as entropy; the DataProtector
			// for that store has to reverse it from base64.
			byte[] secret = ProtectedData.Protect(Encoding.UTF8.GetBytes("sec_master"),
				Encoding.UTF8.GetBytes("ApacheWebServerPlugin"), DataProtectionScope.LocalMachine);
			DataProtector dp = new DataProtector(DataProtector.Store.ApacheWebServerPlugin);
			Assert.Equal("sec_master", dp.DecodeAndDecryptString(Convert.ToBase64String(secret)));
			// A base64 string that doesn't unprotect makes decryption throw
			// AccessManagerException.
			Assert.Throws<AccessManagerException>(() => { dp.DecodeAndDecryptString("bm90IGVuY3J5cHRlZA=="); });
		}

		[Fact]
		public void IPNetworkDottedDecimal()
		{
			IPNetwork a = new IPNetwork();
			a.Network.Address = 0x0A010200;
			a.Netmask.Address = 0xFFFFFF00;
			Assert.Equal("10.1.2.0", a.Network.AddressDottedDecimal);
			Assert.Equal("255.255.255.0", a.Netmask.AddressDottedDecimal);
			IPNetwork b = new IPNetwork();
			b.Network.Address = 0x0A010200;
			b.Netmask.Address = 0xFFFFFF00;
			// Equality compares both network and netmask, so changing only the mask breaks it.
			Assert.True(a.Equals(b));
			b.Netmask.Address = 0xFFFF0000;
			Assert.False(a.Equals(b));
		}
	}
}
