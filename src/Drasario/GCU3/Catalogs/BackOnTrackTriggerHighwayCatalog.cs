using System;
using Drasario.Common;
using Drasario.Core.FileSystem;
using Drasario.Serialization;
using Unity.Entities;


namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// A BackOnTrackHighway trigger catalog.
    /// </summary>
    public class BackOnTrackTriggerHighwayCatalog : IBuildableCatalog<BackOnTrackTriggerHighwayCatalog, BackOnTrackTriggerHighwayCatalogData, BackOnTrackTriggerHighwayDescription>
    {
    }

    /// <inheritdoc/>
    public class BackOnTrackTriggerHighwayCatalogData : IDatabaseData<BackOnTrackTriggerHighwayDescription>
    {
        /// <inheritdoc/>
        public override Type GetCatalogType() => typeof(BackOnTrackTriggerHighwayCatalog);
    }

    /// <summary>
    /// A BackOnTrackTrigger for highway.
    /// </summary>
    public sealed class BackOnTrackTriggerHighwayDescription : IDescription
    {
        /// <summary>
        /// Serialized name used only for editing; nothing at runtime reads it.
        /// </summary>
        [DtdSerializeField]
        private string _editionName = string.Empty;

        /// <summary>
        /// Optional module: may be null when no trigger is configured, which every method below
        /// must tolerate.
        /// </summary>
        [DtdSerializeField, Drasario.Common.OptionalModule] 
        private IBackOnTrackTriggerHighwayData _triggerData;
        
        /// <summary>
        /// Add the components to the entity.
        /// </summary>
        public void AddComponentData(EntityManager entityManager, Entity entity, Entity opponentEntity)
        {
            // With no trigger data the entity gets no trigger component at all; the opponent
            // entity is passed on for triggers that measure against another player.
            _triggerData?.AddComponentData(entityManager, entity, opponentEntity);
        }

        /// <summary>
        /// Reset the components of the entity.
        /// </summary>
        public void ResetComponentData(EntityManager entityManager, Entity entity)
        {
            // A no-op when no trigger is configured, mirroring AddComponentData.
            _triggerData?.ResetComponentData(entityManager, entity);
        }

        /// <summary>
        /// Remove components from the entity.
        /// </summary>
        public void RemoveComponentData(EntityManager entityManager, Entity entity)
        {
            // A no-op when no trigger is configured, so add and remove stay symmetric.
            _triggerData?.RemoveComponentData(entityManager, entity);
        }
    }
}
