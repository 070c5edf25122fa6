/*
 * Reads the amnet section of the application configuration once into a static name/value
 * collection and turns its attributes into typed settings, start-up actions and shared objects.
 * Start-up methods apply per-category trace levels, initialize the authorization client from a
 * configured file, and activate a role provider and role context, borrowing an administration
 * context from a pool when validation needs one. Accessors of the amnet section throw
 * AccessManagerException when the section is absent, while a missing attribute yields null, false,
 * zero or -1. The administration pool, the recipient list and the session cache are built on
 * demand and then kept in static fields for the life of the process.
 */
namespace IBM.Taltavel.AccessManager.ASP.Net
{
	using System;
	using System.Collections;
	using System.Collections.Specialized;
	using System.Configuration; 
	using System.Diagnostics;
	using System.Globalization;
	using System.Web;
	using System.Web.Configuration;
	using System.Web.Security;
	using IBM.Taltavel.AccessManager.Core;
	using IBM.Taltavel.AccessManager.Azn;
	using IBM.Taltavel.AccessManager.Admin;
	using IBM.Taltavel.AccessManager.Net;

	/// <summary>
	/// Holds only static members, so all state here is shared by every request and thread in the
	/// application.
	/// </summary>
	public sealed class WebConfig
		{
		/// <summary>
		/// Private so the class is never instantiated.
		/// </summary>
		private WebConfig() {}
		
		/// <summary>
		/// Does nothing unless a trace file is configured. Each category level comes from
		/// GetTraceLevel, which returns -1 when the attribute is absent, and is applied only when
		/// it lies between TraceLevel.Off (0) and TraceLevel.Verbose (4). For example
		/// "aznTraceLevel" set to "3" gives amnet.azn the Info level, while -1 or 7 leaves that
		/// category untouched. A non-numeric value makes the conversion throw out of this method.
		/// </summary>
		public static void InitializeTrace()
			{
			string traceFile = TraceFile;
			if (traceFile != null && traceFile.Length > 0)
				{
				// The trace file is opened before any level is set, so every SetTraceLevel call
				// below acts on an initialized trace.
				AMTrace.Init(traceFile);

                int eventCategoryLevel = GetTraceLevel(CORE_TRACE_LEVEL);
                if (    eventCategoryLevel >= (int) TraceLevel.Off 
                     && eventCategoryLevel <= (int) TraceLevel.Verbose )
					{
					AMTrace.SetTraceLevel("amnet.core", (TraceLevel) eventCategoryLevel);
					}

                eventCategoryLevel = GetTraceLevel(AZN_TRACE_LEVEL);
                if (    eventCategoryLevel >= (int) TraceLevel.Off
                     && eventCategoryLevel <= (int) TraceLevel.Verbose )
                    {
					AMTrace.SetTraceLevel("amnet.azn", (TraceLevel) eventCategoryLevel);
					}

                eventCategoryLevel = GetTraceLevel(ADMIN_TRACE_LEVEL);
                if (    eventCategoryLevel >= (int) TraceLevel.Off
                     && eventCategoryLevel <= (int) TraceLevel.Verbose )
                    {
					AMTrace.SetTraceLevel("amnet.admin", (TraceLevel) eventCategoryLevel);
					}

                eventCategoryLevel = GetTraceLevel(NET_TRACE_LEVEL);
                if (    eventCategoryLevel >= (int) TraceLevel.Off
                     && eventCategoryLevel <= (int) TraceLevel.Verbose )
                    {
					AMTrace.SetTraceLevel("amnet.net", (TraceLevel) eventCategoryLevel);
					}

                eventCategoryLevel = GetTraceLevel(ASPNET_TRACE_LEVEL);
                if (    eventCategoryLevel >= (int) TraceLevel.Off
                     && eventCategoryLevel <= (int) TraceLevel.Verbose )
                    {
					AMTrace.SetTraceLevel("amnet.asp.net", (TraceLevel) eventCategoryLevel);
					}

                // These three attribute keys are written as literals rather than through the
                // constants at the bottom of the class.
                eventCategoryLevel = GetTraceLevel("aspnet2TraceLevel");
                if (    eventCategoryLevel >= (int)TraceLevel.Off
                     && eventCategoryLevel <= (int)TraceLevel.Verbose )
                    {
                    AMTrace.SetTraceLevel("amnet.asp.net2", (TraceLevel) eventCategoryLevel);
                    }

                eventCategoryLevel = GetTraceLevel("clientsTraceLevel");
                if (    eventCategoryLevel >= (int)TraceLevel.Off
                     && eventCategoryLevel <= (int)TraceLevel.Verbose )
                    {
                    AMTrace.SetTraceLevel("amnet.clients", (TraceLevel) eventCategoryLevel);
                    }

                eventCategoryLevel = GetTraceLevel("servicesTraceLevel");
                if (    eventCategoryLevel >= (int)TraceLevel.Off
                     && eventCategoryLevel <= (int)TraceLevel.Verbose )
                    {
                    AMTrace.SetTraceLevel("amnet.services", (TraceLevel) eventCategoryLevel);
                    }

                eventCategoryLevel = GetTraceLevel(APPLICATION_TRACE_LEVEL);
                if (    eventCategoryLevel >= (int) TraceLevel.Off
                     && eventCategoryLevel <= (int) TraceLevel.Verbose )
                    {
                    AMTrace.SetTraceLevel("application", (TraceLevel) eventCategoryLevel);
                    }

				// Written only after all category levels are applied, so it goes out under the
				// configured core level.
				AMTrace.Trace("amnet.core", System.Diagnostics.TraceLevel.Info,"Trace initialized.");
				}
			}


