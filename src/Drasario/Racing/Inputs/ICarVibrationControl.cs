/*
 * Car-specific vibration base whose per-frame car update falls back to the plain delta-time
 * update, while its pause and enable hooks do nothing unless overridden.
 */
using Drasario.Core.Inputs;

namespace Drasario.Racing.Inputs
{
    public abstract class ICarVibrationControl : IVibrationControl
    {
        public virtual void Update(float deltaTime, float rpmScaled, bool isLimited, bool hasShiftUp, bool isReverse)
        {
            Update(deltaTime);
        }

        public virtual void PauseStateChanged(bool paused) { }
        public virtual void SetVibrationEnabled(bool enabled) { }
    }
}
