/*
 * Finds racing-line data in the loaded scenes. TryGetRacingLineContainerFromScene locates a
 * RacingLineDOTSComponent, picks its forward or reversed serialized line and asks the
 * RacingLineDataContainersManager singleton for the matching container.
 * GetOrderedRacingLineDOTSComponent searches the root objects of one given scene for a component
 * of the requested type.
 */
namespace Drasario.RacingLine.DOTS
{
    using UnityEngine;
    using UnityEngine.SceneManagement;

    /// <summary>
    /// Helper class to work with RacingLineDOTSComponent.
    /// </summary>
    public static class RacingLineComponentHelpers
    {
        /// <summary>
        /// Helper method to supply a cached racingLineDataContainer from a RacingLineDOTSComponent in a scene.
        /// Fed by RacingLineDataContainersManager supply.
        /// </summary>
        public static bool TryGetRacingLineContainerFromScene(bool useReverseRacingLine, out RacingLineDataContainer racingLineDataContainer)
        {
            racingLineDataContainer = null;
            // Searches every loaded scene, not a particular one; when several components exist,
            // this call does not fix which one is returned.
            var component = Object.FindFirstObjectByType<RacingLineDOTSComponent>();
            if (component != null)
            {
                if (useReverseRacingLine)
                {
                    racingLineDataContainer =
                        RacingLineDataContainersManager.Instance.GetOrCreateRacingLineContainerFromSerializedRacingLine(
                            component.ReversedRacingLine);
                }
                else
                {
                    racingLineDataContainer =
                        RacingLineDataContainersManager.Instance.GetOrCreateRacingLineContainerFromSerializedRacingLine(
                            component.RacingLine);
                }

                // Returns true whenever a component was found, whatever the manager hands back.
                return true;
            }

            return false;
        }

        public static T GetOrderedRacingLineDOTSComponent<T>(Scene scene) where T : MonoBehaviour
        {
            // An invalid or still-loading scene yields null rather than throwing.
            if (!scene.IsValid() || !scene.isLoaded)
            {
                return null;
            }

            var allGameObject = scene.GetRootGameObjects();
            if (allGameObject == null || allGameObject.Length == 0)
            {
                return null;
            }

            T component = null;
            
            for (var i = 0; i < allGameObject.Length; ++i)
            {
                var go = allGameObject[i];

                // Only components on root objects are checked, not on their children; the first
                // root in GetRootGameObjects order wins.
                component = go.GetComponent<T>();
                if (component != null)
                {
                    return component;
                }
            }
            
            // Reached only when no root carried T, so component is null here.
            return component;
        }
    }
}
