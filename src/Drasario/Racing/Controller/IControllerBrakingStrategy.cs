/*
 * Base for braking strategies that turn raw input and the current brake position into a new
 * position; Dispose does nothing unless overridden.
 */
using System;


namespace Drasario.Racing.Controller
{
    public abstract class IControllerBrakingStrategy : IDisposable
    {
        public abstract float ComputeBrakingPosition(float rawInput, float brakingPosition);

        public virtual void Dispose()
        {
        }
    }
}
