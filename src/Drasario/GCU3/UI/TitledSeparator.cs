/*
 * Shows a separator title by passing the given localization key to its localized text component as
 * its unique id.
 */
using Drasario.Core.UI;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public sealed class TitledSeparator : MonoBehaviour
    {
        [SerializeField] private LocalizedTextMeshPro _titleLocalizedText;

        public void Initialize(in string localizationKey)
        {
            _titleLocalizedText.SetUniqueId(localizationKey);
        }
    }
}
