/*
 * Checks that a coroutine waiting on another coroutine resumes when that other one is stopped
 * through CoroutineManager, and that the stopped one then reads as done. Frames and WaitFor build
 * the two iterators. The test adds a SceneUpdateManager before starting them and lets
 * Engine.RunUntil step frames.
 */
using System.Collections;
using Drasario.Common;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.Outside
{
    /// <summary>
    /// The game's coroutines (CoroutineManager, CoroutineEx) run in the frame loop.
    /// </summary>
    [Collection("Engine")]
    public class CoroutineManagerTests
    {
        static IEnumerator Frames(int frames)
        {
            for (int i = 0; i < frames; i++) yield return null;
        }

        static IEnumerator WaitFor(CoroutineEx coroutine, System.Action resumed)
        {
            yield return coroutine;
            resumed();
        }

        [Fact]
        public void CoroutineWaitingOnAStoppedOneResumes()
        {
            Engine.Reset();
            new GameObject("UpdateManager").AddComponent<SceneUpdateManager>();
            // A thousand frames is far past the ten-frame limit below, so only the Stop can end
            // this coroutine in time.
            CoroutineEx inner = CoroutineManager.Start(Frames(1000));
            bool resumed = false;
            CoroutineManager.Start(WaitFor(inner, () => resumed = true));

            CoroutineManager.Stop(inner);

            Assert.True(Engine.RunUntil(() => resumed, 10));
            Assert.True(inner.IsDone);
        }
    }
}
