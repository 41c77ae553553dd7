/*
 * A collider that owns a Dynamics object and ties physics-world membership of that object's ECS
 * entity to the collider's activation state. Deactivate removes the PhysicsWorldIndex shared
 * component. Activate adds it back. Unity Physics uses PhysicsWorldIndex to pick the bodies that
 * belong to a physics world. Destroy runs the base teardown and then drops the Dynamics reference.
 */
using Unity.Entities;
using Unity.Mathematics;
using Drasario.DOTS;
using Unity.Physics;
using static Unity.Mathematics.math;

namespace Drasario.Physics.Dynamics
{
    /// <summary>
    /// Each entity having this component attached owns a Dynamics component.
    /// </summary>
    public class DynamicsCollider : BaseCollider
    {
        /// <summary>
        /// Dynamics owned by this entity, used to get/set data
        /// </summary>
        protected Dynamics _dynamics;

        /// <summary>
        /// The Dynamics passed in supplies the EntityECS used by Activate and Deactivate.
        /// </summary>
        public DynamicsCollider(Dynamics dynamics)
        {
            _dynamics = dynamics;
        }

        protected internal override void Destroy()
        {
            base.Destroy();
            // The reference is cleared only after the base teardown has run.
            _dynamics = null;
        }

        internal override void Deactivate()
        {
            base.Deactivate();

            // The main world is fetched from the singleton manager on every call. Removal is
            // skipped when no main world is returned.
            var world = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld();
            if (world != null)
            {
                world.EntityManager.RemoveComponent<PhysicsWorldIndex>(_dynamics.EntityECS);
            }
        }

        internal override void Activate()
        {
            base.Activate();

            var entityManager = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld().EntityManager;
            // The check keeps Activate from adding the shared component a second time when the
            // entity already has it.
            if (!entityManager.HasComponent<PhysicsWorldIndex>(_dynamics.EntityECS))
            {
                entityManager.AddSharedComponentManaged<PhysicsWorldIndex>(_dynamics.EntityECS, new PhysicsWorldIndex());
            }
        }
    }
}
