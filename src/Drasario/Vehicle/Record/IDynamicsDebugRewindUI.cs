/*
 * Declares an abstract MonoBehaviour base whose subclasses implement ValidateRewind.
 */
using Unity.Mathematics;

using UnityEngine;
using UnityEngine.UI;

namespace Drasario.Vehicle.Record
{
    public abstract class IDynamicsDebugRewindUI : MonoBehaviour
    {
        public abstract void ValidateRewind();
    }
}
