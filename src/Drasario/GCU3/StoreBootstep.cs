using System;
using System.Threading.Tasks;

using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Boot;
using Drasario.Core.Game;
using Drasario.GCU3;
using Drasario.GCU3.Menu;
using Drasario.GCU3.Save;
using Drasario.Store.Leaderboard;
using Drasario.StoreCommon;
using Drasario.StoreCommon.Steam;

using UnityEngine;

namespace Drasario.GCU3
{
    /// <summary>
    /// This step ensures that the Store is initialized correctly.
    /// </summary>
    /// <remarks>
    /// Notice that we use the <see cref="IDrasarioLogger"/> instead of the Core's Console since both the logger is initialized at build settings level,
    /// and the console only works when the game is at runtime.
    /// </remarks>
    public class StoreBootstep : IBootStep
    {
        private const string BOOT_STEP_NAME = "Store";
        
		/// <summary>
		/// Every initializer passed to the constructor is forwarded to StoreInitializer in one
		/// call.
		/// </summary>
		private IStoreServiceInitializer[] _storeServiceInitializers;

		/// <summary>
		/// Create a new boot step to manage the Store creation.
		/// </summary>
		/// <param name="storeServiceInitializers">The Store service initializer that will configure the Store.</param>
		public StoreBootstep(params IStoreServiceInitializer[] storeServiceInitializers) : base(BOOT_STEP_NAME)
		{
			// The log reads Length, so passing a null array throws here.
			IDrasarioLogger.Log<GCU3Tags.Store>(GetType().Name, "StoreBootstep: " + storeServiceInitializers.Length);
			_storeServiceInitializers = storeServiceInitializers;
		}
		
        /// <summary>
        /// A StoreCreationException is logged rather than rethrown, so boot continues without a
        /// Store. Other exceptions still propagate.
        /// </summary>
        protected override async Task InternalProcess()
		{
			try
			{
				await StoreInitializer.Process(_storeServiceInitializers);
			}
			catch (StoreCreationException e)
			{
				IDrasarioLogger.LogError<GCU3Tags.Store>(GetType().Name, $"Failed to create or initialize the Store. Full Exception:\n{e}");
			}
        }
    }
}
