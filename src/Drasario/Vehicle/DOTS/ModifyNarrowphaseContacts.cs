using Unity.Entities;

namespace Drasario.Vehicle.DOTS
{
    /// <summary>
    /// Marks a vehicle body whose narrowphase contacts ModifyNarrowphaseContactsSystem reshapes.
    /// </summary>
    public struct ModifyNarrowphaseContacts : IComponentData
    {
    }
}
