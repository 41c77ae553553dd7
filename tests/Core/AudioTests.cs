/*
 * Checks two audio behaviours by building scene objects, calling the sound and music managers,
 * advancing frames with Engine and then reading the AudioSource state. Each test begins with
 * Engine.Reset, so objects left by earlier tests do not interfere. The music test reaches a
 * private field by reflection to give each player its own clip.
 */
using System.Reflection;
using Drasario.Common;
using Drasario.Core.Audio;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.Core
{
    /// <summary>
    /// The sound pools and the music stack: a sound played over one that fades out plays on, and a
    /// music player takes its own playlist off the stack when it is disabled.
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
            // Stops the first copy with a 0.5 fade, then plays the same prefab on the same parent
            // while that fade runs, so the manager must hand back a different source than the
            // fading one.
            manager.TryStopAudioSource(prefab, parent, true, 0.5f);
            var second = manager.PlayAudioSource(prefab, parent);
            // Sixty frames are run so the fade can end, leaving the first source stopped while the
            // second still plays.
            Engine.RunFrames(60);

            Assert.NotSame(first, second);
            Assert.False(first.isPlaying);
            Assert.True(second.isPlaying);
        }

        [Fact]
        public void DisabledMusicPlayerPopsItsOwnPlaylist()
        {
            Engine.Reset();
            var managerObject = new GameObject("Music");
            var source = managerObject.AddComponent<AudioSource>();
            managerObject.AddComponent<MusicManager>();
            Engine.RunFrame();
            var first = MusicPlayer(out var firstClip);
            var second = MusicPlayer(out var secondClip);

            first.SetActive(true);
            // The first player runs alone before the second is enabled on top of it.
            Engine.RunFrames(90);
            second.SetActive(true);
            Engine.RunFrames(150);
            Assert.Same(secondClip, source.clip);

            // Disabling the first player, which is not the top one, must leave the second player's
            // clip on the shared source, still playing.
            first.SetActive(false);
            Engine.RunFrames(150);
            Assert.Same(secondClip, source.clip);
            Assert.True(source.isPlaying);
        }

        static GameObject MusicPlayer(out AudioClip clip)
        {
            var gameObject = new GameObject("MusicPlayer");
            // Created inactive, so the player does nothing until the test calls SetActive(true).
            gameObject.SetActive(false);
            var player = gameObject.AddComponent<MusicPlayer>();
            // The playlist is a private field, read by reflection so a fresh clip can be added and
            // later identified with Assert.Same.
            var playlist = (MusicPlaylist)typeof(MusicPlayer).GetField("_playlist", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(player);
            clip = new AudioClip();
            playlist.Clips.Add(clip);
            return gameObject;
        }
    }
}
