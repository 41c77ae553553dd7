/*
 * ScrollRect that only adds IDrasarioControl and an Add Component menu entry.
 */
using UnityEngine.UI;
using UnityEngine;

namespace Drasario.CoreUI
{
    [AddComponentMenu("UI/Drasario/ScrollRect")]
    public class DrasarioScrollRect : ScrollRect, IDrasarioControl
    {
    }
}
