using UnityEngine;

namespace Drasario.CoreUI.Animation.Internals
{
    /// <summary>
    /// Start and end values of a generated curve. The target is the current value plus the delta
    /// when relative, else the delta itself; the kinematics mode says which end the current value is.
    /// </summary>
    public static class AnimationGeneratorHelpers
    {
        public static void ComputeStartEnd(AnimationKinematicsMode mode, bool isRelative, float current, float delta, out float start, out float end)
        {
            float target = isRelative ? current + delta : delta;
            Order(mode, current, target, out start, out end);
        }

        public static void ComputeStartEnd(AnimationKinematicsMode mode, bool isRelative, Vector2 current, Vector2 delta, out Vector2 start, out Vector2 end)
        {
            Vector2 target = isRelative ? current + delta : delta;
            Order(mode, current, target, out start, out end);
        }

        public static void ComputeStartEnd(AnimationKinematicsMode mode, bool isRelative, Vector3 current, Vector3 delta, out Vector3 start, out Vector3 end)
        {
            Vector3 target = isRelative ? current + delta : delta;
            Order(mode, current, target, out start, out end);
        }

        /// <summary>
        /// A colour is always animated towards the given colour.
        /// </summary>
        public static void ComputeStartEnd(AnimationKinematicsMode mode, Color current, Color target, out Color start, out Color end)
        {
            Order(mode, current, target, out start, out end);
        }

        private static void Order<T>(AnimationKinematicsMode mode, T current, T target, out T start, out T end)
        {
            if (mode == AnimationKinematicsMode.From)
            {
                start = target;
                end = current;
            }
            else
            {
                start = current;
                end = target;
            }
        }
    }
}
