/*
 * Holds a core-count constant and a static hook that Unity calls during subsystem registration,
 * before any scene loads.
 */
using UnityEngine;
using Unity.Jobs;

namespace Drasario.GCU3.Game.Boot
{
    public static class GCU3JobWorkerConfiguration
    {
        private const int FREE_TITLE_CORE_COUNT = 1;
        
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Configure()
        {
        }
    }
}
