/*
 * Asset holding the countdown camera prefab that CountdownCameraActorModule instantiates under
 * each vehicle actor.
 */
using UnityEngine;

namespace Drasario.GCU3.Camera
{
    public sealed class CountdownCameraActorModuleSettings : ScriptableObject
    {
        #region Fields
        [SerializeField] private CinemachineCountdownCamera _cameraPrefab;
        #endregion

        #region Properties
        public CinemachineCountdownCamera CameraPrefab => _cameraPrefab;
        #endregion
    }
}
