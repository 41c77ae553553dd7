/*
 * Chooses the camera culling mask for a split-screen frame by its tag, falling back to the main
 * mask.
 */
using System;
using System.Collections.Generic;
using Drasario.Racing.Actor.VehicleActor;
using UnityEngine;

namespace Drasario.Racing.Camera
{
    public sealed class CameraLayerSetterComponentSettings : IRacingCameraComponentSettings
    {
        [Serializable]
        private struct SplitLayerMask
        {
            public string LayerName;
            public LayerMask LayerMask;
        }

        [SerializeField]
        private LayerMask _cameraLayerMask;
        [SerializeField]
        private List<SplitLayerMask> _splitCameraLayerMasks = new List<SplitLayerMask>();

        public LayerMask CameraLayerMask => _cameraLayerMask;

        public LayerMask GetLayerMaskBySplit(string frameTag)
        {
            // The tag "Main Frame" always gets the main mask, whatever the split list holds.
            if(frameTag == "Main Frame")
                return _cameraLayerMask;

            // The first entry whose name matches wins, so any duplicate names after it are
            // ignored.
            foreach (var layer in _splitCameraLayerMasks)
            {
                if(frameTag == layer.LayerName)
                    return layer.LayerMask;
            }

            // An unknown tag, or an empty list, falls back to the main mask.
            return _cameraLayerMask;
        }

        public override IRacingCameraComponent CreateRacingCameraComponent(IRacingCamera vehicleCamera)=>null;
    }
}
