using System;
using System.Web;
using System.Security.Principal;
using System.Text.RegularExpressions; 

using IBM.Taltavel.AccessManager.Core;
using IBM.Taltavel.AccessManager.Azn;

namespace IBM.Taltavel.AccessManager.ASP.Net
{
    public class AccessManagerAuthenticatorLite : AccessManagerAuthenticator, IHttpModule
    {
        private const string AZN_ROLE_PROVIDER  = "IBM.Taltavel.AccessManager.Net.AuthorizationRoleProvider";
        private const string GROUP_ROLE_PROVIDER = "IBM.Taltavel.AccessManager.Net.GroupRoleProvider";
        private const string IMPERSONATION_CONTEXT = "amnet.impersonation";
        
        public AccessManagerAuthenticatorLite()
        {
        }

        void IHttpModule.Init(HttpApplication app)
        {
            // Stats for init request.
            StatsEvent evt = new StatsEvent();
            evt.EventName = StatsThread.LIFECYCLE_INIT;
            evt.Start();

            AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "AccessManagerAuthenticatorLite.Init(): entry.");
            app.AuthenticateRequest += new EventHandler(AuthenticateRequest);
            app.EndRequest += new EventHandler(EndRequest);
            AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Info, "AccessManagerAuthenticatorLite registered to handle authentication requests.");
            AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "AccessManagerAuthenticatorLite.Init(): exit.");

            // Stat for init request.
            evt.Finish();
            Stats.AddEvent(evt);
        }

        private void AuthenticateRequest(Object sender, EventArgs e)
        {
            AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "AccessManagerAuthenticatorLite.AuthenticateRequest(): entry.");

            HttpContext context = ((HttpApplication)sender).Context;
            HttpRequest request = context.Request;

            AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "Requested URL: " + request.Url.OriginalString);

            // Stats for the request.
            StatsEvent evt = new StatsEvent();
            evt.EventName = StatsThread.TRUST_FAILURE;
            evt.Start();

            // Check to see if request is for web root.  If so, use default.aspx.
            if (WebConfig.DefaultDocument != null &&
                WebConfig.DefaultDocument.Length > 0 &&
                Regex.IsMatch(request.Url.OriginalString, BLANK_URL_REGEX))
            {
                string rewrite;
                if (request.Url.OriginalString.EndsWith("/"))
                {
                    rewrite = request.Url.OriginalString + WebConfig.DefaultDocument;
                }
                else
                {
                    rewrite = request.Url.OriginalString + '/' + WebConfig.DefaultDocument;
                }
                AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "Redirecting to URL: " + rewrite);
                context.Response.Redirect(rewrite);
            }

            // Check that the request is trusted before accepting the authentication header data.
            try
            {
                IPrincipal prin = null;

                // Check trust on every request, also when the session is in the cache.
                // Check for SSL connection if we are configured to.
                if (WebConfig.CheckSSL)
                {
                    // Check on HTTP/HTTPS.
                    if (!CheckForSSL(request))
                    {
                        throw new AccessManagerException("Must use HTTP over SSL.");
                    }
                    // Check for a client certificate if we are configured to.
                    if (WebConfig.CheckClientCert &&
                        !CheckForCert(request))
                    {
                        throw new AccessManagerException("No client certificate present.");
                    }
                    AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "Trust using SSL is established.");
                }
                // Check for expected Authentication headers if configured.
                if (ExpectedTamHeaders != null)
                {
                    if (!CheckForExpectedTamHeaders(request))
                    {
                        throw new AccessManagerException("Not all expected TAM headers are present.");
                    }
                    AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "Trust using Access Manager headers is established.");
                }
                // Check the Via header if configured.
                if (WebConfig.ViaRecipients != null)
                {
                    string failure = null;
                    if (!CheckForVIAHeaders(request, out failure))
                    {
                        throw new AccessManagerException(failure);
                    }
                    AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "Trust using Via header is established.");
                }
                AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "Connection is trusted.");
                // Trust is established; the event counts as an authn failure until authentication succeeds.
                evt.EventName = StatsThread.AUTHN_FAILURE;

                // Check session cache, if it is there, then we don't have to authenticate.
                if (WebConfig.SessionCacheCreated)
                {
                    AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "Checking session cache.");

                    // Check to see if there is a specified session header.
                    if (WebConfig.SessionIdHeader != null &&
                        WebConfig.SessionIdHeader.Length > 0)
                    {
                        // Extract the session id.
                        string sessionId = GetHeaderValue(request, WebConfig.SessionIdHeader);
                        if (sessionId != null &&
                            sessionId.Length > 0)
                        {
                            AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "Attempting to retrieve session " + sessionId + ".");

                            // Check for session, if found, log and retrieve.
                            prin = WebConfig.SessionCache.GetPrincipal(sessionId);
                            if (prin != null)
                            {
                                AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "Session retrieved from session cache.");

                                // Stats: Set the event name. 
                                evt.EventName = StatsThread.CACHE_HIT;
                            }
                        }
                        else
                        {
                            AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Error, "Session identity header cannot be found.");
                        }
                    }
                    else
                    {
                        AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Error, "Header name for session identifier does not exist.");
                    }
                }

                // If we didn't find the ids in the session cache then authentication occurs.
                if (prin == null)
                {
                    // Retrieve the header name where authenticated user's identity is known to be.
                    string authenticationHeaderName = WebConfig.AuthenticationHeaderName;

                    // Extract the authenticated user's identity from the header where it is known to be present.
                    string username = GetHeaderValue(request, authenticationHeaderName);
                    if (username == null ||
                        username.Length == 0)
                    {
                        AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Error, "No authentication data available in " + authenticationHeaderName + ".");
                        throw new AccessManagerException("No authentication data available in " + authenticationHeaderName + ".");
                    }
                    AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "Using authentication data from " + authenticationHeaderName);

                    if (WebConfig.IsUsingWindowsAuthentication)
                    {
                        // Just append @Domain if it is configured.
                        if (WebConfig.KerberosDomain != null &&
                            WebConfig.KerberosDomain.Length > 0)
                        {
                            username = username + "@" + WebConfig.KerberosDomain;
                        }
                        AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "Username is: " + username);

                        // Create the WindowsIdentity and WindowsPrincipal.
                        WindowsIdentity wi = new WindowsIdentity(username);
                        AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "Windows Idenity created.");
                        prin = new WindowsPrincipal(wi);
                        AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "Windows Principal created.");

                        // Perform thread-level impersonation if set in configuration.
                        if (WebConfig.ThreadLevelImpersonation)
                        {
                            AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "Attempt to impersonate user: " + username);
                            context.Items[IMPERSONATION_CONTEXT] = wi.Impersonate();
                            AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "Impersonating user: " + username);
                        }
                    }
                    else
                    {
                        AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "Username is: " + username);

                        // Create the GenericIdentity and GenericPrincipal.
                        GenericIdentity gi = new GenericIdentity(username, "IBM Taltavel Access Manager");
                        AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "Generic Idenity created.");

                        String groups = GetHeaderValue(request, "HTTP_IV_GROUPS");
                        if (groups != null && WebConfig.RoleContext != null && WebConfig.RoleProvider != null)
                        {
                            AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "header string - " + groups);

                            String[] rawRoles = groups.Split(new char[] { ',' });

                            //Use a work array, so that there could be extra roles; e.g. Administrator
                            String[] workRoles = new string[rawRoles.Length];

                            String roleRegex;
                            int count = 0;

                            // Make sure that the role will be in the case specified.
                            // We know at this point that the role context has been specified.
                            // We also know that only one of AZN or Group is supported.

                            if (WebConfig.RoleProvider.Equals(GROUP_ROLE_PROVIDER))
                            {
                                roleRegex = "^\"" + WebConfig.RoleContext + "/(?<Role>.*)\"";
                            }
                            else if (WebConfig.RoleProvider.Equals(AZN_ROLE_PROVIDER))
                            {
                                roleRegex = "^\"AMNET-" + WebConfig.RoleContext + "-(?<Role>.*)\"";
                            }
                            else
                            {
                                throw new AccessManagerException("Configuration error");
                            }
                            // Go through the raw roles, adding only the ones that start with the role context.
                            foreach (String str in rawRoles)
                            {
                                Match m = Regex.Match(str, roleRegex, RegexOptions.CultureInvariant);
                                if (m.Success)
                                {
                                    workRoles[count++] = m.Groups["Role"].Value;
                                }
                            }
                            // Resize the array if need be.
                            Array.Resize(ref workRoles, count);

                            AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "Roles for " + username + " extracted from iv-groups header: " + String.Join("|", workRoles));

                            prin = new GenericPrincipal(gi, workRoles);
                            AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "Generic Principal created with roles from iv-groups header.");
                        }
                        else
                        {
                            prin = new GenericPrincipal(gi, new String[0]);
                            AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "Generic Principal created.");
                        }
                    }

                    // Stats: Set the event name.
                    evt.EventName = StatsThread.AUTHN_SUCCESS;
                }
                else
                {
                    AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "Session in cache - authentication skipped.");
                }

                // Associate the IPrincipal with the request.
                AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "Attempt to set HTTPContext.User to : " + prin.Identity.Name);
                context.User = prin;

                AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "Authenticated user is " + prin.Identity.Name + ".");

                // Perform session caching if set in configuration and we need to. 
                // ... only do this if the user is from router and not there already.

                if (WebConfig.SessionCacheCreated &&
                    !evt.EventName.Equals(StatsThread.CACHE_HIT))
                {
                    if (WebConfig.SessionIdHeader != null &&
                        WebConfig.SessionIdHeader.Length > 0)
                    {
                        string sessionId = GetHeaderValue(request, WebConfig.SessionIdHeader);
                        if (sessionId != null &&
                            sessionId.Length > 0)
                        {
                            WebConfig.SessionCache.AddEntry(sessionId, prin);
                        }
                    }
                }
            }
            catch (AccessManagerException)
            {
                if (WebConfig.IsFallThroughEnabled)
                {
                    AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Warning, "Failed to authenticate user via the AccessManagerAuthenticatorLite, passing request on to next Authentication module.");
                }
                else
                {
                    context.Response.StatusCode = 401;
                    ((HttpApplication)sender).CompleteRequest();
                }
            }
            catch (Exception exc)
            {
                AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Error, exc.ToString());
                if (WebConfig.IsFallThroughEnabled)
                {
                    AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Warning, "Failed to authenticate user via the AccessManagerAuthenticatorLite, passing request on to next Authentication module.");
                }
                else
                {
                    context.Response.StatusCode = 401;
                    ((HttpApplication)sender).CompleteRequest();
                }
            }

            // Stats: Finish the request and report it.
            evt.Finish();
            Stats.AddEvent(evt);

            AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "AccessManagerAuthenticatorLite.AuthenticateRequest(): exit.");
        }

        private void EndRequest(Object sender, EventArgs e)
        {
            // Undo the thread-level impersonation, so that the thread serves its next request as itself.
            WindowsImpersonationContext impersonation = (WindowsImpersonationContext)((HttpApplication)sender).Context.Items[IMPERSONATION_CONTEXT];
            if (impersonation != null)
            {
                impersonation.Undo();
            }
        }
    }
}
