/*
 * Extends the framework SOAP client proxy so that each outgoing request is first authorized
 * against a policy object for the proxy and then given identity headers. GetWebRequest builds a
 * key from the service binding name, host and port. It takes injection settings from a static
 * cache shared by all proxy instances, or computes them by walking four nested protected objects
 * through a pooled administration context. It then checks the thread principal's credential for
 * the proxy action and adds iv-user, iv-creds, Via and Basic Authorization headers as the settings
 * direct.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Web;
using System.Web.Services.Protocols;
using System.Reflection;
using System.Text;
using System.Threading;

using IBM.Taltavel.AccessManager.Admin;
using IBM.Taltavel.AccessManager.Azn;
using IBM.Taltavel.AccessManager.Core;
using IBM.Taltavel.AccessManager.Net;

namespace IBM.Taltavel.AccessManager.ASP.Net
{
	public class SoapHttpClientProtocol : System.Web.Services.Protocols.SoapHttpClientProtocol
	{

		/* protected object path string segments for this class */
		private const String ProxyProtObjBase = "/AMNET/WebServiceProxy";
		private const String ProxyAction = "[AMNET]p";
		private const String BasicAuthFiller = "unused";
		private const String ViaHeaderFiller = "HTTP/1.1 hostname:port";
		
		/// <summary>
		/// Static, so every proxy instance in the application domain shares it; since the cache has
		/// no removal, policy changes for a key already cached are not picked up while the domain
		/// lives.
		/// </summary>
		private static InjectionSettingsCache injectionSettingsCache = new InjectionSettingsCache();

		public SoapHttpClientProtocol() 
		{ 
		}

		private static InjectionSettings GetInjectionSettings(String cachedServiceURI)
		{
			return injectionSettingsCache.GetInjectionSettings(cachedServiceURI);
		}
		
		private static void AddInjectionSettings(String cachedServiceURI, 
									 InjectionSettings injectionSettings)
		{
			injectionSettingsCache.AddInjectionSettings(cachedServiceURI, injectionSettings);
		}

		protected override WebRequest GetWebRequest(Uri uri)
		{
		 	AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, "GetWebRequest(): entry.");

			// always do this
			WebRequest webRequest = base.GetWebRequest(uri);
           
		 	// When authorization services are not initialized, the base request is returned
		 	// unchanged, with no policy check and no added headers.
		 	if (AznClient.IsInitialized())
		 	{

				// Example: binding name Quote, host h and port 80 give the key
				// /AMNET/WebServiceProxy/Quote/h/80, which is also the deepest protected object
				// read and the object the authorization check uses. A null binding name
				// concatenates as empty, giving /AMNET/WebServiceProxy//h/80.
				String serviceName = GetServiceName();

			    // build the string for the cache key
				String cachedServiceURI = 
				   ProxyProtObjBase + "/" 
					  + serviceName + "/"
					  + uri.Host + "/"
					  + uri.Port ;
			  
			    AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, "Injection Settings Cache key is: " + cachedServiceURI);	   

				// first check the cache for injection settings
				InjectionSettings injectionSettings = 
						 GetInjectionSettings(cachedServiceURI);

				if (injectionSettings == null) 
				{
					AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, 
								  "GetWebRequest(): No cached Injection Settings for: " + 
								  cachedServiceURI);
					
					// not cached - get the potential injection settings
					injectionSettings = WebProxyInjectionSettings(ProxyProtObjBase, 
											serviceName, uri.Host, Convert.ToString(uri.Port));
					if (injectionSettings != null)
					{
						// add it to the cache if not already there
						try
						{
							AddInjectionSettings(cachedServiceURI, injectionSettings);
							injectionSettings.CurrentSettings("Added", TraceLevel.Verbose);
						}
						catch(ArgumentException ae) // means it was added in between us
						{                           // checking and adding
							AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, 
										  "GetWebRequest(): Cache Add colission for " +
										  cachedServiceURI + " " + ae.Message);
							// The settings computed here are dropped, so every caller uses the
							// single object that won the add.
							injectionSettings = GetInjectionSettings(cachedServiceURI);
						}
					}
				}
				else
				{
					AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, 
								  "GetWebRequest(): Found cached Injection Settings for: " + 
								  cachedServiceURI);
				    injectionSettings.CurrentSettings("Cached", TraceLevel.Verbose);
				}

				// Settings that stay null mean the policy could not be read, so the request is refused.
				if (injectionSettings != null)
				{

					// retrieve credential info from the thread principal
					AccessManagerPrincipal tp = (AccessManagerPrincipal)Thread.CurrentPrincipal;
					// The principal comes from Thread.CurrentPrincipal, which UsernameTokenManager
					// sets when WebConfig.WseSetCurrentPrincipal is on; with a null principal or
					// identity the request is returned without the check or any headers.
					if (tp != null)
					{
						AccessManagerIdentity tpIdentity = (AccessManagerIdentity)tp.Identity;
						if (tpIdentity != null)
						{
							// check proxy authorization
							if (!AznClient.DecisionAccessAllowed(
											tpIdentity.Creds,
											cachedServiceURI,
											ProxyAction))
							{
								String msg = 
									"GetWebRequest(): user is not permitted " +
									"to use this web service proxy (" +
									serviceName + "," + uri.Host + ":" + uri.Port + ".";

								// A denial throws instead of returning, so the caller gets no
								// request object.
								throw new AccessManagerException(msg);
							}
							else
							{
							    AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, "GetWebRequest(): Proxy authorization check succeeded (" +
											  tpIdentity.Name + "," +
											  cachedServiceURI + "," + ProxyAction + ").");
							}

							// inject if required

							if (injectionSettings.InjectUserId) 
							{
								webRequest.Headers.Add(
										"iv-user", tpIdentity.Name);                                                
							} 

							if (injectionSettings.InjectCredential) 
							{
								Pac pac = new Pac(tpIdentity.Creds);
								webRequest.Headers.Add("iv-creds", pac.ToString());
							} 

							if (injectionSettings.InjectViaHeader) 
							{
								// Via carries a fixed placeholder text, not the real host and
								// port.
								webRequest.Headers.Add("via", ViaHeaderFiller);
							}

							if (injectionSettings.InjectBasicAuthHeader) 
							{
								// Example: with user id injection on for identity u1 and no
								// password the plain text is u1:unused; with injection off and
								// password p it is unused:p. The text is ASCII-encoded, which
								// turns non-ASCII characters into '?', then Base64-encoded and
								// prefixed with Basic.
								String basicAuthBase64 = null;
								String basicAuthPlain = null;
												
								if (injectionSettings.InjectBasicAuthUserId)
								{
									basicAuthPlain = tpIdentity.Name;
								} 
								else
								{
									basicAuthPlain = BasicAuthFiller;
								}

								basicAuthPlain += ":";
												
								if (injectionSettings.InjectBasicAuthPassword)
								{
									basicAuthPlain += injectionSettings.BasicAuthPassword;
								}
								else
								{
									basicAuthPlain += BasicAuthFiller;
								}

								byte[] asciiBytes = Encoding.ASCII.GetBytes(basicAuthPlain);
								basicAuthBase64 = Convert.ToBase64String(asciiBytes);
								basicAuthBase64 = "Basic " + basicAuthBase64;
								webRequest.Headers.Add("Authorization", basicAuthBase64); 
							}
						}
					}
				}
				else
				{

				  AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, 
								"GetWebRequest(): Error calculating injection settings - InjectionSettings was null.");
				  throw new AccessManagerException("GetWebRequest(): error calculating injection settings for this web service proxy.");

				}
		    }
		    else
		    {
				AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, "GetWebRequest(): authorization services not initialized - skipping further processing.");
		    }
			AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, "GetWebRequest(): exit.");
			return webRequest;
		}
        
		/// <summary>
		/// Reads the runtime type's own, non-inherited attributes and returns the Name of the first
		/// WebServiceBindingAttribute, matched by the type name that ToString gives; returns null
		/// when there is none.
		/// </summary>
		private String GetServiceName() 
		{
			String serviceName = null;
	
			Object[] objects = GetType().GetCustomAttributes(false);
	
			for (int i = 0; i < objects.Length; i++) 
			{
				if (objects[i].ToString().Equals(
					"System.Web.Services.WebServiceBindingAttribute")) 
				{
					System.Web.Services.WebServiceBindingAttribute wsba = 
						(System.Web.Services.WebServiceBindingAttribute)objects[i];
					serviceName = wsba.Name;
					break;
				}
			}
			return serviceName;
		}

		/// <summary>
		/// Returns null only when the pool cannot be obtained, no context element is available, or
		/// an AdminException escapes. Otherwise it returns settings, all false with no password if
		/// even the base object is missing.
		/// </summary>
		internal static InjectionSettings WebProxyInjectionSettings(
											String proxyProtObjBase, 
											String serviceIdentifier,
											String uriHost,
											String uriPort)
		{
			InjectionSettings injectionSettings = null;
			String protectedObject = null;

			AdminContextPool acp = null;

			try
			{
				acp = WebConfig.AdminContextPool;
			}
			catch (AccessManagerException ame)
			{
				AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, 
						"SoapHttpClientProtocol.WebProxyInjectionSettings(): error obtaining administration context pool: "
						+ ame.Message);
			}
	
			if (acp != null)
			{
				AdminContextPoolElt acpe = acp.GrabContext();
					
				if (acpe != null)
				{
					try
					{

						AdminContext ctxt = acpe.Context;

						injectionSettings = new InjectionSettings();

						// first get the settings for any service, host, or port
						protectedObject = proxyProtObjBase;
						// Levels are read from general to specific, and each Update overlays the
						// earlier ones, so a port-level attribute overrides host, service and base
						// values. The walk stops at the first level whose Update fails; for
						// example, with no host object the port object is never read.
						if(injectionSettings.Update(ctxt, protectedObject))
						{
							// now get the settings for the service, host, or port
							protectedObject = protectedObject 
											  + "/" + serviceIdentifier;

							if (injectionSettings.Update(ctxt, protectedObject))
							{

							  protectedObject = protectedObject 
											  + "/" + uriHost;

							  if (injectionSettings.Update(ctxt, protectedObject))
							  {

								protectedObject = protectedObject 
												  + "/" + uriPort;

								injectionSettings.Update(ctxt, protectedObject);

							  }
							}
						}

					}
					catch (AdminException ae)
					{
						AMTrace.Trace("amnet.asp.net", TraceLevel.Error, 
								"SoapHttpClientProtocol.WebProxyInjectionSettings(): Error calculating injection settings - "
								+ ae.Message);
						injectionSettings = null;
					}
					finally
					{
						if (acp != null)
						{
							// The grabbed context goes back to the pool on every path, including
							// after an exception.
							acp.ReturnContext(acpe);					
						}
					}

				}
				else
				{
					AMTrace.Trace("amnet.asp.net", TraceLevel.Error, 
								  "SoapHttpClientProtocol.WebProxyInjectionSettings(): Administration context pool element is invalid.");
				}

				
			}
			else
			{
				AMTrace.Trace("amnet.asp.net", TraceLevel.Error, 
					"SoapHttpClientProtocol.WebProxyInjectionSettings(): Administration context pool has not been initialized.");
			}
			
			return injectionSettings;
		}

		
	}

}
