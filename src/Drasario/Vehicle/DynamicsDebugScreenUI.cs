/*
 * Marks one debug screen and supplies the name DynamicsDebugUI shows while that screen is current.
 */
using UnityEngine;

namespace Drasario.Vehicle
{
    public class DynamicsDebugScreenUI : MonoBehaviour
    {
        [SerializeField]
        string _screenName = "";

        internal string ScreenName => _screenName;
    }
}
