/*
 * Contract for a joint linking two IDynamics bodies at anchors; local anchors are read-only, while
 * world anchors and bodies can be set, and TryApplyImpulse reports success as a bool.
 */
using UnityEngine;

namespace Drasario.Vehicle
{
    public interface IJoint
    {
        IDynamics FirstDynamics { get; set; }
        IDynamics SecondDynamics { get; set; }
        Vector3 FirstLocalAnchor { get; }
        Vector3 FirstAnchor { get; set; }
        Vector3 SecondLocalAnchor { get; }
        Vector3 SecondAnchor { get; set; }

        void Destroy();
        void Clear();
        void Initialize();

        bool TryApplyImpulse(float deltaTime);
    }
}
