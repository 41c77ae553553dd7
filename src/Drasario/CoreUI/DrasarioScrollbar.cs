/*
 * Scrollbar that only adds IDrasarioControl and an Add Component menu entry.
 */
using UnityEngine.UI;
using UnityEngine;

namespace Drasario.CoreUI
{
    [AddComponentMenu("UI/Drasario/Scrollbar")]
    public class DrasarioScrollbar : Scrollbar, IDrasarioControl
    {
    }
}
