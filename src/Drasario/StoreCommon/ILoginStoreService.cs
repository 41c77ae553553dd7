using System;
using System.Threading.Tasks;
using Drasario.Common;

namespace Drasario.StoreCommon
{
	/// <summary>
	/// Abstract class of the platform-specific login services: who is signed in to the store.
	/// </summary>
	public abstract class ILoginStoreService : IStoreService, IProjectProxy, IDisposable
	{
		/// <summary>
		/// True while a user is signed in to the store.
		/// </summary>
		public abstract bool IsLoggedIn { get; }

		/// <summary>
		/// Display name of the signed-in user; empty when nobody is signed in.
		/// </summary>
		public abstract string Nickname { get; }

		/// <summary>
		/// Lets the initializer find which settings type this service expects; the generic
		/// subclass supplies it.
		/// </summary>
		internal abstract Type SettingsType { get; }

		/// <summary>
		/// Initializes the service with the login settings of its type.
		/// </summary>
		public abstract Task Initialize(IStoreLoginSettings settings);

		/// <summary>
		/// Asks the store to sign the user in; returns whether a user is signed in afterwards.
		/// </summary>
		public abstract Task<bool> SignIn();

		public abstract void Dispose();
	}

	/// <summary>
	/// Derive from this rather than the non-generic base so SettingsType always matches the
	/// settings type the implementation is written for.
	/// </summary>
	public abstract class ILoginStoreService<t_settings> : ILoginStoreService
		where t_settings : IStoreLoginSettings
	{
		internal override Type SettingsType => typeof(t_settings);
	}
}
