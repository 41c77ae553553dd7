using System;
using UnityEngine;

namespace Drasario.Core.Inputs
{
    /// <summary>
    /// System facts the input manager reports along with the device model.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// The operating system's name and version, e.g. "Microsoft Windows NT 10.0.19045.0".
        /// </summary>
        public static string GetWindowsVersion()
        {
            return Environment.OSVersion.VersionString;
        }

        /// <summary>
        /// Applies a circular dead zone to a stick value: inside the dead zone radius the value is
        /// zero; outside it the magnitude is rescaled from [deadZone, 1] to [0, 1], keeping the
        /// direction.
        /// </summary>
        public static Vector2 ApplyCircularDeadZone(this Vector2 axis, float deadZone)
        {
            float magnitude = axis.magnitude;
            if (magnitude <= deadZone || magnitude <= 0f)
            {
                return Vector2.zero;
            }

            float range = 1f - deadZone;
            float scaled = range > 0f ? Mathf.Min((magnitude - deadZone) / range, 1f) : 1f;
            return axis / magnitude * scaled;
        }
    }
}
