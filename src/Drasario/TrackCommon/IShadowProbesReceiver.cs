using UnityEngine;

namespace Drasario.TrackCommon
{
    /// <summary>
    /// Provides the data needed by the shadow probe replacement shader.
    /// By inheriting from this class, a MonoBehaviour can now receive data from a shadow probes track environment (as a renderer or a MaterialGroup).
    /// </summary>
    public abstract class IShadowProbesReceiver : MonoBehaviour
    {
        /// <summary>
        /// Provides the vertex option mask, as a Vector4.
        /// </summary>
        public abstract Vector4 CurrentShadowParam { get;}
    }
}
