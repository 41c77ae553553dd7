/*
 * Stores a body's PhysicsMass together with flags for a saved gravity factor and saved graphical
 * smoothing. Init records the mass, clears both flags and resets the saved gravity factor to its
 * default.
 */
using Unity.Entities;
using Unity.Physics;

namespace Drasario.Physics.Dynamics
{
    public struct ControlFromLocalTransformComponentData : IComponentData, IQueryTypeParameter, IEnableableComponent
    {
        public PhysicsMass SavedPhysicsMass;
        public bool HasSavedPhysicsGravityFactor;
        public PhysicsGravityFactor SavedPhysicsGravityFactor;
        public bool HasSavedPhysicsGraphicalSmoothing;

        public void Init(PhysicsMass savedPhysicsMass)
        {
            SavedPhysicsMass = savedPhysicsMass;
            HasSavedPhysicsGravityFactor = false;
            SavedPhysicsGravityFactor = default;
            HasSavedPhysicsGraphicalSmoothing = false;
        }
    }
}
