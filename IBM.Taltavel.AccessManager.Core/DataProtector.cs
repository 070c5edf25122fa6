using System;
using System.Security.Cryptography;
using System.Text;

namespace IBM.Taltavel.AccessManager.Core
{
	/// <summary>
	/// Decrypts the settings that a set-up stored encrypted (machine scope) and Base64-encoded,
	/// such as the administrator's name and password in Web.config.
	/// </summary>
	public class DataProtector
	{
		/// <summary>
		/// The stores whose values this protector reads; each has its own entropy.
		/// </summary>
		public enum Store
		{
			ApacheWebServerPlugin
		}

		private byte[] entropy;

		/// <summary>
		/// Builds a protector for the values of a store.
		/// </summary>
		/// <param name="store">The store that the values were encrypted for.</param>
		public DataProtector(Store store)
		{
			entropy = Encoding.UTF8.GetBytes(store.ToString());
		}

		/// <summary>
		/// Encrypts and Base64-encodes a value, for the set-up that writes the settings.
		/// </summary>
		/// <param name="value">The plain value.</param>
		/// <returns>The encrypted value in Base64.</returns>
		public string EncryptAndEncodeString(string value)
		{
			return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), entropy,
				DataProtectionScope.LocalMachine));
		}

		/// <summary>
		/// Base64-decodes and decrypts a value.
		/// </summary>
		/// <param name="value">The encrypted value in Base64.</param>
		/// <returns>The plain value.</returns>
		public string DecodeAndDecryptString(string value)
		{
			try
			{
				byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(value), entropy,
					DataProtectionScope.LocalMachine);
				return Encoding.UTF8.GetString(plain);
			}
			catch (Exception e)
			{
				throw new AccessManagerException("Unable to decrypt a protected value.", e);
			}
		}
	}
}
