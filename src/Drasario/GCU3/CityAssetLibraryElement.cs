/*
 * Per-prefab settings for an entry of a city asset library: a frequency weight, a min/max pair and
 * a PropsType category, all edited in the inspector and exposed read-only.
 */
using Drasario.Common;
using System;
using UnityEngine;

namespace Drasario.GCU3
{
    [Serializable]
    public class CityAssetLibraryElement : PrefabLibraryElement
    {
        public enum PropsType
        {
            ReapeatableBuilding,
            UniqueBuilding,
            SidewalkProps,
            SidewalkCurb
        }

        [SerializeField]
        private float _frequencyWeight = 1.0f;

        [SerializeField]
        private float _minRot = 1.0f;

        [SerializeField]
        private float _maxRot = 1.0f;

        [SerializeField]
        private PropsType _propType;

        public float FrequencyWeight => _frequencyWeight;
        /// <summary>
        /// MinScale and MaxScale return the _minRot and _maxRot fields, both of which default to 1.
        /// </summary>
        public float MinScale => _minRot;
        public float MaxScale => _maxRot;

        public PropsType PropType => _propType;
    }
}
