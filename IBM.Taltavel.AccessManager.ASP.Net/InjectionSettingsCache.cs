/*
 * Caches one InjectionSettings object per proxy policy key in a Hashtable, so the protected-object
 * lookups run once per key. Entries are only ever added, never replaced or removed. Reads take no
 * lock, while adds are serialized on the instance and reject a key that is already present; the
 * proxy relies on that rejection to detect a concurrent add.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Web;
using IBM.Taltavel.AccessManager.Core;
using System.Runtime.CompilerServices;

namespace IBM.Taltavel.AccessManager.ASP.Net
{
	public class InjectionSettingsCache
	{
		// Key: protected object at which injection settings reside (URL)
		// Value: InjectionSettings object
		Hashtable protectedObjectInjections;

		public InjectionSettingsCache()
		{
			AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, "Initializing InjectionSettingsCache");
			protectedObjectInjections = new Hashtable();
			AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, "InjectionSettingsCache initialized");
		}

		/// <summary>
		/// Returns null on a miss; the proxy stores only non-null settings, so null here means the
		/// key is not cached yet.
		/// </summary>
		public InjectionSettings GetInjectionSettings(String policyObject)
		{
			InjectionSettings retval = null;

			AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, 
						  "Retrieving cache entry for " + policyObject);
			if(protectedObjectInjections.ContainsKey(policyObject))
			{
				retval = (InjectionSettings)protectedObjectInjections[policyObject];

				AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, 
							  "Found cache entry for " + policyObject);

			}
			else
			{
				AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, 
							  "Cache entry for " + policyObject + " not found");
			}

			return retval;
		}

		// if element exists, an ArgumentException is thrown
		[MethodImpl(MethodImplOptions.Synchronized)]

		public void AddInjectionSettings(String policyObject, 
										   InjectionSettings injections)
		{
			AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, 
						  "Adding cache entry for " + policyObject);
			protectedObjectInjections.Add(policyObject, injections);
		}

	}

}
