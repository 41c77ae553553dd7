/*
 * ECS component with a single bool flag, which is false when default-initialized.
 */
using Unity.Entities;

namespace Drasario.Vehicle.DOTS
{
    public struct ShouldBypassPlayerInputsComponentData : IComponentData
    {
        public bool value;
    }
}