		/// <summary>
		/// With no file configured the authorization client is left uninitialized and only a
		/// warning is traced.
		/// </summary>
		public static void InitializeAznClient()
			{
			string aznConfigFile = AznConfigFile;
			if (aznConfigFile != null && aznConfigFile.Length > 0)
				{
				AznClient.Initialize(aznConfigFile);

				AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Info,
					"Authorization services initialized from " + aznConfigFile + ".");
				}
			else
				AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Warning,
					"Bypassing AznClient.Initialize().");
			}


		/// <summary>
		/// Activates the provider by name alone, without an administration context. Its extra
		/// settings are then read from a configuration section that has the provider's own name.
		/// </summary>
		public static void SetRoleProvider()
			{
			string roleProvider = RoleProvider;
			if (roleProvider != null && roleProvider.Length > 0)
				{
				IBM.Taltavel.AccessManager.Net.RoleProvider.SetActive(roleProvider);
				AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Info,
					"Role provider is " + roleProvider + ".");

				// Null here means that section is absent, and the provider then runs without its
				// extra settings.
				Hashtable roleProviderSettings = GetRoleProviderConfig(roleProvider);
				if (roleProviderSettings != null)
					{
					IBM.Taltavel.AccessManager.Net.RoleProvider.Active.SetConfigData(roleProviderSettings);
					AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Info,
						"Role provider-specific configuration is set.");
					}
				else
					AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Warning,
						"There is no role provider-specific DN information configured. Create role functionality will not work.");
				}
			}		
		
		/// <summary>
		/// Does nothing unless both the provider name and the role context are non-empty. An
		/// administration context is borrowed from the pool so that the provider can be activated
		/// against the role context. Any AccessManagerException, including one for a missing pool,
		/// is swallowed, so the provider may stay inactive with nothing traced. The RoleProvider
		/// read happens before the try, so a missing amnet section still propagates.
		/// </summary>
		public static void SetRoleProvider(string roleContext)
			{
			string roleProvider = RoleProvider;
			if( ! String.IsNullOrEmpty(roleProvider) 
			 && ! String.IsNullOrEmpty(roleContext) )
				{
				AdminContextPool acp = null;
				AdminContextPoolElt ace = null;

				try
					{
					acp = AdminContextPool;
					if (acp == null)
						throw new AccessManagerException("Administration context pool is not configured.");
					// Assigned before SetActive runs, so the finally block returns the context
					// even if activation throws.
					ace = acp.GrabContext();

					IBM.Taltavel.AccessManager.Net.RoleProvider.SetActive(ace.Context, roleProvider, roleContext);
					AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Info,
						"Role provider is " + roleProvider + ", initalised with role context " + roleContext);

					Hashtable roleProviderSettings = GetRoleProviderConfig(roleProvider);
					if (roleProviderSettings != null)
						{
						IBM.Taltavel.AccessManager.Net.RoleProvider.Active.SetConfigData(roleProviderSettings);
						AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Info,
							"Role provider-specific configuration is set.");
						}
					else
						AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Warning,
							"There is no role provider-specific DN information configured. Create role functionality will not work.");
					}
				catch (AccessManagerException) // don't panic if it fail
					{ }
				finally
					{
					// Only a context that was grabbed goes back to the pool.
					if (ace != null)
						acp.ReturnContext(ace);
					}
				}
			}

		/// <summary>
		/// The RoleContext property is read outside the try, so a name with illegal characters
		/// propagates to the caller. Uses RoleProvider.Active, so a provider must already be
		/// active, for example through SetRoleProvider. If validation with a pooled context fails,
		/// the context is still set with a null administration context.
		/// </summary>
		public static void SetRoleContext()
			{
			string roleContext = RoleContext;
			if (roleContext != null && roleContext.Length > 0)
				{
				AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Info,
					"Role context is " + roleContext + ".");

				AdminContextPool acp = null;
				AdminContextPoolElt ace = null;

				try
					{
					acp = AdminContextPool;
					if (acp == null)
						throw new AccessManagerException("Administration context pool is not configured.");
					ace = acp.GrabContext();

					IBM.Taltavel.AccessManager.Net.RoleProvider.Active.SetCurrentRoleContext(ace.Context, roleContext);

					AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Info,
						"Role context set.");
					}
				catch (AccessManagerException)
					{
					// we failed to validate the role context, set it anyway -- 
					// the consumer will get exception from other methods.
					IBM.Taltavel.AccessManager.Net.RoleProvider.Active.SetCurrentRoleContext(null, roleContext);

					AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Info,
						"Role context set (not validated).");
					}
				finally
					{
					// ace stays null when the pool is missing or GrabContext fails, and then
					// nothing is returned to the pool.
					if (ace != null)
						acp.ReturnContext(ace);
					}
				}
			}

		/// <summary>
		/// Trimmed path, or null when the attribute is absent.
		/// </summary>
		internal static string AznConfigFile { get { return ExtractAsString(AZN_CONF_FILE); } }

		/// <summary>
		/// Converts both an absent and an empty attribute to "", so callers never receive null.
		/// </summary>
		public static string ApplicationName
			{
			get
				{
				string reply = ExtractAsString(APPLICATION_NAME);
				if (String.IsNullOrEmpty(reply))
					return "";
				else
					return reply;
				}
			}

		/// <summary>
		/// Built lazily under poolLock, so only one pool is created even when several threads ask
		/// at once. The pool size must be an integer, and the user and password are decrypted with
		/// dp. The pool is built only when the size is positive and both credentials are non-empty,
		/// and otherwise null is returned and creation is retried on the next call. For example
		/// size "5" with credentials and no domain uses the three-argument constructor.
		/// </summary>
		public static AdminContextPool AdminContextPool
			{
			get
				{
				if (nvc == null)
						throw new AccessManagerException("<amnet> configuration mising from Web.config"); // this exception will propagate

				lock (poolLock) // make sure we don't start 2 threads, this is just for initialization
					{
					if (acp == null)
						{
                        int poolSize = System.Convert.ToInt32(nvc[ADMIN_CONTEXT_POOL_SIZE].Trim(),
                                                              CultureInfo.InvariantCulture.NumberFormat);
                        string user = dp.DecodeAndDecryptString(nvc[ADMIN_USER]);
                        string pwd = dp.DecodeAndDecryptString(nvc[ADMIN_PASSWORD]);
						if (poolSize > 0 && user != null && user.Length > 0 && pwd != null && pwd.Length > 0)
							{
                            string domain = null;
                            // The domain is decrypted only when the attribute has text, so an
                            // absent domain selects the constructor without one.
                            if (nvc[ADMIN_DOMAIN] != null && nvc[ADMIN_DOMAIN].Length > 0)
                                {
                                domain = dp.DecodeAndDecryptString(nvc[ADMIN_DOMAIN]);
                                }
                            
                            if (domain != null && domain.Length > 0)
								{
								acp = new AdminContextPool(poolSize, user.Trim(), pwd.Trim(), domain.Trim());
								}
							else
								{
								acp = new AdminContextPool(poolSize, user.Trim(), pwd.Trim());
								}
							}

						// Reached only in the call that created the pool, so at most one stats
						// thread is started.
						if (acp != null)
							{
							string statsInterval = nvc[ADMIN_CONTEXT_POOL_STATS_INTERVAL];
							if (statsInterval != null && statsInterval.Length > 0)
								{
								// The attribute is in seconds, so "30" becomes 30000 milliseconds.
								int statsIntervalInMilliseconds = 1000 *
									Convert.ToInt32(statsInterval, CultureInfo.InvariantCulture.NumberFormat);
								acp.StartStatsThread(statsIntervalInMilliseconds);
								}
							}
						}
					}

				// Read outside the lock; once set, acp is never replaced.
				return acp;
				}
			}

		public static string RoleProvider { get { return ExtractAsString(ROLE_PROVIDER); } }

		/// <summary>
		/// A non-empty value must pass ProtObj.IsNameValid or AccessManagerException is thrown,
		/// while null or empty is returned unchecked.
		/// </summary>
		public static string RoleContext {
			get {
				string roleContext = ExtractAsString(ROLE_CONTEXT);
				if (!String.IsNullOrEmpty(roleContext) && !ProtObj.IsNameValid(roleContext))
					{
					throw new AccessManagerException("RoleContext contains illegal characters.");
					}
				return roleContext;
				}
			}

        /// <summary>
        /// Reads a section separate from amnet and returns a new collection on each call, so
        /// changes a caller makes do not reach the object ConfigurationManager returned. Returns
        /// null when that section is absent.
        /// </summary>
        public static NameValueCollection MembershipProviderServiceConfig
            {
            get
                {
                NameValueCollection rawConfig = (NameValueCollection) ConfigurationManager.GetSection(MEM_PRVDR_SVC_STANZA);
                NameValueCollection reply = null;

                if (rawConfig != null)
                    {
                    string[] keys = rawConfig.AllKeys;

                    reply = new NameValueCollection();
                    foreach (string key in keys)
                        {
                        reply.Add(key, rawConfig[key]);
                        }
                    }

                return reply;
                }
            }

		/// <summary>
		/// Copies the section named after the provider into a Hashtable, or returns null for an
		/// empty name or a missing section. Keys from AllKeys are distinct, so Add does not meet
		/// duplicates, and a key with several values arrives as one comma-joined string from the
		/// indexer.
		/// </summary>
		internal static Hashtable GetRoleProviderConfig(string roleProvider)
			{
			Hashtable reply = null;

			if (roleProvider != null && roleProvider.Length > 0)
				{
				NameValueCollection roleProviderNvc = (NameValueCollection)
					ConfigurationManager.GetSection(roleProvider);

				if (roleProviderNvc != null)
					{
					reply = new Hashtable();
					string[] keys = roleProviderNvc.AllKeys;
					foreach (string key in keys)
						reply.Add(key, roleProviderNvc[key]);
					}
				}
			return reply;
			}

		/// <summary>
		/// Returns -1 when the attribute is absent or empty, which InitializeTrace treats as out of
		/// range and skips.
		/// </summary>
		internal static int GetTraceLevel(string eventCategory)
		{
			int reply = -1; // off

			if (nvc == null)
					throw new AccessManagerException("<amnet> configuration mising from Web.config"); // this exception will propagate

			string traceLevel = nvc[eventCategory];
			if (traceLevel != null && traceLevel.Length > 0)
                reply = Convert.ToInt32(traceLevel.Trim(), CultureInfo.InvariantCulture.NumberFormat);

			return reply;
		}

		/// <summary>
		/// Trimmed path, or null when unset, in which case InitializeTrace does nothing.
		/// </summary>
		internal static string TraceFile { get { return ExtractAsString(TRACE_FILE); } }

		// section reads

		
		internal static string DefaultDocument { get { return ExtractAsString(DEFAULT_DOCUMENT); } }

		/// <summary>
		/// Trimmed value, or null when the attribute is absent.
		/// </summary>
		internal static string AuthenticationHeaderName { get { return ExtractAsString(IDENTITY_HEADER); } }
		
		internal static string AuthenticationHeaderFormat { get { return ExtractAsString(IDENTITY_FORMAT); } }

		/// <summary>
		/// True only for the exact lowercase text "true"; see ExtractAsBool.
		/// </summary>
		internal static bool AllowUnauthenticated { get { return ExtractAsBool(IDENTITY_UNAUTHENTICATEED); } }

		internal static bool ThreadLevelImpersonation { get { return ExtractAsBool(THREAD_LEVEL_IMPERSONATION); } }

		internal static string KerberosDomain { get { return ExtractAsString(KERBEROS_DOMAIN); } }
		
		internal static bool CheckSSL { get { return ExtractAsBool(CHECK_SSL); } }

		internal static bool CheckClientCert { get { return ExtractAsBool(CHECK_CLIENT_CERT); } }

		internal static string BindUser { get { return ExtractAsString(BIND_USER); } }

		/// <summary>
		/// 0.0 when the attribute is absent or empty.
		/// </summary>
		internal static double BindCacheLifetime { get { return ExtractAsDouble(BIND_CACHE_LIFETIME); } }

		internal static string ExpectedTamHeaders { get { return ExtractAsString(CHECK_TAM_HEADERS); } }

		/// <summary>
		/// Splits the comma-separated attribute once and keeps the result in a static field, so
		/// later calls return the same array. For example " a, b ,c " becomes "a", "b" and "c".
		/// When the attribute is absent, null is returned and the attribute is read again on the
		/// next call.
		/// </summary>
		internal static string[] ViaRecipients
			{
			get
				{
				if (nvc == null)
						throw new AccessManagerException("<amnet> configuration mising from Web.config"); // this exception will propagate

				if (viaRecipients == null)
					{
					string via = nvc[VIA_RECIPIENTS];
					if (via != null && via.Length > 0)
						{
						// The list is trimmed before it is shared with other requests.
						string[] recipients = via.Trim().Split(new char[]{','});
						for (int i = 0; i < recipients.Length; ++i)
							recipients[i] = recipients[i].Trim();
						viaRecipients = recipients;
						}
					}
				return viaRecipients;
				}
			}

		
		/// <summary>
		/// 0 when the attribute is absent or empty.
		/// </summary>
		internal static int StatsInterval { get { return ExtractAsInt(STATS_INTERVAL); } }

		internal static bool SessionCacheEnabled { get { return ExtractAsBool(SESSION_CACHE_ENABLED); } }

		internal static string SessionIdHeader { get { return ExtractAsString(SESSION_ID_HEADER); } }

		internal static double SessionCacheEntryLifetime { get { return ExtractAsDouble(SESSION_CACHE_ENTRY_LIFETIME); } }
		
		internal static double SessionCacheEntryIdleTimeout
			{ get { return ExtractAsDouble(SESSION_CACHE_ENTRY_IDLE_TIMEOUT); } }
		
		internal static int SessionCacheStatsInterval { get { return ExtractAsInt(SESSION_CACHE_STATS_INTERVAL); } }

		internal static bool WseSetCurrentPrincipal { get { return ExtractAsBool(WSE_SET_CURRENT_PRINCIPAL); } }

		/// <summary>
		/// Builds the cache only on the first call, passing the idle timeout before the lifetime.
		/// Stats start only when the configured interval is positive, and a missing interval reads
		/// as 0.
		/// </summary>
		internal static void CreateSessionCache()
			{
			if (!sessionCacheCreated)
				{
				sessionCache = new SessionCache(SessionCacheEntryIdleTimeout, SessionCacheEntryLifetime);
				sessionCacheCreated = true;

				if (sessionCache != null && SessionCacheStatsInterval > 0)
					{
					sessionCache.StartStats(SessionCacheStatsInterval);
					}
				}
			}

		/// <summary>
		/// Lets callers tell whether CreateSessionCache has run, since SessionCache stays null
		/// until then.
		/// </summary>
		internal static bool SessionCacheCreated { get { return sessionCacheCreated; } }
		
		internal static SessionCache SessionCache { get { return sessionCache; } }

		/// <summary>
		/// Reads the standard system.web/authentication section rather than amnet, so a missing
		/// amnet section does not make it throw.
		/// </summary>
		internal static bool IsUsingWindowsAuthentication
			{
			get
				{
				AuthenticationSection authMode = (AuthenticationSection) WebConfigurationManager.GetWebApplicationSection(AUTH_MODE_SECTION);
				return authMode.Mode == AuthenticationMode.Windows;
				}
			}

		internal static bool IsFallThroughEnabled { get { return ExtractAsBool(FALL_THROUGH_ENABLED); } }

		/// <summary>
		/// Returns the trimmed value, or null when the attribute is absent. A whitespace-only value
		/// becomes "".
		/// </summary>
		private static string ExtractAsString(string attribute)
			{
			string reply = null;

			if (nvc == null)
					throw new AccessManagerException("<amnet> configuration mising from Web.config"); // this exception will propagate

			string val = nvc[attribute];
			if (val != null)
				reply = val.Trim();

			return reply;
			}

		/// <summary>
		/// Comparison is case-sensitive after trimming: " true " gives true, while "True" or "yes"
		/// give false.
		/// </summary>
		private static bool ExtractAsBool(string attribute)
			{
			bool reply = false;

			if (nvc == null)
					throw new AccessManagerException("<amnet> configuration mising from Web.config"); // this exception will propagate

			string val = nvc[attribute];
			if (val != null && val.Trim().Equals("true"))
				reply = true;

			return reply;
			}

		/// <summary>
		/// Returns 0 for an absent or empty attribute, and "15" becomes 15.
		/// </summary>
		private static int ExtractAsInt(string attribute)
			{
			int reply = 0;

			if (nvc == null)
					throw new AccessManagerException("<amnet> configuration mising from Web.config"); // this exception will propagate

			string val = nvc[attribute];
			if (val != null && val.Length > 0)
                reply = Convert.ToInt32(val.Trim(), CultureInfo.InvariantCulture.NumberFormat);

			return reply;
			}

		/// <summary>
		/// Parsed with the invariant culture, so "1.5" means one and a half whatever the server
		/// locale is.
		/// </summary>
		private static double ExtractAsDouble(string attribute)
			{
			double reply = 0.0;

			if (nvc == null)
					throw new AccessManagerException("<amnet> configuration mising from Web.config"); // this exception will propagate

			string val = nvc[attribute];
			if (val != null && val.Length > 0)
                reply = Convert.ToDouble(val.Trim(), CultureInfo.InvariantCulture.NumberFormat);

			return reply;
			}


		/// <summary>
		/// Attribute names read from the amnet section, apart from the authentication and
		/// membership section paths.
		/// </summary>
		private const string AUTH_MODE_SECTION = "system.web/authentication";
		private const string APPLICATION_NAME = "applicationName";
		private const string AZN_CONF_FILE = "aznConfigFile";

		private const string ADMIN_CONTEXT_POOL_SIZE = "adminContextPoolSize";
		private const string ADMIN_CONTEXT_POOL_STATS_INTERVAL = "adminContextPoolStatsInterval";
		private const string ADMIN_USER = "adminUser";
		private const string ADMIN_PASSWORD = "adminPassword";
        private const string ADMIN_DOMAIN = "adminDomain";
 
		private const string ROLE_PROVIDER = "roleProvider";
		private const string ROLE_CONTEXT = "roleContext";
        /// <summary>
        /// Name of a whole configuration section, not an attribute of amnet.
        /// </summary>
        private const string MEM_PRVDR_SVC_STANZA = "IBM.Taltavel.AccessManager.Services.AccessManagerMembershipProviderService";
        private const string USER_DN_PREFIX = "userDnPrefix";
        private const string USER_DN_SUFFIX = "userDnSuffix";

		private const string DEFAULT_DOCUMENT = "defaultDocument";
		private const string KERBEROS_DOMAIN = "kerberosDomain";

		private const string TRACE_FILE = "traceFile";
        private const string CORE_TRACE_LEVEL = "coreTraceLevel";
        private const string AZN_TRACE_LEVEL = "aznTraceLevel";
        private const string ADMIN_TRACE_LEVEL = "adminTraceLevel";
        private const string NET_TRACE_LEVEL = "netTraceLevel";
        private const string ASPNET_TRACE_LEVEL = "aspnetTraceLevel";
        private const string APPLICATION_TRACE_LEVEL = "applicationTraceLevel";

		private const string IDENTITY_HEADER = "identityHeader";
		private const string IDENTITY_FORMAT = "identityFormat";
		private const string IDENTITY_UNAUTHENTICATEED = "allowUnauthenticated";
		private const string THREAD_LEVEL_IMPERSONATION = "threadLevelImpersonation";
		 
		private const string CHECK_SSL = "checkSSL";
		private const string CHECK_CLIENT_CERT = "checkClientCert";
		private const string CHECK_TAM_HEADERS = "checkAccessManagerHeaders";
		private const string VIA_RECIPIENTS = "viaRecipients";
		private const string BIND_USER = "bindUser";
		private const string BIND_CACHE_LIFETIME = "bindCacheLifetime";

		private const string STATS_INTERVAL = "statsInterval";
		private const string SESSION_CACHE_ENABLED = "sessionCacheEnabled";
		private const string SESSION_ID_HEADER = "sessionIdHeader";
		private const string SESSION_CACHE_ENTRY_LIFETIME = "sessionCacheEntryLifetime";
		private const string SESSION_CACHE_ENTRY_IDLE_TIMEOUT = "sessionCacheEntryIdleTimeout";
		private const string SESSION_CACHE_STATS_INTERVAL = "sessionCacheStatsInterval";

		private const string WSE_SET_CURRENT_PRINCIPAL = "wseSetCurrentPrincipal";

		private const string FALL_THROUGH_ENABLED = "enableFallThrough";
		
		// strings for config section name
		private const string SECTION_NAME = "amnet";

		/// <summary>
		/// Loaded once when the type initializes, and null when the amnet section is absent, which
		/// makes every amnet accessor throw.
		/// </summary>
		private static NameValueCollection nvc = (NameValueCollection) ConfigurationManager.GetSection(SECTION_NAME);

		/// <summary>
		/// Decrypts the encoded administration user, password and domain in AdminContextPool.
		/// </summary>
		private static DataProtector dp = new DataProtector(DataProtector.Store.ApacheWebServerPlugin);

		/// <summary>
		/// Guards only pool creation, not the other lazily built fields.
		/// </summary>
		private static object poolLock = new Object();

		/// <summary>
		/// Stays null until AdminContextPool succeeds in building a pool.
		/// </summary>
		private static AdminContextPool acp = null;

		private static string[] viaRecipients = null;
		
		/// <summary>
		/// Set together by CreateSessionCache, and never reset after that.
		/// </summary>
		private static bool sessionCacheCreated = false;
		private static SessionCache sessionCache = null;
		}
	}
