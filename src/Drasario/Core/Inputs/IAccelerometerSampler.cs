/*
 * Base type for accelerometer samplers. Roll, pitch and yaw can be read by anyone but set only by
 * subclasses, whose Sample refreshes them. Init is a no-op unless overridden, and a static factory
 * supplies the sampler instance.
 */
namespace Drasario.Core.Inputs
{
    public abstract class IAccelerometerSampler
    {
        /* Members */
        private float _currentPitch;
        private float _currentRoll;
        private float _currentYaw;

        /* Properties */
        public float Pitch { get => _currentPitch; protected set => _currentPitch = value; }
        public float Roll { get => _currentRoll; protected set => _currentRoll = value; }
        public float Yaw { get => _currentYaw; protected set => _currentYaw = value; }

        /* Accessors */
        public abstract void Sample();

        public static IAccelerometerSampler InstantiateSpecializedSampler(Accelerometer selfAccelerometer)
        {
            // Returns a fresh AccelerometerSampler_Default; the caller still has to call Init on
            // it before sampling.
            return new AccelerometerSampler_Default();
        }
        public virtual void Init()
        {
            return;
        }
    }
}
