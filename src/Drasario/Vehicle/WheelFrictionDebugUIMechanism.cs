/*
 * Shows a wheel's friction data by forwarding its contact patch motion to a ContactPatchDebugUI.
 */
using UnityEngine;
using Unity.Mathematics;

namespace Drasario.Vehicle
{
    public class WheelFrictionDebugUIMechanism : IDebugUIMechanism
    {
        [SerializeField]
        ContactPatchDebugUI _contactPatchDebugUI = default;

        internal void SetValues(WheelMotion wheelMotion)
        {
            _contactPatchDebugUI.SetValues(wheelMotion.ContactPatchMotion);
        }
    }
}
