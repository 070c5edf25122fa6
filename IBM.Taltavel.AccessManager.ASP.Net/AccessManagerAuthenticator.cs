/*
 * Authenticates ASP.NET requests as an HTTP module by hooking AuthenticateRequest. For each
 * request it first decides whether the request came through a trusted front end, checking SSL and
 * a client certificate, expected headers, the last Via hop and a Basic-auth bind password, each
 * only when configured. It then takes an AccessManagerPrincipal from a session cache keyed by a
 * session-id header, or builds one from an identity header that may be split across numbered
 * segment headers. The principal becomes HttpContext.User and, when a session cache and session id
 * exist, is cached; any failure in these steps either passes the request on to later modules or
 * ends it with 401, depending on the fall-through setting. Settings come from WebConfig, shared
 * state is static (expected-header list, stats-thread flag, locks) plus a per-instance
 * bind-password cache, and each lifecycle step and request outcome is timed as a StatsEvent that
 * an optional background thread periodically traces.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Security.Principal;
using System.Text;
using System.Web;
using IBM.Taltavel.AccessManager.Core;
using IBM.Taltavel.AccessManager.Net;
using IBM.Taltavel.AccessManager.Azn;

namespace IBM.Taltavel.AccessManager.ASP.Net
{
	/// <summary>
	/// This module authenticates a user from the identity data that a trusted front-end proxy
	/// passes in HTTP headers, once the connection from the proxy has been found trustworthy.
	/// If trust or authentication fails, the request is passed on to the next configured
	/// authentication module when fall-through is enabled; otherwise it is answered with 401.
	/// 
	/// -> Take USERNAME header and authenticate as a principal
	/// -> If Exception thrown, hand off to next authentication module configured.
	/// -> Else
	/// -> 	Set User to constructed principal
	/// Done
	/// </summary>
	public class AccessManagerAuthenticator : IHttpModule
	{
		/// <summary>
		/// The trace component name.
		/// </summary>
		private const string componentName = "amnet.asp.net";

		/// <summary>
		/// The suffix application for header names in which to search for identity information.
		/// </summary>
		private const string IDENTITY_SEGMENTS = "SEGMENTS";

		/// <summary>
		/// A regular expression for validating URLs that should be redirected to the default document, if enabled.
		/// </summary>
		protected const string BLANK_URL_REGEX = ".*://.*(:[0-9]+)?/(?!.*\\?)(?!.*\\.\\w+)";

		/// <summary>
		/// The bind password that was last verified successfully.
		/// </summary>
		private string cachedBindPassword;

		/// <summary>
		/// The time at which the cached bind password expires.
		/// </summary>
		private System.DateTime bindCacheExpiry = System.DateTime.Now;
		
		#region Constructor/Destructor
		
		/// <summary>
		/// Constructor.
		/// </summary>
        public AccessManagerAuthenticator()
		{
			// Timing covers the whole constructor, including the locked one-time setup below; the
			// event is recorded only after the lock has been released.
			StatsEvent evt = new StatsEvent();
			evt.EventName = StatsThread.LIFECYCLE_CONSTRUCT;
			evt.Start();
			
			// The lock is static, so concurrently constructed instances cannot both start a
			// printer thread or both create the session cache; the flags tested inside the lock
			// are what make each step run once.
			lock(constructorLock)
			{
				WebConfig.InitializeTrace();
				if(WebConfig.StatsInterval > 0 && !statsThreadStarted)
				{
					// StatsInterval is treated as seconds and multiplied by 1000 to give
					// milliseconds; checked makes a value above 2147483 throw OverflowException
					// instead of wrapping to a negative delay.
					StartStatsThread(checked(WebConfig.StatsInterval * 1000));
					AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Info, "Statistics reporting intialized.");
					// The flag is static, so later instances in the same AppDomain skip starting
					// another printer thread.
					statsThreadStarted = true;
				}
				
				if(WebConfig.SessionCacheEnabled)
				{
					AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Info, "Session cache is enabled.");
					// The cache is created once and then shared; later instances see
					// SessionCacheCreated and reuse it, and AuthenticateRequest tests
					// SessionCacheCreated rather than SessionCacheEnabled before using it.
					if(!WebConfig.SessionCacheCreated)
					{
						WebConfig.CreateSessionCache();
						AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Info, "Session cache created.");
					}
				}
				else
				{
					AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Info, "Session cache is disabled.");
				}
			}
			
			evt.Finish();
			Stats.AddEvent(evt);
		}

		/// <summary>
		/// Destructor.
		/// </summary>
        ~AccessManagerAuthenticator()
		{
			// The finalizer only records a zero-length lifecycle event, so the statistics show how
			// many instances were collected; there is nothing here to release.
			StatsEvent evt = new StatsEvent();
			evt.EventName = StatsThread.LIFECYCLE_DESTRUCT;
			evt.Start();
			
			evt.Finish();
			Stats.AddEvent(evt);
		}
		
		/// <summary>
		/// Initializes the module.
		/// </summary>
		/// <param name="app">The HttpApplication for this HTTP request.</param>
        public void Init(HttpApplication app)
		{
			StatsEvent evt = new StatsEvent();
			evt.EventName = StatsThread.LIFECYCLE_INIT;
			evt.Start();
			
			// Init runs once per module instance; the static lock keeps the Azn client
			// initialization and role-provider setup from running concurrently across instances.
			lock(initializationLock)
			{
				AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "AccessManagerAuthenticator.Init(): entry.");

				// Both calls come before handler registration, so the Azn client and role provider
				// are set up before this instance handles any request.
				WebConfig.InitializeAznClient();
				WebConfig.SetRoleProvider(WebConfig.RoleContext);
				// Each HttpApplication instance gets its own registration, so its requests use
				// this module instance and this instance's bind-password cache.
				app.AuthenticateRequest += new EventHandler(AuthenticateRequest);
				AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Info, "Registered to handle authentication requests.");
				
				AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "AccessManagerAuthenticator.Init(): exit.");
			}

			evt.Finish();
			Stats.AddEvent(evt);
		}
		
		/// <summary>
		/// Disposes of the resources (other than memory) used by the module.
		/// </summary>
        public void Dispose()
		{
			// Only tracing and timing happen here; the static session cache, Azn client and stats
			// thread are not touched.
			StatsEvent evt = new StatsEvent();
			evt.EventName = StatsThread.LIFECYCLE_DISPOSE;
			evt.Start();
			
			AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "AccessManagerAuthenticator.Dispose(): entry.");
			AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "AccessManagerAuthenticator.Dispose(): exit.");
			
			evt.Finish();
			Stats.AddEvent(evt);
		}
		
		/// <summary>
		/// Gets the name of this HTTP module.
		/// </summary>
        public string ModuleName
		{
			get { return "IBM Taltavel Access Manager Authentication Module"; }
		}
		
		#endregion
		
		#region Private/Protected methods
		
		/// <summary>
		/// Authenticates the request.
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">EventArgs.</param>
        protected void AuthenticateRequest(Object sender, EventArgs e)
		{
			// Per-request steps, in order: optional redirect of directory-style URLs to the
			// default document, trust checks, session-cache lookup, principal construction from
			// the identity header, assignment to context.User and cache insertion. Every failure
			// after the redirect ends in one of the two catch blocks.
			AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "AccessManagerAuthenticator.Application_OnAuthenticateRequest(): entry.");
			
            HttpContext context = ((HttpApplication) sender).Context;
            HttpRequest request = context.Request;
			
			AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Requested URL: " + request.Url.OriginalString);
			
			// The event name tracks how far the request got: it starts as TRUST_FAILURE, becomes
			// AUTHN_FAILURE once trust is established, and ends as CACHE_HIT or AUTHN_SUCCESS.
			// Whatever name it holds at the end is what gets recorded, so a failure is counted
			// under the stage where it happened.
			StatsEvent evt = new StatsEvent();
			evt.EventName = StatsThread.TRUST_FAILURE;
			evt.Start();
			
			if(!String.IsNullOrEmpty(WebConfig.DefaultDocument) && Regex.IsMatch(request.Url.OriginalString, BLANK_URL_REGEX))
			{
				string redirectedURL;
				
				// If the user typed http://server.example, we need to append the separating slash.
				if(request.Url.OriginalString.EndsWith("/"))
				{
					redirectedURL = request.Url.OriginalString + WebConfig.DefaultDocument;
				}
				else
				{
					redirectedURL = string.Concat(request.Url.OriginalString, '/', WebConfig.DefaultDocument);
				}
				
				AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Redirecting to URL: " + redirectedURL);
				// Redirect with only a URL argument ends the response, so a redirected request
				// does not go on to the trust and authentication steps below.
				context.Response.Redirect(redirectedURL);
			}

            try
            {
				// Stays null unless the session cache supplies one, and null is what sends control
				// into the header-based authentication branch.
				AccessManagerPrincipal principal = null;
				
				// Use SSL and require client cert.
				if(WebConfig.CheckSSL)
				{
					if(!this.CheckForSSL(request))
					{
						throw new AccessManagerException("Must use HTTP over SSL.");
					}
					
					// The certificate check is nested under CheckSSL, so CheckClientCert has no
					// effect when CheckSSL is off.
					if(WebConfig.CheckClientCert && !this.CheckForCert(request))
					{
						throw new AccessManagerException("No client certificate present.");
					}
					
					AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Trust using SSL is established.");
				}
				
				// Check for TAM headers such as TAM_USERNAME or REMOTE_USER.
				if(this.ExpectedTamHeaders != null)
				{
					if(!this.CheckForExpectedTamHeaders(request))
					{
						throw new AccessManagerException("Not all expected TAM headers are present.");
					}
					
					AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Trust using Access Manager headers is established.");
				}
				
				// Check for Via header, if required, and validate it.
				if(WebConfig.ViaRecipients != null)
				{
					string reasonForFailure;
					if(!this.CheckForVIAHeaders(request, out reasonForFailure))
					{
						throw new AccessManagerException(reasonForFailure);
					}
					
					AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Trust using Via header is established.");
				}
				
				// Check for bind username and password if configured.
				if(WebConfig.BindUser != null && WebConfig.BindUser.Length != 0)
				{
					string reasonForFailure;
					if(!this.ValidateBindUser(request, out reasonForFailure))
					{
						throw new AccessManagerException(reasonForFailure);
					}

					AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Trust using directory bind is established.");
				}
				
				AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Connection is trusted.");
				// From here on, a failure is counted as an authentication failure rather than a
				// trust failure.
				evt.EventName = StatsThread.AUTHN_FAILURE;
				
				// The lookup is skipped when no cache was created, and a missing session header or
				// header name only logs an error; in each case authentication continues from the
				// identity header.
				if(WebConfig.SessionCacheCreated)
				{
					AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Checking session cache.");
					
					if(WebConfig.SessionIdHeader != null && WebConfig.SessionIdHeader.Length != 0)
					{
						string sessionId = GetHeaderValue(request, WebConfig.SessionIdHeader);
						if(sessionId != null && sessionId.Length != 0)
						{
							AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Attempting to retrieve session " + sessionId + ".");
							// The code treats a null result as a miss, which leaves principal
							// null, so the request is authenticated from headers and then stored
							// under this session id further down.
							principal = (AccessManagerPrincipal) WebConfig.SessionCache.GetPrincipal(sessionId);
							if(principal != null)
							{
								AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Session retrieved from session cache.");
								evt.EventName = StatsThread.CACHE_HIT;
							}
						}
						else
						{
							AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Error, "Session identity header cannot be found.");
						}
					}
					else
					{
						AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Error, "Header name for session identifier does not exist.");
					}
				}
				
				if(principal == null)
				{
					// Names are looked up in ServerVariables, so the configured name must match a
					// server-variable name, for example with an HTTP_ prefix, rather than the raw
					// header name.
					string headerName = WebConfig.AuthenticationHeaderName;
					string headerValue = GetHeaderValue(request, headerName);
					
					// Try segmented header names.
					if(headerValue == null || headerValue.Length == 0)
					{
						string numSegmentsValue = GetHeaderValue(request, headerName + "_" + IDENTITY_SEGMENTS);
						if(String.IsNullOrEmpty(numSegmentsValue))
						{
							AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Error, "No authentication data available in " + headerName + ".");
							throw new AccessManagerException("No authentication data available in " + headerName + ".");
						}

						// Example: a NAME_SEGMENTS value of ' 3 ' is trimmed and parsed as 3, then
						// NAME_1, NAME_2 and NAME_3 are concatenated. A non-numeric count throws
						// FormatException, which reaches the general catch rather than the
						// AccessManagerException one.
						int numSegments = Convert.ToInt32(numSegmentsValue.Trim(), CultureInfo.InvariantCulture.NumberFormat);
						StringBuilder segmentedValue = new StringBuilder();
						bool segmentsComplete = true;

						for(int i = 1; i <= numSegments; i++)
						{
							string segmentName = headerName + "_" + i;
							string headerValueSegment = GetHeaderValue(request, segmentName);
							// A missing segment (null) stops assembly, but a segment that is
							// present and empty is appended as nothing and does not.
							if(headerValueSegment == null)
							{
                                headerValue = null;
								segmentsComplete = false;
								break;
							}
							else
							{
								segmentedValue.Append(headerValueSegment);
							}
						}

						// A count of 0 or less runs no iterations and leaves segmentsComplete
						// true, but the numSegments > 0 test still rejects it.
						if(segmentsComplete && numSegments > 0)
						{
							headerValue = segmentedValue.ToString();
							// The name is changed only so the trace below reports which header
							// supplied the data.
							headerName += "_" + IDENTITY_SEGMENTS;
						}
						else
						{
							AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Error, "No authentication data available in " + headerName + "_" + IDENTITY_SEGMENTS + ".");
							throw new AccessManagerException("No authentication data available in " + headerName + "_" + IDENTITY_SEGMENTS + ".");
						}
					}
					
					AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Using authentication data from " + headerName);

					// Two formats are accepted, compared case-sensitively. 'access-manager-pac' is
					// a serialized credential turned into a Pac and then a Creds, and 'user-id' is
					// a plain user name; any other value, or none, fails authentication.
					string format = WebConfig.AuthenticationHeaderFormat;
					if(format == null || format.Length == 0)
					{
						AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Error, "Unspecified authentication data format.");
						throw new AccessManagerException("Unspecified authentication data format.");
					}
					
					AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Authentication data format is " + format + ".");

					Creds creds = null;
					
					if(format.Equals("access-manager-pac"))
					{
						Pac pac = new Pac(headerValue);
						AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "PAC built from serialized credential.");
						creds = new Creds(pac);
						AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Credential built from PAC.");
					}
					else if(format.Equals("user-id"))
					{
						// In user-id format the literal 'Unauthenticated', in any letter case,
						// yields an unauthenticated credential from the parameterless Creds
						// constructor instead of a credential for a user with that name.
						if(String.Compare("Unauthenticated", headerValue, true, CultureInfo.InvariantCulture) == 0)
						{
							creds = new Creds();
							AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Built unauthenticated credential.");
						}
						else
						{
							creds = new Creds(headerValue);
							AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Credential built from username.");
						}
					}
					else
					{
						AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Error, "Unknown format for authentication data (" + format + ").");
						throw new AccessManagerException("Unknown format for authentication data (" + format + ").");
					}

					// This applies to both formats and compares creds.UserId, not the header
					// value, so a PAC whose user id is 'Unauthenticated' is also rejected unless
					// AllowUnauthenticated is set.
					if(!WebConfig.AllowUnauthenticated && String.Compare("Unauthenticated", creds.UserId, true, CultureInfo.InvariantCulture) == 0)
					{
						AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Error, "User identity is unauthenticated.");
						throw new AccessManagerException("User identity is unauthenticated.");
					}

					AccessManagerIdentity identity = new AccessManagerIdentity(creds);
					AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "AccessManagerIdentity created.");
						
					principal = new AccessManagerPrincipal(identity);
                    AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "AccessManagerPrincipal created.");
                    
                    // Only the header-built path sets AUTHN_SUCCESS; the cache path keeps
                    // CACHE_HIT, and the cache insertion below relies on that difference.
                    evt.EventName = StatsThread.AUTHN_SUCCESS;
				}
				else
				{
					AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Session in cache - authentication skipped.");
				}
				
				// Both paths reach here with a non-null principal, either the cached one or the
				// one just built.
				context.User = principal;
				AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Authenticated user is " + principal.Identity.Name + ".");
				
				// Insertion is skipped on a cache hit, so an entry is not re-added on every
				// request. The session id is read again because the earlier read was scoped to the
				// lookup block; a missing or empty id means nothing is cached.
				if(WebConfig.SessionCacheCreated && !evt.EventName.Equals(StatsThread.CACHE_HIT))
				{
					if(WebConfig.SessionIdHeader != null && WebConfig.SessionIdHeader.Length != 0)
					{
						string sessionId = GetHeaderValue(request, WebConfig.SessionIdHeader);
						if(sessionId != null && sessionId.Length != 0)
						{
							WebConfig.SessionCache.AddEntry(sessionId, principal);
						}
                    }
                }
            }
            catch (AccessManagerException)
            {
                // Expected failures (trust checks, missing or malformed identity data) land here.
                // With fall-through on, this module leaves the request to later authentication
                // modules; otherwise the status is set to 401 and CompleteRequest skips ahead to
                // the end of the pipeline.
                if (WebConfig.IsFallThroughEnabled)
                {
                    AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Warning, "Failed to authenticate user via the AccessManagerAuthenticatorLite, fall through enabled, passing request on to next Authentication module.");
                }
                else
                {
                    context.Response.StatusCode = 401;
                    ((HttpApplication)sender).CompleteRequest();
                }
            }
			catch(Exception exc)
			{
				// Any other exception gets the same handling after its message is traced, such as
				// a FormatException from the segment count or anything thrown by the Pac and Creds
				// constructors.
				AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Error, exc.Message);
                if (WebConfig.IsFallThroughEnabled)
                {
                    AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Warning, "Failed to authenticate user via the AccessManagerAuthenticatorLite, passing request on to next Authentication module.");
                }
                else
                {
                    context.Response.StatusCode = 401;
                    ((HttpApplication)sender).CompleteRequest();
                }
			}
			
			// Reached on every path that returns normally, so the duration covers the whole
			// handling and the name reflects the final outcome.
			evt.Finish();
			Stats.AddEvent(evt);
			
			AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "AccessManagerAuthenticator.Application_OnAuthenticateRequest(): exit.");
		}
		
		/// <summary>
		/// Checks for SSL.
		/// </summary>
		/// <param name="req">HTTP request.</param>
		/// <returns>true if SSL is present.</returns>
        protected internal bool CheckForSSL(HttpRequest req)
		{
			// IsSecureConnection describes the connection between this server and its immediate
			// client, which behind a front-end proxy is the proxy's own connection.
			bool result = false;
			AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "CheckForSSL(HttpRequest): entry");
			
			if(!req.IsSecureConnection)
			{
				AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Error, "Must use HTTP over SSL.");
			}
			else
			{
				result = true;
				AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "SSL is being used.");
			}
			
			AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "CheckForSSL(HttpRequest): exit");
			return result;
		}

		/// <summary>
		/// Checks for client certificate.
		/// </summary>
		/// <param name="req">HTTP request.</param>
		/// <returns>true if client certificate is present.</returns>
		protected internal bool CheckForCert(HttpRequest req)
		{
			// The certificate must be both present and reported valid; a null ClientCertificate is
			// treated the same as an absent one.
			bool result = false;
			AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "CheckForCert(HttpRequest): entry");
			
			if(req.ClientCertificate == null || !req.ClientCertificate.IsPresent)
			{
				AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Error, "No client certificate present.");
			}
			else if(!req.ClientCertificate.IsValid)
			{
				AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Error, "Client certificate is not valid.");
			}
			else
			{
				AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Client certificate is present.");

				// The remaining lines only trace the certificate's fields at Verbose level and do
				// not affect the result.
				HttpClientCertificate cert = req.ClientCertificate;
				AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Certificate = " + cert.Certificate + "");
				AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Cookie = " + cert.Cookie + "");
				AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Flags = " + cert.Flags + "");
				AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "IsPresent = " + cert.IsPresent + "");
				AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Issuer = " + cert.Issuer + "");
				AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "IsValid = " + cert.IsValid + "");
				AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "KeySize = " + cert.KeySize + "");
				AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "SecretKeySize = " + cert.SecretKeySize + "");
				AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "SerialNumber = " + cert.SerialNumber + "");
				AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "ServerIssuer = " + cert.ServerIssuer + "");
				AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "ServerSubject = " + cert.ServerSubject + "");
				AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Subject = " + cert.Subject + "");
				AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "ValidFrom = " + cert.ValidFrom + "");
				AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "ValidUntil = " + cert.ValidUntil + "");

				result = true;
			}
			
			AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "CheckForCert(HttpRequest): exit");
			return result;
		}

		/// <summary>
		/// Checks for Taltavel Access Manager HTTP headers.
		/// </summary>
		/// <param name="req">HTTP request.</param>
		/// <returns>true if TAM HTTP headers are present.</returns>
        protected internal bool CheckForExpectedTamHeaders(HttpRequest req)
		{
			// Each configured name passes if its header has a non-empty value or, failing that,
			// NAME_SEGMENTS is non-empty, and the first name that fails both stops the loop with
			// false. Example: for 'A, B' with A present and only B_SEGMENTS present, both pass and
			// the result is true. The ExpectedTamHeaders property must have filled the static
			// array first.
			bool result = false;
			AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "CheckForExpectedTamHeaders(HttpRequest): entry");
			
			for(int i = 0; i < expectedTamHeaders.Length; i++)
			{
				string headerName = expectedTamHeaders[i];
				AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Checking for header " + headerName);
				if(String.IsNullOrEmpty(GetHeaderValue(req, headerName)))
				{
					result = false;
					// Only the count header is checked here; whether the numbered segments exist
					// is left to the assembly step in AuthenticateRequest.
					headerName += "_" + IDENTITY_SEGMENTS;
					AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Checking for header " + headerName);
					if(!String.IsNullOrEmpty(GetHeaderValue(req, headerName)))
					{
						result = true;
						AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Header " + expectedTamHeaders[i] + " is present.");
					}
					else
					{
						AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Error, "Header " + expectedTamHeaders[i] + " is not present.");
						break;
					}
				}

				// Reached only when the name passed, because the failing case breaks out first.
				result = true;
			}
			
			AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "CheckForExpectedTamHeaders(HttpRequest): exit");
			return result;
		}

		/// <summary>
		/// Checks for HTTP header.
		/// </summary>
		/// <param name="req">HTTP request.</param>
		/// <param name="reasonForFailure">Return the reason why authentication is untrusted.</param>
		/// <returns>true if header is present and valid.</returns>
		protected internal bool CheckForVIAHeaders(HttpRequest req, out string reasonForFailure)
		{
			// Only the last hop in the Via header, which is the proxy nearest this server, is
			// compared. Example: '1.1 proxyA, 1.1 proxyB' splits into two endpoints, the last one
			// '1.1 proxyB' splits on a space into protocol and host, and 'proxyB' is compared
			// case-insensitively with each entry of ViaRecipients.
			bool result = false;
			AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "CheckForVIAHeader(HttpRequest, string): entry");
			
			string viaHeaderValue = GetHeaderValue(req, "HTTP_VIA");
			if(viaHeaderValue == null || viaHeaderValue.Length == 0)
			{
				AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Error, "Via header is not present.");
				// reasonForFailure is assigned on every path because it is an out parameter, and
				// the caller uses it as the exception message.
				reasonForFailure = "Via header is not present.";
			}
			else
			{
				viaHeaderValue = viaHeaderValue.Trim();
				AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Via header is " + viaHeaderValue);
				string [] viaHeaderEndpoints = viaHeaderValue.Split(new char[]{','});
				if(viaHeaderEndpoints == null || viaHeaderEndpoints.Length == 0)
				{
					AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Error, "Via header is present but invalid.");
					reasonForFailure = "Via header is present but invalid.";
				}
				else
				{
					AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Number of endpoints in Via header is " + viaHeaderEndpoints.Length);
					for(int f = 0; f < viaHeaderEndpoints.Length; f++)
					{
						viaHeaderEndpoints[f] = viaHeaderEndpoints[f].Trim();
						AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "endpoint[" + f + "] = " + viaHeaderEndpoints[f]);

					}

					// Trimming each endpoint first removes the space after each comma, so the last
					// endpoint starts with its protocol version.
					string endpointString = viaHeaderEndpoints[viaHeaderEndpoints.Length - 1];
					AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Last Via endpoint is " + endpointString);

					// The split is on single spaces, so index 1 is the text after the first space;
					// a trailing comment after the host lands at index 2 or later and is ignored.
					string [] endpointEntries = endpointString.Split(new char[]{' '});
					for(int m = 0; m < endpointEntries.Length; m++)
					{
						endpointEntries[m] = endpointEntries[m].Trim();
						AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "entries[" + m + "] = " + endpointEntries[m]);

					}
					// Fewer than two entries means there is no host after the protocol, as with a
					// bare '1.1'.
					if(endpointEntries.Length < 2)
					{
						AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Error, "Last endpoint is invalid.");
						reasonForFailure = "Last endpoint is invalid.";
					}
					else
					{
						AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Last endpoint from Via header is " + endpointEntries[1]);

						bool trustedEndpoint = false;

						for(int j = 0; j < WebConfig.ViaRecipients.Length; j++)
						{
							AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Comparing to " + WebConfig.ViaRecipients[j]);
							if(String.Compare(endpointEntries[1], WebConfig.ViaRecipients[j], true, CultureInfo.InvariantCulture) == 0)
							{
								trustedEndpoint = true;
								break;
							}
						}

						if(trustedEndpoint)
						{
							AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Error, "Last endpoint is trusted.");
							result = true;
                            reasonForFailure = null;
						}
						else
						{
							AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Error, "Last endpoint is not trusted.");
							reasonForFailure = "Last endpoint is not trusted.";
						}
					}
				}
			}

			AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "CheckForVIAHeader(HttpRequest, string): exit");
			return result;
		}
		
		/// <summary>
		/// Validates the bind UserName and Password.
		/// </summary>
		/// <param name="req">HttpRequest Object.</param>
		/// <param name="reasonForFailure">Return the reason why authentication is untrusted.</param>
		/// <returns>true if the bind username and password match.</returns>
        protected internal bool ValidateBindUser(HttpRequest req, out string reasonForFailure)
		{
			// The expected user name comes from configuration, and only the password is taken from
			// the request's Basic Authorization header. The password is accepted if it equals one
			// verified within the last BindCacheLifetime seconds, or if constructing Creds with
			// the configured user and this password succeeds.
			bool result = false;
			AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "ValidateBindUser(HttpRequest, string): entry");
			
			string webseal_bind_username = WebConfig.BindUser;
			AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose ,"Bind username is " + webseal_bind_username + ".");

			string webseal_bind_password = null;
			AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Extracting bind password from BA header.");
			string basicAuthHeaderValue = GetHeaderValue(req, "HTTP_AUTHORIZATION");
			if(basicAuthHeaderValue == null || basicAuthHeaderValue.Length == 0)
			{
				AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Error, "Authorization header not present.");
				reasonForFailure = "Authorization header not present.";
			}
			else
			{
				basicAuthHeaderValue = basicAuthHeaderValue.Trim();
				// After trimming, the header must start with 'Basic' at position 0
				// (case-sensitive), and Substring(6) skips 'Basic' plus the following space. For a
				// value that decodes to 'user:pw', the split gives ['user','pw']: 'pw' becomes the
				// password and 'user' is ignored.
				if(basicAuthHeaderValue.IndexOf("Basic", 0) == 0)
				{
					string encodedCreds = basicAuthHeaderValue.Substring(6);
					byte [] decodedCreds = Convert.FromBase64String(encodedCreds);
					string creds = new ASCIIEncoding().GetString(decodedCreds);
					String[] userInfo = creds.Split(new char[]{':'});
					// Malformed input, such as invalid Base64 (FormatException) or a decoded value
					// with no ':' (IndexOutOfRangeException on [1]), throws here, outside the try
					// below, and reaches the general catch in AuthenticateRequest.
					webseal_bind_password = userInfo[1];
				}
				else
				{
					AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Error, "Unable to extract bind password from BA header.");
					reasonForFailure = "Unable to extract bind password from BA header.";
				}
			}
			
			// Also reached when the header was missing or not Basic, and in that case
			// reasonForFailure is overwritten with this message.
			if(webseal_bind_password == null || webseal_bind_password.Length == 0)
			{
				AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Error, "Bind password is empty.");
				reasonForFailure = "Bind password is empty.";
			}
			else
			{
				try
				{
					// If we've had a previous bind attempt and the response was cached....
					if((cachedBindPassword != null)
						&& (cachedBindPassword.Length > 0)
						&& (bindCacheExpiry > System.DateTime.Now))
					{
                        // The cache holds one password per module instance and is used only while
                        // bindCacheExpiry is in the future. Because bindCacheExpiry starts at
                        // construction time, the first request always takes the bypass path, and a
                        // mismatch within the lifetime fails at once without trying a bind.
                        AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Checking bind password cache.");
						if(cachedBindPassword.Equals(webseal_bind_password))
						{
							AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Trust using directory bind cache is established.");
							result = true;
                            reasonForFailure = null;
						}
						else
						{
							reasonForFailure = "Bind failure: Received password does not match cache.";
						}
					}
					else
					{
                        AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Bypassing bind password cache.");
						// The Creds object is discarded; what decides the outcome is whether
						// construction throws AznException, which is caught below as a bind
						// failure.
						new Creds(webseal_bind_username, webseal_bind_password);
						result = true;
						reasonForFailure = null;
						// A lifetime of 0 or less disables caching. Example: a BindCacheLifetime
						// of 300 lets the same password pass without a new bind for five minutes
						// after this one succeeds.
						if(WebConfig.BindCacheLifetime > 0.0)
						{
							cachedBindPassword = webseal_bind_password;
							bindCacheExpiry = System.DateTime.Now;
							bindCacheExpiry = bindCacheExpiry.AddSeconds(WebConfig.BindCacheLifetime);

							AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "Directory bind cache will expire on " + bindCacheExpiry.ToShortDateString() + " at " + bindCacheExpiry.ToShortTimeString());
						}
					}
				}
				catch(AznException e)
				{
					AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Error, "Bind failure: " + e.Message);
					reasonForFailure = "Bind failure: " + e.Message;
				}
			}
			
			AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "ValidateBindUser(HttpRequest, string): exit");
			return result;
		}
		
		#endregion
		
		#region Properties

		/// <summary>
		/// Shared by all instances and filled lazily; it stays null when no list is configured, so
		/// the property then re-reads WebConfig on every call.
		/// </summary>
		private static string[] expectedTamHeaders = null;
		protected internal string[] ExpectedTamHeaders
		{
			get
			{
				if(AccessManagerAuthenticator.expectedTamHeaders == null)
				{
					string expectedTamHeadersString = WebConfig.ExpectedTamHeaders;
					// A missing or empty configured string leaves the field null, which
					// AuthenticateRequest treats as no header check.
					if(!String.IsNullOrEmpty(expectedTamHeadersString))
					{
						// The list is trimmed before it is shared with other requests.
						string[] headers = expectedTamHeadersString.Split(new char[]{','});
						for(int i = 0; i < headers.Length; i++)
						{
							// Example: ' A ,B' becomes ['A','B'].
							headers[i] = headers[i].Trim();
						}
						AccessManagerAuthenticator.expectedTamHeaders = headers;
					}
				}
				
				return AccessManagerAuthenticator.expectedTamHeaders;
			}
		}
		
		#endregion
		
		/// <summary>
		/// Gets the value of an HTTP header.
		/// </summary>
		/// <param name="req">The HttpRequest object.</param>
		/// <param name="headerName">The header name.</param>
		/// <returns>The header value or null if the header does not exist.</returns>
		protected internal string GetHeaderValue(HttpRequest req, string headerName)
		{
			// Reads ServerVariables rather than Headers, so callers pass server-variable names
			// such as HTTP_VIA or HTTP_AUTHORIZATION. It returns null when the name is absent and
			// the first value when there are several, and an empty value is returned as it is.
			string result = null;
			AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "AccessManagerAuthenticator.GetHeaderValue(" + headerName + "): entry.");
			
			NameValueCollection serverVariables = req.ServerVariables;
			string [] headerValues = serverVariables.GetValues(headerName);
			if(headerValues != null)
			{
				result = headerValues[0];
			}
			
			AMTrace.Trace(componentName, System.Diagnostics.TraceLevel.Verbose, "AccessManagerAuthenticator.GetHeaderValue(" + headerName + "): exit.");
			return result;
		}

		/// <summary>
		/// Starts the statistics printing thread.
		/// </summary>
		/// <param name="intervalMS">The delay between printing statistics events.</param>
		private void StartStatsThread(int intervalMS)
		{
			// A non-positive interval starts nothing. The thread runs StatsPrinter's endless loop,
			// and no reference to it is kept.
			if(intervalMS > 0)
			{
				AccessManagerAuthenticator.StatsThread printer = new AccessManagerAuthenticator.StatsThread(intervalMS);
				System.Threading.ThreadStart work = new System.Threading.ThreadStart(printer.StatsPrinter);
				System.Threading.Thread starter = new System.Threading.Thread(work);
				starter.Start();
			}
		}

		/// <summary>
		/// Is the statistics reporting thread started?
		/// </summary>
		private static bool statsThreadStarted = false;

		/// <summary>
		/// Use a static lock object to synchronize object construction.
		/// </summary>
		private static object constructorLock = new object();

		/// <summary>
		/// Use a static lock object to synchronize function Init().
		/// </summary>
		private static object initializationLock = new object();
		
		/// <summary>
		/// This internal class handles periodic printing of statistics events accumulated up to now.
		/// </summary>
		internal class StatsThread
		{
			/// <summary>
			/// Statistics event for an authentication trust failure.
			/// </summary>
			public const string TRUST_FAILURE = "aspnet.trust.failure";
			
			/// <summary>
			/// Statistics event for an authentication failure.
			/// </summary>
			public const string AUTHN_FAILURE = "aspnet.authn.failure";
			
			/// <summary>
			/// Statistics event for an authentication success.
			/// </summary>
			public const string AUTHN_SUCCESS = "aspnet.authn.success";

			/// <summary>
			/// Statistics event for an AccessManagerPrincipal that was in the cache.
			/// </summary>
			public const string CACHE_HIT = "aspnet.cache.hit";

			/// <summary>
			/// Statistics event for object construction.
			/// </summary>
			public const string LIFECYCLE_CONSTRUCT = "aspnet.lifecycle.construct";

			/// <summary>
			/// Statistics event for object destruction.
			/// </summary>
			public const string LIFECYCLE_DESTRUCT = "aspnet.lifecycle.destruct";

			/// <summary>
			/// Statistics event for object initialization.
			/// </summary>
			public const string LIFECYCLE_INIT = "aspnet.lifecycle.init";

			/// <summary>
			/// Statistics event for object Dispose().
			/// </summary>
			public const string LIFECYCLE_DISPOSE = "aspnet.lifecycle.dispose";
			
			/// <summary>
			/// The interval between printing events.
			/// </summary>
			private int interval;
			
			/// <summary>
			/// Construct a new StatsThread.
			/// </summary>
			/// <param name="intervalMS">The delay between printing statistics events.</param>
			public StatsThread(int intervalMS)
			{
				this.interval = intervalMS;
			}
			
			/// <summary>
			/// The print loop.
			/// </summary>
			public void StatsPrinter()
			{
				// Runs forever: each pass sleeps for the interval, then traces count, minimum,
				// maximum and average time for each event name that has occurred at least once.
				// Exceptions are traced as warnings and the loop goes on, so one failed pass does
				// not stop later reports.
				while(true)
				{
					try
					{
						System.Threading.Thread.Sleep(this.interval);
						if(Stats.GetCount(StatsThread.CACHE_HIT) > 0)
						{
							AMTrace.Trace(AccessManagerAuthenticator.componentName, System.Diagnostics.TraceLevel.Info, "Session cache hits: total=" + Stats.GetCount(StatsThread.CACHE_HIT) + "; mintime=" + Stats.GetMinEventTime(StatsThread.CACHE_HIT) + "ms; maxtime=" + Stats.GetMaxEventTime(StatsThread.CACHE_HIT) + "ms; avgtime=" + Stats.GetAverageEventTime(StatsThread.CACHE_HIT) + "ms");
						}
						
						if(Stats.GetCount(StatsThread.AUTHN_SUCCESS) > 0)
						{
							AMTrace.Trace(AccessManagerAuthenticator.componentName, System.Diagnostics.TraceLevel.Info, "Authentication successes: total=" + Stats.GetCount(StatsThread.AUTHN_SUCCESS) + "; mintime=" + Stats.GetMinEventTime(StatsThread.AUTHN_SUCCESS) + "ms; maxtime=" + Stats.GetMaxEventTime(StatsThread.AUTHN_SUCCESS) + "ms; avgtime=" + Stats.GetAverageEventTime(StatsThread.AUTHN_SUCCESS) + "ms");
						}
						
						if(Stats.GetCount(StatsThread.TRUST_FAILURE) > 0)
						{
							AMTrace.Trace(AccessManagerAuthenticator.componentName, System.Diagnostics.TraceLevel.Info, "Trust failures: total=" + Stats.GetCount(StatsThread.TRUST_FAILURE) + "; mintime=" + Stats.GetMinEventTime(StatsThread.TRUST_FAILURE) + "ms; maxtime=" + Stats.GetMaxEventTime(StatsThread.TRUST_FAILURE) + "ms; avgtime=" + Stats.GetAverageEventTime(StatsThread.TRUST_FAILURE) + "ms");
						}
						
						if(Stats.GetCount(StatsThread.AUTHN_FAILURE) > 0)
						{
							AMTrace.Trace(AccessManagerAuthenticator.componentName, System.Diagnostics.TraceLevel.Info, "Authentication failures: total=" + Stats.GetCount(StatsThread.AUTHN_FAILURE) + "; mintime=" + Stats.GetMinEventTime(StatsThread.AUTHN_FAILURE) + "ms; maxtime=" + Stats.GetMaxEventTime(StatsThread.AUTHN_FAILURE) + "ms; avgtime=" + Stats.GetAverageEventTime(StatsThread.AUTHN_FAILURE) + "ms");
						}
						
						if(Stats.GetCount(StatsThread.LIFECYCLE_CONSTRUCT) > 0)
						{
							AMTrace.Trace(AccessManagerAuthenticator.componentName, System.Diagnostics.TraceLevel.Info, "AccessManagerAuthenticator(): total=" + Stats.GetCount(StatsThread.LIFECYCLE_CONSTRUCT) + "; mintime=" + Stats.GetMinEventTime(StatsThread.LIFECYCLE_CONSTRUCT) + "ms; maxtime=" + Stats.GetMaxEventTime(StatsThread.LIFECYCLE_CONSTRUCT) + "ms; avgtime=" + Stats.GetAverageEventTime(StatsThread.LIFECYCLE_CONSTRUCT) + "ms");
						}
						
						if(Stats.GetCount(StatsThread.LIFECYCLE_DESTRUCT) > 0)
						{
							AMTrace.Trace(AccessManagerAuthenticator.componentName, System.Diagnostics.TraceLevel.Info, "~AccessManagerAuthenticator(): total=" + Stats.GetCount(StatsThread.LIFECYCLE_DESTRUCT) + "; mintime=" + Stats.GetMinEventTime(StatsThread.LIFECYCLE_DESTRUCT) + "ms; maxtime=" + Stats.GetMaxEventTime(StatsThread.LIFECYCLE_DESTRUCT) + "ms; avgtime=" + Stats.GetAverageEventTime(StatsThread.LIFECYCLE_DESTRUCT) + "ms");
						}
						
						if(Stats.GetCount(StatsThread.LIFECYCLE_INIT) > 0)
						{
							AMTrace.Trace(AccessManagerAuthenticator.componentName, System.Diagnostics.TraceLevel.Info, "AccessManagerAuthenticator.Init(): total=" + Stats.GetCount(StatsThread.LIFECYCLE_INIT) + "; mintime=" + Stats.GetMinEventTime(StatsThread.LIFECYCLE_INIT) + "ms; maxtime=" + Stats.GetMaxEventTime(StatsThread.LIFECYCLE_INIT) + "ms; avgtime=" + Stats.GetAverageEventTime(StatsThread.LIFECYCLE_INIT) + "ms");
						}
						
						if(Stats.GetCount(StatsThread.LIFECYCLE_DISPOSE) > 0)
						{
							AMTrace.Trace(AccessManagerAuthenticator.componentName, System.Diagnostics.TraceLevel.Info, "AccessManagerAuthenticator.Dispose(): total=" + Stats.GetCount(StatsThread.LIFECYCLE_DISPOSE) + "; mintime=" + Stats.GetMinEventTime(StatsThread.LIFECYCLE_DISPOSE) + "ms; maxtime=" + Stats.GetMaxEventTime(StatsThread.LIFECYCLE_DISPOSE) + "ms; avgtime=" + Stats.GetAverageEventTime(StatsThread.LIFECYCLE_DISPOSE) + "ms");
						}
					}
					catch(Exception e)
					{
						AMTrace.Trace(AccessManagerAuthenticator.componentName, System.Diagnostics.TraceLevel.Warning, "Statistics reporter caught exception " + e.ToString());
					}
				}
			}
		}
	}
}
