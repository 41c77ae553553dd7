using Drasario.Common;
using Drasario.Core.Audio;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.Core
{
    /// <summary>
    /// The sound pools: a sound played over one that fades out plays on.
    /// </summary>
    [Collection("Engine")]
    public class AudioTests
    {
        [Fact]
        public void SoundAddedWhileACopyFadesOutKeepsPlaying()
        {
            Engine.Reset();
            new GameObject("UpdateManager").AddComponent<SceneUpdateManager>();
            var manager = new AudioSoundManager();
            var prefab = new GameObject("Horn").AddComponent<AudioSource>();
            var parent = new GameObject("Car");

            var first = manager.PlayAudioSource(prefab, parent);
            manager.TryStopAudioSource(prefab, parent, true, 0.5f);
            var second = manager.PlayAudioSource(prefab, parent);
            Engine.RunFrames(60);

            Assert.NotSame(first, second);
            Assert.False(first.isPlaying);
            Assert.True(second.isPlaying);
        }
    }
}
