/*
 * Writes the same string or color to every TMP_Text in the serialized list so that they stay in
 * step; an unassigned list throws.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public class TextDisplayer : MonoBehaviour
    {
        [SerializeField] private List<TMP_Text> _texts = null;
        
        public void Initialize(string textToDisplay)
        {
            foreach (var text in _texts)
            {
                text.text = textToDisplay;
            }
        }

        public void SetColor(Color color)
        {
            foreach (var text in _texts)
            {
                text.color = color;
            }
        }
    }
}
