/*
 * Switches every root GameObject of a loaded Unity scene on or off, and children follow their
 * root's active state.
 */
using UnityEngine.SceneManagement;

namespace Drasario.Common
{
    public static class SceneExtension
    {
        public static void SetRootsActive(this Scene scene, bool active)
        {
            // For an unloaded scene the call does nothing.
            if (scene.isLoaded)
            {
                var rootObjects = scene.GetRootGameObjects();
                foreach (var rootObj in rootObjects)
                {
                    rootObj.SetActive(active);
                }
            }
        }
    }
}
