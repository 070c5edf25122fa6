using System;
using System.Runtime.Serialization;
using IBM.Taltavel.AccessManager.Core;

namespace IBM.Taltavel.AccessManager.Admin
{

	/// <summary>
	/// Custom Exception class that includes the information on a Response object.
	/// </summary>
	[Serializable]
	public class AdminException : AccessManagerException, ISerializable
	{
		// local copy of the information contained in a Response object.
		private AdminResponseItem[] items;


		/// <summary>
		/// Constructor of an AdminException out of a message.
		/// </summary>
		/// <param name="message">The message to display to the user when the exception is thrown.</param>
		public AdminException(string message) : base(message) {
			// Exceptions built from a plain message carry no response items, so GetResponseItems
			// returns null for them.
			items = null;
		}


		/// <summary>
		/// Constructor of an AdminException out of a message and a set of AdminResponseItems.
		/// </summary>
		/// <param name="items">The AdminResponseItems that caused this exception to be thrown.</param>
		/// <param name="message">The message to display to the user when the exception is thrown.</param>
		public AdminException (AdminResponseItem[] items, string message) : base(message) {
			this.items = items;
		}


		/// <summary>
		/// Constructor of an AdminException
		/// </summary>
		public AdminException () : base() {}


		/// <summary>
		/// Constructor of an AdminException out of a message and an inner exception.
		/// </summary>
		/// <param name="message">The message to display to the user when the exception is thrown.</param>
		/// <param name="e">The exception that caused this exception to be created.</param>
		public AdminException (string message, Exception e) : base(message, e) {}
		/// <summary>
		/// This constructor is required for deserialization of a [Serializable] exception. The
		/// items field is not restored, so it is null afterwards.
		/// </summary>
		protected AdminException(SerializationInfo info, StreamingContext context) : base(info, context) {}


		/// <summary>
		/// Method to retrieve an array of the AdminResponseItem objects that caused this exception to be thrown.
		/// </summary>
		/// <returns>An array of AdminResponseItems</returns>
		public AdminResponseItem[] GetResponseItems () {
			return items;
		}


		/// <summary>
		/// Method that builds a custom message out of an array of AdminResponseItem objects and then
		/// throws this AdminException object.
		/// </summary>
		/// <param name="items">An array of AdminResponseItem objects from which to build a custom message
		///						and an AdminException object.</param>
		public static void BuildAndThrow ( AdminResponseItem[] items ) {

			// Concatenating onto null is legal in C#, because null acts as "" in string +.
			string message = null;

			if (items != null) 
			{
				for (int i=0; i < items.Length; i++)
				{
					// Messages are joined with "\n" between items, with no leading or trailing
					// newline. For example, two items give "a\nb".
					if (i != 0)
					{
						message += "\n";
					}

					// An empty array leaves message null, and the exception then gets the default
					// base message.
					message += items[i].ToString();
				}
			}
			else 
			{
				// A null items array gets a fixed message, while the items stored on the exception
				// stay null.
				message = "No response items.";
			}

			// now throw the exception
			throw new AdminException(items, message);
		}

	}
}
