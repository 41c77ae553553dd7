/*
 * Contract for pinch sources: after each Sample, IsPinching tells whether a two-point gesture is
 * active and GetPosition1/2 give its points. The factory returns a new PincherSampler_Windows.
 */
using UnityEngine;

namespace Drasario.Core.Inputs
{
    public abstract class IPincherSampler
    {
        /* Accessors */
        public abstract bool IsPinching();
        public abstract Vector2 GetPosition1();
        public abstract Vector2 GetPosition2();
        public abstract void Sample();

        public static IPincherSampler InstantiateSpecializedSampler()
        {
            return new PincherSampler_Windows();
        }
    }
}
