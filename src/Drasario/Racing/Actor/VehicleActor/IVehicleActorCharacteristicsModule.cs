/*
 * Actor module contract that holds vehicle characteristics computation data and recomputes
 * characteristics and dynamic settings on request, and can be deleted through IDeletable.
 */
using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.Racing.Vehicle.Characteristics;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{
    public interface IVehicleActorCharacteristicsModule : IActorModule, IDeletable
    {
        IVehicleCharacteristicsComputationData CharacteristicsComputationData { get; }
        
        void UpdateCharacteristics();
        
        void UpdateDynamicSettings();
    }
}
