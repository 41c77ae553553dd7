using Drasario.DOTS;
using Unity.Entities;
using Xunit;

namespace Drasario.Tests.DOTS
{
    /// <summary>
    /// The end-of-fixed-step callback system (rewind, record and time handler modules hook it)
    /// calls each subscriber once per update with the fixed delta time, and nobody while the
    /// world has no fixed delta time singleton.
    /// </summary>
    [Collection("Engine")]
    public class CallbackSystemTests
    {
        [Fact]
        public void SubscribersGetTheFixedDeltaTimeOncePerUpdate()
        {
            using var world = new World("callbacks");
            var system = world.GetOrCreateSystemManaged<EndFixedStepSimulationCallbackSystem>();
            int calls = 0;
            float received = 0f;
            System.Action<float> handler = deltaTime => { calls++; received = deltaTime; };
            system.UpdateHandler += handler;
            system.UpdateHandler += handler;

            system.Update();
            Assert.Equal(0, calls);

            world.EntityManager.CreateSingleton(new FixedDeltaTimeComponentData { DeltaTime = 0.02f });
            system.Update();
            Assert.Equal(1, calls);
            Assert.Equal(0.02f, received);

            system.UpdateHandler -= handler;
            system.Update();
            Assert.Equal(1, calls);
        }
    }
}
