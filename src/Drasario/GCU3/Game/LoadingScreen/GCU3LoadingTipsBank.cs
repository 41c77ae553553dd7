using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Localization;
using UnityEngine;

namespace Drasario.GCU3.Game.LoadingScreen
{
    /// <summary>
    /// This SO is dedicated to storing a loading tips bank. You can have multiple ones in one map.
    /// </summary>
    [UseVisualElements]
    public class GCU3LoadingTipsBank : ScriptableObject
    {
        [SerializeField] private List<LocalizedString> _tips = new List<LocalizedString>();

        public bool IsEmpty => _tips.Count == 0;

        public LocalizedString GetRandomTip()
        {
            // Returns null for an empty bank, which the loading screen treats as leaving its tip
            // text unchanged.
            if (_tips.Count == 0)
            {
                return null;
            }

            int rand = UnityEngine.Random.Range(0, _tips.Count);
            return _tips[rand];
        }
    }
}
