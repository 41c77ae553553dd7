/*
 * Forces managed garbage collection and unloads unused Unity assets, either in one synchronous
 * call or spread over frames as a coroutine that also asks the async resource manager to drop
 * unused resources.
 */
using System.Diagnostics;
using System.Collections;
using UnityEngine;
using System;
using Drasario.Common;
namespace Drasario.Core
{
    public static class GarbageUtility
    {
        /// <summary>
        /// Usually, the garbage is handled automatically. This function is only for debug purposes.
        /// </summary>

        [Conditional("EXPLICIT_GARBAGE")]
        public static void Garbage()
        {
            GC.Collect();
            Resources.UnloadUnusedAssets();
        }

        public static IEnumerator CollectAndRemoveCoroutine()
        {
            GC.Collect();
            yield return null;
            GC.Collect();
            yield return null;
            if (IAsyncResourceManager.HasInstance)
            {
                IAsyncResourceManager.Instance.RemoveAllUnusedResources();
            }
            // Yielding the unload operation ends the coroutine only when unloading has finished.
            yield return Resources.UnloadUnusedAssets();
        }
    }
}
