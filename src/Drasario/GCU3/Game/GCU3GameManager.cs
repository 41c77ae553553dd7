/*
 * Project game manager that gives typed access to the scene's IGameManager singleton. It also
 * holds, per player index, the last vehicle selection data.
 */
namespace Drasario.GCU3.Game
{
    using System;
    using System.Collections.Generic;
    using Common;
    using Core;
    using UnityEngine;
    using Core.Game;
    using Core.Game.Player;
    using GCU3.GameModes.Modules;
    using RaceSelectionData = Drasario.GCU3.GameModes.Modules.RaceSelectionData;
    using Tools;

    public sealed class GCU3GameManager : IGameManager
    {
        //=== PROPERTIES ===//
        #region Properties

        public static GCU3GameManager Instance
        {
            get
            {
                // The cast result is cached on first read. A singleton of another IGameManager
                // type makes the cast throw. A null singleton leaves the cache null, so the lookup
                // is retried on the next read.
                _gcu3GameManager ??= (GCU3GameManager)BaseSceneSingleton<IGameManager, SingletonNotAutoCreatable>.Instance;
                return _gcu3GameManager;
            }
        }

        /// <inheritdoc />
        public override IBasePlayerProfile PlayerProfile
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Hands out the live dictionary, so callers read and write shared state directly.
        /// </summary>
        public Dictionary<int, RaceSelectionData.LastVehicleSelectedData> LastSelectedVehicleModelByPlayerIndex => _lastSelectedVehicleModelByPlayerIndex;
        #endregion

        #region Methods

        private static GCU3GameManager _gcu3GameManager;

        private Dictionary<int, RaceSelectionData.LastVehicleSelectedData> _lastSelectedVehicleModelByPlayerIndex = new();

        //=== PUBLIC METHODS ===//

        /// <inheritdoc />
        public override t_context GetGameContext<t_context>()
        {
            return default;
        }

        /// <inheritdoc />
        public override void ScaleTime(float timeScaleChangeDuration, float timeScaleStartValue, float timeScaleEndValue)
        {
            
        }
        #endregion
    }
}
