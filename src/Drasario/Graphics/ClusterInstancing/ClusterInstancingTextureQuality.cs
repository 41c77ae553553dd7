/*
 * Defines a quality asset, created from the asset menu, that holds the texture streaming settings
 * for cluster instancing; its Settings struct carries a layout reference and six budget values, a
 * Default preset, and HasChanged, which reports whether two settings differ in any of their seven
 * fields.
 */
using Drasario.Common.Quality;
using UnityEngine;

namespace Drasario.Graphics.ClusterInstancing
{
    [CreateAssetMenu(fileName = "ClusterInstancingTextureQuality",
        menuName = "Drasario/Graphics/SRP/Quality/ClusterInstancingTextureQuality",
        order = 1)]
    public class ClusterInstancingTextureQuality : Common.Quality.Quality
    {
        [System.Serializable]
        public struct Settings
        {
            public ClusterInstancingTextureStreamingLayout layout;
            public uint svtFeedbackResolutionFactor;
            public uint svtMaxFeedbackPerFrame;
            public uint svtFrameCountThreshold;
            public uint svtMaxConcurrentUploadCount;
            public uint svtUploadMemorySize;
            public uint svtMaxCopyPerFrame;

            /// <summary>
            /// The multiplied defaults work out to 524288 feedback entries per frame, 16777216
            /// bytes of upload memory and 4096 copies per frame; layout starts null.
            /// </summary>
            public static readonly Settings Default = new()
            {
                layout = null,
                svtFeedbackResolutionFactor = 8,
                svtMaxFeedbackPerFrame = 1024 * 512,
                svtFrameCountThreshold = 30,
                svtMaxConcurrentUploadCount = 1024,
                svtUploadMemorySize = 1024 * 1024 * 16,
                svtMaxCopyPerFrame = 1024 * 4,
            };

            public static bool HasChanged(Settings a, Settings b)
            {
                // Any one of the six numeric fields differing is enough to return true before the
                // layout is checked.
                if (a.svtFeedbackResolutionFactor != b.svtFeedbackResolutionFactor ||
                    a.svtFrameCountThreshold != b.svtFrameCountThreshold ||
                    a.svtMaxFeedbackPerFrame != b.svtMaxFeedbackPerFrame ||
                    a.svtMaxConcurrentUploadCount != b.svtMaxConcurrentUploadCount ||
                    a.svtUploadMemorySize != b.svtUploadMemorySize ||
                    a.svtMaxCopyPerFrame != b.svtMaxCopyPerFrame)
                {
                    return true;
                }

                // The layout is compared as a reference, so a different asset with the same
                // contents still counts as changed.
                if (a.layout != b.layout)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Settings is a struct, so each asset starts with its own copy of Default.
        /// </summary>
        [SerializeField]
        public Settings settings = Settings.Default;
    }
}
