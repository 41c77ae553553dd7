/*
 * A Unity UI button that also holds a TextMeshPro text reference set in the inspector and exposes
 * it read-only.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Drasario.UI.PerformanceShop
{
    public class TMPButton : Button
    {
        #region Bindings
        [SerializeField] private TextMeshProUGUI _text;
        public TextMeshProUGUI Text { get => _text; }
        #endregion
    }
}
