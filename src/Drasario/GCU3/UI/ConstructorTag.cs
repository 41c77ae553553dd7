/*
 * Writes the given constructor's name into the tag's text; a null constructor or an unassigned
 * text field throws.
 */
using TMPro;
using Drasario.Racing.Catalogs;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public sealed class ConstructorTag : IUITag
    {
        [SerializeField] private TextMeshProUGUI _text = null;

        public void Initialize(VehicleConstructor constructor)
        {
            _text.text = constructor.Name;
        }
    }
}
