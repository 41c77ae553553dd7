/*
 * Abstract serializable asset base for config flags, which GameControllerConfig stores and queries
 * by type.
 */
using UnityEngine;

namespace Drasario.Game.Actor.Controller
{
    [System.Serializable]
    public abstract class IGameControllerConfigFlag : ScriptableObject
    {
    }
}
