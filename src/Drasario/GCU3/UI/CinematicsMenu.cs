/*
 * Plays a cutscene as a full-screen menu. Show can first clear the render textures of the listed
 * video players. Play prepares each of those players before starting the PlayableDirector, and the
 * director's stopped event raises Finished. The companion context turns off back and routes a held
 * cancel to TrySkip, which only acts while Skippable is true; that same flag decides whether the
 * skip help bar element is offered.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Core.UI;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Video;

namespace Drasario.GCU3.UI
{
    [UseVisualElements]
    public sealed class CinematicsMenu : IContextualizedMenu<CinematicsMenuContext>, IFullScreenMenu, IHelpBarContent, IHelpBarRefresh
    {
        [SerializeField, Tooltip("This director will be played when the menu is told to. Avoid setting it as Play on Awake")]
        private PlayableDirector _playableDirector = default;

        [SerializeField, Tooltip("VideoPlayers that should be be prepared before playing the Director")]
        private List<VideoPlayer> _videoPlayersToPrepare = new List<VideoPlayer>();

        [SerializeField, Tooltip("Should we clear RenderTextures used by VideoPlayers when Shown (if any)")]
        private bool _clearRenderTextures = true;

        [Header("Helpbar Elements")]
        [SerializeField, UniqueIdLinker(typeof(HelpBarElement))]
        private UniqueId _skipHelpBarElement = UniqueId.Invalid;
        
        /// <summary>
        /// Removing before adding keeps a handler registered at most once, however often it
        /// subscribes.
        /// </summary>
        public event Action Finished
        {
            add
            {
                _finishedEvent -= value;
                _finishedEvent += value;
            }
            remove
            {
                _finishedEvent -= value;
            }
        }

        private bool _skippable = default;
        private Action _finishedEvent;
        private Action<IMenu> _helpBarRefreshRequestedEvent;

        event Action<IMenu> IHelpBarRefresh.HelpBarRefreshRequested
        {
            add
            {
                _helpBarRefreshRequestedEvent -= value;
                _helpBarRefreshRequestedEvent += value;
            }
            remove
            {
                _helpBarRefreshRequestedEvent -= value;
            }
        }

        public bool IsShown => Enabled;

        public bool Skippable
        {
            get => _skippable;
            set 
            {
                // Listeners are notified only on a real change, so the help bar rebuilds only when
                // the skip prompt should appear or disappear.
                if (_skippable == value)
                    return;

                _skippable = value;
                _helpBarRefreshRequestedEvent?.Invoke(this);
            }
        }

        /// <summary>
        /// Builds a new list on each call: empty when not skippable, otherwise holding just the
        /// skip element.
        /// </summary>
        IReadOnlyList<UniqueId> IHelpBarContent.GetHelpBarElementUniqueIds()
        {
            List<UniqueId> helpBarElements = new List<UniqueId>();
            if (_skippable)
                helpBarElements.Add(_skipHelpBarElement);
            return helpBarElements;
        }

        public override void Show()
        {
            // if there's any VideoPlayers to clear RenderTextures from, do it
            if (_clearRenderTextures)
            {
                foreach (var player in _videoPlayersToPrepare)
                {
                    // Only players that render into a texture have one to clear.
                    if (player.targetTexture != null)
                    {
                        var renderTexture = player.targetTexture;
                        GCU3UIHelper.ClearRenderTexture(in renderTexture);
                    }
                }
            }
            base.Show();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            _finishedEvent = null;
            _helpBarRefreshRequestedEvent = null;
        }

        /// <summary>
        /// Players are prepared one after another, each polled with Task.Yield until ready, so the
        /// director starts only once every listed player is prepared; with an empty list it plays
        /// at once.
        /// </summary>
        public async Task Play()
        {
            // wait until players are prepared before playing
            foreach (var player in _videoPlayersToPrepare)
            {
                player.Prepare();

                while (!player.isPrepared)
                    await Task.Yield();
            }

            // Each Play subscribes again, pairing with the unsubscribe in PlayableDirectorStopped
            // so one playback raises Finished once.
            _playableDirector.stopped += PlayableDirectorStopped;
            _playableDirector.Play();
        }

        public bool TrySkip()
        {
            if (!_skippable)
                return false;

            // Stopping the director fires its stopped event, so a skip reaches Finished through
            // the same path as natural completion.
            _playableDirector.Stop();
            return true;
        }
        
        private void PlayableDirectorStopped(PlayableDirector director)
        {
            // Unsubscribing here makes the handler fire once per Play call.
            _playableDirector.stopped -= PlayableDirectorStopped;
            _finishedEvent?.Invoke();
        }
    }
    
    
    /// <summary>
    /// Menu context for CinematicsMenu: back is turned off, and a held cancel, once ready, asks the
    /// menu to skip, which does nothing unless the menu is skippable.
    /// </summary>
    public sealed class CinematicsMenuContext : MenuContext, IOutlinePreventerMenuContext, ICursorDisableContext
    {
        private CinematicsMenu _cinematicsMenu;
        
        public CinematicsMenuContext(CinematicsMenu handler, MenuContext ownerContext = null) : base(handler, ownerContext, ActionFlags.UseBack | ActionFlags.NonInputDistinctCloseRequest)
        {
            _cinematicsMenu = handler;
            IsUsingBack = false;
            IsUsingCancelHoldReady = true;
        }

        public override void Destroy()
        {
            _cinematicsMenu = null;
            base.Destroy();
        }

        protected override void _OnCancelHoldReady(HoldEventData eventData)
        {
            _cinematicsMenu.TrySkip();
        }
    }
}
