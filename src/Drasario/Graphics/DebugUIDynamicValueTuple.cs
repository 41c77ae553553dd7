using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    /// <summary>
    /// Adds nothing to DebugUI.ValueTuple; DrasarioRenderingDebugger._CustomEditors keys its full name.
    /// </summary>
    public class DebugUIDynamicValueTuple : DebugUI.ValueTuple
    {
    }
}
