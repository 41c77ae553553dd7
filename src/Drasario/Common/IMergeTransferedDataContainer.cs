/*
 * Copies data out of a Unity Renderer and back into one.
 */
using UnityEngine;

namespace Drasario.Common
{
    public interface IMergeTransferedDataContainer
    {
        void FromRenderer(Renderer renderer);
        void ToRenderer(Renderer renderer);
    }
}
