/*
 * Asset base for a race placement strategy. It carries an id, a name, and whether vehicles are
 * positioned from the front or the center of the car, and subclasses create the placer that
 * applies it.
 */
using Drasario.Common;
using Drasario.Core;
using UnityEngine;


namespace Drasario.Racing.Game.VehiclesPlacement
{
    [UseVisualElements]
    public abstract class IRaceVehiclesPlacementSettings : ScriptableObject, IUnique
    {
        [SerializeField] UniqueId _id = UniqueId.NeedsRegistration;
        public UniqueId UniqueId => _id;
        
        [SerializeField] string _name = string.Empty;
        public string Name => _name;

        [Tooltip("Is the placement done from the front or the center of the car?")]
        [SerializeField] bool _frontPosition = true;
        public bool FrontPosition => _frontPosition;


        public abstract IRaceVehiclesPlacer CreatePlacer();
    }
}
