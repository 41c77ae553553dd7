/*
 * Contract for a mechanism with its own Id, one input id and up to four output ids packed into an
 * int4. Simulate and PostSimulate get the step length, the simulation mode and the input shaft,
 * and take the vehicle dynamics by ref so they can update it in place.
 */
using Unity.Mathematics;

namespace Drasario.Vehicle.DOTS
{
    internal interface INativeMechanism
    {
        int Id { get; }
        int InputId { get; }
        int4 OutputIds { get; }

        void Simulate(float timeStep, DynamicsSimulationMode dynamicsSimulationMode, NativeShaft inputShaft, ref NativeVehicleDynamics nativeDynamics);
        void PostSimulate(float deltaTime, DynamicsSimulationMode dynamicsSimulationMode, NativeShaft inputShaft, ref NativeVehicleDynamics nativeDynamics);

        void AddOutputId(int id);

        void UpdateInputVelocity();
        void UpdateOutputVelocity();

        void SetInputVelocity(float velocity, bool isOutputVelocityControlled);
        float GetInputVelocity();
    }
}
