/*
 * Serves as the base for two-button popups built on a ContextualizedPopup with a
 * CancellablePopupContext. It holds serialized references to the title and body texts, the two
 * buttons and their label texts. GCU3TwoButtonsBasicPopup derives from it without adding members.
 */
using Drasario.CoreUI.Popup;
using Drasario.Core.UI;
using Drasario.Core.Audio;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    public abstract class IGCU3TwoButtonsPopup : ContextualizedPopup<CancellablePopupContext>
    {
        [SerializeField]
        private TextMeshProUGUI _titleText;

        [SerializeField]
        private TextMeshProUGUI _bodyText;

        [SerializeField]
        private Button _firstButton;

        [SerializeField]
        private Button _secondButton;

        [SerializeField]
        private TextMeshProUGUI _firstButtonText;

        [SerializeField]
        private TextMeshProUGUI _secondButtonText;
        
    }
}
