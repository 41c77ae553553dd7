/*
 * Unity Button that exposes its protected pressed state as IsButtonPressed.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.CoreUI
{
    [AddComponentMenu("UI/Drasario/Button")]
    public class DrasarioButton : Button, IDrasarioControl
    {
        public bool IsButtonPressed => IsPressed();
    }
}
