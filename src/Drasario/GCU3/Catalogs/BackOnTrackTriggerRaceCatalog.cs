using System;
using Drasario.Common;
using Drasario.Core.FileSystem;
using Drasario.DOTS;
using Drasario.GCU3.Dynamics;
using Drasario.Serialization;
using Unity.Entities;


namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// A back on track trigger race catalog.
    /// </summary>
    public class BackOnTrackTriggerRaceCatalog : IBuildableCatalog<BackOnTrackTriggerRaceCatalog, BackOnTrackTriggerRaceCatalogData, BackOnTrackTriggerRaceDescription>
    {
    }

    /// <inheritdoc/>
    public class BackOnTrackTriggerRaceCatalogData : IDatabaseData<BackOnTrackTriggerRaceDescription>
    {
        /// <inheritdoc/>
        public override Type GetCatalogType() => typeof(BackOnTrackTriggerRaceCatalog);
    }

    /// <summary>
    /// A BackOnTrackTrigger for race.
    /// </summary>
    public class BackOnTrackTriggerRaceDescription : IDescription
    {
        /// <summary>
        /// Serialized name used only for editing; nothing at runtime reads it.
        /// </summary>
        [DtdSerializeField]
        private string _editionName = string.Empty;
        
        /// <summary>
        /// In the same unit as the runtime air timer; default 3.
        /// </summary>
        [DtdSerializeField]
        private float _maxAirDuration = 3.0f;
        
        /// <summary>
        /// Maximum authorized time in air.
        /// </summary>
        public float MaxAirDuration => _maxAirDuration;
        
        /// <summary>
        /// Add the components to the entity.
        /// </summary>
        public void AddComponentData(EntityManager entityManager, Entity entity)
        {
            // The component is built from this description, so its values are copied in at add
            // time.
            var backOnTrackTriggerRaceComponentData = new BackOnTrackTriggerRaceComponentData(this);
            // Adds this component to the entity; unlike the highway variant there is no reset,
            // only add and remove.
            entityManager.AddComponentData(entity, backOnTrackTriggerRaceComponentData);
        }

        /// <summary>
        /// Remove components from the entity.
        /// </summary>
        public void RemoveComponentData(EntityManager entityManager, Entity entity)
        {
            // Takes off only the component added above; call after AddComponentData for the same
            // entity.
            entityManager.RemoveComponent<BackOnTrackTriggerRaceComponentData>(entity);
        }
    }
}
