/*
 * Inspector asset listing the platforms where CGUModule skips the CGU; an empty list shows it
 * everywhere.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.Game.TitleScreen
{
    public sealed class CGUModuleParameters : ScriptableObject
    {
        public List<RuntimePlatform> ExcludedPlatforms => _excludedPlatforms;

        [TooltipAttribute("There will be no CGU displayed on these platforms")]
        [SerializeField]
        private List<RuntimePlatform> _excludedPlatforms = new List<RuntimePlatform>();
    }
}
