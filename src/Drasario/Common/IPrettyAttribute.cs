/*
 * Abstract base over Unity's PropertyAttribute that FoldoutModuleAttribute and SceneAttribute
 * extend.
 */
using UnityEngine;

namespace Drasario.Common
{
    public abstract class IPrettyAttribute : PropertyAttribute
    {
        protected IPrettyAttribute() { }
    }
}
