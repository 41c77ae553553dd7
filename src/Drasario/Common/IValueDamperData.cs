/*
 * Read-only damping settings: acceleration and velocity limits, maximum value, convergence time
 * and default flags.
 */
namespace Drasario.Common
{
    public interface IValueDamperData
    {
        float MaxAcceleration { get; }

        float DefaultMaxVelocity { get; }

        float MaxValue { get; }

        float ConvergenceTime { get; }

        BitArray DefaultFlags { get; }
    }
}
