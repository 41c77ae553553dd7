/*
 * Plays a serialized list of dolly cameras one after another during the race countdown.
 * ResetCameras caches the count and sets the index to -1. Each StartNextCamera call then disables
 * the current camera and activates the next one. Stop disables every counted camera.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Game.Camera;
using Drasario.Racing.Camera;
using UnityEngine;

namespace Drasario.GCU3.Race
{
    public sealed class RaceCountdownCamera : ICameraModule
    {
        [SerializeField]
        private List<DollyCam> _dollyCams;

        private int _currentDollyIndex;
        private int _dollyCount;

        public void ResetCameras()
        {
            // The count is cached here and used by StartNextCamera and DisableAllCameras. Until
            // ResetCameras runs, it stays 0 and those methods start or disable nothing.
            _dollyCount = _dollyCams.Count;

            if (_dollyCount <= 0)
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>($"{GetType().Name}", "No Camera");
                return;
            }

            // The index is only reset when at least one camera exists.
            _currentDollyIndex = -1;
        }

        /// <summary>
        /// With three cameras, the first three calls start cameras 0, 1 and 2. A fourth call
        /// disables camera 2 and logs the error, leaving no camera active.
        /// </summary>
        public void StartNextCamera()
        {
            // Disable the current camera (for the first starting call, _currentDollyIndex is -1 and will do nothing)
            if(_currentDollyIndex >= 0 && _currentDollyIndex < _dollyCount)
            {
                DisableCamera(_currentDollyIndex);
            }

            // Start the new one in index order
            _currentDollyIndex++;

            // Error if there is no remaining camera
            if (_currentDollyIndex >= _dollyCount)
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>($"{GetType().Name}", "Not enough Camera to Play");
                return;
            }

            StartCamera(_currentDollyIndex);
        }

        public void Stop()
        {
            DisableAllCameras();
        }

        private void StartCamera(int index)
        {
            DollyCam cam = _dollyCams[index];
            // The object is activated before Initialize and Enable are called on the camera.
            cam.gameObject.SetActive(true);
            cam.Initialize();
            cam.Enable();
        }

        private void DisableCamera(int index)
        {
            DollyCam cam = _dollyCams[index];
            // The camera is reset before its object is deactivated.
            cam.Reset();
            if(cam.gameObject != null)
            {
                cam.gameObject.SetActive(false);
            }
        }

        private void DisableAllCameras()
        {
            for (int i = 0; i < _dollyCount; ++i)
            {
                DisableCamera(i);
            }
        }
    }
}
