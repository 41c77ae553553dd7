/*
 * Reference-counts enabled UI depth components, in edit mode as well as play mode; UI depth is
 * drawn while at least one of them is enabled.
 */
using Drasario.Graphics.PostProcessing;
using UnityEngine;
using Unity.Mathematics;

namespace Drasario.Graphics.PostProcessing
{
    [ExecuteInEditMode]
    public class GCU3UIDepthComponent : MonoBehaviour
    {
        void OnEnable() => GCU3UIDepthManager.Register();
        void OnDisable() => GCU3UIDepthManager.Unregister();
    }
    
    public static class GCU3UIDepthManager
    {
        private static int _refCount = 0;

        public static bool ShouldDrawUIDepth => _refCount > 0;

        public static void Register() => ++_refCount;
        /// <summary>
        /// The count is clamped at zero, so an Unregister call without a matching Register cannot
        /// make it negative.
        /// </summary>
        public static void Unregister() => _refCount = math.max(_refCount - 1, 0);
    }
}
