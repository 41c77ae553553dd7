/*
 * Empty component class that has no fields or behaviour.
 */
using UnityEngine;

namespace Drasario.GCU3.Input.PlayerDevice
{
    public sealed class PlaystationGamepad : MonoBehaviour
    {

    }
}
