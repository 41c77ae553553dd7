using UnityEngine.SceneManagement;

namespace Drasario.Common
{
    /// <summary>
    /// Thin wrapper over Unity's SceneManager.
    /// </summary>
    public class SceneManagement
    {
        /// <summary>
        /// Return the name of the current active scene.
        /// </summary>
        /// <returns>Name of the current scene.</returns>
        public static string GetActiveSceneName()
        {
            // Only the active scene is reported when several scenes are loaded.
            return SceneManager.GetActiveScene().name;
        }
    }
}
