/*
 * Holds the application-wide store and its registered services for the lifetime of the Unity
 * application. StoreInitializer hands it an IStore through InitializeStore and adds services
 * through RegisterService; callers then look services up by type with TryGetService or HasService.
 * The service list exists from OnEnable until OnNullify, which runs on application quit and
 * disposes the store and each non-null service.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Common;
using UnityEngine;

namespace Drasario.StoreCommon
{
	public sealed class StoreSingleton : TrueSingleton<StoreSingleton>
	{
		IStore _store;
		List<IStoreService> _storeServices;

		protected override void OnEnable()
		{
			base.OnEnable();
			// RegisterService does not guard against a null list, so OnEnable must have run before
			// any service is registered.
			_storeServices = new List<IStoreService>();
			Application.quitting += OnApplicationQuitting;
		}
		protected override void OnNullify()
		{
			Application.quitting -= OnApplicationQuitting;

			_store?.Dispose();
			_store = null;

			int storeServicesCount = _storeServices.Count;
			for (int storeServicesIndex = 0; storeServicesIndex < storeServicesCount; storeServicesIndex++)
				_storeServices[storeServicesIndex]?.Dispose();
			_storeServices?.Clear();
			_storeServices = null;

			base.OnNullify();
		}
		/// <summary>
		/// Quitting tears down the singleton, which disposes the store and the services.
		/// </summary>
		void OnApplicationQuitting() { Nullify(); }

		/// <summary>
		/// Returns the first registered service assignable to t_service, in registration order;
		/// when asking for a base type or interface, an earlier derived registration wins.
		/// </summary>
		public bool TryGetService<t_service>(out t_service foundService) where t_service : class, IStoreService
		{
			if (_storeServices == null)
			{
				foundService = null;
				return false;
			}

			int storeServicesCount = _storeServices.Count;
			for (int storeServicesIndex = 0; storeServicesIndex < storeServicesCount; storeServicesIndex++)
			{
				foundService = _storeServices[storeServicesIndex] as t_service;
				if (foundService != null)
					return true;
			}

			foundService = null;
			return false;
		}
		public bool HasService<t_service>() where t_service : class, IStoreService
		{
			if (_storeServices == null)
				return false;

			int storeServicesCount = _storeServices.Count;
			for (int storeServicesIndex = 0; storeServicesIndex < storeServicesCount; storeServicesIndex++)
			{
				if (_storeServices[storeServicesIndex] is t_service)
					return true;
			}

			return false;
		}

		/// <summary>
		/// A service whose type is an ancestor or descendant of one already registered is still
		/// added, only with a warning. For example, registering B after A, where B derives from A,
		/// logs a warning, and TryGetService&lt;A&gt; afterwards returns the A instance because it
		/// came first.
		/// </summary>
		public void RegisterService(IStoreService newService)
		{
			Type newServiceType = newService.GetType();

			int registeredServicesCount = _storeServices.Count;
			for (int createdStoreServicesIndex = 0; createdStoreServicesIndex < registeredServicesCount; createdStoreServicesIndex++)
			{
				Type registeredServiceType = _storeServices[createdStoreServicesIndex].GetType();
				if (newServiceType.IsAssignableFrom(registeredServiceType) || registeredServiceType.IsAssignableFrom(newServiceType))
					IDrasarioLogger.LogWarning<StoreTag>(GetType().Name, "Trying to register a IStoreService of type " + newServiceType.Name + " but a " + registeredServiceType.Name + " was already registered.", null);
			}

			_storeServices.Add(newService);
		}
		internal async Task InitializeStore(IStore store)
		{
			// _store is set only after Initialize completes, so a store whose initialization
			// throws is never kept and is not disposed on quit.
			await store.Initialize();
			_store = store;
		}
	}
}
