/*
 * Button that puts TextToCopy on the system clipboard through GUIUtility.systemCopyBuffer whenever
 * it is clicked or submitted. In both cases the base button handling runs first, then the copy;
 * the text is cleared on destroy.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Drasario.CoreUI
{
    public class CopyToClipboardButton : StateFulButton
    {
        private string _textToCopy = null;
        public string TextToCopy
        {
            get => _textToCopy;
            set => _textToCopy = value;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            _textToCopy = null;
        }

        public override void OnPointerClick(PointerEventData eventData)
        {
            base.OnPointerClick(eventData);
            CopyToClipboard();
        }

        public override void OnSubmit(BaseEventData eventData)
        {
            base.OnSubmit(eventData);
            CopyToClipboard();
        }

        // Méthode pour copier le texte dans le presse-papiers
        private void CopyToClipboard()
        {
            // Copies whatever TextToCopy holds at the moment of the click or submit.
            GUIUtility.systemCopyBuffer = _textToCopy;
        }
    }
}
