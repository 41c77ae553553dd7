using System.Collections.Generic;
using Drasario.GCU3.Game.PerformanceShop;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.Outside
{
    /// <summary>
    /// The phase stack of a Sequencer on a scene object, with the performance shop's sequences: pushing a
    /// sequence stops the current one and starts the new one on the next frame; popping it starts the one
    /// below again. The shop follows the changes through the sequencer's event.
    /// </summary>
    [Collection("Engine")]
    public class SequencerTests
    {
        [Fact]
        public void PushedSequenceReplacesTheCurrentOneAndPopGivesItBack()
        {
            Engine.Reset();
            var log = new List<string>();
            var sequencer = new GameObject("Sequencer").AddComponent<Sequencer>();
            sequencer.SequenceChanged += (sequence, type) => log.Add(sequence.name + " " + type);
            // The floor edition sequence needs no shop to start or stop (the others reach the shop's camera and UI).
            var a = new GameObject("A").AddComponent<FloorEditionSequence>();
            var b = new GameObject("B").AddComponent<FloorEditionSequence>();

            sequencer.PushSequence(a);
            Assert.Null(sequencer.CurrentSequence);
            Engine.RunFrame();
            Assert.Same(a, sequencer.CurrentSequence);
            Assert.True(a.SequenceRunning);

            sequencer.PushSequence(b);
            Engine.RunFrame();
            Assert.Same(b, sequencer.CurrentSequence);
            Assert.False(a.SequenceRunning);

            sequencer.PopSequence();
            Engine.RunFrame();
            Assert.Same(a, sequencer.CurrentSequence);
            Assert.Equal(new[]
            {
                "A Pushed", "A Started", "B Pushed", "A Stopped", "B Started", "B Popped", "B Stopped", "A Started",
            }, log);
        }

        /// <summary>A pushed sequence that agrees to start only frames later: the current one is stopped once, not again on each
        /// frame of the wait.</summary>
        [Fact]
        public void SequenceWhoseStartWaitsStopsTheCurrentOneOnce()
        {
            Engine.Reset();
            var log = new List<string>();
            var sequencer = new GameObject("Sequencer").AddComponent<Sequencer>();
            sequencer.SequenceChanged += (sequence, type) => log.Add(sequence.name + " " + type);
            var a = new GameObject("A").AddComponent<FloorEditionSequence>();
            var b = new GameObject("B").AddComponent<DelayedSequence>();
            b.Delay = 3;

            sequencer.PushSequence(a);
            Engine.RunFrame();
            sequencer.PushSequence(b);
            for (int i = 0; i < 5; i++) Engine.RunFrame();
            Assert.Same(b, sequencer.CurrentSequence);
            Assert.Equal(new[] { "A Pushed", "A Started", "B Pushed", "A Stopped", "B Started" }, log);
        }

        private class DelayedSequence : ISequence
        {
            public int Delay;
            public override bool CanStartSequence() => Delay-- <= 0;
        }
    }
}
