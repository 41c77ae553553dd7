/*
 * Declares a component with no fields or behaviour of its own.
 */
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public sealed class InputSpriteConditionalActivatorList : MonoBehaviour
    {

    }
}
