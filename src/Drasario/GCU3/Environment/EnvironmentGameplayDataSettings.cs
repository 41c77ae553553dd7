/*
 * Inspector-edited asset holding the list of environment gameplay data. Entries are looked up by
 * unique id through FindNoAlloc, or copied out as an array in list order.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using UnityEngine;

namespace Drasario.GCU3.Environment
{
    [UseVisualElements]
    public class EnvironmentGameplayDataSettings : ScriptableObject
    {
        [SerializeField]
        private List<EnvironmentGameplayData> _environmentGameplayDataList = new();

        public EnvironmentGameplayData FindEnvironmentGameplayData(UniqueId uniqueId)
        {
            return _environmentGameplayDataList.FindNoAlloc(uniqueId);
        }

        public EnvironmentGameplayData[] ConstructEnvironmentGameplayDatArray()
        {
            // Builds a new array on every call, so callers can reorder it without touching the
            // list. The entries are still shared references, because EnvironmentGameplayData is a
            // class.
            return _environmentGameplayDataList.ToArray();
        }
    }
}
