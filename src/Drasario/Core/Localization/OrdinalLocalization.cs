/*
 * Serialized asset that holds localized strings for ordinal numbers: an array with one entry per
 * number and a single generic string, both exposed read-only.
 */
namespace Drasario.Core.Localization
{
    using UnityEngine;
    
    [System.Serializable]
    [Drasario.Common.UseVisualElements]
    public class OrdinalLocalization : ScriptableObject
    {
        [SerializeField]
        private LocalizedString[] _numbers;
        public LocalizedString[] Numbers => _numbers;

        [SerializeField]
        private LocalizedString _generic;
        public LocalizedString Generic => _generic;
    }
}
