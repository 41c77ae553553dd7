/*
 * Implements SetColor by writing the given color to each TextMeshPro text in the serialized array.
 * Null entries are logged with this object's name and skipped.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.CoreUI {
  public class TextColorMultiSwitcher : IColorMultiSwitcher {
    [SerializeField]
    private TextMeshProUGUI[] _textMeshs = null;

    protected override void SetColor(Color color) {
      int count = _textMeshs.Length;
      for (int i = 0; i < count; i++) {
        TextMeshProUGUI text = _textMeshs[i];
        if (text != null) {
          text.color = color;
        } else {
          Common.Logger.LogError(GetType().ToString(), "Text null in " + name);
        }
      }
    }
  }
}
