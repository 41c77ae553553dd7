/*
 * Reports a memory warning as an exception giving the used share of system RAM, and offers a
 * synchronous garbage and asset cleanup.
 */
using System;
using UnityEngine;
using Drasario.Common;
using UnityEngine.Rendering;
namespace Drasario.Core
{
    public class MemoryManager : Singleton<MemoryManager>
    {
        public void ReceivedMemoryWarning(string message)
        {
            // A message of 524288000 becomes 500 after division by 1048576; with systemMemorySize
            // 2000 that gives 25 before RoundWithDeviation.
            float usedPercentage = FloatExtensions.RoundWithDeviation(float.Parse(message) / 1048576f / SystemInfo.systemMemorySize * 100f, 5f);
            throw new Exception("Memory warning : " + usedPercentage.ToString() + "% of memory used by the application");
        }
        [ShowMethod]
        public void RemoveUnusedResources()
        {
            System.GC.Collect();
            Resources.UnloadUnusedAssets();
        }
    }
}
