/*
 * Holds the header injection choices for one web service proxy call: whether to add the caller's
 * user name, the caller's credential, a Via header, and a Basic authorization header with an
 * optional password. Update reads these choices from attributes on one policy protected object and
 * changes only the fields whose attributes it finds. Calling it on a parent object and then on
 * child objects therefore lets deeper objects override inherited values. The trace helpers write
 * the state before and after each update and show only asterisks for a password that is set.
 */
using System;
using System.Diagnostics;
using System.Web;
using System.Globalization;
using System.Security.Principal;
using System.Web.Services.Protocols;
using IBM.Taltavel.AccessManager.Admin;
using IBM.Taltavel.AccessManager.Core;
using IBM.Taltavel.AccessManager.Azn;
using IBM.Taltavel.AccessManager.Net;

namespace IBM.Taltavel.AccessManager.ASP.Net
{
	public class InjectionSettings
	{
		/* protected object attribute names for InjectionSettings state **/
		private const String InjectUserNameAttribute = "inject_iv_user";
		private const String InjectUserCredentialAttribute = "inject_iv_creds";
		private const String InjectBasicAuthUserNameAttribute = "inject_ba_user_name";
		private const String BasicAuthPasswordAttribute = "ba_password";
		private const String InjectViaHeaderAttribute = "inject_via_header";
		
		/// <summary>
		/// All flags start false and the password starts null unless passed in; Update changes them
		/// in place, so one instance builds up settings across several protected objects.
		/// </summary>
		private bool injectTamUserId;
		private bool injectTamCreds;
		private bool injectBasicAuthUserId;
		private String basicAuthPassword;
		private bool injectViaHeader;

		public InjectionSettings() : this(false, false, false, false, null) 
		{
		}

		public InjectionSettings(bool injectTamUserId, 
						  		 bool injectTamCreds, 
						  		 bool injectViaHeader,
								 bool injectBasicAuthUserId,
						  		 String basicAuthPassword)
		{
			this.injectTamUserId = injectTamUserId;
			this.injectTamCreds = injectTamCreds;
			this.injectViaHeader = injectViaHeader;
			this.injectBasicAuthUserId = injectBasicAuthUserId;
			this.basicAuthPassword = basicAuthPassword;
		}

		public bool InjectUserId
		{
			get
			{
				return injectTamUserId;
			}
		}

		public bool InjectCredential
		{
			get
			{
				return injectTamCreds;
			}
		}

		public bool InjectViaHeader
		{
			get
			{
				return injectViaHeader;
			}
		}

		public bool InjectBasicAuthUserId
		{
			get
			{
				return injectBasicAuthUserId;
			}
		}
 
	   	public String BasicAuthPassword
		{
		   get
		   {
				return basicAuthPassword;
		   }
		}

		public bool InjectBasicAuthPassword
		{
			get
			{
				// A null or empty password counts as not set, so an empty attribute value read by
				// Update turns off a password inherited from a parent object.
				return ((basicAuthPassword != null) && (basicAuthPassword.Length > 0));
			}
		}

		public bool InjectBasicAuthHeader
		{
			get
			{
				// True when either part of the Basic header is configured; the proxy fills the
				// missing part with a placeholder, so a password alone still produces a header.
				return ( InjectBasicAuthUserId ||
						 InjectBasicAuthPassword); 
			}
		}

		/// <summary>
		/// Returns true only when the context is non-null, the object exists and no AdminException
		/// occurs; the proxy uses a false result to stop walking to deeper objects. An object that
		/// exists but has none of the attributes still returns true and changes nothing.
		/// </summary>
		public bool Update(AdminContext ctxt, String protectedObject)
		{
			bool retval = false;

			AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, "InjectionSettings.Update(" + protectedObject + "): entry.");

			TraceCurrentSettings("Before", TraceLevel.Verbose);

			if (ctxt!=null)
			{
				try
				{
					if (ProtObj.Exists(ctxt, protectedObject))
					{
						retval = true;
						ProtObj po = 
							new ProtObj(ctxt, protectedObject);


						String [] attributeValues =
							po.GetAttributeValues(ctxt, InjectUserNameAttribute);
						// A null result leaves the current value unchanged, and only the first
						// value of the attribute is used. Example: the parent sets inject_iv_user
						// to true and the child lacks it, so the flag stays true; if the child
						// sets it to false, false wins.
						if(attributeValues != null)
						{
							injectTamUserId = IsTrue(attributeValues[0]);
						}
						
						attributeValues =
							po.GetAttributeValues(ctxt, InjectUserCredentialAttribute);
						if(attributeValues != null)
						{
							injectTamCreds= IsTrue(attributeValues[0]);
						}
						
						attributeValues =
							po.GetAttributeValues(ctxt, InjectViaHeaderAttribute);
						if(attributeValues != null)
						{
							injectViaHeader = IsTrue(attributeValues[0]);
						}

						attributeValues =
							po.GetAttributeValues(ctxt, InjectBasicAuthUserNameAttribute);
						if(attributeValues != null)
						{
							injectBasicAuthUserId = IsTrue(attributeValues[0]);
						}
						
						attributeValues =
							po.GetAttributeValues(ctxt, BasicAuthPasswordAttribute);
						if(attributeValues != null)
						{
							// The password is taken as given, without IsTrue, so any string,
							// including an empty one, replaces the inherited password.
							basicAuthPassword = attributeValues[0];
						}

					}
					else
					{
						AMTrace.Trace("amnet.asp.net", TraceLevel.Warning, "Protected object does not exist.");
					}
				}
				catch(AdminException ae)
				{
					// Flags already read before the failing lookup stay applied, so the object can
					// hold a mix of this level's values and earlier ones.
					retval = false;
					AMTrace.Trace("amnet.asp.net", TraceLevel.Error, 
					 			  "Exception caught retrieving injection settings - " +
								  ae.Message);
				}
			}

			TraceCurrentSettings("After", TraceLevel.Verbose);
			
			AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, 
				          "InjectionSettings.Update(" + protectedObject + 
						  "): exit (" + retval + ")." );
 		
			return retval;
		}

		
		private void TraceCurrentSettings(String msgPrefix, TraceLevel traceLevel)
		{
			AMTrace.Trace("amnet.asp.net", traceLevel, msgPrefix + ": Insert iv-user header: " +
						  injectTamUserId);
			AMTrace.Trace("amnet.asp.net", traceLevel, msgPrefix + ": Insert iv-creds header: " +
						  injectTamCreds);
			AMTrace.Trace("amnet.asp.net", traceLevel, msgPrefix + ": Insert Via header: " +
						  injectViaHeader);
			AMTrace.Trace("amnet.asp.net", traceLevel, msgPrefix + ": Insert userid in BA header: " +
						  injectBasicAuthUserId);
			// Only asterisks or an empty string are traced, never the password text.
			AMTrace.Trace("amnet.asp.net", traceLevel, msgPrefix + ": Password to insert in BA header: " +
						  (InjectBasicAuthPassword ? "********" : ""));
		}

		public void CurrentSettings(String msgPrefix, TraceLevel traceLevel)
		{
			TraceCurrentSettings(msgPrefix, TraceLevel.Verbose);
		}


		/// <summary>
		/// Case-insensitive, culture-invariant match against "true": "TRUE" or "True" give true,
		/// while "yes", "1" or any other text give false.
		/// </summary>
		private bool IsTrue(String attributeValue)
		{
			return (String.Compare(
							attributeValue, "true", true, 
							 CultureInfo.InvariantCulture) == 0);
		}

	}

}
