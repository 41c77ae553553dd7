/*
 * Context data that, when added to an entity, resolves two drift context descriptions by id in the
 * DriftContextCatalog. It takes the DriftContextData of each and attaches one
 * LeveledDriftContextComponentData that combines level 0 as the low data, level 1 as the high
 * data, and the default ratio. Clone copies the three serialized fields from another instance.
 */
using Drasario.Racing.DynamicsContext;

using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Serialization;
using Drasario.Vehicle;
using Unity.Entities;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    public class LeveledDriftContextData : ContextData
    {
        [DtdSerializeField] 
        float               _defaultDriftContextRatio = 1.0f;    // used at rest, before any player input
        [DtdSerializeField, UniqueIdLinker(typeof(DriftContextDescription))] 
        UniqueId            _driftContextLevel0Description;
        [DtdSerializeField, UniqueIdLinker(typeof(DriftContextDescription))] 
        UniqueId            _driftContextLevel1Description;

        /// <summary>
        /// The base copy runs first, then the three fields. The argument must be a
        /// LeveledDriftContextData, because the as-cast otherwise yields null and the next line
        /// dereferences it.
        /// </summary>
        public override void Clone(IData data)
        {
            base.Clone(data);
            LeveledDriftContextData leveledDriftContextData = data as LeveledDriftContextData;
            _driftContextLevel0Description = leveledDriftContextData._driftContextLevel0Description;
            _driftContextLevel1Description = leveledDriftContextData._driftContextLevel1Description;
            _defaultDriftContextRatio = leveledDriftContextData._defaultDriftContextRatio;
        }

        public override void AddComponentData(EntityManager entityManager, Entity entity)
        {
            DriftContextCatalog driftContextCatalog = BaseSceneSingleton<DatabaseManager>.Instance.GetCatalog<DriftContextCatalog>();

            // When the catalog is not loaded, no component is added and nothing is logged.
            if (driftContextCatalog != null)
            {
                DriftContextCatalogData driftContextCatalogData = driftContextCatalog.Data;

                DriftContextData lowLevelDriftData;
                // The pattern fails when the id resolves to nothing or to another description
                // type. The method then logs and returns before adding anything, so both levels
                // must resolve.
                if (driftContextCatalogData.GetDescription(_driftContextLevel0Description) is DriftContextDescription lowLevelDriftDataCF)
                {
                    // The as-cast gives null when the description's ContextData is not a
                    // DriftContextData, and that null is passed on to the component.
                    lowLevelDriftData = lowLevelDriftDataCF.ContextData as DriftContextData;
                }
                else
                {
                    IDrasarioLogger.LogError<VehicleRuntimeTags.ContextsTag>("Drift level 0 description is invalid or empty");
                    return;
                }

                DriftContextData highLevelDriftData;
                if (driftContextCatalogData.GetDescription(_driftContextLevel1Description) is DriftContextDescription highLevelDriftDataCF)
                {
                    highLevelDriftData = highLevelDriftDataCF.ContextData as DriftContextData;
                }
                else
                {
                    IDrasarioLogger.LogError<VehicleRuntimeTags.ContextsTag>("Drift level 1 description is invalid or empty");
                    return;
                }

                LeveledDriftContextComponentData leveledDriftContextComponentData = new LeveledDriftContextComponentData(lowLevelDriftData, highLevelDriftData, _defaultDriftContextRatio);
                entityManager.AddComponentData(entity, leveledDriftContextComponentData);
            }
        }
    }
}
