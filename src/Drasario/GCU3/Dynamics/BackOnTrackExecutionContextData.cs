/*
 * Turns this context data into ECS components on an entity: a back-on-track context component
 * initialised from this instance, plus a collision rejection filter component that starts with no
 * filter to reject.
 */
using Drasario.Physics.DOTS;
using Drasario.Vehicle;
using Unity.Entities;

namespace Drasario.GCU3.Dynamics
{
    public class BackOnTrackExecutionContextData : ContextData
    {
        public override void AddComponentData(EntityManager entityManager, Entity entity)
        {
            var backOnTrackExecutionContextComponentData = new BackOnTrackExecutionContextComponentData();
            // Init must run on the local copy before it is added, because the component is a
            // struct and the entity stores the value passed in.
            backOnTrackExecutionContextComponentData.Init(this);
            
            entityManager.AddComponentData(entity, backOnTrackExecutionContextComponentData);
            entityManager.AddComponentData(entity, backOnTrackExecutionContextComponentData);
            entityManager.AddComponentData(entity, new CollisionsRejectionFilterComponentData
            {
                CollisionFilterToReject = 0,
                CollisionFilterToRejectNext = 0,
                KeepCurrentCollisionFilter = false
            });
        }
    }
}
