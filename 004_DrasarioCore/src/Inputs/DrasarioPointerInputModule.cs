using UnityEngine.InputSystem.UI;

namespace Drasario.Core.Inputs
{
    /// <summary>
    /// The project's pointer and navigation input module: the input system's UI module, which the
    /// custom module specializes.
    /// </summary>
    public abstract class DrasarioPointerInputModule : InputSystemUIInputModule
    {
    }
}
