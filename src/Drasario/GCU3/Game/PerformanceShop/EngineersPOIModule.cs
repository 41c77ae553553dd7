using System.Collections.Generic;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Common;
using Drasario.GCU3.Game.Engineers;
using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// A GameMode module for PerformanceShop that manage and expose engineer slots that can be checkedout and checkedin when engineers spawns.
    /// </summary>
    public sealed class EngineersPOIModule : IGameModeModule, IEngineerPOIProvider
    {
        private EngineersPOIModuleParameters _parameters;

        public EngineerSpotsDatabase SpotsDatabase => _parameters?.EngineerSpotsDatabase;

        /// <summary>
        /// Every call on this module goes to this handler, and Delete disposes it, so no POI call
        /// is valid after Delete.
        /// </summary>
        private RegisteredPOIHandler _registeredPOIHandler = new RegisteredPOIHandler();

        public EngineersPOIModule(IGameMode gameMode, EngineersPOIModuleParameters parameters)
            : base(gameMode)
        {
            _parameters = parameters;
        }

        public override void Delete()
        {
            _registeredPOIHandler.Dispose();
            _parameters = default;
            base.Delete();
        }

        /// <summary>
        /// Find an available POI in POI pools. This does not validate a poi.<br/>
        /// Use <see cref="OccupyPOI"/> to validate the poi for you.
        /// </summary>
        /// <param name="usageFlags">the usage required for the POI</param>
        /// <returns>null if no FreePOI of this type is available. Otherwise an IEngineerSpot.</returns>
        public IEngineerPOI GetFreePOI(EngineerPOIUsageFlags usageFlags) => _registeredPOIHandler.GetFreePOI(usageFlags);

        /// <inheritdoc cref="IEngineerPOIProvider"/>
        public bool OccupyPOI(IEngineerPOI engineerPOI, object occupant) => _registeredPOIHandler.OccupyPOI(engineerPOI, occupant);

        /// <inheritdoc cref="IEngineerPOIProvider"/>
        public bool ReleasePOI(IEngineerPOI engineerPOI, object occupant) => _registeredPOIHandler.ReleasePOI(engineerPOI, occupant);

        /// <inheritdoc cref="IEngineerPOIProvider"/>
        public bool RegisterPOI(IEngineerPOI registeringPOI) => _registeredPOIHandler.RegisterPOI(registeringPOI);

        /// <inheritdoc cref="IEngineerPOIProvider"/>
        public bool UnregisterPOI(IEngineerPOI unregisteringPOI) => _registeredPOIHandler.UnregisterPOI(unregisteringPOI);

        /// <inheritdoc cref="IEngineerPOIProvider"/>
        public void RegisterMultiplePOI(IEnumerable<IEngineerPOI> registeringPOI) => _registeredPOIHandler.RegisterMultiplePOI(registeringPOI);

        /// <inheritdoc cref="IEngineerPOIProvider"/>
        public void UnregisterMultiplePOI(IEnumerable<IEngineerPOI> unregisteringPOI) => _registeredPOIHandler.UnregisterMultiplePOI(unregisteringPOI);

        /// <inheritdoc cref="IEngineerPOIProvider"/>
        public IEngineerPOI GetFreePOI(EngineerPOIUsageFlags usageFlags,in IReadOnlyList<IEngineerPOI> filteredPOI) => _registeredPOIHandler.GetFreePOI(usageFlags,in filteredPOI);
    }
}
