/*
 * Vehicle actor module that owns a characteristics computation object, built from the actor in the
 * constructor, and forwards update requests to it. UpdateCharacteristics calls through
 * unconditionally. UpdateDynamicSettings passes the dynamics module's current dynamic settings
 * only when both the computation object and a dynamics module exist. Delete deletes the
 * computation object and clears the actor reference.
 */
using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.Racing.Vehicle.Characteristics;
using Drasario.Vehicle;

namespace Drasario.Racing.Actor.VehicleActor
{
    public class VehicleActorCharacteristicsModule : IVehicleActorCharacteristicsModule, IActorModule, IDeletable
    {
        #region Public properties

        public IVehicleCharacteristicsComputationData CharacteristicsComputationData
        {
            get { return _characteristicsComputationData; }
        }

        #endregion Public properties

        #region Private variables

        private IVehicleActor _actor;
        private IVehicleCharacteristicsComputationData _characteristicsComputationData;

        #endregion Private variables

        #region Public functions

        public VehicleActorCharacteristicsModule(VehicleActor actor)
        {
            _actor = actor;
            _characteristicsComputationData = new VehicleCharacteristicsComputationData(_actor);
        }

        public virtual void Delete()
        {
            if (_characteristicsComputationData != null)
            {
                _characteristicsComputationData.Delete();
                _characteristicsComputationData = null;
            }

            _actor = null;
        }

        public void Deactivate() { }

        public void Activate() { }

        public virtual void OnModuleAdded(IActorModule addedModule) { }

        public virtual void OnModuleRemoved(IActorModule removedModule) { }
        
        public virtual void OnModuleAttached() {}
        public virtual void OnModuleDetached() {}

        public void UpdateCharacteristics()
        {
            // Unlike UpdateDynamicSettings there is no null check here, so this must not run after
            // Delete or after SetCharacteristicsComputationData was given null.
            _characteristicsComputationData.UpdateCharacteristics();
        }

        public void UpdateDynamicSettings()
        {
            if (_characteristicsComputationData != null && _actor.DynamicsModule != null)
            {
                _characteristicsComputationData.UpdateDynamicSettings(_actor.DynamicsModule.Dynamics.DynamicSettings);
            }
        }

        /// <summary>
        /// Replaces the owned object without deleting the previous one; whichever object is held
        /// when Delete runs is the one that gets deleted.
        /// </summary>
        public void SetCharacteristicsComputationData(IVehicleCharacteristicsComputationData characteristicsComputationData)
        {
            _characteristicsComputationData = characteristicsComputationData;
        }

        #endregion Public functions
    }
}
