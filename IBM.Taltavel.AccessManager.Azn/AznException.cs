using System;
using System.Runtime.Serialization;
using IBM.Taltavel.AccessManager.Core;

namespace IBM.Taltavel.AccessManager.Azn
{
	/// <summary>
	/// Thrown when a credential cannot be built or the authorization client cannot answer.
	/// </summary>
	[Serializable]
	public class AznException : AccessManagerException
	{
		/// <summary>
		/// Constructor of an AznException out of a message.
		/// </summary>
		/// <param name="message">The message to display to the user when the exception is thrown.</param>
		public AznException(string message) : base(message) {}

		/// <summary>
		/// This constructor is required for deserialization of a [Serializable] exception.
		/// </summary>
		protected AznException(SerializationInfo info, StreamingContext context) : base(info, context) {}
	}
}
