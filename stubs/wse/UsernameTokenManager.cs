/*
 * STAND-IN for the WSE 3.0 username token classes (Microsoft.Web.Services3), which no package
 * registry serves: only the members that IBM.Taltavel.AccessManager.ASP.Net.UsernameTokenManager
 * uses, and VerifyToken, the call its host makes to check a token.
 */
using System;
using System.Security;
using System.Security.Principal;

namespace Microsoft.Web.Services3.Security.Tokens
{
	/// <summary>
	/// How a username token carries its password.
	/// </summary>
	public enum PasswordOption
	{
		SendNone,
		SendHashed,
		SendPlainText
	}

	/// <summary>
	/// A WS-Security username token.
	/// </summary>
	public class UsernameToken
	{
		/// <summary>
		/// The token type of the username token profile.
		/// </summary>
		public const string UsernameTokenType =
			"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#UsernameToken";

		private string username;

		private string password;

		private PasswordOption passwordOption;

		public UsernameToken(string username, string password, PasswordOption passwordOption)
		{
			this.username = username;
			this.password = password;
			this.passwordOption = passwordOption;
		}

		public string Username
		{
			get { return username; }
		}

		public string Password
		{
			get { return password; }
		}

		public PasswordOption PasswordOption
		{
			get { return passwordOption; }
		}

		public string TokenType
		{
			get { return UsernameTokenType; }
		}

		public IPrincipal Principal { get; set; }
	}

	/// <summary>
	/// Checks username tokens; a subclass supplies the password that a token must carry.
	/// </summary>
	public class UsernameTokenManager
	{
		public virtual string TokenType
		{
			get { return UsernameToken.UsernameTokenType; }
		}

		/// <summary>
		/// Returns the password that the token's user must have sent.
		/// </summary>
		protected virtual string AuthenticateToken(UsernameToken token)
		{
			throw new SecurityException("No password is known for " + token.Username + ".");
		}

		/// <summary>
		/// The host's check of a token: the password that AuthenticateToken gives must be the
		/// token's own.
		/// </summary>
		public void VerifyToken(UsernameToken token)
		{
			if (AuthenticateToken(token) != token.Password)
			{
				throw new SecurityException("The security token could not be authenticated.");
			}
		}
	}
}
