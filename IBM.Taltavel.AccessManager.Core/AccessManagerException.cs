using System;
using System.Runtime.Serialization;

namespace IBM.Taltavel.AccessManager.Core
{
	/// <summary>
	/// The base of every exception that the Access Manager parts throw.
	/// </summary>
	[Serializable]
	public class AccessManagerException : Exception
	{
		/// <summary>
		/// Constructor of an AccessManagerException with the default message.
		/// </summary>
		public AccessManagerException() : base() {}

		/// <summary>
		/// Constructor of an AccessManagerException out of a message.
		/// </summary>
		/// <param name="message">The message to display to the user when the exception is thrown.</param>
		public AccessManagerException(string message) : base(message) {}

		/// <summary>
		/// Constructor of an AccessManagerException out of a message and an inner exception.
		/// </summary>
		/// <param name="message">The message to display to the user when the exception is thrown.</param>
		/// <param name="e">The exception that caused this exception to be created.</param>
		public AccessManagerException(string message, Exception e) : base(message, e) {}

		/// <summary>
		/// This constructor is required for deserialization of a [Serializable] exception.
		/// </summary>
		protected AccessManagerException(SerializationInfo info, StreamingContext context) : base(info, context) {}
	}
}
