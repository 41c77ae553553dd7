/*
 * Holds a vehicle's two drift-context levels in an ECS component, together with runtime tuning
 * ratios. The constructor builds both native contexts from plain `DriftContextData`, sets the
 * oversteer-reduction, assistance and extra-acceleration values to zero, and seeds the blend ratio
 * from the given default. The static helper then changes only `DriftContextRatio` on an existing
 * entity in the main world.
 */
using Drasario.DOTS;
using Drasario.Vehicle;
using Drasario.Vehicle.DOTS;

using Unity.Entities;

namespace Drasario.Racing.DynamicsContext
{
    public struct LeveledDriftContextComponentData : IComponentData
    {
        public NativeDriftContext NativeDriftContextLevel0;
        public NativeDriftContext NativeDriftContextLevel1;
        public float OversteeringReductionRatio;
        public float AssistanceRatio;
        public float ExtraLongitudinalAcceleration;
        public float DriftContextRatio;
        
        /// <summary>
        /// Oversteering reduction, assistance and extra longitudinal acceleration always start at
        /// zero; only `DriftContextRatio` takes a caller value here.
        /// </summary>
        public LeveledDriftContextComponentData(DriftContextData driftContextDataLevel0, DriftContextData driftContextDataLevel1, float defaultDriftContextRatio)
        {
            NativeDriftContextLevel0 = new NativeDriftContext(driftContextDataLevel0);
            NativeDriftContextLevel1 = new NativeDriftContext(driftContextDataLevel1);
            OversteeringReductionRatio = 0.0f;
            AssistanceRatio = 0.0f;
            ExtraLongitudinalAcceleration = 0.0f;
            DriftContextRatio = defaultDriftContextRatio;
        }
        
        /// <summary>
        /// Does nothing when the main world is missing or already disposed, or when the entity
        /// lacks this component, so it can be called before setup or during teardown.
        /// </summary>
        public static void UpdateDriftContextRatio(Entity entityECS, float driftContextRatio)
        {
            World world = CommonDOTSManager.Instance.GetMainWorld();
            if (world != null && world.IsCreated)
            {
                var ecsManager = world.EntityManager;
                if (ecsManager.HasComponent<LeveledDriftContextComponentData>(entityECS))
                {
                    // GetComponentData returns a copy of the struct, so the edited copy must be
                    // written back with SetComponentData or the change is lost.
                    LeveledDriftContextComponentData leveledDriftContextData = ecsManager.GetComponentData<LeveledDriftContextComponentData>(entityECS);
                    leveledDriftContextData.DriftContextRatio = driftContextRatio;
                    ecsManager.SetComponentData(entityECS, leveledDriftContextData);
                }
            }
        }
    }
}
