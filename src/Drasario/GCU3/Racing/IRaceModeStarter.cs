/*
 * Abstract MonoBehaviour base whose subclasses start a race mode on demand.
 */
using Drasario.Common;
using Drasario.GCU3.Game;
using Drasario.Racing.Game;
using UnityEngine;

namespace Drasario.GCU3.Racing
{
    public abstract class IRaceModeStarter : MonoBehaviour
    {
        public abstract void StartRaceMode();
    }
}
