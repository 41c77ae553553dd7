/*
 * Provides a debug helper that draws a force as a ray scaled by 0.01. For example, force (0, -500,
 * 0) draws a red 5-unit ray downward, and a non-negative y draws cyan.
 */
using UnityEngine;

using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections;

namespace Drasario.Vehicle
{
    public static class Tools
    {
        #region Public Functions

        public static void DrawForce(Vector3 position, Vector3 force)
        {
            UnityEngine.Color color = UnityEngine.Color.cyan;
            if (force.y < 0.0f)
                color = UnityEngine.Color.red;

            UnityEngine.Debug.DrawRay(position, force * 0.01f, color);
        }
       
        #endregion
    }
}
