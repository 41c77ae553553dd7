/*
 * Holds designer-set display names for radios, keyed by unique id, that replace a radio's
 * localized name when an entry exists; a null radio yields an empty string.
 */
using Drasario.Core;
using Drasario.GCU3.Catalogs;
using System;
using UnityEngine;

namespace Drasario.GCU3.Vehicle
{
    [CreateAssetMenu(
        fileName = nameof(DashboardRadioNames),
        menuName = "Drasario/GCU3/Vehicle/Dashboard Radio Names"
        )]
    public sealed class DashboardRadioNames : ScriptableObject
    {
        [SerializeField]
        private Entry[] _entries = new Entry[0];

        public string RetrieveName(RadioDescription radio)
        {
            if (radio == null)
                return string.Empty;

            // Linear scan: with duplicate ids the earliest entry wins, and with no match the
            // localized name is returned.
            for (int i = 0; i < _entries.Length; ++i)
            {
                if (_entries[i].Radio == radio.UniqueId)
                    return _entries[i].Name;
            }

            return radio.LocalizedName;
        }

        [Serializable]
        private struct Entry
        {
            [UniqueIdLinker(typeof(RadioDescription))]
            public UniqueId Radio;
            public string Name;
        }
    }
}
