using System;

namespace Drasario.StoreCommon
{
	/// <summary>
	/// A service the store offers (login, leaderboards, content, achievements). Registered in the
	/// StoreSingleton by its initializer and disposed with it.
	/// </summary>
	public interface IStoreService : IDisposable
	{
	}
}
