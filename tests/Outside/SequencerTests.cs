using System.Collections.Generic;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.Outside
{
    /// <summary>
    /// The phase stack of a Sequencer on a scene object: pushing a phase stops the current one and
    /// starts the new one on the next frame; popping it starts the one below again.
    /// </summary>
    [Collection("Engine")]
    public class SequencerTests
    {
        // Stands for the game's sequences (IPerformanceShopSequence and the onboarding ones), still left out (LeftOut.props).
        private sealed class Phase : ISequence
        {
            public List<string> Log;
            public int Updates;

            public override void StartSequence() => Log.Add(name + " start");
            public override void StopSequence() => Log.Add(name + " stop");
            public override void UpdateSequence() => Updates++;
            public override void PauseSequence() => Log.Add(name + " pause");
        }

        private static Phase NewPhase(string name, List<string> log)
        {
            var phase = new GameObject(name).AddComponent<Phase>();
            phase.Log = log;
            return phase;
        }

        [Fact]
        public void PushedPhaseReplacesTheCurrentOneAndPopGivesItBack()
        {
            Engine.Reset();
            var log = new List<string>();
            var sequencer = new GameObject("Sequencer").AddComponent<Sequencer>();
            Phase a = NewPhase("A", log);
            Phase b = NewPhase("B", log);

            sequencer.PushSequence(a);
            Assert.Null(sequencer.CurrentSequence);
            Engine.RunFrame();
            Assert.Same(a, sequencer.CurrentSequence);
            Assert.Equal(1, a.Updates);

            sequencer.PushSequence(b);
            Engine.RunFrame();
            Assert.Same(b, sequencer.CurrentSequence);
            Assert.False(a.SequenceRunning);

            sequencer.PopSequence();
            Engine.RunFrame();
            Assert.Same(a, sequencer.CurrentSequence);
            Assert.Equal(new[] { "A start", "A stop", "B start", "B stop", "A start" }, log);
        }

        [Fact]
        public void PhaseStartedDuringAPauseIsPausedAtOnceAndNotUpdated()
        {
            Engine.Reset();
            var log = new List<string>();
            var sequencer = new GameObject("Sequencer").AddComponent<Sequencer>();
            Engine.RunFrame();
            Phase a = NewPhase("A", log);

            sequencer.OnGamePaused();
            sequencer.PushSequence(a);
            Engine.RunFrame();

            Assert.Equal(new[] { "A start", "A pause" }, log);
            Assert.Equal(0, a.Updates);
        }
    }
}
