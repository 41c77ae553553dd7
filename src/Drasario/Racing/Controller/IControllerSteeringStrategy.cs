/*
 * Base for steering strategies that compute the next position from raw input, current position,
 * speed and sensitivity. It holds the constructor's actor for subclasses through Actor and clears
 * it in Dispose, so Actor is null after disposal.
 */
using System;
using Drasario.Core;
using Drasario.Game.Actor;

namespace Drasario.Racing.Controller
{
    public abstract class IControllerSteeringStrategy : IDisposable
    {
        private IActor _actor;
        protected IActor Actor => _actor;

        public IControllerSteeringStrategy(IActor actor)
        {
            _actor = actor;
        }

        public virtual void Dispose()
        {
            _actor = null;
        }

        public abstract float ComputeSteeringPosition(float rawInput, float steeringPosition, Speed vehicleSpeed, float sensitivity);
    }
}
