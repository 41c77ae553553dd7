/*
 * Adds and removes one set of back-on-track trigger components on a vehicle's ECS entity, taken
 * from a fixed description in BackOnTrackTriggerRaceCatalog. InitializeComponents records the
 * entity manager and entity, then adds the component data. Deactivate removes that data, and
 * Activate re-adds it to the same entity. OnModuleAdded caches the handle of
 * BackOnTrackExportSystem so that GetBackOnTrackExportSystem can return a reference to the system.
 */
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.DOTS;
using Drasario.Game.Actor;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Dynamics;
using Drasario.Racing.Actor.VehicleActor;
using Unity.Entities;
using UnityEngine;
namespace Drasario.GCU3.RaceMode
{
    public class DefaultBackOnTrackTriggerActorModule : IBackOnTrackTriggerActorModule 
    {
        private bool _canEnableGhosting = false;
        /// <summary>
        /// Starts true, so Activate does nothing until Deactivate has run at least once.
        /// </summary>
        private bool _isActivated = true;
        public bool IsActivated => _isActivated;

        private SystemHandle _backOnTrackExportSystemHandle;
        private EntityManager _entityManager;
        private Entity _entity;
        private bool _isInitialized = false;

        public virtual void Delete()
        {
        }

        public void Activate()
        {
            // Components are re-added only after a Deactivate, and only once InitializeComponents
            // has stored an entity to add them to.
            if (_isActivated || !_isInitialized)
            { 
                return;
            }

            InitializeComponents(_entityManager, _entity);
            _isActivated = true;
        }

        public void Deactivate()
        {
            _isActivated = false;
            RemoveComponents();
        }

        public void OnModuleAdded(IActorModule addedModule)
        {
            var world = CommonDOTSManager.Instance.GetMainWorld();

            _backOnTrackExportSystemHandle = world.Unmanaged.GetExistingUnmanagedSystem<BackOnTrackExportSystem>();
        }

        public ref BackOnTrackExportSystem GetBackOnTrackExportSystem()
        {
            var world = CommonDOTSManager.Instance.GetMainWorld();
            // Uses the handle cached in OnModuleAdded, so OnModuleAdded must have run first.
            return ref world.Unmanaged.GetUnsafeSystemRef<BackOnTrackExportSystem>(_backOnTrackExportSystemHandle);
        }

        public void OnModuleAttached()
        {
        }

        public void OnModuleDetached()
        {
        }

        public void OnModuleRemoved(IActorModule removedModule)
        {
        }

        public virtual void InitializeComponents(EntityManager entityManager, Entity entity)
        {
            _entityManager = entityManager;
            _entity = entity;

            BackOnTrackTriggerRaceCatalog backOnTrackTriggerRaceCatalog = DatabaseManager.Instance.GetCatalog<BackOnTrackTriggerRaceCatalog>();
            backOnTrackTriggerRaceCatalog.GetDescription((UniqueId)332783).AddComponentData(entityManager, entity);

            _isInitialized = true;
        }

        /// <summary>
        /// Removes the data from the entity stored by InitializeComponents, using the same catalog
        /// description that added it.
        /// </summary>
        protected virtual void RemoveComponents()
        {
            BackOnTrackTriggerRaceCatalog backOnTrackTriggerRaceCatalog = DatabaseManager.Instance.GetCatalog<BackOnTrackTriggerRaceCatalog>();
            backOnTrackTriggerRaceCatalog.GetDescription((UniqueId)332783).RemoveComponentData(_entityManager, _entity);
        }

    }
}
