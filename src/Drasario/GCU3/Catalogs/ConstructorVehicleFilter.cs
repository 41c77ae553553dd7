/*
 * Accepts a vehicle when the constructor in its vehicle model's gameplay description has the
 * stored unique id. Both IsEligible overloads compare the same id, one reached from a live
 * VehicleActor and one from GCU3VehicleSaveData.
 */
using Drasario.Core;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using Drasario.Serialization;

namespace Drasario.GCU3.Catalogs
{
    public sealed class ConstructorVehicleFilter : IVehicleFilter, IVehicleFilterVisitable
    {
        /// <summary>
        /// Links to a VehicleConstructor entry. While it stays UniqueId.Invalid, only a vehicle
        /// whose constructor id is also Invalid can match.
        /// </summary>
        [DtdSerializeField]
        [UniqueIdLinker(typeof(VehicleConstructor))]
        UniqueId _constructorUId = UniqueId.Invalid;
        
        public UniqueId ConstructorUId => _constructorUId;

        /// <summary>
        /// Leaves the id at UniqueId.Invalid, for instances whose id comes from the serialized
        /// field.
        /// </summary>
        public ConstructorVehicleFilter()
        {
            
        }
        
        public ConstructorVehicleFilter(UniqueId constructorUId)
        {
            _constructorUId = constructorUId;
        }
        
        //--------------------------------------------------------------------------------------------------------------
#region IVehicleFilterVisitable
        //--------------------------------------------------------------------------------------------------------------

        public void Accept(IVehicleFilterVisitor visitor)
        {
            // Double dispatch: the visitor's Visit overload for ConstructorVehicleFilter is chosen
            // here, so a composite passing the visitor down reaches this leaf.
            visitor.Visit(this);
        }

        //--------------------------------------------------------------------------------------------------------------
#endregion
        //--------------------------------------------------------------------------------------------------------------
    
        //--------------------------------------------------------------------------------------------------------------
#region IVehicleFilter
        //--------------------------------------------------------------------------------------------------------------

        public bool IsEligible(VehicleActor vehicleActor)
        {
            // Reaches VehicleModel through the IVehicleActor interface. A null anywhere along the
            // chain throws NullReferenceException rather than returning false.
            return ((IVehicleActor)vehicleActor).VehicleModel.VehicleDescription.Gameplay.Constructor.UniqueId == _constructorUId;
        }

        //--------------------------------------------------------------------------------------------------------------
#endregion
        //--------------------------------------------------------------------------------------------------------------

        //--------------------------------------------------------------------------------------------------------------
#region IVehicleFilter GCU3
        //--------------------------------------------------------------------------------------------------------------

        public bool IsEligible(GCU3VehicleSaveData vehicleSaveData)
        {
            // Same comparison as for a live actor, read from the saved vehicle model instead.
            return vehicleSaveData.VehicleModel.VehicleDescription.Gameplay.Constructor.UniqueId == _constructorUId;
        }

        //--------------------------------------------------------------------------------------------------------------
#endregion
        //--------------------------------------------------------------------------------------------------------------
    }
}
