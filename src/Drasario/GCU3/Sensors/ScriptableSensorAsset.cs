/*
 * Empty ScriptableObject base that lets sensor settings live as editor assets wherever an
 * ISensorAsset is expected.
 */
using UnityEngine;

namespace Drasario.GCU3.Sensors
{
    public abstract class ScriptableSensorAsset : ScriptableObject, ISensorAsset
    {
        
    }
}
