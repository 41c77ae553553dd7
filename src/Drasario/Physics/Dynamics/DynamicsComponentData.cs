using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Physics.Dynamics
{
    /// <summary>
    /// Describe the Dynamics Entity by components
    /// </summary>
    public struct DynamicsComponentData : IComponentData
    {
        /// <summary>
        /// Held by value, so edits to a copy read from the entity are lost unless the component is
        /// written back.
        /// </summary>
        public NativeDynamics NativeDynamics;

        /// <summary>
        /// Initialize the component data
        /// </summary>
        /// <param name="entity">Owner of this component</param>
        /// <param name="localToWorld">The default local to world transformation matrix</param>
        public void Init(Entity entity, float4x4 localToWorld)
        {
            // Init
            NativeDynamics.Init(entity, localToWorld);
        }
    }


}
