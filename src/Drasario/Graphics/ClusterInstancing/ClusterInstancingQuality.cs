/*
 * Quality asset, creatable from the asset menu, that stores cluster instancing settings: a shadow
 * toggle that defaults to on.
 */
using Drasario.Common.Quality;
using UnityEngine;

namespace Drasario.Graphics.ClusterInstancing
{
    [CreateAssetMenu(fileName = "ClusterInstancingQuality", menuName = "Drasario/Graphics/SRP/Quality/ClusterInstancingQuality",
        order = 1)]
    public class ClusterInstancingQuality : Common.Quality.Quality
    {
        [System.Serializable]
        public struct Settings
        {
            public bool enableShadows;

            public static readonly Settings Default = new()
            {
                enableShadows = true
            };

            /// <summary>
            /// Compares enableShadows only, so a field added to Settings never counts as changed
            /// until it is compared here.
            /// </summary>
            public static bool HasChanged(Settings a, Settings b)
            {
                if (a.enableShadows != b.enableShadows)
                {
                    return true;
                }

                return false;
            }
        }

        [SerializeField]
        public Settings settings = Settings.Default;
    }
}
