/*
 * Runs a one-shot store bootstrap. The static Process builds a throwaway instance, creates an
 * IStore through ProxyActivator, awaits its initialization inside StoreSingleton, then runs each
 * service initializer in order and registers the non-null services there. The store is initialized
 * before any service runs, so services are registered only once the store is ready. A failure to
 * create the store surfaces as StoreCreationException and is logged instead of rethrown, and in
 * that case no service initializer runs.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Drasario.Common;

namespace Drasario.StoreCommon
{
	public sealed class StoreInitializer : IDisposable
	{
		IStoreServiceInitializer[] _storeServicesInitializer;

		StoreInitializer(IStoreServiceInitializer[] storeServices) { _storeServicesInitializer = storeServices; }

		public static async Task Process(params IStoreServiceInitializer[] storeServices)
		{
			StoreInitializer storeInitializer = new StoreInitializer(storeServices);

			await storeInitializer.Process();

			storeInitializer.Dispose();
		}

		public void Dispose() { _storeServicesInitializer = null; }
		async Task Process()
		{
			// Only StoreCreationException is caught here; anything thrown while initializing the
			// store or a service reaches the caller.
			try
			{
				IStore store = CreateStore();
				await StoreSingleton.Instance.InitializeStore(store);

				await ProcessServices();

				IDrasarioLogger.Log<StoreTag>(GetType().Name, store.GetType().Name + " initialized with " + _storeServicesInitializer.Length + " services.", null);
			}
			catch (StoreCreationException exception)
			{
				IDrasarioLogger.LogError<StoreTag>(GetType().Name, "Couldn't initialize the store, see exception : " + exception.Message + "\n" + exception, null);
			}
		}
		IStore CreateStore()
		{
			try
			{
				IStore store = ProxyActivator.Create<IStore>(typeof(IStore));
				IDrasarioLogger.LogDebug<StoreTag>(GetType().Name, "Create an IStore instance of type " + store.GetType().Name, null);
				return store;
			}
			catch (AmbiguousMatchException exception)
			{
				// Ambiguity in choosing an IStore implementation is wrapped, so that Process can
				// recognise it and log it.
				throw new StoreCreationException(exception.Message, exception);
			}
		}
		async Task ProcessServices()
		{
			if (_storeServicesInitializer == null)
				return;

			int storeServicesCount = _storeServicesInitializer.Length;
			for (int createdStoreServicesIndex = 0; createdStoreServicesIndex < storeServicesCount; createdStoreServicesIndex++)
			{
				// Initializers run one at a time, each awaited before the next starts, so
				// registration order matches array order.
				IStoreService createdStoreService = await _storeServicesInitializer[createdStoreServicesIndex].Process();

				if (createdStoreService == null)
				{
					IDrasarioLogger.LogDebug<StoreTag>(GetType().Name, "The IStoreServiceInitializer of type " + _storeServicesInitializer[createdStoreServicesIndex].GetType().Name + " output nothing: This kind of service isn't handled by this Store.", null);
					continue;
				}

				StoreSingleton.Instance.RegisterService(createdStoreService);

				IDrasarioLogger.LogDebug<StoreTag>(GetType().Name, "Successfully initialize the IStoreService \"" + createdStoreService.GetType().Name + "\" throught the initializer " + _storeServicesInitializer[createdStoreServicesIndex].GetType().Name, null);
			}
		}
	}
}
