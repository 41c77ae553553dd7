/*
 * A disposable sensor that is configured by Setup with an asset and an actor, then read as a
 * float.
 */
using System;
using Drasario.Game.Actor;

namespace Drasario.GCU3.Sensors
{
    public interface ISensor : IDisposable
    {
        void Setup(ISensorAsset sensorAsset, IActor actor);
        float RetrieveValue();
    }
}
