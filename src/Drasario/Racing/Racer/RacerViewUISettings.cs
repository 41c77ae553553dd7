/*
 * Asset that picks HUD prefabs by view type and split slot. Full screen uses one single-player
 * prefab with no global UI. Each split type has a global overlay prefab plus a list of per-slot
 * prefabs indexed by split index. The driverless prefab and the separation direction are exposed
 * for RacerView's setup.
 */
using Drasario.Serialization;
using Drasario.Common;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Racing.Racer
{
    public sealed class RacerViewUISettings : ScriptableObject
    {
        /// <summary>
        /// Used only for FullScreen views; in that case no global prefab is returned.
        /// </summary>
        [SerializeField] private GameObject _singlePlayerUIPrefab = null;

        [SerializeField, Header("Split 2")] private GameObject _globalSplitTwoUIPrefab = null;
        /// <summary>
        /// Indexed by split index, so entry 0 is slot 0's HUD; the list needs at least as many
        /// entries as slots in use.
        /// </summary>
        [SerializeField] private List<GameObject> _splitTwoUIPrefabs = null;

        [SerializeField, Header("Split 3")] private GameObject _globalSplitThreeUIPrefab = null;
        [SerializeField] private List<GameObject> _splitThreeUIPrefabs = null;
        
        [SerializeField, Header("Split 4")] private GameObject _globalSplitFourUIPrefab = null;
        [SerializeField] private List<GameObject> _splitFourUIPrefabs = null;

        /// <summary>
        /// Spawned for a slot that has no racer.
        /// </summary>
        [SerializeField, Header("Driverless")] GameObject _noDriverUIPrefab = null;
        public GameObject NoDriverUIPrefab { get { return _noDriverUIPrefab; } }

        /// <summary>
        /// Read by RacerView to choose between horizontal and vertical halves in two-way splits.
        /// </summary>
        [SerializeField] private RacerViewSeparationType _separationType = RacerViewSeparationType.Vertical;
        public RacerViewSeparationType SeparationType { get { return _separationType; } }

        /// <summary>
        /// Returns the slot's HUD prefab and sets the matching global overlay. An index beyond a
        /// list's count is logged and yields null, but the global prefab is still set; for example,
        /// Split_3 with three prefabs and index 3 returns null alongside the split-three global.
        /// </summary>
        public GameObject GetUIPrefabFromSplitIndex(int splitIndex, RacerViewType viewType, out GameObject globalUIPrefab)
        {
            switch (viewType)
            {
                case RacerViewType.FullScreen:
                    globalUIPrefab = null;
                    return _singlePlayerUIPrefab;

                case RacerViewType.Split_2:
                    globalUIPrefab = _globalSplitTwoUIPrefab;
                    if (splitIndex < _splitTwoUIPrefabs.Count)
                    {
                        return _splitTwoUIPrefabs[splitIndex];
                    }
                    IDrasarioLogger.LogError<RacingTags.RacerView>(string.Format("splitIndex out of range : _splitTwoUIPrefab({0}), splitIndex {1}", _splitTwoUIPrefabs.Count, splitIndex));
                    return null;

                case RacerViewType.Split_3:
                    globalUIPrefab = _globalSplitThreeUIPrefab;
                    if (splitIndex < _splitThreeUIPrefabs.Count)
                    {
                        return _splitThreeUIPrefabs[splitIndex];
                    }
                    IDrasarioLogger.LogError<RacingTags.RacerView>(string.Format("splitIndex out of range : _splitFourUIPrefab({0}), splitIndex {1}", _splitThreeUIPrefabs.Count, splitIndex));
                    return null;

                case RacerViewType.Split_4:
                    globalUIPrefab = _globalSplitFourUIPrefab;
                    if (splitIndex < _splitFourUIPrefabs.Count)
                    {
                        return _splitFourUIPrefabs[splitIndex];
                    }
                    IDrasarioLogger.LogError<RacingTags.RacerView>(string.Format("splitIndex out of range : _splitFourUIPrefab({0}), splitIndex {1}", _splitFourUIPrefabs.Count, splitIndex));
                    return null;

                // UnRendered is logged and falls through, so both the return value and the out
                // value end up null.
                case RacerViewType.UnRendered:
                    IDrasarioLogger.LogError<RacingTags.RacerView>($"ViewType == UnRendered");
                    break;
            }

            globalUIPrefab = null;
            return null;
        }
    }
}
