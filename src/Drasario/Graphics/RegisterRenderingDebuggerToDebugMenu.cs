/*
 * MonoBehaviour subclass that declares no fields or Unity message methods.
 */
using UnityEngine;

namespace Drasario.Graphics
{
    public class RegisterRenderingDebuggerToDebugMenu : MonoBehaviour
    {
    }
}
