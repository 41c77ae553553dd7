using UnityEngine;

namespace Drasario.Core.Inputs
{
    /// <summary>
    /// A vibration asset. Among the vibrations playing on a motor the one of highest priority is
    /// felt; a looping vibration starts over when it ends.
    /// </summary>
    public abstract class VibrationData : ScriptableObject
    {
        [SerializeField] private float _priority = 0f;
        [SerializeField] private bool _isLoop = false;

        public float Priority => _priority;
        public bool IsLoop => _isLoop;

        /// <summary>
        /// Reads what the vibration needs before it plays (a file for file vibrations).
        /// </summary>
        public virtual void Load()
        {
        }
    }
}
