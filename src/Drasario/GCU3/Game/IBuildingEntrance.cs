/*
 * Base for components that give a point where a building is entered.
 */
using UnityEngine;

namespace Drasario.GCU3.Game
{
    public abstract class IBuildingEntrance : MonoBehaviour
    {
        public abstract Vector3 RandomizeEntrancePoint();
    }
}
