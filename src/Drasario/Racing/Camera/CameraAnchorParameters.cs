/*
 * Serializable wrapper holding the racing camera parameters for one camera anchor.
 */
using System;
using UnityEngine;

namespace Drasario.Racing.Camera
{
    [Serializable]
    public struct CameraAnchorParameters
    {
        [SerializeField]
        public RacingCameraParameters parameters;
    }
}
