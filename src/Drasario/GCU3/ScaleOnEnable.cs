using UnityEngine;

namespace Drasario.GCU3
{
    /// <summary>
    /// Forces the scale back to <see cref="_scale"/> (default (1,1,1)) on every OnEnable.
    /// </summary>
    public sealed class ScaleOnEnable : MonoBehaviour
    {
        [SerializeField]
        private Vector3 _scale = Vector3.one;

        /// <summary>
        /// Runs on every enable, so a reactivated object loses any scale that was applied while it
        /// was active.
        /// </summary>
        private void OnEnable()
        {
            transform.localScale = _scale;
        }
    }
}
