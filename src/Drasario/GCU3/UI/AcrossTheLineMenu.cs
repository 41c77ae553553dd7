/*
 * Shows the end-of-race "across the line" screen. Init picks a localized message, a music event
 * and one of two timelines from the parameters. Show plays that timeline and the music. When the
 * PlayableDirector stops, AnimationFinished is raised. Init has to run before Show, because Show
 * plays whatever timeline and music Init last stored. Hide detaches the stop handler, so a stop
 * after hiding raises nothing.
 */
using System;
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.Core.Localization;
using Drasario.Core.UI;
using Drasario.CoreUI;
using Drasario.GCU3.Audio;
using Drasario.GCU3.RaceMode;
using FMODUnity;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Drasario.GCU3.UI
{
    public sealed class AcrossTheLineMenu
        : IContextualizedMenu<AcrossTheLineMenuContext>,
            IToggleableUI
    {
        /// <summary>
        /// The add accessor removes the handler before adding it, so subscribing the same delegate
        /// twice still leaves one entry, and it is invoked once per finish.
        /// </summary>
        public event Action AnimationFinished
        {
            add
            {
                _animationFinishedEvent -= value;
                _animationFinishedEvent += value;
            }
            remove => _animationFinishedEvent -= value;
        }

        public bool IsShown => enabled;

        protected override void OnDestroy()
        {
            _timelineToPlay = null;
            base.OnDestroy();
        }

        public void Init(
            ProjectSpecificGameMode gameMode,
            AcrossTheLineParameters parameters,
            bool won,
            bool gaveUp,
            UniqueId countryUniqueId
        )
        {
            // If either lookup fails, the method returns before touching the labels, the music or
            // the timeline. Those then keep what an earlier Init stored, or null and a default
            // EventReference on first use.
            if (
                !parameters.TryGetText(gameMode, won, gaveUp, out LocalizedString text)
                || !parameters.TryGetMusic(
                    countryUniqueId,
                    won,
                    gaveUp,
                    out EventReference music
                )
            )
            {
                return;
            }

            foreach (LocalizedTextMeshPro localizedTextMeshPro in _localizedTextMeshes)
            {
                // A null text hides every label rather than showing it empty. With a text, each
                // label is activated and bound to the text's identifier.
                if (text != null)
                {
                    localizedTextMeshPro.gameObject.SetActive(true);
                    localizedTextMeshPro.SetUniqueId(text.Identifier);
                    continue;
                }

                localizedTextMeshPro.gameObject.SetActive(false);
            }

            _musicEventRef = music;
            // Giving up selects the timeline without the flash. A finished run, won or lost, uses
            // the flash timeline.
            _timelineToPlay = gaveUp ? _noFlashTimeline : _flashTimeline;
        }

        public override void Show()
        {
            base.Show();

            // The stop handler is attached on every Show, and both PlayableDirectorStopped and
            // Hide detach it again.
            _playableDirector.stopped += PlayableDirectorStopped;
            _playableDirector.Play(_timelineToPlay);

            // Music starts only when a music manager instance exists and Init stored a non-null
            // event reference. Otherwise the timeline plays without this music.
            if (
                GCU3MusicManager.HasInstance
                && _musicEventRef.IsNull == false
            )
            {
                GCU3MusicManager.Instance.TryPlayMusic(
                    0,
                    in _musicEventRef
                );
            }
        }

        public override void Hide()
        {
            _playableDirector.stopped -= PlayableDirectorStopped;
            base.Hide();
        }

        private void PlayableDirectorStopped(PlayableDirector director)
        {
            // Detaching before invoking means a listener that calls Show again gets one fresh
            // subscription rather than a second one.
            _playableDirector.stopped -= PlayableDirectorStopped;
            _animationFinishedEvent?.Invoke();
        }

        /// <summary>
        /// Backing delegate for AnimationFinished, whose add accessor keeps each handler to a
        /// single entry.
        /// </summary>
        private Action _animationFinishedEvent;

        [SerializeField]
        private List<LocalizedTextMeshPro> _localizedTextMeshes;

        [SerializeField]
        private PlayableDirector _playableDirector;

        [SerializeField]
        private TimelineAsset _flashTimeline;

        [SerializeField]
        private TimelineAsset _noFlashTimeline;

        private EventReference _musicEventRef;
        private TimelineAsset _timelineToPlay;
    }
}
