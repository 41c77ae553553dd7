/*
 * Input field where selection does nothing: a submit while unfocused runs the base select
 * handling, and only a submit while focused reaches the base submit.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Drasario.CoreUI
{
    [AddComponentMenu("UI/Drasario/InputField")]
    public class DrasarioInputField : TMP_InputField, IDrasarioControl
    {
        public override void OnSelect(BaseEventData eventData)
        {
        }

        public override void OnSubmit(BaseEventData eventData)
        {
            if (!isFocused)
            {
                base.OnSelect(eventData);
            }
            else
            {
                base.OnSubmit(eventData);
            }
        }
    }
}
