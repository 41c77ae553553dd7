using Drasario.Core.Game;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.UI;
using Drasario.Racing;
using Drasario.RoadGraph;
using Drasario.TrackNetwork;
using FMODUnity;
using UnityEngine;
using System;
using Drasario.Common;

namespace Drasario.GCU3.RaceMode
{
    /// <summary>
    /// Abstract base class for game states that trigger a cinematic or action at a specific track marker.
    /// Subclasses provide the index of that marker.
    /// </summary>
    public abstract class IDistanceTriggeredCinematicState : IGameModeFsmState
    {
        /// <summary>
        /// Index of the track marker at which the subclass fires its cinematic or action.
        /// </summary>
        public abstract int MarkerIndex { get; }

        protected IDistanceTriggeredCinematicState(int stateId, IGameMode gameMode, int nextStateId = Int32.MinValue) : base(stateId, gameMode, nextStateId) { }
    }
}
