/*
 * Quality asset holding a serialized on/off switch, which defaults to true, and a default
 * PostProcessSettings. Both are exposed read-only.
 */
using UnityEngine;

using Drasario.Common;
using Drasario.Common.Quality;

namespace Drasario.Graphics.PostProcessing
{
    public class PostProcessQuality : Common.Quality.Quality
    {
        [SerializeField] 
        private bool _enabled = true;
        public bool Enabled => _enabled;
        
        [SerializeField] 
        private PostProcessSettings _defaultSettings;
        public PostProcessSettings DefaultSettings => _defaultSettings;
    }
}
