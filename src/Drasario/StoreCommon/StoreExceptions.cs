using System;

namespace Drasario.StoreCommon
{
	/// <summary>
	/// The store, or one of its services, could not be created (none or several implementations).
	/// </summary>
	public class StoreCreationException : Exception
	{
		public StoreCreationException(string message, Exception innerException) : base(message, innerException) { }
	}

	/// <summary>
	/// A store service was used while the store, or a service it needs, is missing.
	/// </summary>
	public class StoreNotInitializedException : Exception
	{
		public StoreNotInitializedException(string message) : base(message) { }
	}

	/// <summary>
	/// The operation needs a signed-in user and there is none.
	/// </summary>
	public class NotSignedInException : Exception
	{
		public NotSignedInException() : base("The user is not signed in to the store.") { }
	}
}
