using Drasario.Core.Game;
using Drasario.GCU3.Game.PerformanceShop;
using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// Helper for CameraFreeRoam
    /// </summary>
    public static class CameraFreeRoamHelpers
    {
        /// <summary>
        /// Find the position and distance to get 2 spheres into the frustum of the camera
        /// </summary>
        /// <param name="cameraFreeRoam">Camera to perform the check with</param>
        /// <param name="position1">Position of the first sphere</param>
        /// <param name="position2">Position of the second sphere</param>
        /// <param name="sphereRadius1">Radius of the first sphere</param>
        /// <param name="sphereRadius2">Radius of the second sphere</param>
        /// <param name="minimumCameraDistance">Minimum distance the camera can be placed at</param>
        /// <param name="targetPosition">Target position</param>
        /// <param name="cameraDistance">Distance to use to place the camera to get both sphere in the view frustum</param>
        /// <param name="maxIteration">Maximum iteration to find the target position & distance</param>
        /// <returns>True if a position to get both spheres visible exist</returns>
        public static bool GetIdealPositionForTwoSpheresInFrustum(CameraFreeRoam cameraFreeRoam,
            Vector3 position1, Vector3 position2, float sphereRadius1, float sphereRadius2, float minimumCameraDistance,
            out Vector3 targetPosition, out float cameraDistance, int maxIteration = 7)
        {
            // The current aim and distance are saved because the search below moves the real
            // camera to test each candidate; they are restored once it ends.
            Vector3 oldAimedPoint = cameraFreeRoam.GetCurrentlyAimedPoint();
            float oldDistance = cameraFreeRoam.CurrentDistance;

            targetPosition = default;
            if (position1 == position2)
            {
                targetPosition = position1;
            }
            else
            {
                // The midpoint is taken between the far edges of both spheres along the line
                // joining them, so unequal radii shift the aim toward the larger sphere.
                var attemptRange = position2 - position1;
                attemptRange.Normalize();
                var pos1Angle = position1 - attemptRange * (sphereRadius1);
                var pos2Angle = position2 + attemptRange * (sphereRadius2);

                targetPosition = (pos1Angle + pos2Angle) * 0.5f;
            }

            float minDistance = Mathf.Max(cameraFreeRoam.MinDistance, minimumCameraDistance);
            float maxDistance = cameraFreeRoam.MaxDistance;
            // Bisection starts at the near bound. Every failed test raises the lower bound and
            // every success lowers the upper one, so after maxIteration steps the gap is the
            // starting range divided by 2^(maxIteration-1).
            float distance = minDistance;
            var cam = cameraFreeRoam.Camera;
            // A negative value marks that no tested distance kept both spheres fully inside the
            // frustum.
            float result = -1;
            for (int i = 0; i < maxIteration; ++i)
            {
                cameraFreeRoam.AimAt(targetPosition, distance, 0f);
                var pos1VisibilityCheckResult = cam.IsSphereInFrustum(position1, sphereRadius1, true);
                var pos2VisibilityCheckResult = cam.IsSphereInFrustum(position2, sphereRadius2, true);
                if (pos1VisibilityCheckResult != CameraExtensions.FrustumState.Inside ||
                    pos2VisibilityCheckResult != CameraExtensions.FrustumState.Inside)
                {
                    minDistance = distance;
                }
                else
                {
                    result = distance;
                    maxDistance = distance;
                }

                // This stops early only when the bounds are exactly equal, for instance when
                // minDistance already equals MaxDistance.
                if (minDistance == maxDistance)
                    break;

                distance = (minDistance + maxDistance) * 0.5f;
            }

            // Restoring the saved aim happens before returning, so the caller sees no camera
            // change and applies the result itself.
            cameraFreeRoam.AimAt(oldAimedPoint, oldDistance, 0);

            // If there is no solution, don't fail the operation. It can happen that one pillar is extremely far away. The goal should be to frame the perf shop as best as possible
            if (result >= 0)
            {
                cameraDistance = result;
                return true;
            }

            // With no fitting distance, the last tried distance is returned; it lies between the
            // final bounds, toward the far one.
            cameraDistance = distance;
            return false;
        }

        /// <summary>
        /// Get an instance for the ClubCamera being used by the current GameMode
        /// </summary>
        /// <returns></returns>
        public static ClubCamera GetCurrentGameModeCameraFreeRoam()
        {
            if (GameModeManager.HasInstance == false)
                return null;
            var gameMode = GameModeManager.Instance.CurrentGameMode;
            // A null RuntimeData is treated as a game mode that is not yet ready, so null is
            // returned.
            if (gameMode == null || gameMode.RuntimeData == null)
                return null;    //< GameMode is not ready.
            // The checks run in order: the performance shop's own camera is preferred over any
            // module camera.
            if (gameMode is PerformanceShopGameMode performanceShopGameMode)
                return performanceShopGameMode.CameraFreeRoam;
            if (GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType<Drasario.GCU3.Camera.FreeRoamCameraModule>(out var cameraFreeRoamModule))
                return cameraFreeRoamModule.PrefabInstance;
            if (GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType<Drasario.GCU3.GameModes.CameraHandlerModule>(out var gcu3Module))
                return gcu3Module.PrefabInstance.CurrentFreeRoamCamera;

            return null;
        }
    }
}
