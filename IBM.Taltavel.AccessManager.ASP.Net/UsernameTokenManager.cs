/*
 * Plugs username-token authentication into the web services security pipeline. Each token with a
 * plain-text password becomes a Creds credential, an identity and a principal, which are attached
 * to the token and, when configured, to the current thread. The constructor runs the WebConfig
 * setup steps for tracing, the authorization client and roles before any token is processed.
 */
using System;
using System.Diagnostics;

using Microsoft.Web.Services3.Security.Tokens;
using System.Security.Principal;

using System.Threading;

using IBM.Taltavel.AccessManager.Azn;
using IBM.Taltavel.AccessManager.Core;
using IBM.Taltavel.AccessManager.Net;
using IBM.Taltavel.AccessManager.Admin;

namespace IBM.Taltavel.AccessManager.ASP.Net
{

	public class UsernameTokenManager : Microsoft.Web.Services3.Security.Tokens.UsernameTokenManager
	{
		public UsernameTokenManager()
		{
			WebConfig.InitializeTrace();
			WebConfig.InitializeAznClient();
			WebConfig.SetRoleProvider();
			WebConfig.SetRoleContext();
		}

		protected override string AuthenticateToken(UsernameToken token)
		{
			AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, "UsernameTokenManager.AuthenticateToken(): entry.");

			// check tokentype
			if (!token.TokenType.Equals(this.TokenType))
			{
				throw new IBM.Taltavel.AccessManager.Core.AccessManagerException(
					"Incompatible token type.");
			}

			//check unique passwordoption
			if (!token.PasswordOption.Equals(
				PasswordOption.SendPlainText))
			{
				// Hashed or omitted passwords are rejected because the credential is built from
				// the plain password text.
				throw new IBM.Taltavel.AccessManager.Core.AccessManagerException(
					"Only plain text passwords are supported in UsernameTokens.");
			}

			AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, "UsernameTokenManager.AuthenticateToken(): parameters extracted.");

			// build or aquire the TAM credential
			Creds creds= new Creds(token.Username, token.Password);

			AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, "UsernameTokenManager.AuthenticateToken(): credential built.");

			// build the TAM identity
			AccessManagerIdentity amId = 
				new AccessManagerIdentity(creds);

			AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, "UsernameTokenManager.AuthenticateToken(): identity constructed.");
			
			// build the TAM principal
			AccessManagerPrincipal amPrincipal = 
							new AccessManagerPrincipal(amId);

			AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, "UsernameTokenManager.AuthenticateToken(): principal constructed.");
			
			token.Principal = amPrincipal;
			AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, "UsernameTokenManager.AuthenticateToken(): principal assigned in token manager.");

			// if needed set the thread principal
			if (WebConfig.WseSetCurrentPrincipal)
			{
				// SoapHttpClientProtocol reads the thread principal for its proxy authorization
				// check and header injection.
				Thread.CurrentPrincipal = amPrincipal;
				AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, "UsernameTokenManager.AuthenticateToken(): principal assigned on current thread.");
			}
			
			AMTrace.Trace("amnet.asp.net", TraceLevel.Verbose, "UsernameTokenManager.AuthenticateToken(): exit.");

			// The base manager compares the returned password with the one in the token, so
			// returning the token's own password makes that comparison match for any token that
			// gets here; acceptance rests on the earlier steps.
			return token.Password;
		}
	}
}
