/*
 * Asset bundling the racing camera prefabs and UI settings that RacerView reads during setup. UI
 * prefab lookup is delegated straight to the attached RacerViewUISettings.
 */
using Drasario.Serialization;
using Drasario.Racing.Camera;
using System;
using Cinemachine;
using UnityEngine;

namespace Drasario.Racing.Racer
{
    [Serializable]
    public sealed class RacerViewSettings : ScriptableObject
    {
        [SerializeField] private IRacingCamera _racingCameraPrefab = null;
        public IRacingCamera RacingCameraPrefab { get { return _racingCameraPrefab; } }

        [SerializeField] private IRacingCamera _racingCameraFarPrefab = null;
        public IRacingCamera RacingCameraFarPrefab { get { return _racingCameraFarPrefab; } }

        [SerializeField] private RacerViewUISettings _uiSettings = null;
        public RacerViewUISettings RacerViewUISettings { get { return _uiSettings; } }

        /// <summary>
        /// Forwards to the UI settings, so `_uiSettings` must be assigned on the asset or this
        /// throws.
        /// </summary>
        public GameObject GetUIPrefabFromSplitIndex(int splitIndex, RacerViewType viewType, out GameObject globalUIPrefab)
        {
            return _uiSettings.GetUIPrefabFromSplitIndex(splitIndex, viewType, out globalUIPrefab);
        }
    }
}
