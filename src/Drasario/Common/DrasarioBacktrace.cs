/*
 * Start and the static SendReport both have empty bodies, so calling either has no effect.
 */
using UnityEngine;

namespace Drasario.Common
{
    public class DrasarioBacktrace : MonoBehaviour
    {
        void Start ()
        {
        }

        public static void SendReport(string report)
        {
        }
    }
}
