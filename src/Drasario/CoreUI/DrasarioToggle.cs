/*
 * Toggle that only adds IDrasarioControl and an Add Component menu entry.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.CoreUI
{
    [AddComponentMenu("UI/Drasario/Toggle")]
    public class DrasarioToggle : Toggle, IDrasarioControl
    {
    }
}
