/*
 * A disposable module that is advanced by Update with a float time delta.
 */
namespace Drasario.GCU3.Pilot
{
    using System;

    public interface IIKHandlerModule : IDisposable
    {
        void Update(float deltaTime);
    }
}
