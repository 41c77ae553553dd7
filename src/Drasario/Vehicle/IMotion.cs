/*
 * Moves motion state in both directions between native data and either an ECS entity or a Dynamics
 * object.
 */
using Unity.Entities;

namespace Drasario.Vehicle
{
    public interface IMotion
    {
        void ApplyNativeToComponentData(Entity entityECS);
        void ApplyNativeToDynamics(Dynamics dynamics);

        void FillFromNativeComponentData(Entity entityECS);
        void FillFromNativeDynamics(Dynamics dynamics);
    }
}
