using System;
using System.Text;

namespace IBM.Taltavel.AccessManager.Azn
{
	/// <summary>
	/// A privilege attribute certificate: a credential serialised into printable text that is safe
	/// in an HTTP header (Base64 of the user id and its groups, one a line).
	/// </summary>
	[Serializable]
	public class Pac
	{
		private const string VERSION = "PAC1";

		private string text;

		private string userId;

		private string[] groups;

		/// <summary>
		/// Serialises a credential.
		/// </summary>
		public Pac(Creds creds)
		{
			userId = creds.UserId;
			groups = creds.Groups;
			text = Convert.ToBase64String(Encoding.UTF8.GetBytes(VERSION + "\n" + userId
				+ (groups.Length > 0 ? "\n" + String.Join("\n", groups) : "")));
		}

		/// <summary>
		/// Reads a serialised credential.
		/// </summary>
		/// <param name="pac">The text that ToString gave.</param>
		public Pac(string pac)
		{
			string[] lines = null;
			try
			{
				lines = Encoding.UTF8.GetString(Convert.FromBase64String(pac)).Split('\n');
			}
			catch (Exception)
			{
			}
			if (lines == null || lines.Length < 2 || lines[0] != VERSION || lines[1].Length == 0)
			{
				throw new AznException("Invalid PAC.");
			}
			text = pac;
			userId = lines[1];
			groups = new string[lines.Length - 2];
			Array.Copy(lines, 2, groups, 0, groups.Length);
		}

		internal string UserId
		{
			get { return userId; }
		}

		internal string[] Groups
		{
			get { return groups; }
		}

		/// <summary>
		/// The printable serialised credential.
		/// </summary>
		public override string ToString()
		{
			return text;
		}
	}
}
