using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Drasario.GCU3.UI.FullscreenDialogue
{
    /// <summary>
    /// Helper sector for transition script flow
    /// </summary>
    [Serializable]
    public sealed class FullScreenDialogueTransitionsHandler
    {
        /// <summary>
        /// PlayableDirector on which timelines will be played
        /// </summary>
        [Tooltip("PlayableDirector on which timelines will be played")]
        [SerializeField]
        private PlayableDirector _director;

        /// <summary>
        /// TimelineAsset to play when the dialogue goes IN
        /// </summary>
        [Tooltip("TimelineAsset to play when the dialogue goes IN")]
        [Header("Timelines (all are optional)")]
        [SerializeField]
        private TimelineAsset _dialogueIn;

        /// <summary>
        /// TimelineAsset to play when the dialogue goes OUT
        /// </summary>
        [Tooltip("TimelineAsset to play when the dialogue goes OUT")]
        [SerializeField]
        private TimelineAsset _dialogueOut;

        /// <summary>
        /// TimelineAsset to play when the stage goes IN
        /// </summary>
        [Tooltip("TimelineAsset to play when the stage goes IN")]
        [SerializeField]
        private TimelineAsset _stageIn;

        /// <summary>
        /// TimelineAsset to play when the stage goes OUT
        /// </summary>
        [Tooltip("TimelineAsset to play when the stage goes OUT")]
        [SerializeField]
        private TimelineAsset _stageOut;

        /// <summary>
        /// TimelineAsset to play when the speaker goes IN
        /// </summary>
        [Tooltip("TimelineAsset to play when the speaker goes IN")]
        [SerializeField]
        private TimelineAsset _speakerIn;

        /// <summary>
        /// TimelineAsset to play when the speaker goes OUT
        /// </summary>
        [Tooltip("TimelineAsset to play when the speaker goes OUT")]
        [SerializeField]
        private TimelineAsset _speakerOut;

        /// <summary>
        /// TimelineAsset to play when same speaker & same stage
        /// </summary>
        [Tooltip("TimelineAsset to play when same speaker & same stage")]
        [SerializeField]
        private TimelineAsset _sameSpeakerGoesAgain;

        // Id of displayed stage
        private UniqueId _stageId = UniqueId.Invalid;
        // Id of displayed speaker
        private UniqueId _speakerId = UniqueId.Invalid;
        // Task completion source used to await transitions (in the form of a Task<bool> though bool has no interest)
        private TaskCompletionSource<bool> _timelineTCS;

        /// <summary>
        /// True only while a timeline started by PlayTimeline has not yet reported the director as
        /// stopped; false before the first play.
        /// </summary>
        public bool IsInTransition => _timelineTCS != null && !_timelineTCS.Task.IsCompleted;

        /// <summary>
        /// Returns a deferred "in" step for the caller to run later, or null when nothing is left
        /// to play (same speaker, going out, or all timelines done inline).
        /// </summary>
        public async Task<Func<Task>> TransitionTo(UniqueId stageId, UniqueId speakerId)
        {

            // Same stage and same speaker only replays the repeat timeline; tracked ids are left
            // unchanged.
            if (stageId == _stageId && speakerId == _speakerId)
            {
                await PlayTimeline(_sameSpeakerGoesAgain);
            }
            else
            {
                // Ids are recorded in the finally block so they follow the requested target even
                // when an out timeline throws or an early return hands back the in step.
                try
                {
                    if (stageId != _stageId)
                    {
                        // Updating the whole thing (dialogue & stages)
                        if (stageId == UniqueId.Invalid)
                        {
                            // Going to invalid stage means going out
                            await PlayTimeline(_dialogueOut);
                        }
                        else
                        {
                            // From no stage, there is nothing to play out; only the dialogue-in is
                            // deferred.
                            if (_stageId == UniqueId.Invalid)
                            {
                                // Going from invalid stage means going in
                                return async () => await PlayTimeline(_dialogueIn);
                            }

                            // Going from a stage is a whole out/in
                            await PlayTimeline(_stageOut);
                            // The out timeline is awaited now and the in timeline is returned, so
                            // the caller can swap content between the two.
                            return async () => await PlayTimeline(_stageIn);
                        }
                    }
                    else
                    {
                        // Stage unchanged but speaker changed: the speaker plays out now and in
                        // later.
                        await PlayTimeline(_speakerOut);
                        return async () => await PlayTimeline(_speakerIn);
                    }
                }
                finally
                {
                    _stageId = stageId;
                    _speakerId = speakerId;
                }

                // Reached only after going out to an invalid stage; there is no in step to defer.
                return null;
            }

            return null;
        }

        private async Task PlayTimeline(TimelineAsset timelineAsset)
        {
            // Every timeline is optional; a missing one completes at once with no wait.
            if (timelineAsset == null)
            {
                return;
            }

            // A play already in progress has its awaiter failed, so that earlier call logs an
            // error instead of waiting forever on a director that will now play something else.
            if (IsInTransition)
            {
                _timelineTCS.SetException(new AccessViolationException());
            }

            // Created before subscribing and playing so the stop handler always completes this
            // play's source.
            _timelineTCS = new TaskCompletionSource<bool>();

            // The handler reads the field, not a captured source, so a stop fires whichever play
            // is current.
            void onDirectorStopped(PlayableDirector _)
            {
                _timelineTCS.TrySetResult(true);
            }
            _director.stopped += onDirectorStopped;

            _director.Play(timelineAsset, DirectorWrapMode.None);

            try
            {
                await _timelineTCS.Task;
            }
            catch (AccessViolationException)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("It seems a play is requested even though one was already going, this may be an issue to look into");
            }
            finally
            {
                // Unsubscribed on every exit path so handlers do not pile up on the shared
                // director.
                _director.stopped -= onDirectorStopped;
            }
        }
    }
}
