using System;
using System.Reflection;
using System.Threading.Tasks;
using Drasario.Common;

namespace Drasario.StoreCommon
{
	/// <summary>
	/// Builds the store's login service and hands it the stored login settings whose type matches
	/// the one the service asks for.
	/// </summary>
	public class LoginStoreServiceInitializer : IStoreServiceInitializer
	{
		private IStoreLoginSettingsDatabase _settingsDatabase;

		public LoginStoreServiceInitializer(IStoreLoginSettingsDatabase loginSettingsDatabase)
		{
			_settingsDatabase = loginSettingsDatabase;
		}

		/// <summary>
		/// Returns null when settings are missing or initialization fails. Reflection failures
		/// from creating the service escape as StoreCreationException.
		/// </summary>
		public async Task<IStoreService> Process()
		{
			try
			{
				var service = ProxyActivator.Create<ILoginStoreService>(typeof(ILoginStoreService));
				if (service == null)
				{
					IDrasarioLogger.LogError<StoreTag.LoginTag>("No login service found.");
					return null;
				}

				IStoreLoginSettings loginSettings = null;
				if (_settingsDatabase != null && _settingsDatabase.TryGetSettingsOfType(service.SettingsType, out loginSettings))
				{
					try
					{
						await service.Initialize(loginSettings);
						return service;
					}
					catch (Exception e)
					{
						IDrasarioLogger.LogError<StoreTag.LoginTag>($"Initialization of {service.GetType().Name} failed. \n{e}");
					}
				}
				else
				{
					IDrasarioLogger.LogError<StoreTag.LoginTag>($"No settings of type {service.SettingsType.Name} found for {service.GetType().Name}.");
				}

				service.Dispose();
				return null;
			}
			catch (AmbiguousMatchException e)
			{
				throw new StoreCreationException(e.Message, e);
			}
			catch (TargetInvocationException e)
			{
				if (e.InnerException is NotSupportedException innerException)
					throw new StoreCreationException(innerException.Message, innerException);
				throw;
			}
		}
	}
}
