/*
 * Declares four empty classes that implement IGameControllerConfigFlag. They carry no data, so
 * only the type of an instance tells them apart.
 */
using Drasario.Game.Actor.Controller;

namespace Drasario.Racing.Controller
{
    public class AutoAccelerationConfigFlag : IGameControllerConfigFlag
    {
    }

    public class FullManualTransmissionConfigFlag : IGameControllerConfigFlag
    {
    }

    public class SemiAutomaticTransmissionConfigFlag : IGameControllerConfigFlag
    {
    }

    public class SequentialTransmissionConfigFlag : IGameControllerConfigFlag
    {
    }
}
